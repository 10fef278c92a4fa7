// Stand-in for UnityEngine.Physics (with Collision, Collision2D, ContactPoint, RaycastHit): plain rigid bodies, sphere/box/capsule
// overlaps, trigger and collision messages, elastic bounces along the contact normal, ray and sphere casts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public struct ContactPoint
	{
		internal Vector3 m_Point, m_Normal;

		public Vector3 point { get { return m_Point; } }
		public Vector3 normal { get { return m_Normal; } }
	}

	public class Collision
	{
		internal Collider m_Collider;
		internal Rigidbody m_Rigidbody;
		internal ContactPoint[] m_Contacts;
		internal Vector3 m_RelativeVelocity;

		public Collider collider { get { return m_Collider; } }
		public Rigidbody rigidbody { get { return m_Rigidbody; } }
		public GameObject gameObject { get { return m_Rigidbody != null ? m_Rigidbody.gameObject : m_Collider.gameObject; } }
		public Transform transform { get { return gameObject.transform; } }
		public ContactPoint[] contacts { get { return m_Contacts; } }
		public Vector3 relativeVelocity { get { return m_RelativeVelocity; } }
	}

	public class Collision2D
	{
		internal Vector2 m_RelativeVelocity;

		public Vector2 relativeVelocity { get { return m_RelativeVelocity; } }
	}

	public struct RaycastHit
	{
		internal Collider m_Collider;
		internal Vector3 m_Point, m_Normal;
		internal float m_Distance;

		public Collider collider { get { return m_Collider; } }
		public Transform transform { get { return m_Collider == null ? null : (Physics.Body(m_Collider) ?? (Component)m_Collider).transform; } }
		public Vector3 point { get { return m_Point; } }
		public Vector3 normal { get { return m_Normal; } }
		public float distance { get { return m_Distance; } }
	}

	public static class Physics
	{
		internal static readonly Vector3 s_Gravity = new Vector3(0f, -9.81f, 0f);
		const float BounceThreshold = 2f, ContactOffset = 0.001f, MaxMovePerSubstep = 0.1f;
		const int MaxSubsteps = 10, DefaultRaycastLayers = ~(1 << 2);

		class Contact
		{
			public Collider A, B;
			public bool Trigger;
			public Collision ForA, ForB;
		}

		// pairs touching after the last step, keyed by the two colliders
		static Dictionary<(Collider, Collider), Contact> s_Contacts = new Dictionary<(Collider, Collider), Contact>();

		internal static Rigidbody Body(Collider c) { return c.GetComponentInParent<Rigidbody>(); }

		internal static void Step(float dt)
		{
			var colliders = new List<Collider>();
			var bodies = new List<Rigidbody>();
			foreach (GameObject go in PlayerLoop.LiveObjects())
				if (go.activeInHierarchy)
					foreach (Component c in go.m_Components.ToArray())
						if (c is Collider col && col.enabled && col.HasShape)
							colliders.Add(col);
						else if (c is Rigidbody rb)
							bodies.Add(rb);
						else if (c is Rigidbody2D rb2)
							rb2.Step(dt);
			var owner = colliders.ToDictionary(c => c, Body);

			float fastest = 0f;
			foreach (Rigidbody rb in bodies)
			{
				rb.Accelerate(dt);
				if (rb.Awake && !rb.isKinematic)
					fastest = Math.Max(fastest, rb.velocity.magnitude * dt);
			}
			int substeps = Mathf.Clamp(Mathf.CeilToInt(fastest / MaxMovePerSubstep), 1, MaxSubsteps);
			var touching = new Dictionary<(Collider, Collider), Contact>();
			for (int s = 0; s < substeps; s++)
			{
				foreach (Rigidbody rb in bodies)
					rb.Move(dt / substeps);
				for (int i = 0; i < colliders.Count; i++)
					for (int j = i + 1; j < colliders.Count; j++)
						Test(colliders[i], colliders[j], owner[colliders[i]], owner[colliders[j]], touching);
			}
			foreach (Rigidbody rb in bodies)
				rb.CheckSleep(dt);

			// pairs no longer touching: Exit, unless a collider went away or both sides sleep (then Unity sends nothing)
			var ended = new List<Contact>();
			foreach (var kv in s_Contacts)
			{
				if (touching.ContainsKey(kv.Key))
					continue;
				Contact c = kv.Value;
				if (!Live(c.A) || !Live(c.B))
				{
					foreach (Collider side in new[] { c.A, c.B })
						if (Live(side))
							Body(side)?.WakeUp();
					continue;
				}
				Rigidbody ra = Body(c.A), rb = Body(c.B);
				if ((ra == null || !ra.Awake) && (rb == null || !rb.Awake))
					touching[kv.Key] = c;
				else
					ended.Add(c);
			}
			var previous = s_Contacts;
			s_Contacts = touching;
			foreach (var kv in touching.ToArray())
			{
				bool stay = previous.TryGetValue(kv.Key, out Contact old) && old.Trigger == kv.Value.Trigger;
				if (stay && old == kv.Value)
					continue;
				Notify(kv.Value, stay ? "Stay" : "Enter");
			}
			foreach (Contact c in ended)
			{
				c.ForA.m_Contacts = c.ForB.m_Contacts = new ContactPoint[0];
				Notify(c, "Exit");
			}
		}

		static bool Live(Collider c) { return c != null && c.enabled && c.gameObject.activeInHierarchy; }

		static void Test(Collider a, Collider b, Rigidbody ra, Rigidbody rb, Dictionary<(Collider, Collider), Contact> touching)
		{
			if (ra == rb || (ra != null && !ra.Awake && (rb == null || !rb.Awake)) || (rb != null && !rb.Awake && ra == null))
				return;
			bool trigger = a.isTrigger || b.isTrigger;
			if (!trigger && !(ra != null && !ra.isKinematic) && !(rb != null && !rb.isKinematic))
				return;
			if (!Overlap(a, b, out Vector3 n, out float depth, out Vector3 point) || depth < -ContactOffset)
				return;
			var key = (a, b);
			if (!touching.ContainsKey(key))
			{
				Vector3 relative = (ra != null ? ra.velocity : Vector3.zero) - (rb != null ? rb.velocity : Vector3.zero);
				touching[key] = new Contact
				{
					A = a, B = b, Trigger = trigger,
					ForA = new Collision { m_Collider = b, m_Rigidbody = rb, m_RelativeVelocity = -relative, m_Contacts = new[] { new ContactPoint { m_Point = point, m_Normal = -n } } },
					ForB = new Collision { m_Collider = a, m_Rigidbody = ra, m_RelativeVelocity = relative, m_Contacts = new[] { new ContactPoint { m_Point = point, m_Normal = n } } }
				};
			}
			if (!trigger)
				Resolve(ra, rb, n, depth);
		}

		// Pushes the bodies apart along n (from a to b) and bounces them: elastic when they meet at Unity's bounce threshold or faster.
		// A sleeping body struck by a calm one stays put, as does a kinematic or frozen one.
		static void Resolve(Rigidbody ra, Rigidbody rb, Vector3 n, float depth)
		{
			float ia = ra == null || (!ra.Awake && (rb == null || rb.m_Calm)) ? 0f : ra.InverseMass;
			float ib = rb == null || (!rb.Awake && (ra == null || ra.m_Calm)) ? 0f : rb.InverseMass;
			if (ia + ib <= 0f)
				return;
			Vector3 va = ra != null ? ra.velocity : Vector3.zero, vb = rb != null ? rb.velocity : Vector3.zero;
			float approach = Vector3.Dot(vb - va, n);
			float impulse = approach < 0f ? -(approach <= -BounceThreshold ? 2f : 1f) * approach / (ia + ib) : 0f;
			float push = Math.Max(depth, 0f) / (ia + ib);
			if (ia > 0f)
				ra.Push(-n * (push * ia), -n * (impulse * ia));
			if (ib > 0f)
				rb.Push(n * (push * ib), n * (impulse * ib));
		}

		static void Notify(Contact c, string phase)
		{
			string message = (c.Trigger ? "OnTrigger" : "OnCollision") + phase;
			Send(c.A, message, c.Trigger ? (object)c.B : c.ForA);
			Send(c.B, message, c.Trigger ? (object)c.A : c.ForB);
		}

		// to the collider's object and, when the collider sits on a child, to its rigidbody's object; disabled behaviours too, as Unity
		static void Send(Collider c, string message, object arg)
		{
			if (c == null)
				return;
			Rigidbody body = Body(c);
			foreach (GameObject go in body != null && body.gameObject != c.gameObject ? new[] { c.gameObject, body.gameObject } : new[] { c.gameObject })
				foreach (Component mb in go.m_Components.ToArray())
					if (mb is MonoBehaviour && !mb.m_Destroyed && go.activeInHierarchy)
						PlayerLoop.Send(mb, message, arg);
		}

		// ---- shapes ----

		internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
		{
			Vector3 ab = b - a;
			float len2 = ab.sqrMagnitude;
			return len2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
		}

		// Whether a and b touch: the normal from a towards b, how deep they overlap (negative: the gap) and a contact point.
		static bool Overlap(Collider a, Collider b, out Vector3 normal, out float depth, out Vector3 point)
		{
			if (a.Segment(out Vector3 a0, out Vector3 a1, out float ar))
			{
				Vector3 pa = NearestOnSegment(a0, a1, b);
				depth = ar - b.Nearest(pa, out point, out Vector3 outward);
				normal = -outward;
				return depth >= -ContactOffset;
			}
			if (b.Segment(out _, out _, out _))
			{
				bool hit = Overlap(b, a, out normal, out depth, out point);
				normal = -normal;
				return hit;
			}
			return BoxBox(a, b, out normal, out depth, out point);
		}

		// the point of segment a-b nearest to the collider: exact against a segment, a few alternations against a box
		static Vector3 NearestOnSegment(Vector3 a, Vector3 b, Collider other)
		{
			if (other.Segment(out Vector3 c, out Vector3 d, out _))
				return ClosestSegmentSegment(a, b, c, d);
			other.Box(out Vector3 center, out _, out _);
			Vector3 p = ClosestOnSegment(a, b, center);
			for (int i = 0; i < 4; i++)
			{
				other.Nearest(p, out Vector3 q, out _);
				p = ClosestOnSegment(a, b, q);
			}
			return p;
		}

		// the point of p1-q1 nearest to segment p2-q2 (Ericson, Real-Time Collision Detection 5.1.9)
		static Vector3 ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
		{
			Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
			float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r), s, t;
			if (a < 1e-12f)
				return p1;
			float c = Vector3.Dot(d1, r);
			if (e < 1e-12f)
				s = Mathf.Clamp01(-c / a);
			else
			{
				float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
				s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
				t = (b * s + f) / e;
				if (t < 0f)
					s = Mathf.Clamp01(-c / a);
				else if (t > 1f)
					s = Mathf.Clamp01((b - c) / a);
			}
			return p1 + d1 * s;
		}

		// separating axis test of two oriented boxes; the normal is the axis of least overlap
		static bool BoxBox(Collider a, Collider b, out Vector3 normal, out float depth, out Vector3 point)
		{
			a.Box(out Vector3 ca, out Quaternion qa, out Vector3 ha);
			b.Box(out Vector3 cb, out Quaternion qb, out Vector3 hb);
			Vector3[] ax = { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward };
			Vector3[] bx = { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
			var axes = new List<Vector3>(ax.Concat(bx));
			foreach (Vector3 u in ax)
				foreach (Vector3 v in bx)
					axes.Add(Vector3.Cross(u, v));
			Vector3 d = cb - ca;
			normal = Vector3.up;
			depth = float.PositiveInfinity;
			float extentA = 0f;
			foreach (Vector3 raw in axes)
			{
				if (raw.sqrMagnitude < 1e-8f)
					continue;
				Vector3 l = raw.normalized;
				float ra = Radius(l, ax, ha), rb = Radius(l, bx, hb), dist = Vector3.Dot(d, l);
				float overlap = ra + rb - Math.Abs(dist);
				if (overlap < depth)
				{
					depth = overlap;
					normal = dist < 0f ? -l : l;
					extentA = ra;
				}
			}
			point = ca + normal * (extentA - depth * 0.5f);
			return depth >= -ContactOffset;
		}

		static float Radius(Vector3 l, Vector3[] axes, Vector3 half)
		{
			return Math.Abs(Vector3.Dot(l, axes[0])) * half.x + Math.Abs(Vector3.Dot(l, axes[1])) * half.y + Math.Abs(Vector3.Dot(l, axes[2])) * half.z;
		}

		// ---- queries (Unity's defaults: triggers are hit; casts skip the Ignore Raycast layer, overlaps take every layer) ----

		static IEnumerable<Collider> Colliders(int layerMask)
		{
			foreach (GameObject go in PlayerLoop.LiveObjects())
				if (go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
					foreach (Component c in go.m_Components.ToArray())
						if (c is Collider col && col.enabled && col.HasShape)
							yield return col;
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return SphereCast(ray.origin, 0f, ray.direction, out hitInfo, float.PositiveInfinity); }

		public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = default(RaycastHit);
			bool found = false;
			foreach (Collider c in Colliders(DefaultRaycastLayers))
				if (Cast(c, origin, radius, direction.normalized, maxDistance, out RaycastHit hit) && hit.m_Distance > 0f && (!found || hit.m_Distance < hitInfo.m_Distance))
				{
					hitInfo = hit;
					found = true;
				}
			return found;
		}

		// every collider along the way, unordered as in Unity; one that the sphere already overlaps at the start is hit at distance 0,
		// normal against the sweep, while a ray misses the colliders it starts in
		public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance) { return CastAll(origin, radius, direction, maxDistance); }
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) { return CastAll(ray.origin, 0f, ray.direction, maxDistance); }

		static RaycastHit[] CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance)
		{
			var hits = new List<RaycastHit>();
			foreach (Collider c in Colliders(DefaultRaycastLayers))
				if (Cast(c, origin, radius, direction.normalized, maxDistance, out RaycastHit hit) && (radius > 0f || hit.m_Distance > 0f))
					hits.Add(hit);
			return hits.ToArray();
		}

		public static Collider[] OverlapSphere(Vector3 position, float radius)
		{
			return Colliders(~0).Where(c => c.Nearest(position, out _, out _) <= radius).ToArray();
		}

		public static bool CheckSphere(Vector3 position, float radius)
		{
			return Colliders(DefaultRaycastLayers).Any(c => c.Nearest(position, out _, out _) <= radius);
		}

		// Sphere tracing: the sphere's centre advances by its distance to the surface until it touches.
		static bool Cast(Collider c, Vector3 origin, float radius, Vector3 direction, float maxDistance, out RaycastHit hit)
		{
			hit = new RaycastHit { m_Collider = c };
			Bounds b = c.bounds;
			Vector3 toCenter = b.center - origin;
			float along = Mathf.Clamp(Vector3.Dot(toCenter, direction), 0f, maxDistance);
			if ((toCenter - direction * along).magnitude > b.extents.magnitude + radius)
				return false;
			if (c.Nearest(origin, out _, out _) <= radius)
			{
				hit.m_Normal = -direction;
				return true;
			}
			float t = 0f;
			for (int i = 0; i < 64 && t <= maxDistance; i++)
			{
				Vector3 p = origin + direction * t;
				float gap = c.Nearest(p, out Vector3 point, out Vector3 normal) - radius;
				if (gap < 1e-4f)
				{
					hit.m_Point = point;
					hit.m_Normal = normal;
					hit.m_Distance = t;
					return true;
				}
				t += gap;
				if (t > 1e6f)
					break;
			}
			return false;
		}
	}
}
