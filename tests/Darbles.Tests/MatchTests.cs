using System;
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>Online matches between two starts of the game: matchmaking, turns relayed through the server, the end, challenges,
	/// invite links and push.</summary>
	public class MatchTests : IDisposable
	{
		readonly Server m_Server = new Server();
		readonly string m_Data = Path.Combine(Path.GetTempPath(), "darbles-test-" + Guid.NewGuid().ToString("N"));

		public MatchTests() { m_Server.Start(0); }

		public void Dispose()
		{
			m_Server.Dispose();
			try { Directory.Delete(m_Data, true); } catch (IOException) { }
		}

		void RunTwo(string first, string second) { Game.RunTwo(GetType(), first, second, m_Server, m_Data); }

		static Account Account(Server server, string name) { lock (server.State) return server.State.FindByName(name); }

		static LiveGame Match(Server server) { lock (server.State) return server.State.LiveGames.Values.LastOrDefault(); }

		/// <summary>A new guest of that name (its own data folder) on the Lobby, past the tutorial, its planets shown.</summary>
		static Game ToPlanets(Server server, string data, string name)
		{
			Game game = Game.ToLobby(server, Path.Combine(data, name), name);
			Assert.True(game.RunUntil(() => User.Me.TutorialStep == TutorialStep.COMPLETED));
			Assert.True(game.Reach("Lobby"));
			Assert.True(game.Shows("Lobby/BattleSelectArea/tier-1/PlayButton"));
			return game;
		}

		static bool MyTurn { get { return GameManager.Instance?.GetLocalPlayer()?.GetComponent<ShooterInputLocal>()?.InputActive == true; } }

		static string State { get { return GameManager.Instance == null ? null : typeof(GameManager).GetField("m_FSM", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(GameManager.Instance).ToString(); } }

		/// <summary>Both players on the planet: the first waits there, the second is paired with it.</summary>
		static Game ToMatch(Server server, string data, string name, bool first)
		{
			Game game = ToPlanets(server, data, name);
			if (!first)
				Assert.True(game.RunUntil(() => { lock (server.State) return server.State.Waiting.Count == 1; }));
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.Reach("PlayField"));
			return game;
		}

		// ---- 1. matchmaking ----

		[Fact]
		public void Matchmaking_TwoPlayersOnAPlanetArePairedAndTheFirstTakesTheFirstTurn()
		{
			lock (m_Server.State)
				m_Server.State.BotWaitPings = 100;
			RunTwo(nameof(PairAnn), nameof(PairBob));
		}

		static void PairAnn(Server server, string data)
		{
			Game game = ToMatch(server, data, "Ann", true);
			Assert.True(game.RunUntil(() => CPlayField.Instance.Matchup == null || CPlayField.Instance.Matchup.Player2Name.text == "Bob"), CPlayField.Instance.Matchup?.Player2Name.text + "|" + State + string.Join("\n", game.Log.Skip(game.Log.Count - 30)));
			Assert.True(game.RunUntil(() => MyTurn, 3000), State + string.Join("\n", game.Exceptions));
		}

		static void PairBob(Server server, string data)
		{
			Game game = ToMatch(server, data, "Bob", false);
			Assert.True(game.RunUntil(() => CPlayField.Instance.Matchup == null || CPlayField.Instance.Matchup.Player2Name.text == "Ann"), string.Join("\n", game.Log));
			Assert.True(game.RunUntil(() => Match(server)?.TurnRunning == true, 3000), string.Join("\n", game.Log));
			Assert.False(MyTurn);
		}
	}
}
