using UnityEngine;

/// <summary>
/// Extensions for the Unity color structs
/// </summary>
public static class ColorExtensions
{
  /// <summary>
  /// Converts the color to a 6 character long hex encoded string
  /// without the alpha channel
  /// </summary>
  /// <param name="col">The color to convert</param>
  /// <returns>The RGB hex value of the color</returns>
  public static string ToHexStringRGB(this Color col)
  {
    // The Color32 cast scales 0..1 channels to bytes, so (1, 0, 0) gives "FF0000".
    return ToHexStringRGB((Color32)col);
  }

  /// <summary>
  /// Converts the color to a 8 character long hex encoded string
  /// </summary>
  /// <param name="col">The color to convert</param>
  /// <returns>The RGBA hex value of the color</returns>
  public static string ToHexStringRGBA(this Color col)
  {
    return ToHexStringRGBA((Color32)col);
  }

  /// <summary>
  /// Converts the color to a 6 character long hex encoded string
  /// without the alpha channel
  /// </summary>
  /// <param name="col">The color to convert</param>
  /// <returns>The RGB hex value of the color</returns>
  public static string ToHexStringRGB(this Color32 col)
  {
    // The first six characters of the RGBA string are R, G and B.
    return ToHexStringRGBA(col).Substring(0, 6);
  }

  /// <summary>
  /// Converts the color to a 8 character long hex encoded string
  /// </summary>
  /// <param name="col">The color to convert</param>
  /// <returns>The RGBA hex value of the color</returns>
  public static string ToHexStringRGBA(this Color32 col)
  {
    string ret = string.Empty;
    // X2 gives two uppercase digits per channel; a value of 10 gives "0A".
    ret += col.r.ToString("X2");
    ret += col.g.ToString("X2");
    ret += col.b.ToString("X2");
    ret += col.a.ToString("X2");
    return ret;
  }

  /// <summary>
  /// Returns the approximates the final blended image represented in grayscale.
  /// </summary>
  /// <param name="col">The color to convert</param>
  /// <returns>0.0 is solid black. 1.0 is solid white.</returns>
  public static float ToGrayscale(this Color col)
  {
    // Luma weights summing to 0.9999. Alpha is ignored, and the clamp keeps channels above 1
    // within range.
    return Mathf.Clamp01(col.r * 0.2989f +
                          col.g * 0.587f +
                          col.b * 0.114f);
  }

  /// <summary>
  /// Returns the approximates the final blended image represented in grayscale.
  /// </summary>
  /// <param name="col">The color to convert</param>
  /// <returns>0 is solid black. 255 is solid white.</returns>
  public static byte ToGrayscale(this Color32 col)
  {
    // The byte cast truncates instead of rounding.
    return (byte)Mathf.Clamp(((Color)col).ToGrayscale() * 255f, 0f, 255f);
  }
}
