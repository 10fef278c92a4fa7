/*
 * Builds one entry in the UI palette. Start loads the prefab named by PrefabName from
 * Resources/Prefabs/Playfield/UI and sets it as the draggable's spawn prefab. It then instantiates
 * a copy and renders that copy through an ObjectPreview into PreviewTexture. Any failure logs an
 * error and deactivates the entry, so broken entries never show.
 */
using UnityEngine;

namespace StandaloneEditor
{
    public class UIMenuEntry : CBaseComponent
    {
        public UILabel NameLabel;
        public UITexture PreviewTexture;
        public DraggableElementUI Draggable;
        public UIEventTrigger SelectInstance;
        public UI2DSprite PlacedCheck;

        [Space(10)]
        public string PrefabName;
        [Space(5)]
        public Vector3 PreviewRotation = new Vector3(90, 0, 0);
        public Vector3 PreviewScale = new Vector3(0.1f, 0.1f, 0.1f);

        private ObjectPreview mPreview;

        /// <summary>
        /// Calls Resources.Load again on every access, so the same prefab is reloaded each time.
        /// </summary>
        public GameObject PrefabObj
        {
            get { return Resources.Load<GameObject>("Prefabs/Playfield/UI/" + PrefabName); }
        }

        public void Start()
        {
            if (string.IsNullOrEmpty(PrefabName)) {
                Debug.LogError("UIMenuEntry not provided a PrefabName.");
                _gameobject.SetActive(false);
                return;
            }
            
            GameObject prefab = PrefabObj;
            if (prefab == null) {
                Debug.LogError("UIMenuEntry provided invalid PrefabName: Prefabs/Playfield/UI/" + PrefabName);
                _gameobject.SetActive(false);
                return;
            }
            
            GameObject instance = (GameObject) Instantiate(prefab);
            if (instance == null) {
                Debug.LogError("UIMenuEntry provided prefab that couldn't be instantiated.\n" + PrefabName);
                _gameobject.SetActive(false);
                return;
            }
            
            Draggable.PrefabToSpawn = PrefabObj;
            instance.name = NameLabel.text;
            _gameobject.name = NameLabel.text;
            // Previews are laid out five to a row, three units apart, based on sibling index. For
            // example, index 7 gives x = 50 + (7 % 5) * 3 = 56 and z = -20 + (7 / 5) * 3 = -17,
            // which keeps each preview object apart from the others.
            mPreview = ObjectPreview.CreatePreview(instance.transform, new Vector3(50 + transform.GetSiblingIndex() % 5 * 3, 0, -20 + transform.GetSiblingIndex() / 5 * 3), new Vector2(PreviewTexture.width, PreviewTexture.height));
            mPreview.Target.localRotation = Quaternion.Euler(PreviewRotation);
            mPreview.Target.localScale = PreviewScale;
            PreviewTexture.mainTexture = mPreview.Render;
        }
    }
}
