using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Darbles.Tests
{
	/// <summary>Each test starts in an empty world with its own persistentDataPath, and reads the log.</summary>
	public abstract class GameTest : IDisposable
	{
		protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "darbles-test-" + Guid.NewGuid().ToString("N"));
		protected readonly List<string> Log = new List<string>();

		protected GameTest()
		{
			Environment.SetEnvironmentVariable("DARBLES_DATA", DataPath);
			UnityEngine.Debug.WriteToConsole = false;
			PlayerLoop.Reset();
			Application.logMessageReceived += (text, stack, type) => Log.Add(text);
		}

		protected static void Frames(int count) { PlayerLoop.Run(count); }

		public virtual void Dispose()
		{
			PlayerLoop.Reset();
			try { Directory.Delete(DataPath, true); } catch (IOException) { }
		}
	}

	/// <summary>Each test against its own server stand-in, on a free port, with a data folder of its own; Run starts the game
	/// in a fresh load of its assemblies (Game.Run) with the server and that folder.</summary>
	public abstract class ServerTest : IDisposable
	{
		protected readonly GameServer.Server m_Server = new GameServer.Server();
		protected readonly string m_Data = Path.Combine(Path.GetTempPath(), "darbles-test-" + Guid.NewGuid().ToString("N"));

		protected ServerTest() { m_Server.Start(0); }

		protected void Run(string body, string data = null) { Game.Run(GetType(), body, m_Server, data ?? m_Data); }

		protected static GameServer.Account Account(GameServer.Server server, string name) { lock (server.State) return server.State.FindByName(name); }

		public virtual void Dispose()
		{
			m_Server.Dispose();
			try { Directory.Delete(m_Data, true); } catch (IOException) { }
		}
	}
}
