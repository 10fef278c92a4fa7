// The start: plays the Unity player's part. It loads the first scene (Splash, or the one named; a link that opened the game
// goes to DeepLinker at launch), runs the player loop,
// prints the log, and takes the user's input from standard input, one command a line: frames N, click <path>,
// rclick <path>, type <path> <text>, key <KeyCode>, drag <x1> <y1> <x2> <y2> [frames], drag <path> <x> <y>, pick <path>, link <url>,
// screen (what is shown: faded-out labels are left out), quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

namespace Host
{
	public static class Player
	{
		/// <summary>Each scene the game loads by name: its root component and the few inspector values the code needs from the scene.</summary>
		static readonly Dictionary<string, string> Scenes = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
			File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Scenes.json"))).ToDictionary(kv => kv.Key, kv => kv.Value.GetRawText(), StringComparer.OrdinalIgnoreCase);

		/// <summary>Starts the player on its first scene, Splash unless another is named. DARBLES_SERVER ("127.0.0.1:5000") points CSplash's own
		/// custom-server setting at a server on this machine, as a user would enter it on the Splash. DARBLES_HOSTS points the
		/// hosts that the code names (NetworkManager's GLOBAL host "api.backend.example", for the Intro start) at this machine.
		/// The geo-IP services that the game asks are not here, nor Facebook's picture host: unless DARBLES_HOSTS says otherwise,
		/// they point at a closed port of this machine.
		/// DARBLES_LOCATION ("lat,lon") is what the device's location service reports; without it the device has none.
		/// A link that opened the game (an invite tapped on the phone) is handed to DeepLinker at launch, as the phone does.</summary>
		public static void Start(string scene = "Splash", string link = null)
		{
			string hosts = Environment.GetEnvironmentVariable("DARBLES_HOSTS") ?? "";
			foreach (string name in new[] { "geoip.nekudo.com", "www.telize.com", "graph.facebook.com" })
				if (!hosts.Contains(name + "="))
					hosts += (hosts.Length > 0 ? "," : "") + name + "=127.0.0.1:9";
			Environment.SetEnvironmentVariable("DARBLES_HOSTS", hosts);
			string[] location = (Environment.GetEnvironmentVariable("DARBLES_LOCATION") ?? "").Split(',');
			if (location.Length == 2)
				Input.location.SetFix(float.Parse(location[0], CultureInfo.InvariantCulture), float.Parse(location[1], CultureInfo.InvariantCulture));
			string server = Environment.GetEnvironmentVariable("DARBLES_SERVER");
			if (!string.IsNullOrEmpty(server))
			{
				UserPreferences.BuildMode = "CUSTOM";
				PlayerPrefs.SetString("customServerIP", server);
				PlayerPrefs.Save();
			}
			PlayerLoop.Track(SocketBusy);
			PlayerLoop.SceneLoader = name =>
			{
				if (Scenes.TryGetValue(name, out string definition)) // a row that names another scene shares that scene's row
				{
					definition = definition.StartsWith("\"") ? Scenes[JsonSerializer.Deserialize<string>(definition)] : definition;
					// a scene with more roots than its own lists them after it, each with its name
					foreach (JsonElement root in definition.StartsWith("[") ? JsonDocument.Parse(definition).RootElement.EnumerateArray().ToArray() : new[] { JsonDocument.Parse(definition).RootElement })
						PlayerLoop.CreateSceneObject(root.TryGetProperty("name", out JsonElement rootName) ? rootName.GetString() : name, root.GetRawText());
				}
				else
					UnityEngine.Debug.LogError("Host: the scene '" + name + "' is not in the scene table");
			};
			Application.LoadLevel(scene);
			if (link != null)
				Singleton<DeepLinker>.Instance.ReceiveData(link);
		}

