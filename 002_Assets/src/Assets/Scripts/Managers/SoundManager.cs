using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays the game's sound effects and music: clips loaded from Resources "Sounds/[Sound]" and
/// "Music/[Music]", played on AudioSources of one SoundManager object kept across scenes.
/// Muting music or sounds is a setting kept in PlayerPrefs.
/// </summary>
public class SoundManager : Singleton<SoundManager>
{
	public enum Sound
	{
		BackButton,
		Bumper,
		ButtonClick,
		ChatMessage,
		Countdown,
		DarbleCollision,
		DarbleDestroy,
		DarbleGain,
		DarbleGrow,
		Defeat,
		Error,
		Falling,
		GachaOpen,
		GachaPulse,
		GachaRoll,
		GachaTap,
		HeartBeat,
		Katamari,
		LevelUp,
		LowTime,
		MatchFound,
		Matching,
		Penalty,
		Popup,
		Purchase,
		Respawn,
		ShooterCollision,
		ShooterDestroy,
		ShooterLaunch,
		ShooterLoss,
		ShotStart,
		SuperExplosion,
		SuperHeavy,
		SuperInvincible,
		SuperInvisible,
		TabClick,
		Taunt,
		Transform,
		Victory,
		Warp
	}

	public enum Music
	{
		Base,
		Battle,
		Mission
	}

	private const string SOUND_PATH = "Sounds/";
	private const string MUSIC_PATH = "Music/";
	private const string MUSIC_MUTED_KEY = "musicMuted";
	private const string SOUND_MUTED_KEY = "soundMuted";
	private const float LOOP_FADE_TIME = 0.5f;

	private AudioSource m_MusicSource;
	private Music? m_CurrentMusic;
	private float m_PrevMusicVolume = 1f;
	private bool m_MusicFaded;
	private IEnumerator m_MusicFade;

	private readonly Dictionary<Sound, AudioSource> m_SoundSources = new Dictionary<Sound, AudioSource>();
	private readonly Dictionary<Sound, AudioClip> m_CachedClips = new Dictionary<Sound, AudioClip>();
	private readonly List<LoopSound> m_Loops = new List<LoopSound>();

	public static bool MusicMuted
	{
		get { return PlayerPrefs.GetInt(MUSIC_MUTED_KEY, 0) != 0; }
	}

	public static bool SoundMuted
	{
		get { return PlayerPrefs.GetInt(SOUND_MUTED_KEY, 0) != 0; }
	}

	#region Sounds
	/// <summary>
	/// Plays a sound effect. cache keeps its clip loaded for quick repeats until RemoveCache;
	/// autoStopPrevious cuts the sound's previous play short, else the plays overlap.
	/// </summary>
	public static void PlaySound(Sound sound, float volume = 1f, bool cache = false, bool reverb = true, bool autoStopPrevious = true)
	{
		SoundManager manager = Instance;
		AudioClip clip = manager.GetClip(sound, cache);
		if (clip == null)
		{
			return;
		}

		AudioSource source;
		if (!manager.m_SoundSources.TryGetValue(sound, out source) || source == null)
		{
			source = manager._gameobject.AddComponent<AudioSource>();
			manager.m_SoundSources[sound] = source;
		}

		source.mute = SoundMuted;
		source.bypassReverbZones = !reverb;
		if (autoStopPrevious)
		{
			source.Stop();
			source.clip = clip;
			source.volume = volume;
			source.Play();
		}
		else
		{
			source.PlayOneShot(clip, volume);
		}
	}

	/// <summary>
	/// Plays a sound over and over (loops times, or until stopped when loops is not positive).
	/// </summary>
	public static LoopSound PlaySoundLoop(Sound sound, int loops = -1, bool fadeIn = false, float volume = 1f)
	{
		SoundManager manager = Instance;
		AudioSource source = manager._gameobject.AddComponent<AudioSource>();
		source.clip = manager.GetClip(sound, false);
		source.loop = true;
		source.mute = SoundMuted;
		source.volume = fadeIn ? 0f : volume;
		source.Play();

		LoopSound loop = new LoopSound(source);
		manager.m_Loops.Add(loop);
		if (fadeIn)
		{
			loop.m_Fade = manager.FadeVolume(source, volume, LOOP_FADE_TIME, false);
			manager.StartCoroutine(loop.m_Fade);
		}

		if (loops > 0)
		{
			manager.StartCoroutine(manager.StopLoopAfter(loop, source.clip != null ? source.clip.length * loops : 0f));
		}

		return loop;
	}

	public static void RemoveCache(Sound sound)
	{
		if (IsAwake)
		{
			Instance.m_CachedClips.Remove(sound);
		}
	}

	/// <summary>
	/// Stops every sound effect and loop; the music plays on.
	/// </summary>
	public static void StopSounds()
	{
		if (!IsAwake)
		{
			return;
		}

		SoundManager manager = Instance;
		foreach (AudioSource source in manager.m_SoundSources.Values)
		{
			if (source != null)
			{
				source.Stop();
			}
		}

		foreach (LoopSound loop in manager.m_Loops.ToArray())
		{
			StopLoop(loop, false);
		}
	}

	public static void ToggleSoundVolume()
	{
		PlayerPrefs.SetInt(SOUND_MUTED_KEY, SoundMuted ? 0 : 1);
		PlayerPrefs.Save();
		Debug.Log("SoundManager.ToggleSoundVolume() --> sounds " + (SoundMuted ? "muted" : "on"));

		if (!IsAwake)
		{
			return;
		}

		SoundManager manager = Instance;
		foreach (AudioSource source in manager.m_SoundSources.Values)
		{
			if (source != null)
			{
				source.mute = SoundMuted;
			}
		}

		foreach (LoopSound loop in manager.m_Loops)
		{
			if (loop.m_Source != null)
			{
				loop.m_Source.mute = SoundMuted;
			}
		}
	}

