namespace StandaloneEditor
{
  // The editor's interaction modes; SettingsMenu cycles None, Position, Rotation (and Scale in the playfield editor)
  // with (int + 1) % 4 or % 3. Move is the selection mode itself: with no gizmo shown, a piece is dragged directly.
  public enum GizmoType
  {
    None = 0,
    Move = None,
    Position,
    Rotation,
    Scale
  }

  public enum GizmoAxis
  {
    X,
    Y,
    Z
  }

  // Which component of a drag drives a handle.
  public enum GizmoControl
  {
    Horizontal,
    Vertical,
    Both
  }
}
