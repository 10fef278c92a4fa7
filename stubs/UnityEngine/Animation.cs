// Stand-in for Unity's Animator, Animation and ParticleSystem: they hold values and play nothing; with no clips here, an Animator's state is named by the last trigger set, lasts one second of animator time and sends no animation events.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct AnimatorStateInfo
	{
		internal string m_Name;
		public float normalizedTime { get; internal set; }
		public bool IsName(string name) { return m_Name == name; }
	}

	public class Animator : Behaviour
	{
		const float StateLength = 1f;
		[NonSerialized] Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
		[NonSerialized] string m_State = "";
		[NonSerialized] float m_StateTime;
		[NonSerialized] float m_Since = Time.time;
		float m_Speed = 1f;

		float Elapsed { get { return m_StateTime + Math.Max(0f, Time.time - m_Since) * m_Speed; } }

		public float speed
		{
			get { return m_Speed; }
			set
			{
				m_StateTime = Elapsed;
				m_Since = Time.time;
				m_Speed = value;
			}
		}

		public void SetTrigger(string name)
		{
			m_State = name;
			m_StateTime = 0f;
			m_Since = Time.time;
		}

		public void SetBool(string name, bool value) { m_Bools[name] = value; }

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			return new AnimatorStateInfo { m_Name = m_State, normalizedTime = Elapsed / StateLength };
		}
	}

	public class Animation : Behaviour
	{
		public bool isPlaying { get { return false; } }
	}

	public class ParticleSystem : Component
	{
		public bool enableEmission { get; set; } = true;
		public void Emit(int count) { }
	}
}
