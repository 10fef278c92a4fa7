/*
 * Groups three axis handles into one transform gizmo. SetType switches all three to move, rotate
 * or scale, and SetTarget hands them the object to edit. LateUpdate keeps the gizmo on that object
 * and merges the handles' NeedUpdate flags into its own.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandaloneEditor
{
  public class Gizmo : MonoBehaviour
  {
    public GizmoType Type = GizmoType.Position;
    public GizmoHandle AxisX;
    public GizmoHandle AxisY;
    public GizmoHandle AxisZ;

    public bool NeedUpdate;

    private Transform mTarget;

    private void Awake()
    {
      AxisX.Axis = GizmoAxis.X;
      AxisY.Axis = GizmoAxis.Y;
      AxisZ.Axis = GizmoAxis.Z;
    }

    private void Start()
    {
      SetType(Type);
      SetTarget(null);
    }

    private void LateUpdate()
    {
      NeedUpdate = AxisX.NeedUpdate || AxisY.NeedUpdate || AxisZ.NeedUpdate;
      if (mTarget != null)
      {
        transform.position = mTarget.position;
        // In Scale mode the gizmo turns with the target's yaw in the playfield editor, or with its
        // roll in the pachinko editor, so the handles line up with the axes they scale. Move and
        // rotate handles stay world-aligned.
        if (Type == GizmoType.Scale)
        {
          if (EditorTools.IsPlayfieldEditor)
            transform.rotation = Quaternion.Euler(0f, mTarget.rotation.eulerAngles.y, 0f);
          else if (EditorTools.IsPachinkoEditor)
            transform.rotation = Quaternion.Euler(0f, 0f, mTarget.rotation.eulerAngles.z);
        }
        else
        {
          transform.rotation = Quaternion.identity;
        }
      }
    }

    public void SetType(GizmoType type)
    {
      AxisX.SetType(type);
      AxisY.SetType(type);
      AxisZ.SetType(type);
      Type = type;
    }

    public void SetTarget(Transform target)
    {
      mTarget = target;
      if (mTarget != null)
      {
        // The gizmo snaps onto the new target at once instead of waiting for the next LateUpdate.
        transform.position = mTarget.position;
        if (Type == GizmoType.Scale)
        {
          if (EditorTools.IsPlayfieldEditor)
            transform.rotation = Quaternion.Euler(0f, mTarget.rotation.eulerAngles.y, 0f);
          else if (EditorTools.IsPachinkoEditor)
            transform.rotation = Quaternion.Euler(0f, 0f, mTarget.rotation.eulerAngles.z);
        }
        else
        {
          transform.rotation = Quaternion.identity;
        }
      }

      AxisX.SetTarget(target);
      AxisY.SetTarget(target);
      AxisZ.SetTarget(target);
    }
  }
}
