// Stand-in for the TextureScale utility: resizes a Texture2D's pixels with bilinear filtering.
using UnityEngine;

public class TextureScale
{
	public static void Downsize(ref Texture2D tex, int newWidth, int newHeight)
	{
		int width = tex.width, height = tex.height;
		if (width <= newWidth && height <= newHeight)
			return;
		Color[] source = tex.GetPixels();
		var scaled = new Color[newWidth * newHeight];
		float ratioX = (float)width / newWidth, ratioY = (float)height / newHeight;
		for (int y = 0; y < newHeight; y++)
		{
			float sy = Mathf.Clamp((y + 0.5f) * ratioY - 0.5f, 0f, height - 1);
			int y0 = (int)sy, y1 = Mathf.Min(y0 + 1, height - 1);
			float fy = sy - y0;
			for (int x = 0; x < newWidth; x++)
			{
				float sx = Mathf.Clamp((x + 0.5f) * ratioX - 0.5f, 0f, width - 1);
				int x0 = (int)sx, x1 = Mathf.Min(x0 + 1, width - 1);
				float fx = sx - x0;
				scaled[y * newWidth + x] = Blend(Blend(source[y0 * width + x0], source[y0 * width + x1], fx), Blend(source[y1 * width + x0], source[y1 * width + x1], fx), fy);
			}
		}
		tex.Resize(newWidth, newHeight);
		tex.SetPixels(scaled);
		tex.Apply();
	}

	static Color Blend(Color a, Color b, float t)
	{
		return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
	}
}
