using System;
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>The inventory: browsing and filtering shooters, equipping, repairs, collections and their rewards, selling.</summary>
	public class InventoryTests : ServerTest
	{
		/// <summary>Bob on the Lobby, owning these shooters besides his first, as the server and User.Me hold them; the log
		/// starts there (the Lobby's first-start tutorial is BattleTests').</summary>
		static Game Owning(Server server, string data, params string[] shooters)
		{
			Game game = Game.ToLobby(server, data, "Bob");
			lock (server.State)
				foreach (string shooter in shooters)
					server.State.FindByName("Bob").AddShooter(shooter);
			Refresh(game);
			game.Log.Clear();
			return game;
		}

		/// <summary>The game asks the server for the user and inventory again, as the Lobby does.</summary>
		static void Refresh(Game game)
		{
			bool done = false;
			User.GetPlayerInfo(user => done = true);
			Assert.True(game.RunUntil(() => done));
		}

		static Game ToInventory(Server server, string data, params string[] shooters)
		{
			Game game = Owning(server, data, shooters);
			Open(game);
			return game;
		}

		static void Open(Game game)
		{
			game.Click("Lobby/CollectionButton");
			Assert.True(game.Reach("InventoryNew"), string.Join("\n", game.Log));
		}

		const string GRID = "InventoryNew/ShootersPanel/ShootersGrid/";

		static NewInventoryShooterPreview Preview { get { return Host.Player.Find("InventoryNew/PreviewPanel").GetComponent<NewInventoryShooterPreview>(); } }

		/// <summary>Selects the shooter's entry and waits until its preview has loaded.</summary>
		static void Select(Game game, string entry, string name)
		{
			game.Click(GRID + entry);
			Assert.True(game.RunUntil(() => Preview.PreviewShooter?.Name == name && Preview.PreviewRenderer.GetOpenModel != null
				&& Host.Player.Find(GRID + entry).GetComponent<UIToggle>().enabled), string.Join("\n", game.Log));
		}

		[Fact]
		public void BrowseFilterAndPreviewTheOwnedShooters() { Run(nameof(BrowseFlow)); }

		static void BrowseFlow(Server server, string data)
		{
			Game game = ToInventory(server, data, "shoot-bolt", "shoot-bolt");
			Assert.True(game.RunUntil(() => Preview.PreviewShooter?.Name == "Rookie"));
			Assert.Null(Host.Player.Find(GRID + "98_95_93_81_Rookie/CountBadge"));
			Assert.Equal("2", game.Text(GRID + "98_96_94_77_Bolt/CountBadge/CountLabel"));

			Select(game, "98_96_94_77_Bolt", "Bolt");
			Assert.Equal("1", game.Text("InventoryNew/PreviewPanel/StarPips"));
			Assert.Equal("05:00", game.Text("InventoryNew/PreviewPanel/MaxCooldownLabel"));
			Assert.Equal("Rollaboom", game.Text("InventoryNew/PreviewPanel/SuperNameLabel"));
			Transform model = Preview.PreviewRenderer.GetOpenModel.transform;
			Quaternion turned = model.localRotation;
			Host.Player.Command("drag InventoryNew/PreviewPanel/PreviewTexture 500 360");
			Assert.NotEqual(turned, model.localRotation);

			game.Click("InventoryNew/PreviewPanel/SuperInfoButton");
			Assert.Equal("Rollaboom", game.Text("InventoryNew/SuperDescriptionWindow/NameBody"));
			Assert.Equal("Explodes where it stops rolling.", game.Text("InventoryNew/SuperDescriptionWindow/DescriptionBody"));

			game.Click("InventoryNew/FilterPanel/PrevFilterButton");
			Assert.Equal("SPEED", game.Text("InventoryNew/FilterPanel/CurrentFilterLabel"));
			Assert.True(game.RunUntil(() => Host.Player.Find("InventoryNew/ShootersPanel/ShootersGrid").GetComponent<UIGrid>().GetChild(0).name.EndsWith("Bolt")));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void AShooterMissingFromACollectionOffersItsPod_BackFromThePodTheInventoryFocusesIt() { Run(nameof(FocusFlow)); }

		static void FocusFlow(Server server, string data)
		{
			Game game = ToInventory(server, data);
			game.Click("InventoryNew/Tabs/CollectToggle");
			game.Click("InventoryNew/CollectionsPanel/CollectionsTable/000 Starter Squad/ShootersWidget/ShootersGrid/11_13_15_32_Bolt");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/BuyGachaPopup(Clone)/BodyLabel") == "Bolt can be won from the Basic Pod."));
			Press(game, "PopupManager/BuyGachaPopup(Clone)/BuyButton");
			Assert.True(game.Reach("Gacha"), string.Join("\n", game.Log));
			Assert.Equal("shoot-bolt", DataStore.Get<string>("focusShooter"));

			Assert.True(game.RunUntil(() => Host.Player.Find("Gacha/TapToStop").GetComponent<UILabel>().alpha == 1f));
			game.Click("Gacha/TapArea");
			Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("Video is ready! Starting playback"))));
			game.Click("SuperDemonstrationWindow(Clone)/CloseButton");
			game.Click("Gacha/OkayButtonAlpha");
			Assert.True(game.Reach("InventoryNew"), string.Join("\n", game.Log));
			Assert.True(Host.Player.Find("InventoryNew/Tabs/CollectToggle").GetComponent<UIToggle>().value);
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void EquipTheSelectedShooterOnLeaving() { Run(nameof(EquipFlow)); }

		static void EquipFlow(Server server, string data)
		{
			Game game = ToInventory(server, data, "shoot-bolt");
			Select(game, "98_96_94_77_Bolt", "Bolt");
			game.Click("InventoryNew/HeaderBar/BackButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ArceeMessageConfirmPopup(Clone)/BodyLabel") == "Do you want to equip Bolt?"));
			Press(game, "PopupManager/ArceeMessageConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("Lobby"));

			string bolt;
			lock (server.State)
				bolt = server.State.FindByName("Bob").Lead.ShooterId;
			Assert.Equal("shoot-bolt", bolt);
			Assert.Equal("shoot-bolt", User.Me.EquippedShooter.ShooterID);
			Assert.Contains("shoot-bolt", SecurePrefs.Get("recentlyUsedShooters", "{}"));
			Assert.Empty(game.Exceptions);
		}

		/// <summary>Bob's shooters of that id are repairing for minutes more, as after a lost match; his cubes are set.</summary>
		static void Repairing(Server server, string shooterId, int minutes, uint cubes)
		{
			lock (server.State)
			{
				Account bob = server.State.FindByName("Bob");
				bob.Shooters.FindAll(s => s.ShooterId == shooterId).ForEach(s => s.ReadyAt = DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeMilliseconds());
				bob.Cubes = cubes;
			}
		}

		/// <summary>Clicks a popup's button once the popup has come in, as a user sees it.</summary>
		static void Press(Game game, string path)
		{
			Assert.True(game.RunUntil(() => Host.Player.Find(path) != null && Host.Player.Find("PopupManager/WasinkCamera(Clone)") == null));
			game.Click(path);
		}

		const string SPEED_REPAIRS = "PopupManager/SpeedRepairsPopup(Clone)/";

		[Fact]
		public void SpeedRepairARepairingShooterForCubes() { Run(nameof(RepairFlow)); }

		static void RepairFlow(Server server, string data)
		{
			Game game = Owning(server, data, "shoot-tank");
			Repairing(server, "shoot-tank", 10, 10);
			Refresh(game);
			Open(game);

			game.Click(GRID + "97_95_90_83_Tank");
			Assert.True(game.RunUntil(() => game.Text(SPEED_REPAIRS + "CostLabel") == "2"));
			Assert.Equal("TANK", game.Text(SPEED_REPAIRS + "ShooterNameLabel"));
			Press(game, SPEED_REPAIRS + "Button");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/RepairsCompletePopup(Clone)/BodyLabel") == "Tank is ready for battle!"));
			lock (server.State)
			{
				Account bob = server.State.FindByName("Bob");
				Assert.Equal(8u, bob.Cubes);
				Assert.Equal(0, bob.Shooters.Find(s => s.ShooterId == "shoot-tank").ReadyAt);
			}
			Press(game, "PopupManager/RepairsCompletePopup(Clone)/Button");
			Assert.True(game.RunUntil(() => game.Text("InventoryNew/HeaderBar/CubezButton/Count") == "8" && User.Me.ReadyAtForShooter("shoot-tank") == 0));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void TooFewCubesOpenTheCubeStore_ARepairWhoseTimeHasPassedIsFree() { Run(nameof(RepairRulesFlow)); }

		static void RepairRulesFlow(Server server, string data)
		{
			Game game = Owning(server, data, "shoot-tank");
			Repairing(server, "shoot-tank", 10, 10);
			Refresh(game);
			Open(game);
			Repairing(server, "shoot-tank", -1, 10);
			game.Click(GRID + "97_95_90_83_Tank");
			Press(game, SPEED_REPAIRS + "Button");
			Assert.True(game.Shows("PopupManager/RepairsCompletePopup(Clone)"));
			lock (server.State)
				Assert.Equal(10u, server.State.FindByName("Bob").Cubes);
			Press(game, "PopupManager/RepairsCompletePopup(Clone)/Button");

			Repairing(server, "shoot-tank", 10, 1);
			Refresh(game);
			Select(game, "98_95_93_81_Rookie", "Rookie");
			Select(game, "97_95_90_83_Tank", "Tank");
			Press(game, SPEED_REPAIRS + "Button");
			Assert.True(game.Shows("CubePurchaseWindow(Clone)"));
			lock (server.State)
				Assert.True(server.State.FindByName("Bob").Shooters.Find(s => s.ShooterId == "shoot-tank").ReadyAt > 0);
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void ACompletedCollectionIsRedeemedOnceAndItsRewardShown() { Run(nameof(CollectionFlow)); }

		static void CollectionFlow(Server server, string data)
		{
			// Bolt won (as a match or a pod gives it) completes Starter Squad; the end of the match asks, as GachaScreen does.
			Game game = Owning(server, data, "shoot-bolt");
			User.Me.CheckCollectionProgress();
			Press(game, "PopupManager/CollectionCompletedPopup(Clone)/Button");
			Assert.True(game.Reach("InventoryNew"));
			Assert.True(Host.Player.Find("InventoryNew/Tabs/CollectToggle").GetComponent<UIToggle>().value);
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ShooterRewardPopup(Clone)/ShooterNameLabel") == "Tank"), string.Join("\n", game.Log));
			lock (server.State)
			{
				Account bob = server.State.FindByName("Bob");
				Assert.Contains("col-starter", bob.CollectionsCompleted);
				Assert.Contains(bob.Shooters, s => s.ShooterId == "shoot-tank");
			}
			Assert.Equal("Complete", game.Text("InventoryNew/CollectionsPanel/CollectionsTable/000 Starter Squad/CompletionProgressLabel"));
			Press(game, "PopupManager/ShooterRewardPopup(Clone)/OkButton");

			game.Click("InventoryNew/CollectionsPanel/CollectionsTable/001 Cosmic Crew/InfoButton");
			Assert.True(game.RunUntil(() => game.Text("InventoryNew/CollectionRewardWindow/Title") == "Cosmic Crew"));
			Assert.Equal("shoot-ember", Host.Player.Find("InventoryNew/CollectionRewardWindow/RewardPortrait").GetComponent<ShooterPortrait>().ShooterID);
			Assert.Empty(game.Exceptions);

			NetworkException refused = null;
			User.Me.RedeemCollectionRewards("col-starter", (ex, response) => refused = ex);
			Assert.True(game.RunUntil(() => refused != null));
			Assert.Equal("alreadyRedeemed", refused.Code);
		}

		const string SELL = "InventoryNew/SellShooterWindow/";

		/// <summary>Clicks a button of the sell window, past its debounce.</summary>
		static void Tap(Game game, string button)
		{
			game.Click(SELL + button);
			game.RunUntil(() => false, 10);
		}

		[Fact]
		public void SellCopiesWithinWhatIsOwned_NoneLeftCantBeSold() { Run(nameof(SellFlow)); }

		static void SellFlow(Server server, string data)
		{
			Game game = ToInventory(server, data, "shoot-bolt", "shoot-bolt", "shoot-bolt");
			Select(game, "98_96_94_77_Bolt", "Bolt");
			game.Click("InventoryNew/PreviewPanel/SellButton");
			Assert.Equal("3", game.Text(SELL + "QuantityOwned"));
			Assert.Equal("500", game.Text(SELL + "QuantitySellingValue"));
			foreach (string button in new[] { "AddButton", "AddButton", "AddButton" })
				Tap(game, button);
			Assert.Equal("3", game.Text(SELL + "QuantitySelling"));
			foreach (string button in new[] { "SubtractButton", "SubtractButton", "SubtractButton", "AddButton" })
				Tap(game, button);
			Assert.Equal("2", game.Text(SELL + "QuantitySelling"));
			Assert.Equal("1000", game.Text(SELL + "QuantitySellingValue"));

			Tap(game, "SellButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ConfirmPopup(Clone)/TitleLabel") == "Sell Bolt for 1000 Cyvavel?"));
			Press(game, "PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ToastPopup(Clone)/TitleLabel") == "Sold Bolt for 1000 Cyvavel!"));
			lock (server.State)
			{
				Account bob = server.State.FindByName("Bob");
				Assert.Equal(1, bob.Shooters.Count(s => s.ShooterId == "shoot-bolt"));
				Assert.Equal(1500u, bob.Cyvavel);
			}
			Assert.True(game.RunUntil(() => game.Text(SELL + "QuantityOwned") == "1"));

			Tap(game, "SellButton");
			Press(game, "PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => User.Me.GetShooterCount("shoot-bolt") == 0));
			game.Click("InventoryNew/PreviewPanel/SellButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == "You have none of this shooter to sell."));
			lock (server.State)
				Assert.Equal(2000u, server.State.FindByName("Bob").Cyvavel);
		}
	}
}
