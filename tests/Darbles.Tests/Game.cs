using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Threading;
using GameServer;
using UnityEngine;

namespace Darbles.Tests
{
	/// <summary>
	/// One start of the game, as a user starts it: Host's player on the Splash scene, pointed at the server stand-in
	/// through CSplash's own custom-server setting. The game keeps its state in statics, as a process does, so each start
	/// runs in a fresh load of the game's assemblies (Game.Run); the server and the data folder outlive it, as they
	/// outlive a restart of the game.
	/// </summary>
	public sealed class Game
	{
		public readonly List<string> Log = new List<string>();

		/// <summary>Runs the static method of a test class in a fresh load of the game, with these arguments.</summary>
		public static void Run(Type test, string method, params object[] args)
		{
			Invoke(Fresh().GetType(test.FullName), method, args);
		}

		/// <summary>Runs two starts side by side: each method of the test class in a fresh load of the game, on a thread of
		/// its own, with these arguments. They step their frames in turn (PlayerLoop.BeforeFrame), the first method first;
		/// when one ends, the other runs on alone.</summary>
		public static void RunTwo(Type test, string first, string second, params object[] args)
		{
			SemaphoreSlim[] turns = { new SemaphoreSlim(1), new SemaphoreSlim(0) };
			bool[] done = new bool[2];
			Exception[] errors = new Exception[2];
			Thread[] players = new Thread[2];
			for (int i = 0; i < 2; i++)
			{
				int me = i;
				players[i] = new Thread(() =>
				{
					try
					{
						Assembly tests = Fresh();
						Invoke(tests.GetType(typeof(Game).FullName), nameof(TakeTurns), new object[] { turns, done, me });
						Invoke(tests.GetType(test.FullName), me == 0 ? first : second, args);
					}
					catch (Exception e)
					{
						errors[me] = e;
					}
					finally
					{
						Volatile.Write(ref done[me], true);
						turns[1 - me].Release();
					}
				});
				players[i].Start();
			}
			foreach (Thread player in players)
				player.Join();
			foreach (Exception error in errors)
				if (error != null)
					ExceptionDispatchInfo.Capture(error).Throw();
		}

		static void TakeTurns(SemaphoreSlim[] turns, bool[] done, int me)
		{
			bool first = true;
			PlayerLoop.BeforeFrame = () =>
			{
				if (!first)
					turns[1 - me].Release();
				first = false;
				if (!Volatile.Read(ref done[1 - me]))
					turns[me].Wait();
			};
		}

		static Assembly Fresh()
		{
			return new FreshContext().LoadFromAssemblyPath(typeof(Game).Assembly.Location);
		}

		static void Invoke(Type type, string method, object[] args)
		{
			try
			{
				type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
			}
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
		}

		sealed class FreshContext : AssemblyLoadContext
		{
			static readonly string[] Fresh = { "UnityEngine", "Assembly-CSharp", "Assembly-CSharp-firstpass", "Host", "Darbles.Tests" };

			protected override Assembly Load(AssemblyName name)
			{
				return Array.IndexOf(Fresh, name.Name) >= 0 ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
			}
		}

		/// <summary>Starts the game on the Splash scene (or the one named), with its data under dataPath, against the server
		/// stand-in, which NetworkManager's GLOBAL host also points at; its frames wait while the server has lines of the game's
		/// live socket to answer. A link opens the game, as a tapped invite does.</summary>
		public Game(string dataPath, Server server, string scene = "Splash", string link = null)
		{
			PlayerLoop.BeforeFrame?.Invoke();
			Environment.SetEnvironmentVariable("DARBLES_DATA", dataPath);
			Environment.SetEnvironmentVariable("DARBLES_SERVER", "127.0.0.1:" + server.Port);
			Environment.SetEnvironmentVariable("DARBLES_HOSTS", "api.backend.example=127.0.0.1:" + server.Port);
			UnityEngine.Debug.WriteToConsole = false;
			PlayerLoop.Reset();
			Application.logMessageReceived += (text, stack, type) => Log.Add(type == LogType.Exception ? text + "\n" + stack : text);
			Host.Player.Start(scene, link);
			PlayerLoop.Track(() => server.LiveBusy);
		}

		/// <summary>Splash up to the Registration scene: what every user does first (on a start that a link opened, if given).</summary>
		public static Game ToRegistration(Server server, string data, string link = null)
		{
			var game = new Game(data, server, "Splash", link);
			game.ConfirmServer();
			game.Click("Splash/SkipButton");
			Xunit.Assert.True(game.Reach("Registration"), string.Join("\n", game.Log));
			return game;
		}

		/// <summary>A returning guest of that name, past the tutorial: an account of the server's, made with its tutorial done,
		/// whose login the device has saved; the start logs it in, on the Lobby.</summary>
		public static Game ToLobby(Server server, string data, string name)
		{
			Account account;
			lock (server.State)
			{
				account = server.State.CreateAccount(name, null, null, server.Catalog);
				account.TutorialStep = TutorialStep.COMPLETED;
				account.QueuedStarRewards.Clear();
			}
			return LogIn(server, data, account);
		}

		/// <summary>Runs frames until the condition holds; false if it still does not after that many frames.</summary>
		public bool RunUntil(Func<bool> condition, int frames = 3000)
		{
			for (int i = 0; i < frames && !condition(); i++)
				PlayerLoop.RunFrame();
			return condition();
		}

		/// <summary>Runs frames until the scene is loaded and its loading ball has closed.</summary>
		public bool Reach(string scene)
		{
			return RunUntil(() => Application.loadedLevelName == scene && Host.Player.Find("LevelTransitionManager/Load(Clone)") == null);
		}

		public bool Shows(string path) { return RunUntil(() => Host.Player.Find(path) != null); }

		public void Click(string path)
		{
			Xunit.Assert.True(Shows(path), "nothing to click at " + path);
			Host.Player.Command("click " + path);
		}

		public void Type(string path, string text)
		{
			Xunit.Assert.True(Shows(path), "nothing to type into at " + path);
			Host.Player.Command("type " + path + " " + text);
		}

		public string Text(string path)
		{
			GameObject go = Host.Player.Find(path);
			return go == null ? null : go.GetComponent<UIInput>() != null ? go.GetComponent<UIInput>().value : go.GetComponent<UILabel>()?.text;
		}

		/// <summary>Confirms the saved server on the Splash and waits for the configuration and data to load.</summary>
		public void ConfirmServer()
		{
			Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Xunit.Assert.True(RunUntil(() => Host.Player.Find("Splash/SkipButton")?.GetComponent<UIButton>().isEnabled == true), string.Join("\n", Log));
		}

		public IEnumerable<string> Exceptions { get { return Log.Where(l => l.Contains("Exception")); } }

		/// <summary>A guest account of the server's state whose login the device has saved (as its first start saves it), logged
		/// in from the start, on the Lobby.</summary>
		public static Game LogIn(Server server, string data, Account account)
		{
			var game = new Game(data, server);
			game.ConfirmServer();
			UserPreferences.Oid = account.Oid;
			UserPreferences.Password = account.Password;
			game.Click("Splash/SkipButton");
			Xunit.Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			return game;
		}
	}
}
