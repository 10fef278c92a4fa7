// Stand-in for UnityEngine.Application: a desktop player; dataPath is 002_Assets, persistentDataPath comes from
// DARBLES_DATA (else a folder under the user's home); LoadLevel and Quit go through the player loop (Quit destroys every
// object, as the player does, then saves PlayerPrefs).
using System;
using System.IO;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		public static string dataPath
		{
			get
			{
				for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
					if (Directory.Exists(Path.Combine(dir.FullName, "002_Assets")))
						return Path.Combine(dir.FullName, "002_Assets");
				return Path.Combine(AppContext.BaseDirectory, "002_Assets");
			}
		}

		static string s_PersistentDataPath;

		/// <summary>Read from DARBLES_DATA once a start, as a device's folder does not move while the game runs.</summary>
		public static string persistentDataPath
		{
			get
			{
				if (s_PersistentDataPath == null)
				{
					s_PersistentDataPath = Environment.GetEnvironmentVariable("DARBLES_DATA");
					if (string.IsNullOrEmpty(s_PersistentDataPath))
						s_PersistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".darbles");
				}
				Directory.CreateDirectory(s_PersistentDataPath);
				return s_PersistentDataPath;
			}
		}

		public static string temporaryCachePath { get { return Directory.CreateDirectory(Path.Combine(persistentDataPath, "cache")).FullName; } }
		public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets"); } }
		public static string loadedLevelName { get; internal set; } = "";
		public static bool isEditor { get { return false; } }
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static string bundleIdentifier { get { return "com.darbles.client"; } }
		public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
		public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
		public static int targetFrameRate { get; set; } = -1;

		public static void LoadLevel(string name) { PlayerLoop.RequestLevel(name); }
		public static AsyncOperation LoadLevelAsync(string levelName) { return PlayerLoop.RequestLevel(levelName); }

		/// <summary>Every url the game opened since the start, for a test to read.</summary>
		public static readonly System.Collections.Generic.List<string> openedURLs = new System.Collections.Generic.List<string>();

		public static void OpenURL(string url) { openedURLs.Add(url); Debug.Log("Application.OpenURL(" + url + ")"); }

		public static void Quit()
		{
			if (PlayerLoop.QuitRequested)
				return;
			PlayerLoop.SendToAll("OnApplicationQuit", null);
			foreach (GameObject go in PlayerLoop.LiveObjects())
				if (go.transform.parent == null)
					PlayerLoop.DestroyNow(go);
			PlayerPrefs.Save();
			PlayerLoop.QuitRequested = true;
		}

		internal static void Log(string condition, string stackTrace, LogType type)
		{
			logMessageReceived?.Invoke(condition, stackTrace, type);
		}

		internal static void Reset()
		{
			s_PersistentDataPath = null;
			loadedLevelName = "";
			logMessageReceived = null;
			openedURLs.Clear();
			targetFrameRate = -1;
		}
	}
}
