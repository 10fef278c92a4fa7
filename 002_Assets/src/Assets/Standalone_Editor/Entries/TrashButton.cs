/*
 * Deletes placed editor objects. Clicking it throws away the current selection, and other code can
 * call ThrowAway with a specific Selectable. The periodic slow update shows the trash sprite only
 * while something is selected. Each owning menu type has its own removal call, followed by a
 * forced window refresh, so the menu's records stay in step with the destroyed object.
 */
using UnityEngine;

namespace StandaloneEditor
{
    public class TrashButton : CBaseComponent
    {
        public UI2DSprite Sprite;

        void Start()
        {
            StartCoroutine(coUpdate(5));
        }

        /// <summary>
        /// Alpha 0 hides the icon whenever there is no selection, and alpha 1 shows it.
        /// </summary>
        protected override void vSlowUpdate()
        {
            ((UIWidget) Sprite).alpha = Selectable.Selected == null ? 0 : 1;
        }

        void OnClick()
        {
            ThrowAway(null);
        }


        /// <summary>
        /// A null argument falls back to the current selection. If both are null, nothing happens.
        /// </summary>
        public void ThrowAway(Selectable selection)
        {
            if (selection == null) {
                selection = Selectable.Selected;
            }
            if (selection == null) {
                return;
            }
            // The selection is cleared before the object is destroyed, so Selectable.Selected
            // never points at a destroyed object.
            Selectable.SetSelected(null);


            GameObject obj = selection._gameobject;
            EditorMenuBase owner = selection.EditorWindow;

            if (owner != null) {
                if (owner is UIMenu) {
                    UIMenu.RemoveUI(obj);
                    GameObject.Destroy(obj);
                    UIMenu.Instance.ForceUpdateWindow();
                } else if (owner is SpawnMenu) {
                    SpawnMenu.RemoveSpawn(obj);
                    GameObject.Destroy(obj);
                    SpawnMenu.Instance.ForceUpdateWindow();
                } else if (owner is CyvavelMenu) {
                    CyvavelMenu.RemoveDarble(obj);
                    GameObject.Destroy(obj);
                    CyvavelMenu.Instance.ForceUpdateWindow();
                } else if (owner is ObstaclesMenu) {
                    ObstaclesMenu.RemoveObstacles(obj);
                    GameObject.Destroy(obj);
                    ObstaclesMenu.Instance.ForceUpdateWindow();
                } else {
                    GameObject.Destroy(obj);
                    Debug.LogWarning("Unhandled ThrowAway() call of object \"" + obj.name + "\" with menu type " + owner.GetType());
                }
            } else {
                GameObject.Destroy(obj);
            }
        }
    }
}
