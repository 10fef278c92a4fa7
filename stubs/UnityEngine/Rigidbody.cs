// Stand-in for UnityEngine.Rigidbody and Rigidbody2D: the bodies Physics.Step moves (forces, drag, gravity, constraints, sleep).
using System;

namespace UnityEngine
{
	public class Rigidbody : Component
	{
		const float SleepEnergy = 0.005f, SleepDelay = 0.4f;

		[NonSerialized] Vector3 m_Velocity, m_AngularVelocity, m_Force, m_DeltaV;
		[NonSerialized] bool m_Sleeping;
		[NonSerialized] float m_CalmTime;
		[NonSerialized] internal bool m_Calm;
		float m_Mass = 1f;
		internal float m_Drag;
		internal float m_AngularDrag = 0.05f;
		bool m_UseGravity = true;
		bool m_IsKinematic;
		RigidbodyConstraints m_Constraints;

		public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; WakeUp(); } }
		public Vector3 angularVelocity { get { return m_AngularVelocity; } set { m_AngularVelocity = value; WakeUp(); } }
		public float mass { get { return m_Mass; } set { m_Mass = Math.Max(value, 1e-7f); } }
		public bool useGravity { get { return m_UseGravity; } set { m_UseGravity = value; } }
		public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; WakeUp(); } }
		public RigidbodyConstraints constraints { get { return m_Constraints; } set { m_Constraints = value; WakeUp(); } }
		public Vector3 position { get { return transform.position; } }

		public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
		{
			if (m_IsKinematic)
				return;
			if (mode == ForceMode.Force)
				m_Force += force;
			else
				m_DeltaV += mode == ForceMode.Impulse ? force / m_Mass : force;
			WakeUp();
		}

		// Unity's falloff: full force at the centre, none at the radius (radius 0: no falloff), pushed from below by upwardsModifier.
		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
		{
			Vector3 d = transform.position - (explosionPosition - Vector3.up * upwardsModifier);
			float dist = Vector3.Distance(transform.position, explosionPosition);
			if (explosionRadius > 0f && dist > explosionRadius)
				return;
			float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
			AddForce(d.normalized * (explosionForce * falloff), mode);
		}

		public void Sleep()
		{
			m_Sleeping = true;
			m_Velocity = m_AngularVelocity = m_Force = m_DeltaV = Vector3.zero;
		}

		internal void WakeUp()
		{
			m_Sleeping = false;
			m_CalmTime = 0f;
		}

		internal bool Awake { get { return !m_Sleeping || m_IsKinematic; } }
		internal bool Dynamic { get { return !m_IsKinematic && (m_Constraints & RigidbodyConstraints.FreezePosition) != RigidbodyConstraints.FreezePosition; } }
		internal float InverseMass { get { return Dynamic ? 1f / m_Mass : 0f; } }

		// Forces, gravity and drag for one fixed step (Unity's drag: v *= 1 / (1 + drag * dt)).
		internal void Accelerate(float dt)
		{
			m_Calm = 0.5f * (m_Velocity.sqrMagnitude + m_AngularVelocity.sqrMagnitude) < SleepEnergy;
			if (m_IsKinematic || m_Sleeping)
				return;
			Vector3 v = m_Velocity + m_DeltaV + m_Force * (dt / m_Mass);
			if (m_UseGravity)
				v += Physics.s_Gravity * dt;
			m_Velocity = Freeze(v * (1f / (1f + m_Drag * dt)), 2);
			m_AngularVelocity = Freeze(m_AngularVelocity * (1f / (1f + m_AngularDrag * dt)), 16);
			m_Force = m_DeltaV = Vector3.zero;
		}

		internal void Move(float dt)
		{
			if (m_IsKinematic || m_Sleeping)
				return;
			transform.position += m_Velocity * dt;
			float angle = m_AngularVelocity.magnitude * dt * Mathf.Rad2Deg;
			if (angle > 0f)
				transform.rotation = Quaternion.AngleAxis(angle, m_AngularVelocity) * transform.rotation;
		}

		// A collision's change: a push out of the other shape and a velocity change, on the axes left free.
		internal void Push(Vector3 offset, Vector3 deltaV)
		{
			transform.position += Freeze(offset, 2);
			m_Velocity = Freeze(m_Velocity + deltaV, 2);
			if (deltaV.sqrMagnitude > 0f)
				m_Sleeping = false;
		}

		internal void CheckSleep(float dt)
		{
			if (m_IsKinematic || m_Sleeping)
				return;
			if (0.5f * (m_Velocity.sqrMagnitude + m_AngularVelocity.sqrMagnitude) >= SleepEnergy || m_Force != Vector3.zero || m_DeltaV != Vector3.zero)
				m_CalmTime = 0f;
			else if ((m_CalmTime += dt) >= SleepDelay)
				Sleep();
		}

		// Zeroes the components frozen by the constraints: position flags from 2, rotation flags from 16.
		Vector3 Freeze(Vector3 v, int firstFlag)
		{
			int c = (int)m_Constraints;
			return new Vector3((c & firstFlag) != 0 ? 0f : v.x, (c & firstFlag * 2) != 0 ? 0f : v.y, (c & firstFlag * 4) != 0 ? 0f : v.z);
		}
	}

	public class Rigidbody2D : Component
	{
		static readonly Vector2 s_Gravity = new Vector2(0f, -9.81f);

		[NonSerialized] Vector2 m_Velocity;
		bool m_IsKinematic;
		float m_GravityScale = 1f;
		internal float m_Mass = 1f;

		public Vector2 velocity { get { return m_Velocity; } set { m_Velocity = value; } }
		public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; } }
		public float gravityScale { get { return m_GravityScale; } set { m_GravityScale = value; } }

		public void AddForce(Vector2 force, ForceMode2D mode)
		{
			if (!m_IsKinematic)
				m_Velocity += mode == ForceMode2D.Impulse ? force / m_Mass : force * (Time.fixedDeltaTime / m_Mass);
		}

		// Gravity and motion in the x-y plane; 2D bodies collide with nothing.
		internal void Step(float dt)
		{
			if (m_IsKinematic)
				return;
			m_Velocity += s_Gravity * (m_GravityScale * dt);
			transform.position += (Vector3)(m_Velocity * dt);
		}
	}
}