	internal static void StopLoop(LoopSound loop, bool fadeOut)
	{
		if (loop.m_Source == null || !IsAwake)
		{
			return;
		}

		SoundManager manager = Instance;
		manager.m_Loops.Remove(loop);
		if (loop.m_Fade != null)
		{
			manager.StopCoroutine(loop.m_Fade);
			loop.m_Fade = null;
		}

		if (fadeOut)
		{
			loop.m_Fade = manager.FadeVolume(loop.m_Source, 0f, LOOP_FADE_TIME, true);
			manager.StartCoroutine(loop.m_Fade);
		}
		else
		{
			loop.m_Source.Stop();
			Destroy(loop.m_Source);
		}
	}

	private AudioClip GetClip(Sound sound, bool cache)
	{
		AudioClip clip;
		if (m_CachedClips.TryGetValue(sound, out clip) && clip != null)
		{
			return clip;
		}

		clip = Resources.Load<AudioClip>(SOUND_PATH + sound);
		if (clip == null)
		{
			Debug.LogWarning("SoundManager.GetClip() --> no clip at " + SOUND_PATH + sound);
			return null;
		}

		if (cache)
		{
			m_CachedClips[sound] = clip;
		}

		return clip;
	}

	private IEnumerator StopLoopAfter(LoopSound loop, float seconds)
	{
		yield return new WaitForSeconds(seconds);
		StopLoop(loop, false);
	}
	#endregion

	#region Music
	/// <summary>
	/// Plays a music track; the track already playing only takes the new volume.
	/// </summary>
	public static void PlayMusic(Music music, bool loop = true, float volume = 1f)
	{
		SoundManager manager = Instance;
		manager.StopMusicFade();
		AudioSource source = manager.m_MusicSource;
		source.mute = MusicMuted;
		source.loop = loop;
		manager.m_PrevMusicVolume = volume;
		manager.m_MusicFaded = false;

		if (manager.m_CurrentMusic == music && source.isPlaying)
		{
			source.volume = volume;
			return;
		}

		source.Stop();
		source.clip = Resources.Load<AudioClip>(MUSIC_PATH + music);
		source.volume = volume;
		source.Play();
		manager.m_CurrentMusic = music;
	}

	public static void PlayBaseMusic()
	{
		PlayMusic(Music.Base, true, 1f);
	}

	public static void StopMusic()
	{
		if (!IsAwake)
		{
			return;
		}

		SoundManager manager = Instance;
		manager.StopMusicFade();
		manager.m_MusicSource.Stop();
		manager.m_CurrentMusic = null;
	}

	public static void PauseMusic()
	{
		if (IsAwake)
		{
			Instance.m_MusicSource.Pause();
		}
	}

	public static void ResumeMusic()
	{
		if (IsAwake)
		{
			Instance.m_MusicSource.UnPause();
		}
	}

	/// <summary>
	/// Fades the music down to volume over duration seconds; RestorePrevMusicClipVolume brings it back.
	/// </summary>
	public static void FadeOutMusic(float duration, float volume = 0f)
	{
		if (!IsAwake)
		{
			return;
		}

		SoundManager manager = Instance;
		manager.StopMusicFade();
		if (!manager.m_MusicFaded)
		{
			manager.m_PrevMusicVolume = manager.m_MusicSource.volume;
			manager.m_MusicFaded = true;
		}

		manager.m_MusicFade = manager.FadeVolume(manager.m_MusicSource, volume, duration, false);
		manager.StartCoroutine(manager.m_MusicFade);
	}

	public static void RestorePrevMusicClipVolume()
	{
		if (!IsAwake)
		{
			return;
		}

		SoundManager manager = Instance;
		manager.StopMusicFade();
		manager.m_MusicSource.volume = manager.m_PrevMusicVolume;
		manager.m_MusicFaded = false;
	}

	public static void ToggleMusicVolume()
	{
		PlayerPrefs.SetInt(MUSIC_MUTED_KEY, MusicMuted ? 0 : 1);
		PlayerPrefs.Save();
		Debug.Log("SoundManager.ToggleMusicVolume() --> music " + (MusicMuted ? "muted" : "on"));

		if (IsAwake)
		{
			Instance.m_MusicSource.mute = MusicMuted;
		}
	}

	private void StopMusicFade()
	{
		if (m_MusicFade != null)
		{
			StopCoroutine(m_MusicFade);
			m_MusicFade = null;
		}
	}
	#endregion

	private IEnumerator FadeVolume(AudioSource source, float target, float duration, bool destroyAtEnd)
	{
		float start = source.volume;
		for (float time = 0f; time < duration && source != null; time += Time.deltaTime)
		{
			source.volume = Mathf.Lerp(start, target, time / duration);
			yield return null;
		}

		if (source == null)
		{
			yield break;
		}

		source.volume = target;
		if (destroyAtEnd)
		{
			source.Stop();
			Destroy(source);
		}
	}

	private void Awake()
	{
		DontDestroyOnLoad(_gameobject);
		m_MusicSource = _gameobject.AddComponent<AudioSource>();
	}
}

/// <summary>
/// A sound that SoundManager.PlaySoundLoop keeps playing until StopLoop.
/// </summary>
public class LoopSound
{
	internal readonly AudioSource m_Source;
	internal IEnumerator m_Fade;

	internal LoopSound(AudioSource source)
	{
		m_Source = source;
	}

	/// <summary>
	/// Stops the loop, fading it out first when fadeOut is set. Stopping it again does nothing.
	/// </summary>
	public void StopLoop(bool fadeOut = false)
	{
		SoundManager.StopLoop(this, fadeOut);
	}
}