		static readonly FieldInfo s_Socket = typeof(SocketManager).GetField("m_Socket", BindingFlags.Instance | BindingFlags.NonPublic);
		static readonly FieldInfo s_CurrentWrites = typeof(SocketManager).GetField("m_CurrentWrites", BindingFlags.Instance | BindingFlags.NonPublic);

		/// <summary>The game's live socket is read by a thread of its own that sleeps 100 ms between reads
		/// (SocketManager.Thread_ReadLoop), as a device's radio delivers at its own pace: a frame waits while a write is in
		/// flight or what has arrived is not read yet, so that a reply is handled in the frame after it arrived.</summary>
		static bool SocketBusy()
		{
			SocketManager manager = SocketManager.Instance;
			if (manager == null || !manager.SocketReady)
				return false;
			try
			{
				TcpClient socket = (TcpClient)s_Socket.GetValue(manager);
				return (uint)s_CurrentWrites.GetValue(manager) > 0 || (socket != null && socket.Connected && socket.Available > 0);
			}
			catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
			{
				return false;
			}
		}

		/// <summary>The active GameObject at a hierarchy path such as "Registration/EmailInput".</summary>
		public static GameObject Find(string path)
		{
			string[] parts = path.Split(new[] { '/' }, 2);
			foreach (GameObject go in PlayerLoop.LiveObjects())
				if (go.transform.parent == null && go.name == parts[0])
				{
					Transform t = parts.Length == 1 ? go.transform : go.transform.Find(parts[1]);
					if (t != null && t.gameObject.activeInHierarchy)
						return t.gameObject;
				}
			return null;
		}

		static bool FadedOut(Transform t) { return t != null && (t.GetComponents<UIRect>().Any(r => r.alpha <= 0f) || FadedOut(t.parent)); }

		static string PathOf(Transform t) { return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name; }

		/// <summary>What the screen shows: the path and text of every active UILabel and UIInput that no alpha of its own or of a
		/// widget or panel above it fades out (NGUI's final alpha), and the open file browser.</summary>
		public static IEnumerable<string> Screen()
		{
			StandaloneEditor.FileBrowserComponent browser = OpenBrowser();
			if (browser != null)
				yield return "FileBrowser \"" + browser.Browser.heading + "\" [" + browser.Browser.CurrentDirectory.FullName + "]";
			foreach (GameObject go in PlayerLoop.LiveObjects().Where(o => o.activeInHierarchy && !FadedOut(o.transform)))
			{
				UIInput input = go.GetComponent<UIInput>();
				if (input != null)
					yield return PathOf(go.transform) + " [" + input.value + "]";
				UILabel label = go.GetComponent<UILabel>();
				if (label != null && label.enabled && !string.IsNullOrEmpty(label.text))
					yield return PathOf(go.transform) + ": " + label.text;
			}
		}

