/*
 * Builds one obstacle palette entry from JSON the same way the Cyvavel entry does. The difference
 * is that the prefab folder, preview spacing and default preview rotation depend on whether the
 * playfield or pachinko editor is active. A stripped instance is shown through an ObjectPreview
 * and the original prefab goes to the DraggableElementUI. A missing field, a bad prefab path or
 * failed instantiation logs an error and hides the entry.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandaloneEditor
{
  public class ObstaclesMenuEntry : CBaseComponent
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
      // Loads from Resources on every access, using the folder for the current editor mode.
      get { return Resources.Load<GameObject>((EditorTools.IsPlayfieldEditor ? "Prefabs/Playfield/Obstacles/" : "Prefabs/Pachinko/Obstacles/") + PrefabName); }
    }

    public void Initialize(JSONObject json)
    {
      JSON = json;

      if (!json.HasField("prefab") || !json.HasField("name"))
      {
        Debug.LogError("ObstaclesMenuEntry provided json missing required values.\n" + json);
        gameObject.SetActive(false);
        return;
      }

      string folder = EditorTools.IsPlayfieldEditor ? "Prefabs/Playfield/Obstacles/" : "Prefabs/Pachinko/Obstacles/";
      GameObject prefab = Resources.Load<GameObject>(folder + json.Get("prefab", string.Empty));
      if (prefab == null)
      {
        Debug.LogError("ObstaclesMenuEntry provided json with invalid prefab reference: " + folder + json.Get("prefab", string.Empty));
        gameObject.SetActive(false);
        return;
      }

      GameObject obj = (GameObject)Instantiate(prefab);
      if (obj == null)
      {
        Debug.LogError("ObstaclesMenuEntry provided json with prefab that couldn't be instantiated.\n" + json);
        gameObject.SetActive(false);
        return;
      }

      // Listed component type names are destroyed on the preview copy only, at the end of the
      // frame; an absent list removes nothing.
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

      // Preview slots are five per row, starting at (-100, 0, 0), 3 units apart in the playfield
      // editor and 8 in pachinko: index 6 in pachinko gives (-92, 0, 8).
      float row = EditorTools.IsPlayfieldEditor ? 3f : 8f;
      mPreview = ObjectPreview.CreatePreview(
        obj.transform,
        new Vector3(-100, 0, 0) + new Vector3(transform.GetSiblingIndex() % 5 * row, 0f, transform.GetSiblingIndex() / 5 * row),
        new Vector2(PreviewTexture.width, PreviewTexture.height));
      // Pachinko previews are tipped 90 degrees about X; playfield previews keep their
      // orientation.
      mPreview.Target.localRotation = Quaternion.Euler(EditorTools.IsPlayfieldEditor ? 0f : 90f, 0f, 0f);
      mPreview.Target.localScale = new Vector3(1f, 1f, 1f);

      if (json.HasField("uiPos"))
      {
        mPreview.Target.localPosition = json.Get("uiPos", JSONObject.obj).ReadVector3();
      }
      if (json.HasField("uiRot"))
      {
        // uiRot here holds Euler angles, not a quaternion.
        mPreview.Target.localRotation = Quaternion.Euler(json.Get("uiRot", JSONObject.obj).ReadVector3());
      }
      if (json.HasField("uiScale"))
      {
        mPreview.Target.localScale = json.Get("uiScale", JSONObject.obj).ReadVector3();
      }

      PreviewTexture.mainTexture = mPreview.Render;
    }
  }
}
