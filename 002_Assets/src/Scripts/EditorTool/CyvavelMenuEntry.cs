/*
 * Builds one palette entry from a JSON description. It checks for "prefab" and "name", loads the
 * prefab from the Cyvavel resources folder, and instantiates a stripped copy that is rendered
 * through an ObjectPreview into the entry's texture. The untouched prefab, not the copy, goes to
 * the DraggableElementUI, so dragged-out objects keep all their components. A missing field, a bad
 * prefab path or failed instantiation logs an error and deactivates the entry.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandaloneEditor
{
  public class CyvavelMenuEntry : CBaseComponent
  {
    public UILabel NameLabel;
    public UITexture PreviewTexture;
    public DraggableElementUI Draggable;
    public UILabel ComplexityLabel;

    private ObjectPreview mPreview;

    public JSONObject JSON { get; private set; }
    public string PrefabName
    {
      get { return JSON.Get("prefab", string.Empty); }
    }
    public GameObject PrefabObj
    {
      get { return Resources.Load<GameObject>("Prefabs/Playfield/Cyvavel/" + PrefabName); }
    }

    public void Initialize(JSONObject json)
    {
      // JSON is stored before validation, so JSON and PrefabName can still be read from a
      // deactivated entry.
      JSON = json;

      if (!json.HasField("prefab") || !json.HasField("name"))
      {
        Debug.LogError("CyvavelMenuEntry provided json missing required values.\n" + json);
        gameObject.SetActive(false);
        return;
      }

      GameObject prefab = Resources.Load<GameObject>("Prefabs/Playfield/Cyvavel/" + json.Get("prefab", string.Empty));
      if (prefab == null)
      {
        Debug.LogError("CyvavelMenuEntry provided json with invalid prefab reference: Prefabs/Playfield/Cyvavel/" + json.Get("prefab", string.Empty));
        gameObject.SetActive(false);
        return;
      }

      GameObject obj = (GameObject)Instantiate(prefab);
      if (obj == null)
      {
        Debug.LogError("CyvavelMenuEntry provided json with prefab that couldn't be instantiated.\n" + json);
        gameObject.SetActive(false);
        return;
      }

      // An absent list defaults to an empty array, so nothing is removed. Each item names a
      // component type on the preview copy, and Destroy only takes effect at the end of the frame.
      JSONObject removeList = json.Get("removeComponents", new JSONObject(JSONObject.Type.ARRAY));
      foreach (JSONObject removeComp in removeList.list)
      {
        if (obj.GetComponent(removeComp.str) != null)
          Destroy(obj.GetComponent(removeComp.str));
      }

      Draggable.PrefabToSpawn = prefab;
      NameLabel.text = json.Get("name", string.Empty);
      obj.name = json.Get("prefab", string.Empty);
      gameObject.name = json.Get("prefab", string.Empty);

      if (json.HasField("complexity"))
      {
        ComplexityLabel.text = json.Get("complexity", (uint)0).ToString();
      }
      else
      {
        ComplexityLabel.gameObject.SetActive(false);
      }

      // Previews are laid out five per row, 3 units apart, starting at (50, 0, 50): sibling index
      // 7 gives column 2 and row 1, so (56, 0, 53).
      mPreview = ObjectPreview.CreatePreview(
        obj.transform,
        new Vector3(50, 0, 50) + new Vector3(transform.GetSiblingIndex() % 5 * 3, 0f, transform.GetSiblingIndex() / 5 * 3),
        new Vector2(PreviewTexture.width, PreviewTexture.height));
      mPreview.Target.localRotation = Quaternion.Euler(90f, 0f, 0f);
      mPreview.Target.localScale = new Vector3(1.25f, 1.25f, 1.25f);

      if (json.HasField("uiPos"))
      {
        mPreview.Target.localPosition = json.Get("uiPos", JSONObject.obj).ReadVector3();
      }
      if (json.HasField("uiRot"))
      {
        // uiRot is read here as a quaternion, whereas the obstacle menu entries read it as Euler
        // angles.
        mPreview.Target.localRotation = json.Get("uiRot", JSONObject.obj).ReadQuaternion();
      }
      if (json.HasField("uiScale"))
      {
        mPreview.Target.localScale = json.Get("uiScale", JSONObject.obj).ReadVector3();
      }

      PreviewTexture.mainTexture = mPreview.Render;
    }
  }
}
