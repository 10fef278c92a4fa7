using UnityEngine;

/// <summary>
/// Extension methods for the Unity transform objects
/// </summary>
public static class TransformExtensions
{
  /// <summary>
  /// Resets the persisted transform values to identity equivalents ignoring
  /// the scaled relative size of the transform.
  /// </summary>
  /// <param name="tran">The tranform to reset</param>
  public static void Reset(this Transform tran)
  {
    // Local values, so the object lands at its parent's origin with the parent's rotation and
    // scale.
    tran.localPosition = Vector3.zero;
    tran.localRotation = Quaternion.identity;
    tran.localScale = Vector3.one;
  }
}
