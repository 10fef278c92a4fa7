using System;
using System.IO;
using System.Linq;
using System.Text;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>The store: browsing the Buy scene's tabs, buying shooters, taunt packs, cube and cyvavel packs, and pods.</summary>
	public class StoreTests : ServerTest
	{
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
		}
	
		const string POD_SHOOTERS = "Buy/OrbDisplay/ShooterGrid/", BOLT = POD_SHOOTERS + "0 00000500 (shoot-bolt)", TANK = POD_SHOOTERS + "1 00000003 (shoot-tank)";

		/// <summary>The store's Shooters tab, and the Basic Pod's shooters for sale.</summary>
		static Game ToPodShooters(Server server, string data)
		{
			Game game = ToStore(server, data, "ShootersButton");
			game.Click(SHOOTERS + "/RandomShootersGrid/Basic Pod/InfoButton");
			Assert.True(game.Shows(BOLT));
			return game;
		}

		[Fact]
		public void BuyAShooter_TooLittleMoneyLeadsToTheCyvavelTab() { Run(nameof(BuyShooterFlow)); }

		static void BuyShooterFlow(Server server, string data)
		{
			Game game = ToPodShooters(server, data);
			game.Click(BOLT + "/BuyButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ShooterPurchasedPopup(Clone)/ShooterNameLabel") == "Bolt"), string.Join("\n", game.Log));
			Assert.Equal("1", game.Text(BOLT + "/CountLabel"));
			Assert.True(game.RunUntil(() => game.Text("Buy/Anchor/HeaderBar/CyvavelButton/Count") == "0"));
			Assert.Equal(1u, User.Me.GetShooterCount("shoot-bolt"));
			Account bob = Account(server, "Bob");
			lock (server.State)
			{
				Assert.Equal(0u, bob.Cyvavel);
				Assert.Equal(new[] { "shoot-rookie", "shoot-bolt" }, bob.Shooters.Select(s => s.ShooterId));
			}
			Assert.True(game.RunUntil(() => Host.Player.Find("PopupManager/ShooterPurchasedPopup(Clone)/ShooterRender/OpenShooterParent/shooter(Clone)") != null));
			game.Click("PopupManager/ShooterPurchasedPopup(Clone)/OkButton");

			game.Click(TANK + "/BuyButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/BodyLabel") == "The Shooter costs 1500 Cyvavel, you have 0."));
			game.Click("PopupManager/DialogPopup(Clone)/Button1");
			Assert.True(Shown(game, CYVAVEL));
			game.Click("Buy/Anchor/HeaderBar/BackButton");
			Assert.True(Shown(game, SHOOTERS));
			lock (server.State)
				Assert.Equal(2, bob.Shooters.Count);
		}

		[Fact]
		public void TheTutorialsForcedPurchaseRefusesAnotherShooter() { Run(nameof(ForcedPurchaseFlow)); }

		static void ForcedPurchaseFlow(Server server, string data)
		{
			DataStore.Add(CBuyMore.ForcedPurchaseStore, "shoot-tank");
			Game game = ToPodShooters(server, data);
			game.Click(BOLT + "/BuyButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ToastPopup(Clone)/TitleLabel") == "Please purchase Tank."));
			lock (server.State)
				Assert.Equal(1, Account(server, "Bob").Shooters.Count);
		}

		[Fact]
		public void ServerRefusesAShooterTheAccountCannotPayFor() { Run(nameof(ServerRefusesFlow)); }

		static void ServerRefusesFlow(Server server, string data)
		{
			Game game = ToPodShooters(server, data);
			lock (server.State)
				Account(server, "Bob").Cyvavel = 499;
			game.Click(BOLT + "/BuyButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ArceeToastPopup(Clone)/BodyLabel") == "The price is 500 cyvavel."), string.Join("\n", game.Log));
			Assert.Null(Host.Player.Find("PopupManager/ShooterPurchasedPopup(Clone)"));
			lock (server.State)
				Assert.Equal(1, Account(server, "Bob").Shooters.Count);
		}
	
		[Fact]
		public void BuyATauntPack_TooLittleMoneyShowsGetMore() { Run(nameof(BuyTauntFlow)); }

		static void BuyTauntFlow(Server server, string data)
		{
			Game game = ToStore(server, data, "CyvavelButton");
			game.Click("Buy/MainPanel/TauntsTab");
			Assert.True(Shown(game, TAUNTS));
			const string TRASH = TAUNTS + "/TauntGrid/0000300 (taunt-trash)";
			game.Click(TRASH + "/BuyButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/BodyLabel") == "Trash Talk is yours! Use it in your matches."), string.Join("\n", game.Log));
			Assert.True(Host.Player.Find(TRASH + "/OwnedMessage") != null && Host.Player.Find(TRASH + "/BuyButton") == null);
			Assert.Contains("taunt-trash", User.Me.TauntInventory);
			lock (server.State)
				Assert.Equal(new[] { "taunt-basic", "taunt-trash" }, Account(server, "Bob").Taunts);
			game.Click("PopupManager/DialogPopup(Clone)/Button1");

			game.Click(TAUNTS + "/TauntGrid/0000600 (taunt-cheer)/BuyButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/TitleLabel") == "Get more"));
			Assert.Equal("The Taunt Pack costs 600 Cyvavel, you have 200.", game.Text("PopupManager/DialogPopup(Clone)/BodyLabel"));
			lock (server.State)
				Assert.Equal(200u, Account(server, "Bob").Cyvavel);
		}
	
		[Fact]
		public void BuyACubeOrCyvavelPack_OnlyAPaidPurchaseIsCredited() { Run(nameof(BuyCubesFlow)); }

		static void BuyCubesFlow(Server server, string data)
		{
			GoogleIAB.AllowPurchase("com.darbles.cubes.small");
			Game game = ToStore(server, data, "CubezButton");
			const string SMALL = CUBES + "/CubeGrid/0000010 (10 Cubes)";
			Assert.True(game.RunUntil(() => game.Text(SMALL + "/PurchaseButton/CostLabel") == "$0.99"));
			Assert.Equal("$4.99", game.Text(CUBES + "/CubeGrid/0000060 (60 Cubes)/PurchaseButton/CostLabel"));
			Assert.Null(Host.Player.Find(CUBES + "/CubeGrid/0000060 (60 Cubes)/IAPUnavailable"));

			game.Click(SMALL + "/PurchaseButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/BodyLabel") == "10 cubes were added to your account."), string.Join("\n", game.Log));
			Assert.True(game.RunUntil(() => game.Text("Buy/Anchor/HeaderBar/CubezButton/Count") == "20"));
			lock (server.State)
				Assert.Equal(20u, Account(server, "Bob").Cubes);
			game.Click("PopupManager/DialogPopup(Clone)/Button1");

			game.Click(SMALL + "/PurchaseButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ToastPopup(Clone)/TitleLabel") == "Purchase failed"));
			Assert.Equal("User canceled.", game.Text("PopupManager/ToastPopup(Clone)/BodyLabel"));
			lock (server.State)
				Assert.Equal(20u, Account(server, "Bob").Cubes);

			// A cyvavel pack the phone's store does not get paid for.
			Assert.True(game.RunUntil(() => Host.Player.Find("PopupManager/ToastPopup(Clone)") == null));
			game.Click("Buy/Anchor/HeaderBar/CyvavelButton");
			Assert.True(Shown(game, CYVAVEL));
			game.Click(CYVAVEL + "/CyvavelGrid/0001000 (1000 Cyvavel)/PurchaseButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ToastPopup(Clone)/TitleLabel") == "Purchase failed"));
			lock (server.State)
				Assert.Equal(GameServer.Account.START_CYVAVEL, Account(server, "Bob").Cyvavel);
		}
	
		[Fact]
		public void BuyAPodAndOpenIt_ALockedOrUnaffordablePodIsRefused() { Run(nameof(BuyPodFlow)); }

		static void BuyPodFlow(Server server, string data)
		{
			Game game = ToStore(server, data, "ShootersButton");
			Account bob = Account(server, "Bob");
			lock (server.State) // the server's Basic Pod gives a Tank, which advances the Cosmic Crew
				server.Catalog.Files["gacha.json"] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(server.Catalog.Files["gacha.json"]).Replace("\"shoot-rookie\", \"shoot-bolt\", \"shoot-tank\"", "\"shoot-tank\""));
			game.Click(SHOOTERS + "/RandomShootersGrid/Cosmic Pod/BuyButton");
			game.Click(SHOOTERS + "/RandomShootersGrid/Basic Pod/BuyButton");
			Assert.True(game.Reach("Gacha"), string.Join("\n", game.Log));
			string won;
			lock (server.State)
			{
				Assert.Equal(0u, bob.Cyvavel);
				Assert.Equal(2, bob.Shooters.Count);
				won = bob.Shooters[1].ShooterId;
			}
			ShooterData shooter = ShooterData.GetShooterFromID(won);
			Assert.Equal("shoot-tank", won);

			Assert.True(game.RunUntil(() => Host.Player.Find("Gacha/TapToStop").GetComponent<UILabel>().alpha == 1f), string.Join("\n", game.Log));
			game.Click("Gacha/TapArea");
			Assert.True(game.RunUntil(() => game.Text("Gacha/PodName") == shooter.Name.ToUpper()), string.Join("\n", game.Log));
			Assert.Equal(Special.SpecialList[shooter.SpecialIndex].Name, game.Text("Gacha/SuperInfo/SuperName"));
			Assert.True(game.RunUntil(() => game.Text("SuperDemonstrationWindow(Clone)/NameBody") == Special.SpecialList[shooter.SpecialIndex].Name), string.Join("\n", game.Log));
			Assert.Equal(1, PlayerPrefs.GetInt(Special.SpecialList[shooter.SpecialIndex].UnlocalizedName));
			Assert.True(Host.Player.Find("OpenShooterRender(Clone)/OpenShooterParent/shooter(Clone)").GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Victory"));
			game.Click("SuperDemonstrationWindow(Clone)/CloseButton");
			Assert.True(game.RunUntil(() => game.Text("Gacha/CollectionProgressToast(Clone)/Label") == "Cosmic Crew: 1/2"), string.Join("\n", game.Log));
			Assert.Empty(User.Me.NewShooters);
			game.Click("Gacha/OkayButtonAlpha");
			Assert.True(game.Reach("Buy"), string.Join("\n", game.Log));
			int owned;
			lock (server.State)
				owned = bob.Shooters.Count;

			game.Click(SHOOTERS + "/RandomShootersGrid/Basic Pod/BuyButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/NotEnoughCyvavelPopup(Clone)/BodyLabel") == "The Pod costs 500 Cyvavel, you have 0."));
			lock (server.State)
				Assert.Equal(owned, bob.Shooters.Count);
		}
	}
}
