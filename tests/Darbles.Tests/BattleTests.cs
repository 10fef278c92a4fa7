using System;
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>Battles against a bot: picking a planet, the playfield, shots, the bot's turns, taunts, quitting, EndGame and the tutorial battle.</summary>
	public class BattleTests : IDisposable
	{
		readonly Server m_Server = new Server();
		readonly string m_Data = Path.Combine(Path.GetTempPath(), "darbles-test-" + Guid.NewGuid().ToString("N"));

		public BattleTests() { m_Server.Start(0); }

		public void Dispose()
		{
			m_Server.Dispose();
			try { Directory.Delete(m_Data, true); } catch (IOException) { }
		}

		void Run(string body) { Game.Run(GetType(), body, m_Server, m_Data); }

		static Account Bob(Server server) { lock (server.State) return server.State.FindByName("Bob"); }

		/// <summary>A new guest on the Lobby, past the tutorial, its planets shown.</summary>
		static Game ToPlanets(Server server, string data)
		{
			Game game = Game.ToLobby(server, data, "Bob");
			Assert.True(game.RunUntil(() => User.Me.TutorialStep == TutorialStep.COMPLETED));
			Assert.True(game.Reach("Lobby"));
			Assert.True(game.Shows("Lobby/BattleSelectArea/tier-1/PlayButton"));
			return game;
		}

		static bool MyTurn { get { return GameManager.Instance?.GetLocalPlayer()?.GetComponent<ShooterInputLocal>()?.InputActive == true; } }

		/// <summary>Shoots at full strength up the field (a drag down from the middle) each turn until the battle ends on the EndGame screen.</summary>
		static void PlayToTheEnd(Game game)
		{
			for (int shot = 0; shot < 12 && Application.loadedLevelName != "EndGame"; shot++)
			{
				Assert.True(game.RunUntil(() => Application.loadedLevelName == "EndGame" || MyTurn, 2500), string.Join("\n", game.Log));
				if (MyTurn)
				{
					Host.Player.Command("drag 360 600 360 344 10");
					Assert.True(game.RunUntil(() => !MyTurn, 5));
				}
			}
			Assert.True(game.Reach("EndGame"));
		}

		[Fact]
		public void BotBattleIsPlayedByDragsToTheEndGameScreen() { Run(nameof(BotBattleFlow)); }

		static void BotBattleFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data);
			int from = game.Log.Count;
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.Reach("PlayField"));
			Assert.True(game.RunUntil(() => MyTurn), string.Join("\n", game.Log));
			Assert.Equal(9, GameManager.Instance.DarblesRemaining());
			Assert.Equal("optico", GameManager.Instance.Game.players[1].name);

			PlayToTheEnd(game);
			Account bob = Bob(server);
			BotGame battle;
			lock (server.State)
				battle = new System.Collections.Generic.List<BotGame>(server.State.BotGames.Values).Find(g => g.Oid == bob.Oid);
			Assert.True(battle.Ended);
			Assert.Equal("tier-1", battle.Tier);
			Assert.Equal(1, bob.Stat("battleCount"));
			bool won = bob.Stat("battleWins") == 1;
			Assert.True(game.RunUntil(() => game.Text("EndGame/PrizeContainer/XPLine") == "+" + (won ? 20 : 10) + " XP"), string.Join("\n", game.Log));
			Assert.Equal(won, Host.Player.Find("EndGame/WinContainer") != null);
			Assert.Equal(bob.Exp, User.Me.Exp);
			Assert.DoesNotContain(game.Log.Skip(from), l => l.Contains("Exception"));
		}
	}
}
