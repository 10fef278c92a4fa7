// Stand-in for Unity's textures. Texture2D keeps its pixels; with no image decoder here, LoadImage keeps the file's bytes and reads only the PNG/JPEG header's size (the pixels stay blank), and EncodeToPNG/EncodeToJPG give those bytes back while the pixels are untouched, else a PNG of the pixels (no JPEG encoder is here).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public class Texture : Object
	{
		internal int m_Width, m_Height;

		internal Texture() { }

		public int width { get { return m_Width; } }
		public int height { get { return m_Height; } }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapMode { get; set; }
		public int anisoLevel { get; set; } = 1;
	}

	public class Texture2D : Texture
	{
		Color32[] m_Pixels;
		byte[] m_Encoded;

		internal Texture2D() : this(4, 4) { }
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			this.format = format;
			Allocate(width, height);
		}

		public TextureFormat format { get; private set; }

		void Allocate(int w, int h)
		{
			m_Width = Math.Max(0, w);
			m_Height = Math.Max(0, h);
			m_Pixels = new Color32[m_Width * m_Height];
			m_Encoded = null;
		}

		int Index(int x, int y)
		{
			if (wrapMode == TextureWrapMode.Repeat)
			{
				x = ((x % m_Width) + m_Width) % m_Width;
				y = ((y % m_Height) + m_Height) % m_Height;
			}
			else
			{
				x = Mathf.Clamp(x, 0, m_Width - 1);
				y = Mathf.Clamp(y, 0, m_Height - 1);
			}
			return y * m_Width + x;
		}

		public Color GetPixel(int x, int y) { return m_Pixels.Length == 0 ? new Color(0f, 0f, 0f, 0f) : (Color)m_Pixels[Index(x, y)]; }

		public void SetPixel(int x, int y, Color color)
		{
			if (m_Pixels.Length == 0)
				return;
			m_Pixels[Index(x, y)] = color;
			m_Encoded = null;
		}

		public Color GetPixelBilinear(float u, float v)
		{
			float x = u * m_Width - 0.5f, y = v * m_Height - 0.5f;
			int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
			float tx = x - x0, ty = y - y0;
			Color bottom = Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
			Color top = Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
			return Lerp(bottom, top, ty);
		}

		static Color Lerp(Color a, Color b, float t)
		{
			return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
		}

		public Color[] GetPixels() { return Array.ConvertAll(m_Pixels, p => (Color)p); }
		public Color32[] GetPixels32() { return (Color32[])m_Pixels.Clone(); }
		public void SetPixels(Color[] colors) { SetPixels32(Array.ConvertAll(colors, c => (Color32)c)); }

		public void SetPixels32(Color32[] colors)
		{
			if (colors.Length != m_Pixels.Length)
				throw new ArgumentException("Texture2D.SetPixels32: array size " + colors.Length + " does not match texture size " + m_Pixels.Length);
			Array.Copy(colors, m_Pixels, colors.Length);
			m_Encoded = null;
		}

		public bool Resize(int width, int height)
		{
			Allocate(width, height);
			return true;
		}

		public void Apply() { }

		public byte[] GetRawTextureData()
		{
			var raw = new byte[m_Pixels.Length * 4];
			for (int i = 0; i < m_Pixels.Length; i++)
			{
				raw[i * 4] = m_Pixels[i].r;
				raw[i * 4 + 1] = m_Pixels[i].g;
				raw[i * 4 + 2] = m_Pixels[i].b;
				raw[i * 4 + 3] = m_Pixels[i].a;
			}
			return raw;
		}

		public bool LoadImage(byte[] data)
		{
			if (data == null || !ReadSize(data, out int w, out int h))
				return false;
			Allocate(w, h);
			m_Encoded = (byte[])data.Clone();
			return true;
		}

		static bool ReadSize(byte[] d, out int w, out int h)
		{
			w = h = 0;
			if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
			{
				w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
				h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
				return w > 0 && h > 0;
			}
			if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
				return false;
			// JPEG: walk the segments to the first start-of-frame marker.
			for (int i = 2; i + 9 < d.Length;)
			{
				if (d[i] != 0xFF)
					return false;
				byte marker = d[i + 1];
				int length = d[i + 2] << 8 | d[i + 3];
				if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
				{
					h = d[i + 5] << 8 | d[i + 6];
					w = d[i + 7] << 8 | d[i + 8];
					return w > 0 && h > 0;
				}
				i += 2 + length;
			}
			return false;
		}

		public byte[] EncodeToPNG() { return m_Encoded != null ? (byte[])m_Encoded.Clone() : Png(); }
		public byte[] EncodeToJPG() { return EncodeToPNG(); }
		public byte[] EncodeToJPG(int quality) { return EncodeToPNG(); }

		byte[] Png()
		{
			using (var png = new MemoryStream())
			{
				png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, 0, 8);
				var header = new MemoryStream();
				WriteInt(header, m_Width);
				WriteInt(header, m_Height);
				header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
				Chunk(png, "IHDR", header.ToArray());
				var raw = new MemoryStream();
				using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
					for (int y = m_Height - 1; y >= 0; y--)
					{
						z.WriteByte(0);
						for (int x = 0; x < m_Width; x++)
						{
							Color32 p = m_Pixels[y * m_Width + x];
							z.Write(new[] { p.r, p.g, p.b, p.a }, 0, 4);
						}
					}
				Chunk(png, "IDAT", raw.ToArray());
				Chunk(png, "IEND", new byte[0]);
				return png.ToArray();
			}
		}

		static void WriteInt(Stream s, int v)
		{
			s.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }, 0, 4);
		}

		static void Chunk(Stream s, string type, byte[] data)
		{
			WriteInt(s, data.Length);
			byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
			s.Write(typeBytes, 0, 4);
			s.Write(data, 0, data.Length);
			uint crc = 0xFFFFFFFF;
			foreach (byte[] part in new[] { typeBytes, data })
				foreach (byte b in part)
				{
					crc ^= b;
					for (int k = 0; k < 8; k++)
						crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
				}
			WriteInt(s, (int)~crc);
		}

		internal override Object CloneAsset()
		{
			var copy = (Texture2D)base.CloneAsset();
			copy.m_Pixels = (Color32[])m_Pixels.Clone();
			return copy;
		}
	}

	public class RenderTexture : Texture
	{
		internal RenderTexture() : this(256, 256, 24) { }

		public RenderTexture(int width, int height, int depth)
		{
			m_Width = width;
			m_Height = height;
		}

		public int antiAliasing { get; set; } = 1;
		public RenderTextureFormat format { get; set; }
		public bool generateMips { get; set; }
		public bool useMipMap { get; set; }
		public bool Create() { return true; }
	}

	public class Cubemap : Texture
	{
		internal Cubemap() { }
	}
}
