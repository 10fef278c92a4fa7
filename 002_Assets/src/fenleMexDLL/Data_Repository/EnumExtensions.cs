using System;
using System.Runtime.InteropServices;

/// <summary>
/// Extension methods for enumerator values
/// </summary>
public static class EnumExtensions
{
  /// <summary>
  /// Converts the integer value to the typed enumerator
  /// </summary>
  /// <typeparam name="T">The enumerator type</typeparam>
  /// <param name="p_nValue">The integer value to search for</param>
  /// <param name="p_Default">The value to return if the int value is not found inside of the enumerator</param>
  /// <returns>The value that was found inside of the enumerator or default value</returns>
  public static T FindEnum<T>(this int p_nValue, [Optional] T p_Default) where T : struct
  {
    // Unboxing with (int) requires T to have an int underlying type. Other underlying types throw.
    var values = Enum.GetValues(typeof(T));
    foreach (var v in values)
    {
      // Only defined values match; an int that is not a declared member returns p_Default.
      if (((int)v) == p_nValue)
      {
        return (T)Enum.ToObject(typeof(T), p_nValue);
      }
    }
    // p_Default is default(T) when the argument is omitted.
    return p_Default;
  }

  /// <summary>
  /// Converts the integer value to the typed enumerator
  /// </summary>
  /// <typeparam name="T">The type of enumerator</typeparam>
  /// <param name="p_nValue">The integer value to search for</param>
  /// <param name="p_Enum">The resulting enumerator value if found</param>
  /// <param name="p_Default">The default value to use if the search fails</param>
  /// <returns>True if the value was found, false otherwise</returns>
  public static bool TryFindEnum<T>(this int p_nValue, out T p_Enum, [Optional] T p_Default) where T : struct
  {
    var values = Enum.GetValues(typeof(T));
    foreach (var v in values)
    {
      if (((int)v) == p_nValue)
      {
        p_Enum = (T)Enum.ToObject(typeof(T), p_nValue);
        return true;
      }
    }
    // p_Enum is always assigned, even on failure.
    p_Enum = p_Default;
    return false;
  }

  /// <summary>
  /// Converts the string value to the typed enumerator
  /// </summary>
  /// <typeparam name="T">The type of enumerator</typeparam>
  /// <param name="p_strText">The string value to search for</param>
  /// <param name="p_Default">The default value to use if the search fails</param>
  /// <returns>The enumerator value or the default value if not found</returns>
  public static T ParseEnum<T>(this string p_strText, [Optional] T p_Default) where T : struct
  {
    if (string.IsNullOrEmpty(p_strText))
    {
      return p_Default;
    }
    // Spaces are removed so "Some Value" matches SomeValue. Matching ignores case.
    if (p_strText.Contains(" "))
    {
      p_strText = p_strText.Replace(" ", string.Empty);
    }

    // Enum.Parse also accepts numeric strings, including undeclared ones, and comma lists. Any
    // parse failure returns p_Default.
    try { return (T)Enum.Parse(typeof(T), p_strText, true); }
    catch { return p_Default; }
  }

  /// <summary>
  /// Converts the string value to the typed enumerator
  /// </summary>
  /// <typeparam name="T">The enumeratior type</typeparam>
  /// <param name="p_strText">The string value to search for</param>
  /// <param name="p_Enum">The resulting enumerator value if found</param>
  /// <param name="p_Default">The default value to use if the search fails</param>
  /// <returns>True if the search succeeded, false otherwise</returns>
  public static bool TryParseEnum<T>(this string p_strText, out T p_Enum, [Optional] T p_Default) where T : struct
  {
    if (string.IsNullOrEmpty(p_strText))
    {
      p_Enum = p_Default;
      return false;
    }

    if (p_strText.Contains(" "))
    {
      p_strText = p_strText.Replace(" ", string.Empty);
    }

    try
    {
      // Same parsing rules as ParseEnum. False means p_Enum holds p_Default.
      p_Enum = (T)Enum.Parse(typeof(T), p_strText, true);
      return true;
    }
    catch
    {
      p_Enum = p_Default;
      return false;
    }
  }
}
