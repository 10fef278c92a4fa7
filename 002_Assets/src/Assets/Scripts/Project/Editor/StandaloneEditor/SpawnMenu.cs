using UnityEngine;

namespace StandaloneEditor
{
    /// <summary>
    /// Menu handling the Spawn aspect of the Editor.
    /// </summary>
    public class SpawnMenu : EditorMenuBase
    {
        // Singleton instance.
        public static SpawnMenu Instance { get; private set; }

        // Object spawned by the Spawn 1 element.
        public static GameObject Spawn1Object { get; private set; }

        // Object spawned by the Spawn 2 element.
        public static GameObject Spawn2Object { get; private set; }

        [Space(5f)]
        [Header("- - - Spawn Window - - -")]
        public SpawnsMenuEntry Spawn1;
        public SpawnsMenuEntry Spawn2;

        /// <summary>
        /// Clears whichever spawn reference matches. An object that is neither spawn is ignored.
        /// </summary>
        public static void RemoveSpawn(GameObject go)
        {
            if (go == Spawn1Object)
            {
                Spawn1Object = null;
            }
            else if (go == Spawn2Object)
            {
                Spawn2Object = null;
            }
        }

        #region Unity Methods

        /// <summary>
        /// Static references survive scene changes, so they are cleared here rather than left
        /// pointing at objects from an earlier scene.
        /// </summary>
        protected override void Awake()
        {
            // Set the singleton instance up.
            Instance = this;

            // Default objects to null because they aren't spawned in on script reset.
            Spawn1Object = null;
            Spawn2Object = null;

            base.Awake();
        }

        /// <summary>
        /// Callbacks are wired after base.Start. Spawn 2 is wired only in the multifield editor and
        /// is hidden otherwise.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            Spawn1.Draggable.CloneCreated = Spawn1Created;
            EventDelegate.Set(Spawn1.SelectInstance.onPress, Spawn1Tapped);

            // If Multifield Editor, the second Spawn is active.
            if (EditorTools.IsMultifieldEditor)
            {
                Spawn2.Draggable.CloneCreated = Spawn2Created;
                EventDelegate.Set(Spawn2.SelectInstance.onPress, Spawn2Tapped);
            }
            // Otherwise, hide the second Spawn.
            else if (Spawn2 != null)
            {
                Spawn2.gameObject.SetActive(false);
            }
        }

        #endregion

        public override string UmbrellaName { get { return "[Spawn]"; } }

        /// <summary>
        /// Called by LevelImporter to set the Spawn1 object.
        /// </summary>
        public void ImporterSetSpawn1(Vector3 spawn)
        {
            // Creates the spawn from the entry's prefab if none is placed yet. The position is
            // applied after SpawnCreated has parented it, so it is local to the playfield.
            if (Spawn1Object == null)
            {
                Instance.Spawn1Created(Instantiate(Spawn1.Draggable.PrefabToSpawn));
            }

            Spawn1Object.transform.localPosition = spawn;
        }

        /// <summary>
        /// Called by LevelImporter to set the Spawn2 object.
        /// </summary>
        public void ImporterSetSpawn2(Vector3 spawn)
        {
            // Ignored outside the multifield editor.
            if (EditorTools.IsMultifieldEditor)
            {
                if (Spawn2Object == null)
                {
                    Instance.Spawn2Created(Instantiate(Spawn2.Draggable.PrefabToSpawn));
                }

                Spawn2Object.transform.localPosition = spawn;
            }
        }

        public override bool HasError(out string error)
        {
            error = null;

            return false;
        }

        /// <summary>
        /// Spawns move only on X and Z and cannot be rotated or scaled. Creating one resets the
        /// tool to selection and selects the new object.
        /// </summary>
        protected void SpawnCreated(GameObject go)
        {
            Selectable s = go.AddMissingComponent<Selectable>();
            s.EditorWindow = this;
            s.MoveControls = new Bool3(true, false, true);
            s.RotateControls = new Bool3(false, false, false);
            s.ScaleControls = new Bool3(false, false, false);

            Selectable.SetInteraction(GizmoType.None);
            Selectable.SetSelected(s);

            go.transform.SetParent(PlayfieldData.Instance.transform);
        }

        /// <summary>
        /// Callback when the Spawn tile is dragged.
        /// </summary>
        protected void Spawn1Created(GameObject go)
        {
            SpawnCreated(go);

            Spawn1Object = go;
            // The drag entry stays disabled, keeping a single Spawn 1, until ForceUpdateWindow
            // finds the reference cleared.
            Spawn1.Draggable.interactable = false;
            Spawn1.PlacedCheck.enabled = true;
        }

        /// <summary>
        /// Callback when the Spawn tile is dragged.
        /// </summary>
        protected void Spawn2Created(GameObject go)
        {
            SpawnCreated(go);

            Spawn2Object = go;
            Spawn2.Draggable.interactable = false;
            Spawn2.PlacedCheck.enabled = true;
        }

        /// <summary>
        /// Rebuilds entry state only from whether each spawn object exists.
        /// </summary>
        public override void ForceUpdateWindow()
        {
            Spawn1.Draggable.interactable = Spawn1Object == null;
            Spawn1.PlacedCheck.enabled = Spawn1Object != null;

            if (EditorTools.IsMultifieldEditor)
            {
                Spawn2.Draggable.interactable = Spawn2Object == null;
                Spawn2.PlacedCheck.enabled = Spawn2Object != null;
            }
        }

        public void Spawn1Tapped()
        {
            if (Spawn1Object != null)
            {
                Selectable.SetSelected(Spawn1Object.GetComponent<Selectable>());
            }
        }

        public void Spawn2Tapped()
        {
            if (Spawn2Object != null)
            {
                Selectable.SetSelected(Spawn2Object.GetComponent<Selectable>());
            }
        }
    }
}
