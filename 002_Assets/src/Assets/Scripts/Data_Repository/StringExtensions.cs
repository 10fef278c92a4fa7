using UnityEngine;
using System.Linq;

/// <summary>
/// Extension methods for strings
/// </summary>
public static class StringExtensions
{
  /// <summary>
  /// Converts a hex encoded color string into a UnityEngine.Color value
  /// Leading zeros are not required nor <see cref="UnityEngine.Color32"/>
  /// interpolation
  /// </summary>
  /// <param name="val">The hex encoded string that should represent a color</param>
  /// <param name="defaultValue">If the hex encoded value could not be parsed use this
  /// Default value. The last byte of the of color will always default to 255</param>
  /// <returns>The Unity formatted color from the given string</returns>
  public static UnityEngine.Color Parse(this string val, UnityEngine.Color defaultValue = new UnityEngine.Color())
  {
    // Leading spaces and '#' are stripped, so "#FF8000" gives r 255, g 128, b 0, a 255.
    string newVal = val.TrimStart(' ', '#').ToUpper();
    // Channels not present keep the default's values. Alpha is 255 unless eight digits are given.
    Color32 colorTemp = defaultValue;
    colorTemp.a = 255;
    try
    {
      if (newVal.Length >= 2)
      {
        // Non-hex text throws. Channels parsed before the failure are kept and the rest stay at
        // the default.
        colorTemp.r = byte.Parse(newVal.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
      }
      // Odd lengths ignore the trailing digit; "FFF" sets only red.
      if (newVal.Length >= 4)
      {
        colorTemp.g = byte.Parse(newVal.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
      }
      if (newVal.Length >= 6)
      {
        colorTemp.b = byte.Parse(newVal.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
      }
      if (newVal.Length >= 8)
      {
        colorTemp.a = byte.Parse(newVal.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
      }
      return colorTemp;
    }
    catch(System.Exception e)
    {
      Debug.LogWarning("Exception parsing color string: " + val + " --> " + e.Message);
      return colorTemp;
    }
  }

  /// <summary>
  /// Parses the given string into a VersionNumber instance
  /// </summary>
  /// <param name="val">The string to parse</param>
  /// <param name="defaultValue">The default value to use if conversion fails</param>
  /// <returns>The parsed VersionNumber instance</returns>
  public static VersionNumber Parse(this string val, VersionNumber defaultValue = null)
  {
    VersionNumber temp;
    // Returns defaultValue, null unless given, when the text cannot be parsed.
    if (VersionNumber.TryParse(val, out temp))
    {
      return temp;
    }
    return defaultValue;
  }

  /// <summary>
  /// Converts a string that should be a numeric value into the float equivalent and
  /// returns the default value if it could not convert.
  /// </summary>
  /// <param name="val">The string that should be numeric</param>
  /// <param name="defaultValue">The default value to use if the conversion failed</param>
  /// <returns>The value of val if successful or defaultValue if not</returns>
  public static float Parse(this string val, float defaultValue = 0.0f)
  {
    float temp;
    // TryParse uses the current culture. Null or unparsable text returns defaultValue.
    if (float.TryParse(val, out temp))
    {
      return temp;
    }
    return defaultValue;
  }

  /// <summary>
  /// Converts a string that should be a numeric value into the double equivalent and
  /// returns the default value if it could not convert.
  /// </summary>
  /// <param name="val">The string that should be numeric</param>
  /// <param name="defaultValue">The default value to use if the conversion failed</param>
  /// <returns>The value of val if successful or defaultValue if not</returns>
  public static double Parse(this string val, double defaultValue = 0.0)
  {
    double temp;
    if (double.TryParse(val, out temp))
    {
      return temp;
    }
    return defaultValue;
  }

  /// <summary>
  /// Converts a string that should be a numeric value into the int equivalent and
  /// returns the default value if it could not convert.
  /// </summary>
  /// <param name="val">The string that should be numeric</param>
  /// <param name="defaultValue">The default value to use if the conversion failed</param>
  /// <returns>The value of val if successful or defaultValue if not</returns>
  public static int Parse(this string val, int defaultValue = 0)
  {
    int temp;
    if (int.TryParse(val, out temp))
    {
      return temp;
    }
    return defaultValue;
  }

  /// <summary>
  /// Converts a string that should be a numeric value into the uint equivalent and
  /// returns the default value if it could not convert.
  /// </summary>
  /// <param name="val">The string that should be numeric</param>
  /// <param name="defaultValue">The default value to use if the conversion failed</param>
  /// <returns>The value of val if successful or defaultValue if not</returns>
  public static uint Parse(this string val, uint defaultValue = 0)
  {
    // Negative or out-of-range text fails and returns defaultValue.
    uint temp;
    if (uint.TryParse(val, out temp))
    {
      return temp;
    }
    return defaultValue;
  }

  /// <summary>
  /// Checks whether or not a character is contained inside a string
  /// </summary>
  /// <param name="val">The string to check</param>
  /// <param name="test">The character to search for</param>
  /// <returns>True if the character exists inside the string</returns>
  public static bool Contains(this string val, char test)
  {
    // Copies the string into a new array for every call.
    return val.ToCharArray().Contains(test);
  }

  public static string RemoveEscapeSequences(this string val, bool singleToDoubleSlash = true)
  {
    string tempVal = val;
    try
    {
      // Real control characters are removed first, then backslash escape pairs collapse to their
      // letter. A double quote becomes two single quotes.
      tempVal = val.Replace("\a", string.Empty)  // Bell (alert)
                     .Replace("\b", string.Empty)  // Backspace
                     .Replace("\f", string.Empty)  // Form feed
                     .Replace("\n", string.Empty)  // New line
                     .Replace("\r", string.Empty)  // Carriage return
                     .Replace("\t", string.Empty)  // Horizontal tab
                     .Replace("\v", string.Empty)  // Vertical tab
                     .Replace("\'", "'")           // Single quote
                     .Replace("\"", "''")          // Double quote
                     .Replace("\\a", "a")          // Escaped Bell
                     .Replace("\\b", "b")          // Escaped Backspace
                     .Replace("\\f", "f")          // Escaped Form feed
                     .Replace("\\n", "n")          // Escaped New line
                     .Replace("\\r", "r")          // Escaped Carriage return
                     .Replace("\\t", "t")          // Escaped Horizontal tab
                     .Replace("\\v", "v")          // Escaped Vertical tab
                     .Replace("\\'", "'")          // Escaped Single quote
                     .Replace("\\\"", "''")        // Escaped Double quote
      ;
      // True doubles every remaining backslash, so \x becomes \\x; false halves each doubled pair.
      if (singleToDoubleSlash)
      {
        tempVal = tempVal.Replace("\\", "\\\\");
      }
      else
      {
        tempVal = tempVal.Replace("\\\\", "\\");
      }
    }
    catch(System.Exception)
    {
      // Only a null val throws here, and it yields an empty string.
      Debug.LogWarning("val is empty!");
      return string.Empty;
    }
    return tempVal;
  }
}
