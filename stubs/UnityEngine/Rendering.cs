// Stand-in for Unity's rendering: cameras, renderers, materials, shaders and sprites hold values and draw nothing; Camera converts points with plain projection math.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Camera : Behaviour
	{
		public static Camera main
		{
			get
			{
				foreach (GameObject go in PlayerLoop.LiveObjects())
					if (go.activeInHierarchy && go.CompareTag("MainCamera") && go.GetComponent<Camera>() is Camera cam && cam.enabled)
						return cam;
				return null;
			}
		}

		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Color;
		public RenderTexture targetTexture { get; set; }

		float PixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
		float PixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

		// Half the view's height and width at one unit in front of the camera (perspective), or in world units (orthographic).
		Vector2 HalfExtents()
		{
			float aspect = PixelHeight > 0f ? PixelWidth / PixelHeight : 1f;
			float h = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			return new Vector2(h * aspect, h);
		}

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			Vector2 half = HalfExtents();
			float scale = orthographic ? 1f : (local.z != 0f ? 1f / local.z : 0f);
			return new Vector3(0.5f + 0.5f * local.x * scale / half.x, 0.5f + 0.5f * local.y * scale / half.y, local.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = WorldToViewportPoint(position);
			return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
		}

		public Vector3 ViewportToWorldPoint(Vector3 v)
		{
			Vector2 half = HalfExtents();
			float scale = orthographic ? 1f : v.z;
			var local = new Vector3((v.x - 0.5f) * 2f * half.x * scale, (v.y - 0.5f) * 2f * half.y * scale, v.z);
			return transform.position + transform.rotation * local;
		}

		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			return ViewportToWorldPoint(new Vector3(position.x / PixelWidth, position.y / PixelHeight, position.z));
		}

		public Ray ScreenPointToRay(Vector3 position)
		{
			var v = new Vector3(position.x / PixelWidth, position.y / PixelHeight, nearClipPlane);
			Vector3 origin = ViewportToWorldPoint(v);
			Vector3 direction = orthographic ? transform.forward : ViewportToWorldPoint(new Vector3(v.x, v.y, 1f)) - transform.position;
			return new Ray(origin, direction);
		}
	}

	// A renderer with no materials set holds one default material, as an imported model gives it.
	public class Renderer : Component
	{
		Material[] m_Materials;
		[NonSerialized] bool m_OwnsMaterials;

		public bool enabled { get; set; } = true;
		public int sortingOrder { get; set; }
		public int sortingLayerID { get; set; }
		public string sortingLayerName { get; set; } = "Default";

		Material[] Shared()
		{
			return m_Materials ?? (m_Materials = new[] { new Material(Shader.Find("Standard")) { name = "Default-Material" } });
		}

		void Own()
		{
			if (m_OwnsMaterials)
				return;
			m_Materials = Shared().Select(m => m == null ? null : (Material)m.CloneAsset()).ToArray();
			foreach (Material m in m_Materials.Where(m => m != null))
				m.name = m.name.Replace("(Clone)", "") + " (Instance)";
			m_OwnsMaterials = true;
		}

		public Material sharedMaterial
		{
			get { return Shared().FirstOrDefault(); }
			set { SetMaterials(new[] { value }, false); }
		}

		public Material material
		{
			get { Own(); return m_Materials.FirstOrDefault(); }
			set { SetMaterials(new[] { value }, true); }
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])Shared().Clone(); }
			set { SetMaterials(value, false); }
		}

		public Material[] materials
		{
			get { Own(); return (Material[])m_Materials.Clone(); }
			set { SetMaterials(value, true); }
		}

		void SetMaterials(Material[] value, bool own)
		{
			m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
			m_OwnsMaterials = own;
		}

		internal virtual Bounds LocalBounds { get { return new Bounds(Vector3.zero, Vector3.one); } }

		// The world-space box around the local bounds (a unit cube, or the sprite's box).
		public Bounds bounds
		{
			get
			{
				Bounds local = LocalBounds;
				Vector3 min = local.min, max = local.max;
				var world = new Bounds(transform.TransformPoint(min), Vector3.zero);
				for (int i = 1; i < 8; i++)
					world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
				return world;
			}
		}
	}

	public class MeshRenderer : Renderer { }
	public class SkinnedMeshRenderer : Renderer { }

	public class SpriteRenderer : Renderer
	{
		public Sprite sprite { get; set; }
		public Color color { get; set; } = Color.white;

		internal override Bounds LocalBounds { get { return sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero); } }
	}

	public class LineRenderer : Renderer
	{
		Vector3[] m_Positions = new Vector3[0];

		public void SetVertexCount(int count) { Array.Resize(ref m_Positions, Math.Max(0, count)); }
		public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }
	}

	public class TextMesh : Component
	{
		public string text { get; set; } = "";
		public int fontSize { get; set; }
		public Color color { get; set; } = Color.white;
	}

	public class Shader : Object
	{
		internal Shader() { }

		// No shaders are here: every name finds a shader of that name.
		public static Shader Find(string name) { return new Shader { name = name }; }
	}

	// A material holds the properties set on it; with no shader sources here, it has every property a caller asks about.
	public class Material : Object
	{
		Dictionary<string, object> m_Properties = new Dictionary<string, object>();

		internal Material() : this(Shader.Find("Standard")) { }
		public Material(Shader shader) { this.shader = shader; }

		public Shader shader { get; set; }
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

		public bool HasProperty(string propertyName) { return true; }
		public void SetColor(string propertyName, Color color) { m_Properties[propertyName] = color; }
		public Color GetColor(string propertyName) { return m_Properties.TryGetValue(propertyName, out object c) && c is Color color ? color : Color.white; }
		public void SetFloat(string propertyName, float value) { m_Properties[propertyName] = value; }
		public void SetTexture(string propertyName, Texture texture) { m_Properties[propertyName] = texture; }
		public Texture GetTexture(string propertyName) { return m_Properties.TryGetValue(propertyName, out object t) ? t as Texture : null; }
		public bool SetPass(int pass) { return true; }

		internal override Object CloneAsset()
		{
			var copy = (Material)base.CloneAsset();
			copy.m_Properties = new Dictionary<string, object>(m_Properties);
			return copy;
		}
	}

	public class Sprite : Object
	{
		const float PixelsPerUnit = 100f;
		Vector2 m_Pivot;

		internal Sprite() : this(new Texture2D(), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)) { }

		Sprite(Texture2D texture, Rect rect, Vector2 pivot)
		{
			this.texture = texture;
			this.rect = rect;
			m_Pivot = pivot;
		}

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite(texture, rect, pivot); }

		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }

		public Bounds bounds
		{
			get
			{
				var size = new Vector3(rect.width / PixelsPerUnit, rect.height / PixelsPerUnit, 0f);
				return new Bounds(new Vector3((0.5f - m_Pivot.x) * size.x, (0.5f - m_Pivot.y) * size.y, 0f), size);
			}
		}
	}

	public static class GL
	{
		public const int LINES = 1;

		public static void Begin(int mode) { }
		public static void Color(Color c) { }
		public static void Vertex3(float x, float y, float z) { }
		public static void End() { }
	}
}
