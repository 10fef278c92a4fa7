/*
 * Marks an object that clears the editor selection and signals a menu change with a null type when
 * it is selected. If the object has no collider, a box collider sized to all its child renderers
 * is added so it can receive that event.
 */
using UnityEngine;

namespace StandaloneEditor
{
    public class Unselectable : MonoBehaviour
    {
        void Start()
        {
            if (GetComponent<Collider>() == null && GetComponent<Collider2D>() == null) {
                AddCollider();
            }
        }

        void OnSelect(bool selected)
        {
            if (selected) {
                EditorTools.TriggerMenuOpened(null);
                Selectable.SetSelected(null);
            }
        }


        void AddCollider()
        {
            BoxCollider col = gameObject.AddComponent<BoxCollider>();
            Bounds bounds = col.bounds;
            foreach (Renderer rend in gameObject.GetComponentsInChildren<Renderer>()) {
                bounds.Encapsulate(rend.bounds);
            }
            // The world-space bounds are converted to local space. Rotation or negative scale can
            // make components negative, so absolute values are used for the size.
            Vector3 size = transform.InverseTransformVector(bounds.size);
            col.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            col.center = transform.InverseTransformPoint(bounds.center);
        }
    }
}
