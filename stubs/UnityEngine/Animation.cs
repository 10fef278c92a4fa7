// Stand-in for Unity's Animator, Animation and ParticleSystem: they hold values and play nothing; with no clips here, an Animator's state is named by the last trigger or bool set, lasts one second of animator time and, where its definition names one for that state (m_Events "State=Message"), sends the clip's closing animation event.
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

		[SerializeField] string[] m_Events = new string[0];
		[NonSerialized] string m_PendingEvent;
		static readonly List<Animator> s_Playing = new List<Animator>();

		public void SetTrigger(string name)
		{
			m_State = name;
			m_StateTime = 0f;
			m_Since = Time.time;
			m_PendingEvent = Array.Find(m_Events, e => e.StartsWith(name + "="))?.Substring(name.Length + 1);
			if (m_PendingEvent != null && !s_Playing.Contains(this))
				s_Playing.Add(this);
		}

		public void SetBool(string name, bool value)
		{
			m_Bools[name] = value;
			if (value)
				SetTrigger(name);
		}

		// Sends each closing animation event whose state has played out; the player loop calls it after Update.
		internal static void SendEvents()
		{
			foreach (Animator a in s_Playing.ToArray())
			{
				if (!a)
					s_Playing.Remove(a);
				else if (a.Elapsed >= StateLength)
				{
					s_Playing.Remove(a);
					a.gameObject.SendMessage(a.m_PendingEvent, SendMessageOptions.DontRequireReceiver);
				}
			}
		}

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
