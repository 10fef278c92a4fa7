// Stand-in for Unity's audio: sources hold their clip, volume and play state; nothing is heard.
using System;

namespace UnityEngine
{
	// A blank clip, as Resources gives for audio missing from the data: it lasts no time.
	public class AudioClip : Object
	{
		internal AudioClip() { }

		public float length { get { return 0f; } }
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool bypassReverbZones { get; set; }
		[field: NonSerialized] public bool isPlaying { get; private set; }
		[NonSerialized] bool m_Paused;

		public void Play()
		{
			isPlaying = clip != null;
			m_Paused = false;
		}

		public void Stop()
		{
			isPlaying = false;
			m_Paused = false;
		}

		public void Pause()
		{
			m_Paused = isPlaying;
			isPlaying = false;
		}

		public void UnPause()
		{
			isPlaying = m_Paused;
			m_Paused = false;
		}

		public void PlayOneShot(AudioClip clip, float volumeScale) { }
	}
}
