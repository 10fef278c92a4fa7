/*
 * Startup scene: sets up logging and the user's language, and routes network traffic through the
 * proxy in user preferences when one is fully configured. It plays the intro movie only if the
 * MovieLastPlayed preference is not 1, then loads the Loading scene.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class Intro : CBaseComponent
{
	private void Start()
	{
		LogManager.Initialize();
		Singleton<LogManager>.Instance.ManagerEnabled = false;
		Singleton<LogManager>.Instance.SetupLogFormat();
		User.SetUserLanguage();
		Debug.Log("GFX Memory: " + SystemInfo.graphicsMemorySize + " MB");
		Debug.Log("GFX Multithreaded: " + SystemInfo.graphicsMultiThreaded);
		if (UserPreferences.ProxyEnable && !string.IsNullOrEmpty(UserPreferences.ProxyHost) && !string.IsNullOrEmpty(UserPreferences.ProxyPort))
		{
			NetworkManager.StartProxy("http://" + UserPreferences.ProxyHost + ":" + UserPreferences.ProxyPort);
		}
		Debug.Log("Attempted to play video!");
		bool moviePlayed = false;
		if (PlayerPrefs.HasKey("MovieLastPlayed"))
		{
			moviePlayed = (PlayerPrefs.GetInt("MovieLastPlayed", 0) == 1);
		}
		// The flag is saved before playback starts, so even an interrupted movie is not shown
		// again.
		if (!moviePlayed && this.IntroMovie != null && !string.IsNullOrEmpty(this.IntroMovie.Filename))
		{
			PlayerPrefs.SetInt("MovieLastPlayed", 1);
			PlayerPrefs.Save();
			this.IntroMovie.Play(new Callback(this.OnMovieFinish));
			return;
		}
		// With no movie, an empty filename or an earlier play, the code goes straight to Loading.
		this.OnMovieFinish();
	}

	private string GetLowResMovie()
	{
		string[] parts = this.IntroMovie.Filename.Split(new char[]
		{
			'.'
		}, 2);
		return this.IntroMovie.Filename;
	}

	public void OnMovieFinish()
	{
		Singleton<LevelTransitionManager>.Instance.LoadScene("Loading", false, false, null, false, true, false, true);
	}

	public const string MOVIE_LAST_PLAYED = "MovieLastPlayed";

	public PlayMovie IntroMovie;
}
