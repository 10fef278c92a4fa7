using UnityEngine;

// Plays a movie file through the MediaPlayerCtrl beside it and calls back once it has ended (or failed)
public sealed class PlayMovie : CBaseComponent
{
	public string Filename;

	private Callback m_OnFinish;

	public void Play(Callback onFinish)
	{
		m_OnFinish = onFinish;

		MediaPlayerCtrl player = GetCachedComponent<MediaPlayerCtrl>();
		if (player == null)
		{
			Debug.LogWarning("PlayMovie.Play() --> no MediaPlayerCtrl for " + Filename);
			OnMovieFinish();
			return;
		}

		Debug.Log("PlayMovie.Play() --> " + Filename);
		player.m_bLoop = false;
		player.OnReady = delegate
		{
			player.Play();
		};
		player.OnEnd = OnMovieFinish;
		player.OnVideoError = delegate
		{
			Debug.LogWarning("PlayMovie.Play() --> could not play " + Filename);
			OnMovieFinish();
		};
		player.Load(Filename);
	}

	private void OnMovieFinish()
	{
		Callback onFinish = m_OnFinish;
		m_OnFinish = null;
		if (onFinish != null)
		{
			onFinish();
		}
	}
}
