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
}
