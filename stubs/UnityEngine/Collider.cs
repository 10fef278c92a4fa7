// Stand-in for UnityEngine's colliders (Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider with its Mesh,
// Collider2D, BoxCollider2D): world shapes that Physics tests; a sphere or capsule is a segment with a radius.
using System;

namespace UnityEngine
{
	public class Collider : Component
	{
		bool m_Enabled = true;
		bool m_IsTrigger;

		public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
		public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }

		public Bounds bounds
		{
			get
			{
				if (Segment(out Vector3 a, out Vector3 b, out float r))
				{
					var bounds = new Bounds(a, Vector3.one * (2f * r));
					bounds.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
					return bounds;
				}
				if (!Box(out Vector3 c, out Quaternion q, out Vector3 h))
					return new Bounds(transform.position, Vector3.zero);
				Vector3 x = q * new Vector3(h.x, 0f, 0f), y = q * new Vector3(0f, h.y, 0f), z = q * new Vector3(0f, 0f, h.z);
				return new Bounds(c, 2f * new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x),
					Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z)));
			}
		}

		// A sphere or capsule: the world segment a-b and the radius around it.
		internal virtual bool Segment(out Vector3 a, out Vector3 b, out float radius) { a = b = Vector3.zero; radius = 0f; return false; }

		// A box: world centre, rotation and half size.
		internal virtual bool Box(out Vector3 center, out Quaternion rotation, out Vector3 half) { center = half = Vector3.zero; rotation = Quaternion.identity; return false; }

		internal bool HasShape { get { return Segment(out _, out _, out _) || Box(out _, out _, out _); } }

		// Signed distance from p to the surface (negative inside), with the nearest surface point and the outward normal there.
		internal float Nearest(Vector3 p, out Vector3 point, out Vector3 normal)
		{
			if (Segment(out Vector3 a, out Vector3 b, out float r))
			{
				Vector3 s = Physics.ClosestOnSegment(a, b, p), v = p - s;
				float len = v.magnitude;
				normal = len > 1e-6f ? v / len : Vector3.up;
				point = s + normal * r;
				return len - r;
			}
			if (!Box(out Vector3 c, out Quaternion q, out Vector3 h))
			{
				point = p;
				normal = Vector3.up;
				return float.PositiveInfinity;
			}
			Vector3 l = Quaternion.Inverse(q) * (p - c);
			var clamped = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
			Vector3 d = l - clamped;
			float dist = d.magnitude;
			if (dist > 1e-5f)
			{
				point = c + q * clamped;
				normal = q * (d / dist);
				return dist;
			}
			// inside (or on) the box: leave through the nearest face
			int axis = 0;
			float best = float.NegativeInfinity;
			for (int i = 0; i < 3; i++)
			{
				float gap = Math.Abs(Get(l, i)) - Get(h, i);
				if (gap > best)
				{
					best = gap;
					axis = i;
				}
			}
			float sign = Get(l, axis) < 0f ? -1f : 1f;
			Vector3 n = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
			point = c + q * (l + n * (sign * Get(h, axis) - Get(l, axis)));
			normal = q * (n * sign);
			return best;
		}

		static float Get(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }

		internal static float MaxScale(Vector3 s) { return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
	}

	public class BoxCollider : Collider
	{
		Vector3 m_Center = Vector3.zero;
		Vector3 m_Size = Vector3.one;

		public Vector3 center { get { return m_Center; } set { m_Center = value; } }
		public Vector3 size { get { return m_Size; } set { m_Size = value; } }

		internal override bool Box(out Vector3 c, out Quaternion rotation, out Vector3 half)
		{
			Vector3 s = transform.lossyScale;
			c = transform.TransformPoint(m_Center);
			rotation = transform.rotation;
			half = Vector3.Scale(m_Size * 0.5f, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
			return true;
		}
	}

	public class SphereCollider : Collider
	{
		Vector3 m_Center = Vector3.zero;
		float m_Radius = 0.5f;

		public Vector3 center { get { return m_Center; } set { m_Center = value; } }
		public float radius { get { return m_Radius; } set { m_Radius = value; } }

		internal override bool Segment(out Vector3 a, out Vector3 b, out float r)
		{
			a = b = transform.TransformPoint(m_Center);
			r = m_Radius * MaxScale(transform.lossyScale);
			return true;
		}
	}

	public class CapsuleCollider : Collider
	{
		Vector3 m_Center = Vector3.zero;
		float m_Radius = 0.5f;
		internal float m_Height = 2f;
		internal int m_Direction = 1;

		public Vector3 center { get { return m_Center; } set { m_Center = value; } }
		public float radius { get { return m_Radius; } set { m_Radius = value; } }

		internal override bool Segment(out Vector3 a, out Vector3 b, out float r)
		{
			Vector3 s = transform.lossyScale;
			float along = m_Direction == 0 ? s.x : m_Direction == 1 ? s.y : s.z;
			float across = m_Direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : m_Direction == 1 ? Math.Max(Math.Abs(s.x), Math.Abs(s.z)) : Math.Max(Math.Abs(s.x), Math.Abs(s.y));
			r = m_Radius * across;
			float half = Math.Max(m_Height * 0.5f * Math.Abs(along) - r, 0f);
			Vector3 axis = transform.rotation * (m_Direction == 0 ? Vector3.right : m_Direction == 1 ? Vector3.up : Vector3.forward);
			Vector3 c = transform.TransformPoint(m_Center);
			a = c - axis * half;
			b = c + axis * half;
			return true;
		}
	}

	// A holder: without mesh data it has no shape, and its bounds are empty at the object's position.
	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
	}

	public sealed class Mesh : Object
	{
		// its local box: with no mesh data, empty at the origin
		public Bounds bounds { get { return new Bounds(Vector3.zero, Vector3.zero); } }

		public void RecalculateBounds() { }
	}

	public class Collider2D : Behaviour
	{
		bool m_IsTrigger;

		public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }

		// Whether the two colliders' world rectangles (x, y) overlap.
		public bool IsTouching(Collider2D collider)
		{
			Rect(out Vector2 min, out Vector2 max);
			collider.Rect(out Vector2 otherMin, out Vector2 otherMax);
			return min.x <= otherMax.x && otherMin.x <= max.x && min.y <= otherMax.y && otherMin.y <= max.y;
		}

		internal virtual void Rect(out Vector2 min, out Vector2 max) { min = max = transform.position; }
	}

	public class BoxCollider2D : Collider2D
	{
		Vector2 m_Size = new Vector2(1f, 1f);
		Vector2 m_Offset = Vector2.zero;

		public Vector2 size { get { return m_Size; } set { m_Size = value; } }
		public Vector2 offset { get { return m_Offset; } set { m_Offset = value; } }

		internal override void Rect(out Vector2 min, out Vector2 max)
		{
			Vector2 c = transform.TransformPoint(m_Offset);
			Vector3 s = transform.lossyScale;
			var half = new Vector2(m_Size.x * 0.5f * Math.Abs(s.x), m_Size.y * 0.5f * Math.Abs(s.y));
			min = c - half;
			max = c + half;
		}
	}
}