		/// <summary>Runs one command of the user's; false when the user quits.</summary>
		public static bool Command(string line)
		{
			string[] words = line.Trim().Split(new[] { ' ' }, 3);
			switch (words[0])
			{
				case "":
					break;
				case "frames":
					PlayerLoop.Run(int.Parse(words[1]));
					break;
				case "click":
					UICamera.Click(Required(line.Trim().Substring(6).Trim()));
					PlayerLoop.RunFrame();
					break;
				case "rclick":
					UICamera.Click(Required(line.Trim().Substring(7).Trim()), -2);
					PlayerLoop.RunFrame();
					break;
				case "type":
					UICamera.Type(Required(words[1]), words.Length > 2 ? words[2] : "");
					PlayerLoop.RunFrame();
					break;
				case "key":
					KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), words[1]);
					Input.SetKey(key, true);
					PlayerLoop.RunFrame();
					Input.SetKey(key, false);
					break;
				case "drag":
					string[] args = line.Trim().Split(' ').Skip(1).ToArray();
					if (float.TryParse(args[0], out _))
						Drag(args.Select(float.Parse).ToArray());
					else
						DragObject(string.Join(" ", args.Take(args.Length - 2)), new Vector2(float.Parse(args[args.Length - 2]), float.Parse(args[args.Length - 1])));
					break;
				case "pick":
					Pick(line.Trim().Length > 4 ? line.Trim().Substring(5) : null);
					PlayerLoop.RunFrame();
					break;
				case "link":
					OneSignal.Open(words[1]);
					PlayerLoop.RunFrame();
					break;
				case "screen":
					foreach (string shown in Screen())
						Console.WriteLine(shown);
					break;
				case "quit":
					Application.Quit();
					return false;
				default:
					Console.WriteLine("Commands: frames N, click <path>, type <path> <text>, rclick <path>, key <KeyCode>, drag <x1> <y1> <x2> <y2> [frames], drag <path> <x> <y>, pick <path>, link <url>, screen, quit");
					break;
			}
			return !PlayerLoop.QuitRequested;
		}

		/// <summary>One touch that begins at the first screen point, moves to the second over the frames (10 unless given) and ends there.</summary>
		static void Drag(float[] values)
		{
			Vector2 from = new Vector2(values[0], values[1]), to = new Vector2(values[2], values[3]);
			int frames = values.Length > 4 ? (int)values[4] : 10;
			Input.SetTouches(new Touch { position = from, phase = TouchPhase.Began });
			PlayerLoop.RunFrame();
			for (int i = 1; i <= frames; i++)
			{
				Input.SetTouches(new Touch { position = from + (to - from) * ((float)i / frames), phase = TouchPhase.Moved });
				PlayerLoop.RunFrame();
			}
			Input.SetTouches(new Touch { position = to, phase = TouchPhase.Ended });
			PlayerLoop.RunFrame();
			Input.SetTouches();
		}

		/// <summary>The GameObject at the path pressed where its camera shows it, dragged to the screen point and released (NGUI's drag and drop).</summary>
		static void DragObject(string path, Vector2 to)
		{
			GameObject go = Required(path);
			if (go == null)
				return;
			Camera cam = NGUITools.FindCameraForLayer(go.layer);
			Vector2 from = cam != null ? (Vector2)cam.WorldToScreenPoint(go.transform.position) : new Vector2(UnityEngine.Screen.width * 0.5f, UnityEngine.Screen.height * 0.5f);
			UICamera.Drag(go, to - from);
			PlayerLoop.RunFrame();
		}

		/// <summary>The open FileBrowser's window, if one is shown.</summary>
		static StandaloneEditor.FileBrowserComponent OpenBrowser()
		{
			return UnityEngine.Object.FindObjectsOfType<StandaloneEditor.FileBrowserComponent>().FirstOrDefault(b => b.Active);
		}

		/// <summary>The user's pick in the open FileBrowser: a file or folder (a full path, or a name in the folder shown), or nothing to cancel.</summary>
		static void Pick(string path)
		{
			StandaloneEditor.FileBrowserComponent browser = OpenBrowser();
			if (browser == null)
				Console.WriteLine("No file browser is open");
			else
				try { browser.Browser.Select(path); }
				catch (ArgumentException e) { Console.WriteLine(e.Message); }
		}

		static GameObject Required(string path)
		{
			GameObject go = Find(path);
			if (go == null)
				Console.WriteLine("Nothing active at " + path);
			return go;
		}

		static int Main(string[] args)
		{
			Start(args.Length > 1 ? args[1] : "Splash", args.Length > 2 ? args[2] : null);
			PlayerLoop.Run(args.Length > 0 ? int.Parse(args[0]) : 500);
			string line;
			while (!PlayerLoop.QuitRequested && (line = Console.ReadLine()) != null)
				try { Command(line); }
				catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is IndexOutOfRangeException)
				{ Console.WriteLine("Not a command: " + line + " (" + e.Message + ")"); } // a mistyped command: the user types it again
			Application.Quit();
			return 0;
		}
	}
}
