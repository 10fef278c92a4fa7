using UnityEngine;
using System.Collections.Generic;

public static class GameObjectExtensions
{
  /// <summary>
  /// Finds game objects with the given tags in the children of the GameObject
  /// </summary>
  /// <param name="val">The GameObject to search in</param>
  /// <param name="tags">The list of string tags to use when searching</param>
  /// <returns>The list of game objects found with the given tags</returns>
  public static List<GameObject> GetTaggedInChildren(this GameObject val, params string[] tags)
  {
    List<GameObject> ret = new List<GameObject>();
    // A null object, null tags or empty tags return an empty list instead of throwing.
    if (val == null || tags == null || tags.Length == 0)
    {
      return ret;
    }
    // Includes the object itself. Inactive children are skipped by this overload.
    foreach (Transform childTransform in val.GetComponentsInChildren<Transform>())
    {
      GameObject child = childTransform.gameObject;
      for (int i = 0; i < tags.Length; ++i)
      {
        if (child.CompareTag(tags[i]))
        {
          ret.Add(child);
          // Stops at the first matching tag so an object is added only once.
          break;
        }
      }
    }
    return ret;
  }
  /// <summary>
  /// Finds components with the given tags in the children of the GameObject
  /// </summary>
  /// <param name="val">The GameObject to search in</param>
  /// <param name="tags">The list of string tags to use when searching</param>
  /// <returns>The list of components found with the given tags</returns>
  public static List<T> GetTaggedInChildren<T>(this GameObject val, params string[] tags) where T : Component
  {
    List<T> ret = new List<T>();
    if (val == null || tags == null || tags.Length == 0)
    {
      return ret;
    }
    // Only objects carrying a T are checked. Several T components on one object are each added.
    foreach (T child in val.GetComponentsInChildren<T>())
    {
      for (int i = 0; i < tags.Length; ++i)
      {
        if (child.CompareTag(tags[i]))
        {
          ret.Add(child);
          break;
        }
      }
    }
    return ret;
  }
}
