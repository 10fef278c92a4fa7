using UnityEngine;

namespace StandaloneEditor
{
    /// <summary>
    /// Places the level's UI element: one solo object outside the multifield editor, two multi
    /// objects inside it. Each is tracked in a static and limited to one instance.
    /// </summary>
    public class UIMenu : EditorMenuBase
    {
        // Singleton instance.
        public static UIMenu Instance { get; private set; }

        // GameObject spawned by the Solo UI element.
        public static GameObject SoloObject { get; private set; }

        // GameObject spawned by the Multi1 UI element.
        public static GameObject MultiObject1 { get; private set; }

        // GameObject spawned by the Multi2 UI element.
        public static GameObject MultiObject2 { get; private set; }

        [Space(5f)]
        [Header("- - - UI Window - - -")]
        public UIMenuEntry SoloEntry;

        [Space(5f)]
        public UIMenuEntry MultiEntry1;
        public UIMenuEntry MultiEntry2;

        /// <summary>
        /// Only the first matching reference is cleared, and unrelated objects are ignored.
        /// </summary>
        public static void RemoveUI(GameObject go)
        {
            if (go == SoloObject)
            {
                SoloObject = null;
            }
            else if (go == MultiObject1)
            {
                MultiObject1 = null;
            }
            else if (go == MultiObject2)
            {
                MultiObject2 = null;
            }
        }

        #region Unity Methods

        /// <summary>
        /// Static references survive scene changes, so they are reset here.
        /// </summary>
        protected override void Awake()
        {
            // Set the singleton instance up.
            Instance = this;

            // Default objects to null because they aren't spawned in on script reset.
            SoloObject = null;
            MultiObject1 = null;
            MultiObject2 = null;

            base.Awake();
        }

        /// <summary>
        /// Only one set of entries gets drag and tap callbacks, chosen by editor type, and the
        /// other set is left unwired.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            // If Multifield Editor, the multiplayer entries are active.
            if (EditorTools.IsMultifieldEditor)
            {
                MultiEntry1.Draggable.CloneCreated = Multi1Created;
                EventDelegate.Set(MultiEntry1.SelectInstance.onPress, Multi1Tapped);

                MultiEntry2.Draggable.CloneCreated = Multi2Created;
                EventDelegate.Set(MultiEntry2.SelectInstance.onPress, Multi2Tapped);
            }
            else
            {
                SoloEntry.Draggable.CloneCreated = SoloCreated;
                EventDelegate.Set(SoloEntry.SelectInstance.onPress, SoloTapped);
            }
        }

        #endregion

        public override string UmbrellaName { get { return "[UI]"; } }

        /// <summary>
        /// Called by LevelImporter to set the Solo object.
        /// </summary>
        public void ImporterSetSolo(GameObject obj)
        {
            // A solo object in a multifield level is destroyed instead of adopted.
            if (EditorTools.IsMultifieldEditor)
            {
                Destroy(obj);

                Debug.LogWarning("Destroying Solo object on multiplayer field.");
            }
            else
            {
                SoloCreated(obj);
            }
        }

        /// <summary>
        /// Called by LevelImporter to set the Multiplayer object 1.
        /// </summary>
        public void ImporterSetMulti1(GameObject obj)
        {
            // There is no editor-type check here, unlike ImporterSetSolo.
            Multi1Created(obj);
        }

        /// <summary>
        /// Called by LevelImporter to set the Multiplayer object 2.
        /// </summary>
        public void ImporterSetMulti2(GameObject obj)
        {
            Multi2Created(obj);
        }

        /// <summary>
        /// Determines if a multiplayer UI object is missing.
        /// </summary>
        public override bool HasError(out string error)
        {
            // In multiplayer, the both objects are required.
            if (EditorTools.IsMultifieldEditor)
            {
                // Both multi objects must be placed. Outside the multifield editor this menu never
                // reports an error.
                if (MultiObject1 == null || MultiObject2 == null)
                {
                    error = "Playfield is missing a multiplayer UI component.";

                    return true;
                }
            }

            error = null;

            return false;
        }

