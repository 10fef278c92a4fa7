/*
 * One draggable axis handle of a gizmo. SetType shows the end piece for the current mode and hides
 * the handle when the selected object forbids that axis. OnPress and OnDrag receive pointer
 * events, turn mouse movement into a scaled amount in mTotalDelta, and pass it to UpdatePosition,
 * UpdateRotation or UpdateScale. Those apply the amount to one axis of the target; when snapping
 * is on, they keep the part that snapping swallowed, so slow drags add up until they cross a snap
 * step.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandaloneEditor
{
  public class GizmoHandle : MonoBehaviour
  {
    public GizmoType Type = GizmoType.Position;
    public GizmoControl Control = GizmoControl.Both;
    public GameObject PositionEnd;
    public GameObject RotationEnd;
    public GameObject ScaleEnd;
    /// <summary>
    /// Set on pointer release and never cleared in this class; Gizmo reads it every LateUpdate.
    /// </summary>
    public bool NeedUpdate;
    public GizmoAxis Axis;

    private bool mMouseDown;
    private Transform mTarget;
    /// <summary>
    /// Drag amount, already multiplied by sensitivity, that has not yet been applied to the target.
    /// It is zero except when snapping holds back a remainder.
    /// </summary>
    private float mTotalDelta = 0f;

    private void Awake()
    {
      // The target defaults to the parent; a Gizmo's SetTarget call replaces it.
      SetTarget(transform.parent);
    }

    public void SetTarget(Transform target)
    {
      mTarget = target;
    }

    public void SetType(GizmoType type)
    {
      Type = type;

      // None hides the handle outright, and the switch below has no None case, so it stays hidden.
      gameObject.SetActive(type != GizmoType.None);
      PositionEnd.SetActive(type == GizmoType.Position);
      RotationEnd.SetActive(type == GizmoType.Rotation);
      ScaleEnd.SetActive(type == GizmoType.Scale);

      // When something is selected, visibility narrows further to the axes its Move, Rotate or
      // Scale controls allow. For example, MoveControls.y false hides the Y handle in Position
      // mode.
      if (Selectable.Selected != null)
      {
        switch (Type)
        {
          case GizmoType.Position:
            gameObject.SetActive(
              (Axis == GizmoAxis.X && Selectable.Selected.MoveControls.x) ||
              (Axis == GizmoAxis.Y && Selectable.Selected.MoveControls.y) ||
              (Axis == GizmoAxis.Z && Selectable.Selected.MoveControls.z));
            break;
          case GizmoType.Rotation:
            gameObject.SetActive(
              (Axis == GizmoAxis.X && Selectable.Selected.RotateControls.x) ||
              (Axis == GizmoAxis.Y && Selectable.Selected.RotateControls.y) ||
              (Axis == GizmoAxis.Z && Selectable.Selected.RotateControls.z));
            break;
          case GizmoType.Scale:
            gameObject.SetActive(
              (Axis == GizmoAxis.X && Selectable.Selected.ScaleControls.x) ||
              (Axis == GizmoAxis.Y && Selectable.Selected.ScaleControls.y) ||
              (Axis == GizmoAxis.Z && Selectable.Selected.ScaleControls.z));
            break;
        }
      }
    }

    private void OnPress(bool down)
    {
      if (down)
      {
        mMouseDown = true;
      }
      else
      {
        // Release drops any held-back remainder, so the next drag starts fresh, and raises
        // NeedUpdate.
        mMouseDown = false;
        mTotalDelta = 0f;
        NeedUpdate = true;
      }
    }

    private void OnDrag(Vector2 delta)
    {
      if (mTarget == null)
        return;

      // mMouseDown gates dragging, so drag events without a press on this handle are ignored.
      if (!mMouseDown)
        return;

      // Both adds the two components, so a drag of (3, -3) gives 0 and moves nothing.
      float finalDelta = 0f;
      switch (Control)
      {
        case GizmoControl.Horizontal:
          finalDelta = delta.x;
          break;
        case GizmoControl.Vertical:
          finalDelta = delta.y;
          break;
        case GizmoControl.Both:
          finalDelta = delta.x + delta.y;
          break;
      }

      // Each mode scales by its own SettingsMenu sensitivity and adds to the total rather than
      // replacing it, so a remainder held back by snapping grows.
      switch (Type)
      {
        case GizmoType.Position:
          finalDelta *= SettingsMenu.PositionSensitivity;
          mTotalDelta += finalDelta;
          UpdatePosition();
          break;
        case GizmoType.Rotation:
          finalDelta *= SettingsMenu.RotationSensitivity;
          mTotalDelta += finalDelta;
          UpdateRotation();
          break;
        case GizmoType.Scale:
          finalDelta *= SettingsMenu.ScaleSensitivity;
          mTotalDelta += finalDelta;
          UpdateScale();
          break;
      }
    }

    private void UpdatePosition()
    {
      Vector3 max = Vector3.zero;
      // originalPos and the clamp use world space while snapping rounds the local position, so the
      // remainder below is measured in world units.
      Vector3 originalPos = mTarget.position;
      Vector3 v = originalPos;
      Selectable selectable = mTarget.GetComponent<Selectable>();
      // The limit comes from the object's editor window when it has a Selectable.
      if (selectable != null)
        max = EditorTools.MaxPos(selectable.EditorWindow);
      else
        max = EditorTools.MaxPos(null);

      switch (Axis)
      {
        case GizmoAxis.X:
          v.x += mTotalDelta;
          mTarget.position = v;
          // Clamping keeps the axis inside ±max: with max.x 5, an x of 6.2 becomes 5.
          if (Mathf.Abs(mTarget.position.x) > max.x)
          {
            Vector3 limitBoundary = mTarget.position;
            limitBoundary.x = Mathf.Clamp(limitBoundary.x, -max.x, max.x);
            mTarget.position = limitBoundary;
          }
          if (SettingsMenu.PositionSnapping)
          {
            Vector3 localPos = mTarget.localPosition;
            localPos.x = localPos.x.Round(SettingsMenu.PositionSnapValue);
            mTarget.localPosition = localPos;
            // If snapping moved the target less than the accumulated amount, the unapplied part
            // stays for the next drag. With 0.3 accumulated and no move, 0.3 is kept; if another
            // 0.3 then lands the target 0.5 away, 0.1 carries on. Otherwise the whole amount was
            // used and the total resets.
            if (Mathf.Abs(originalPos.x - mTarget.position.x) < Mathf.Abs(mTotalDelta))
              mTotalDelta += originalPos.x - mTarget.position.x;
            else
              mTotalDelta = 0f;
          }
          else
          {
            // Without snapping the full amount was applied, so nothing carries over.
            mTotalDelta = 0f;
          }
          break;
        case GizmoAxis.Y:
          v.y += mTotalDelta;
          mTarget.position = v;
          if (Mathf.Abs(mTarget.position.y) > max.y)
          {
            Vector3 limitBoundary = mTarget.position;
            limitBoundary.y = Mathf.Clamp(limitBoundary.y, -max.y, max.y);
            mTarget.position = limitBoundary;
          }
          if (SettingsMenu.PositionSnapping)
          {
            Vector3 localPos = mTarget.localPosition;
            localPos.y = localPos.y.Round(SettingsMenu.PositionSnapValue);
            mTarget.localPosition = localPos;
            if (Mathf.Abs(originalPos.y - mTarget.position.y) < Mathf.Abs(mTotalDelta))
              mTotalDelta += originalPos.y - mTarget.position.y;
            else
              mTotalDelta = 0f;
          }
          else
          {
            mTotalDelta = 0f;
          }
          break;
        case GizmoAxis.Z:
          v.z += mTotalDelta;
          mTarget.position = v;
          if (Mathf.Abs(mTarget.position.z) > max.z)
          {
            Vector3 limitBoundary = mTarget.position;
            limitBoundary.z = Mathf.Clamp(limitBoundary.z, -max.z, max.z);
            mTarget.position = limitBoundary;
          }
          if (SettingsMenu.PositionSnapping)
          {
            Vector3 localPos = mTarget.localPosition;
            localPos.z = localPos.z.Round(SettingsMenu.PositionSnapValue);
            mTarget.localPosition = localPos;
            if (Mathf.Abs(originalPos.z - mTarget.position.z) < Mathf.Abs(mTotalDelta))
              mTotalDelta += originalPos.z - mTarget.position.z;
            else
              mTotalDelta = 0f;
          }
          else
          {
            mTotalDelta = 0f;
          }
          break;
      }
    }

    private void UpdateRotation()
    {
      // Works on Euler angles, adding to one angle and rebuilding the rotation; unlike position,
      // rotation has no clamp.
      Vector3 originalRot = mTarget.rotation.eulerAngles;
      Vector3 v = originalRot;

      switch (Axis)
      {
        case GizmoAxis.X:
          v.x += mTotalDelta;
          // World rotation is set first, but snapping rounds the local angle, so snap steps are
          // taken in the parent's frame.
          mTarget.rotation = Quaternion.Euler(v);
          // After rounding, the same carry-over rule as in UpdatePosition decides what remainder
          // stays.
          if (SettingsMenu.RotationSnapping)
          {
            Vector3 localRot = mTarget.localRotation.eulerAngles;
            localRot.x = localRot.x.Round(SettingsMenu.RotationSnapValue);
            mTarget.localRotation = Quaternion.Euler(localRot);
            if (Mathf.Abs(originalRot.x - mTarget.rotation.eulerAngles.x) < Mathf.Abs(mTotalDelta))
              mTotalDelta += originalRot.x - mTarget.rotation.eulerAngles.x;
            else
              mTotalDelta = 0f;
          }
          else
          {
            mTotalDelta = 0f;
          }
          break;
        case GizmoAxis.Y:
          v.y += mTotalDelta;
          mTarget.rotation = Quaternion.Euler(v);
          if (SettingsMenu.RotationSnapping)
          {
            Vector3 localRot = mTarget.localRotation.eulerAngles;
            localRot.y = localRot.y.Round(SettingsMenu.RotationSnapValue);
            mTarget.localRotation = Quaternion.Euler(localRot);
            if (Mathf.Abs(originalRot.y - mTarget.rotation.eulerAngles.y) < Mathf.Abs(mTotalDelta))
              mTotalDelta += originalRot.y - mTarget.rotation.eulerAngles.y;
            else
              mTotalDelta = 0f;
          }
          else
          {
            mTotalDelta = 0f;
          }
          break;
        case GizmoAxis.Z:
          v.z += mTotalDelta;
          mTarget.rotation = Quaternion.Euler(v);
          if (SettingsMenu.RotationSnapping)
          {
            Vector3 localRot = mTarget.localRotation.eulerAngles;
            localRot.z = localRot.z.Round(SettingsMenu.RotationSnapValue);
            mTarget.localRotation = Quaternion.Euler(localRot);
            if (Mathf.Abs(originalRot.z - mTarget.rotation.eulerAngles.z) < Mathf.Abs(mTotalDelta))
              mTotalDelta += originalRot.z - mTarget.rotation.eulerAngles.z;
            else
              mTotalDelta = 0f;
          }
          else
          {
            mTotalDelta = 0f;
          }
          break;
      }
    }

    private void UpdateScale()
    {
      // Scale is local and floored at 0.1 on the dragged axis: 0.3 with -0.5 accumulated gives
      // 0.1.
      Vector3 originalScale = mTarget.localScale;
      Vector3 v = originalScale;

      switch (Axis)
      {
        case GizmoAxis.X:
          v.x = Mathf.Max(v.x + mTotalDelta, 0.1f);
          mTarget.localScale = v;
          // At the 0.1 floor, snapping is skipped and the total resets, so dragging further down
          // doesn't build up a remainder.
          if (Mathf.Abs(mTarget.localScale.x) > 0.1f && SettingsMenu.ScaleSnapping)
          {
            Vector3 localScale = mTarget.localScale;
            localScale.x = localScale.x.Round(SettingsMenu.ScaleSnapValue);
            mTarget.localScale = localScale;
            // Same carry-over rule as for position, measured on the local scale.
            if (Mathf.Abs(originalScale.x - mTarget.localScale.x) < Mathf.Abs(mTotalDelta))
              mTotalDelta += originalScale.x - mTarget.localScale.x;
            else
              mTotalDelta = 0f;
          }
          else
          {
            mTotalDelta = 0f;
          }
          break;
        case GizmoAxis.Y:
          v.y = Mathf.Max(v.y + mTotalDelta, 0.1f);
          mTarget.localScale = v;
          if (Mathf.Abs(mTarget.localScale.y) > 0.1f && SettingsMenu.ScaleSnapping)
          {
            Vector3 localScale = mTarget.localScale;
            localScale.y = localScale.y.Round(SettingsMenu.ScaleSnapValue);
            mTarget.localScale = localScale;
            if (Mathf.Abs(originalScale.y - mTarget.localScale.y) < Mathf.Abs(mTotalDelta))
              mTotalDelta += originalScale.y - mTarget.localScale.y;
            else
              mTotalDelta = 0f;
          }
          else
          {
            mTotalDelta = 0f;
          }
          break;
        case GizmoAxis.Z:
          v.z = Mathf.Max(v.z + mTotalDelta, 0.1f);
          mTarget.localScale = v;
          if (Mathf.Abs(mTarget.localScale.z) > 0.1f && SettingsMenu.ScaleSnapping)
          {
            Vector3 localScale = mTarget.localScale;
            localScale.z = localScale.z.Round(SettingsMenu.ScaleSnapValue);
            mTarget.localScale = localScale;
            if (Mathf.Abs(originalScale.z - mTarget.localScale.z) < Mathf.Abs(mTotalDelta))
              mTotalDelta += originalScale.z - mTarget.localScale.z;
            else
              mTotalDelta = 0f;
          }
          else
          {
            mTotalDelta = 0f;
          }
          break;
      }
    }
  }
}
