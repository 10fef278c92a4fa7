/*
 * Makes dragging a menu entry spawn PrefabToSpawn, or the entry itself when none is set, in the
 * world beneath the entry, and announces the new object through CloneCreated.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandaloneEditor
{
  public class DraggableElementUI : UIDragDropItem
  {
    public static DraggableElementUI Current { get; private set; }

    public GameObject PrefabToSpawn;
    public Callback<GameObject> CloneCreated;

    protected override GameObject CreateClone()
    {
      // The entry's UI position goes to screen space via the UI camera, then into the world via
      // the main camera.
      Vector3 screenPoint = UICamera.currentCamera.WorldToScreenPoint(transform.position);
      Vector3 worldPosition = Camera.main.ScreenToWorldPoint(screenPoint);

      GameObject clone = (GameObject)Instantiate(PrefabToSpawn == null ? gameObject : PrefabToSpawn);
      clone.name = (PrefabToSpawn == null ? gameObject : PrefabToSpawn).name;
      clone.transform.parent = null;
      clone.transform.position = worldPosition;
      clone.transform.localRotation = (PrefabToSpawn == null ? gameObject : PrefabToSpawn).transform.localRotation;
      clone.transform.localScale = (PrefabToSpawn == null ? gameObject : PrefabToSpawn).transform.localScale;

      if (CloneCreated != null)
      {
        // Current is set only while CloneCreated runs, so handlers can tell which entry spawned
        // the clone.
        Current = this;
        CloneCreated(clone);
        Current = null;
      }

      return clone;
    }
  }
}
