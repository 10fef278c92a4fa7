using System;
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>The store: browsing the Buy scene's tabs, buying shooters, taunt packs, cube and cyvavel packs, and pods.</summary>
	public class StoreTests : IDisposable
	{
		readonly Server m_Server = new Server();
		readonly string m_Data = Path.Combine(Path.GetTempPath(), "darbles-test-" + Guid.NewGuid().ToString("N"));

		public StoreTests() { m_Server.Start(0); }

		public void Dispose()
		{
			m_Server.Dispose();
			try { Directory.Delete(m_Data, true); } catch (IOException) { }
		}

		void Run(string body) { Game.Run(GetType(), body, m_Server, m_Data); }

		static Account Bob(Server server) { lock (server.State) return server.State.FindByName("Bob"); }

		const string CUBES = "Buy/InfoPanel/CubeToggle", CYVAVEL = "Buy/InfoPanel/CyvavelToggle", SHOOTERS = "Buy/InfoPanel/ShootersToggle", TAUNTS = "Buy/InfoPanel/TauntToggle";

		/// <summary>Bob on the Lobby, then in the store through the header bar's button.</summary>
		static Game ToStore(Server server, string data, string headerButton)
		{
			Game game = Game.ToLobby(server, data, "Bob");
			game.Click("Lobby/HeaderBar/" + headerButton);
			Assert.True(game.Reach("Buy") && game.RunUntil(() => !LevelTransitionManager.Instance.IsFading), string.Join("\n", game.Log));
			return game;
		}

		/// <summary>True once that tab shows, and it alone.</summary>
		static bool Shown(Game game, string tab)
		{
			return game.RunUntil(() => new[] { CUBES, CYVAVEL, SHOOTERS, TAUNTS }.All(t => Host.Player.Find(t).GetComponent<UIPanel>().alpha == (t == tab ? 1f : 0f)), 100);
		}

		[Fact]
		public void StoreOpensTheHeadersTab_FillsItsGrids_TabsSwitch_BackReturns() { Run(nameof(BrowseFlow)); }

		static void BrowseFlow(Server server, string data)
		{
			Game game = ToStore(server, data, "CubezButton");
			Assert.True(Shown(game, CUBES));

			Assert.Equal("10 Cubes", game.Text(CUBES + "/CubeGrid/0000010 (10 Cubes)/NameLabel"));
			Assert.Equal("60 Cubes", game.Text(CUBES + "/CubeGrid/0000060 (60 Cubes)/NameLabel"));
			Assert.NotNull(Host.Player.Find(CYVAVEL + "/CyvavelGrid/0001000 (1000 Cyvavel)"));
			Assert.Equal("CHEERLEADER", game.Text(TAUNTS + "/TauntGrid/0000600 (taunt-cheer)/NameLabel"));
			Assert.Equal("ROYAL DECREE", game.Text(TAUNTS + "/PremiumTauntGrid/0000010 (taunt-royal)/NameLabel"));
			Assert.Null(Host.Player.Find(TAUNTS + "/TauntGrid/0000000 (taunt-basic)"));
			Assert.Equal("500", game.Text(SHOOTERS + "/RandomShootersGrid/Basic Pod/CostLabel"));
			Assert.Equal("Win stars on Rookie Rock to unlock", game.Text(SHOOTERS + "/RandomShootersGrid/Cosmic Pod/LockedLabel"));

			game.Click("Buy/InfoPanel/ShootersToggle/RandomShootersGrid/Basic Pod/InfoButton");
			Assert.True(game.RunUntil(() => game.Text("Buy/OrbDisplay/ShooterGrid/0 00000500 (shoot-bolt)/NameLabel") == "Bolt"), string.Join("\n", game.Log));
			game.Click("Buy/OrbDisplay/CloseButton");

			game.Click("Buy/Anchor/HeaderBar/ShootersButton");
			Assert.True(Shown(game, SHOOTERS));

			game.Click("Buy/Anchor/HeaderBar/BackButton");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.Empty(game.Exceptions);
		}
	}
}
