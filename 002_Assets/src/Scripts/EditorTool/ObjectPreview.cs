/*
 * Spawns a preview rig from a Resources prefab at a given world spot and moves the target object
 * under its root and onto its layer. The rig's camera then renders into a new RenderTexture of the
 * requested size, which callers display through Render.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandaloneEditor
{
  public class ObjectPreview : CBaseComponent
  {
    private const string PREFAB_PATH = "Standalone Editor/Preview";

    public static ObjectPreview CreatePreview(Transform target, Vector3 previewPosition, Vector2 previewSize)
    {
      ObjectPreview preview = (ObjectPreview)Instantiate(Resources.Load<ObjectPreview>(PREFAB_PATH));
      preview.transform.position = previewPosition;
      preview.Target = target.transform;
      // Reparenting takes the target out of its old hierarchy. Local position and rotation are
      // then zeroed so it sits exactly on PreviewRoot.
      preview.Target.parent = preview.PreviewRoot;
      preview.Target.localPosition = Vector3.zero;
      preview.Target.localRotation = Quaternion.identity;
      // NGUITools.SetLayer also applies the layer to the target's children.
      NGUITools.SetLayer(preview.Target.gameObject, preview.gameObject.layer);
      preview.Render = new RenderTexture((int)previewSize.x, (int)previewSize.y, 4);
      preview.PreviewCamera.targetTexture = preview.Render;
      preview.name = "{Preview} " + target.name;
      return preview;
    }

    public static ObjectPreview CreatePreview(Transform target, Vector3 previewPosition, Vector2 previewSize, Vector3 targetOffset, Vector3 targetRotation, Vector3 targetScale)
    {
      // Builds the basic preview first, then overrides the zeroed local transform with the given
      // offset, Euler rotation and scale.
      ObjectPreview preview = CreatePreview(target, previewPosition, previewSize);
      preview.Target.localPosition = targetOffset;
      preview.Target.localRotation = Quaternion.Euler(targetRotation);
      preview.Target.localScale = targetScale;
      return preview;
    }

    public Transform PreviewRoot;
    public Camera PreviewCamera;

    public Transform Target { get; private set; }
    public RenderTexture Render { get; private set; }
  }
}