        /// <summary>
        /// Applies the same locks as spawns: X/Z movement only. Parenting is left to the callers,
        /// which choose SoloUI or MultiUI.
        /// </summary>
        protected void ElementCreated(GameObject go)
        {
            Selectable s = go.AddMissingComponent<Selectable>();
            s.EditorWindow = this;
            s.MoveControls = new Bool3(true, false, true);
            s.RotateControls = new Bool3(false, false, false);
            s.ScaleControls = new Bool3(false, false, false);

            Selectable.SetInteraction(GizmoType.None);
            Selectable.SetSelected(s);
        }

        /// <summary>
        /// Callback when the Solo tile is dragged.
        /// </summary>
        protected void SoloCreated(GameObject go)
        {
            ElementCreated(go);

            go.transform.SetParent(PlayfieldData.Instance.SoloUI);
            SoloObject = go;
            SoloEntry.Draggable.interactable = false;
            // Always true here, since go was just assigned.
            SoloEntry.PlacedCheck.enabled = SoloObject != null;

            // The solo selection tile is bigger than the UI element.
            BoxCollider b = go.AddMissingComponent<BoxCollider>();
            // AddMissingComponent keeps an existing collider, but its center and size are
            // overwritten. The solo box lies flat in the XY plane, 0.1 deep in Z.
            b.center = Vector3.zero;
            b.size = new Vector3(10, 7.5f, 0.1f);
        }

        /// <summary>
        /// Callback when the Multi tile 1 is dragged.
        /// </summary>
        protected void Multi1Created(GameObject go)
        {
            ElementCreated(go);

            go.transform.SetParent(PlayfieldData.Instance.MultiUI);
            MultiObject1 = go;
            MultiEntry1.Draggable.interactable = false;
            MultiEntry1.PlacedCheck.enabled = MultiObject1 != null;

            // The selection tile is bigger than the UI element.
            BoxCollider b = go.AddMissingComponent<BoxCollider>();
            // The multi box lies in the XZ plane, 0.1 thick in Y, and is shifted 2 units along Z
            // from the element's origin.
            b.center = new Vector3(0, 0, 2);
            b.size = new Vector3(15, 0.1f, 25);
        }

        /// <summary>
        /// Callback when the Multi tile 2 is dragged.
        /// </summary>
        protected void Multi2Created(GameObject go)
        {
            ElementCreated(go);

            go.transform.SetParent(PlayfieldData.Instance.MultiUI);
            MultiObject2 = go;
            MultiEntry2.Draggable.interactable = false;
            MultiEntry2.PlacedCheck.enabled = MultiObject2 != null;

            // The selection tile is bigger than the UI element.
            BoxCollider b = go.AddMissingComponent<BoxCollider>();
            b.center = new Vector3(0, 0, 2);
            b.size = new Vector3(15, 0.1f, 25);
        }

        protected void SoloTapped()
        {
            if (SoloObject != null)
            {
                Selectable.SetSelected(SoloObject.GetComponent<Selectable>());
            }
        }

        protected void Multi1Tapped()
        {
            if (MultiObject1 != null)
            {
                Selectable.SetSelected(MultiObject1.GetComponent<Selectable>());
            }
        }

        protected void Multi2Tapped()
        {
            if (MultiObject2 != null)
            {
                Selectable.SetSelected(MultiObject2.GetComponent<Selectable>());
            }
        }

        /// <summary>
        /// Only the active editor's entries are refreshed. Each entry can be dragged only while its
        /// object is absent.
        /// </summary>
        public override void ForceUpdateWindow()
        {
            if (EditorTools.IsMultifieldEditor)
            {
                MultiEntry1.Draggable.interactable = MultiObject1 == null;
                MultiEntry1.PlacedCheck.enabled = MultiObject1 != null;

                MultiEntry2.Draggable.interactable = MultiObject2 == null;
                MultiEntry2.PlacedCheck.enabled = MultiObject2 != null;
            }
            else
            {
                SoloEntry.Draggable.interactable = SoloObject == null;
                SoloEntry.PlacedCheck.enabled = SoloObject != null;
            }
        }
    }
}
