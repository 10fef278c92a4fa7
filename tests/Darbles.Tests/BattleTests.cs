using System;
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>Battles against a bot: picking a planet, the playfield, shots, the bot's turns, taunts, quitting, EndGame and the tutorial battle.</summary>
	public class BattleTests : ServerTest
	{
		/// <summary>Bob, past the tutorial and set up as the test needs, logged in on the Lobby with its planets shown.</summary>
		static Game ToPlanets(Server server, string data, Action<Account> setUp = null)
		{
			Account bob;
			lock (server.State)
			{
				bob = server.State.CreateAccount("Bob", null, null, server.Catalog);
				bob.TutorialStep = TutorialStep.COMPLETED;
				bob.QueuedStarRewards.Clear();
				setUp?.Invoke(bob);
			}
			Game game = Game.LogIn(server, data, bob);
			Assert.True(game.Shows("Lobby/BattleSelectArea/tier-1/PlayButton"));
			return game;
		}

		/// <summary>Bob with Rookie Rock's stars, a 2-star lead (a Tank) and the cyvavel to bet, ready for Iron Moon.</summary>
		static Game ReadyForIronMoon(Server server, string data, uint cyvavel)
		{
			return ToPlanets(server, data, bob =>
			{
				bob.PlanetStars["tier-1"] = 2;
				bob.LeadInstanceId = bob.AddShooter("shoot-tank").Id;
				bob.Cyvavel = cyvavel;
			});
		}

		static bool MyTurn { get { return GameManager.Instance?.GetLocalPlayer()?.GetComponent<ShooterInputLocal>()?.InputActive == true; } }

		/// <summary>Shoots at full strength up the field (a drag down from the middle) each turn until the battle ends on the EndGame screen.</summary>
		static void PlayToTheEnd(Game game, string drag = "drag 360 600 360 344 10")
		{
			for (int shot = 0; shot < 12 && Application.loadedLevelName != "EndGame"; shot++)
			{
				Assert.True(game.RunUntil(() => Application.loadedLevelName == "EndGame" || MyTurn, 2500), string.Join("\n", game.Log));
				if (MyTurn)
				{
					Host.Player.Command(drag);
					Assert.True(game.RunUntil(() => !MyTurn, 5));
				}
			}
			Assert.True(game.Reach("EndGame"));
		}

		[Fact]
		public void HomePlanetListsTheBotsAndOneStartsABattle() { Run(nameof(HomeFlow)); }

		static void HomeFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data, bob => bob.BotTimes["bot-ratchet"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 600000);
			int from = game.Log.Count;
			game.Click("Lobby/BattleSelectArea/home/PlayButton");
			Assert.True(game.Reach("GroupManager"));
			Assert.Equal("home", DataStore.Get<string>("tier"));
			Assert.True(game.RunUntil(() => game.Text("GroupManager/EntryGrid/BOT 0/NameLabel") == "optico"));
			GameObject resting = PlayerLoop.LiveObjects().Single(o => o.name.StartsWith("XBOT "));
			Assert.Equal("Ratchet", resting.transform.Find("NameLabel").GetComponent<UILabel>().text);
			Assert.True(game.RunUntil(() => resting.transform.Find("TimeRemainingLabel").GetComponent<UILabel>().text.StartsWith("00h:09m:")));

			game.Click("GroupManager/EntryGrid/BOT 0/PlayButton");
			Assert.True(game.Reach("Playfield"));
			Assert.True(game.RunUntil(() => MyTurn), string.Join("\n", game.Log));
			BotGame battle;
			lock (server.State)
				battle = server.State.BotGames.Values.Single();
			Assert.Equal(GameManager.GameMode.BOT, GameManager.Instance.Mode);
			Assert.Equal(battle.Id, GameManager.Instance.GameID);
			Assert.Equal("home", battle.Tier);
			Assert.Equal("bot-optico", battle.BotId);
			Assert.Equal(battle.Playfield, GameManager.Instance.LevelData.ItemId);
			Assert.DoesNotContain(game.Log.Skip(from), l => l.Contains("Exception"));
		}

		[Fact]
		public void PlanetChecksShowTheirMessages_NoShooter_StarRequirement_Cost_CaptureAndAllInWarnings()
		{
			Run(nameof(NoShooterFlow), Path.Combine(m_Data, "1"));
			Run(nameof(StarRequirementFlow), Path.Combine(m_Data, "2"));
			Run(nameof(CostFlow), Path.Combine(m_Data, "3"));
			Run(nameof(WarningsFlow), Path.Combine(m_Data, "4"));
		}

		static void NoShooterFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data, bob => bob.LeadInstanceId = null);
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopupWithImage(Clone)/TitleLabel") == "No shooter equipped"));
			game.Click("PopupManager/DialogPopupWithImage(Clone)/Button1");
			Assert.True(game.Reach("Buy"));
			Assert.True(game.RunUntil(() => Host.Player.Find("Buy/InfoPanel/ShootersToggle").GetComponent<UIPanel>().alpha == 1f));
		}

		static void StarRequirementFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data, bob => bob.PlanetStars["tier-1"] = 2);
			game.Click("Lobby/BattleSelectArea/tier-2/PlayButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/TitleLabel") == "2-star shooter needed"));
			Assert.Equal("Lobby", Application.loadedLevelName);
		}

		static void CostFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data, bob =>
			{
				bob.PlanetStars["tier-1"] = 2;
				bob.PlanetStars["tier-2"] = 3;
				bob.LeadInstanceId = bob.AddShooter("shoot-nova").Id;
				bob.Cubes = 2;
			});
			game.Click("Lobby/BattleSelectArea/tier-3/PlayButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/BodyLabel") == "This planet costs 5 Cubes."));
			Assert.Equal("Lobby", Application.loadedLevelName);
		}

		static void WarningsFlow(Server server, string data)
		{
			Game game = ReadyForIronMoon(server, data, 2000);
			game.Click("Lobby/BattleSelectArea/tier-2/PlayButton");
			game.Click("PopupManager/ShooterCapturePopup(Clone)/ConfirmButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/AllInWarningPopup(Clone)/CostLabel") == "2000"));
			game.Click("PopupManager/AllInWarningPopup(Clone)/ConfirmButton");
			Assert.True(game.Reach("PlayField"));
			Assert.Equal("tier-2", DataStore.Get<string>("tier"));
			Assert.Contains(DataStore.Get<string>("level"), new[] { "field-square", "field-bumpers" });
		}

		[Fact]
		public void WithTheLiveServerDownAPlanetsBattleIsMadeOverHttp() { Run(nameof(LiveDownFlow)); }

		static void LiveDownFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data);
			lock (server.State)
				server.State.LiveDown = true;
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.RunUntil(() => MyTurn), string.Join("\n", game.Log));
			BotGame battle;
			lock (server.State)
				battle = server.State.BotGames.Values.Single();
			Assert.Equal("tier-1", battle.Tier);
			Assert.Equal(battle.Id, GameManager.Instance.GameID);
			Assert.Null(SocketManager.Instance);
		}

		[Fact]
		public void TwoTimeoutsOfThePlayerEndTheBattleAsASurrender() { Run(nameof(TimeoutsFlow)); }

		static void TimeoutsFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data);
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.RunUntil(() => MyTurn), string.Join("\n", game.Log));
			Assert.True(game.RunUntil(() => GameManager.Instance.Timeouts == 1, 1100));
			Assert.True(game.Reach("EndGame"));
			Assert.Contains(game.Log, l => l.Contains("reason = surrender"));
			Account bob = Account(server, "Bob");
			Assert.Equal(0, bob.Stat("battleWins"));
			Assert.Equal(1, bob.Stat("battleCount"));
			Assert.True(game.RunUntil(() => game.Text("EndGame/PrizeContainer/XPLine") == "+0 XP"));
			Assert.Equal(0u, bob.Exp);
			Assert.NotNull(Host.Player.Find("EndGame/LoseContainer"));
		}

		[Fact]
		public void TheSuperMeterArmsTheChargedSuperAndATapAfterTheShotFiresIt() { Run(nameof(SuperFlow)); }

		static void SuperFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data, bob => bob.LeadInstanceId = bob.AddShooter("shoot-bolt").Id);
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.RunUntil(() => MyTurn), string.Join("\n", game.Log));
			Player me = GameManager.Instance.GetLocalPlayer();
			Assert.IsType<Explosion360>(me.GetComponent<Special>());
			Assert.False(me.CanUseSpecial());
			Host.Player.Command("drag 360 600 360 500 10");
			Assert.True(game.RunUntil(() => !MyTurn, 5));
			Assert.True(game.RunUntil(() => MyTurn, 2500));
			Assert.True(me.CanUseSpecial());

			string meter = new[] { "TopLeft", "TopRight", "BottomLeft", "BottomRight" }.Select(m => "PlayField/UI/SuperMeterManager/" + m).First(m => Host.Player.Find(m) != null);
			game.Click(meter);
			Host.Player.Command("drag 360 600 360 344 10");
			Host.Player.Command("drag 360 900 360 900 0");
			Assert.True(game.RunUntil(() => CPlayField.Instance.SuperCount == 1, 50));
			Assert.Equal(me.GetComponent<Charge>().ChargeMax - 1, me.GetComponent<Charge>().ChargeValue);
		}

		[Fact]
		public void TauntsShowInTheBubble_QuittingAsksThenSurrendersToEndGame() { Run(nameof(TauntAndQuitFlow)); }

		static void TauntAndQuitFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data, bob => bob.Taunts.Add("taunt-trash"));
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.RunUntil(() => MyTurn), string.Join("\n", game.Log));
			string[] taunts = Host.Player.Screen().Where(l => l.StartsWith("PlayField/UI/TauntPane/TauntTable/TauntEntry(Clone): ")).Select(l => l.Split(": ", 2)[1]).ToArray();
			Assert.Equal(new[] { "Good luck!", "Nice shot!", "Good game!", "Is that all?", "Too easy!", "Better luck next time!" }, taunts);

			game.Click("PlayField/UI/TauntButton");
			game.Click("PlayField/UI/TauntPane/TauntTable/TauntEntry(Clone)");
			Assert.True(game.RunUntil(() => game.Text("PlayField/UI/TauntBubble(Clone)/Label") == "Good luck!"));

			Host.Player.Command("key Escape");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ArceeMessageConfirmPopup(Clone)/TitleLabel") == "QUIT?"));
			Assert.Equal("Quit this battle? You lose the 100 cyvavel you paid.", game.Text("PopupManager/ArceeMessageConfirmPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/ArceeMessageConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("EndGame"));
			Assert.Contains(game.Log, l => l.Contains("reason = surrender"));
			Account bob = Account(server, "Bob");
			Assert.Equal(1, bob.Stat("battleCount"));
			Assert.Equal(0, bob.Stat("battleWins"));
			Assert.True(game.RunUntil(() => game.Text("EndGame/PrizeContainer/XPLine") == "+0 XP"));
			Assert.Equal(0u, bob.Exp);
		}

		[Fact]
		public void AWinShowsItsPrizeAndXP_ALevelUp_PlayAgainReturnsToThePlanets() { Run(nameof(WinFlow)); }

		static void WinFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data, bob =>
			{
				bob.Exp = 90;
				bob.Stats["battleCount"] = 3;
			});
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.RunUntil(() => MyTurn), string.Join("\n", game.Log));
			Assert.Equal("field-duel", GameManager.Instance.LevelData.ItemId);
			Host.Player.Command("drag 360 600 360 344 10");
			Assert.True(game.Reach("EndGame"));

			Account bob = Account(server, "Bob");
			Assert.Equal(1, bob.Stat("battleWins"));
			Assert.Equal(2u, bob.Level);
			lock (server.State)
			{
				Assert.Equal(1u, bob.PlanetStars["tier-1"]);
				Assert.Equal(250, Catalog.Number(bob.QueuedStarRewards.Single(), "quantity", 0));
			}
			Assert.NotNull(Host.Player.Find("EndGame/WinContainer"));
			Assert.True(game.RunUntil(() => game.Text("EndGame/PrizeContainer/XPLine") == "+20 XP"));
			Assert.Equal("200", game.Text("EndGame/PrizeContainer/PrizeLine/Reward"));
			Assert.Equal("Lives bonus", game.Text("EndGame/PrizeContainer/BonusLine0/Shot"));
			Assert.True(game.RunUntil(() => game.Text("EndGame/PrizeContainer/TotalLine/Reward") == (bob.Cyvavel - 400).ToString()), game.Text("EndGame/PrizeContainer/TotalLine/Reward"));
			Assert.Equal(GameServer.Account.START_CUBES + 1, bob.Cubes);
			Assert.True(game.Shows("LevelUpPopup(Clone)/OkayButton"));
			game.Click("LevelUpPopup(Clone)/OkayButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/BonusPopup(Clone)/TitleLabel") == "Level reward!"));
			Assert.Equal("You reached level 2 and earned " + User.Me.LevelCubeReward + " cubes!", game.Text("PopupManager/BonusPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/BonusPopup(Clone)/Button1");
			Assert.Equal(bob.Cubes, User.Me.PremiumCount);

			game.Click("EndGame/WinContainer/PlayAgainButton");
			Assert.True(game.Reach("Lobby"));
		}

		[Fact]
		public void ABattleEndedInFrenchReachesItsEndGameScreen() { Run(nameof(FrenchFlow)); }

		static void FrenchFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data);
			game.Click("Lobby/SettingsDropdown/SettingsButton");
			Assert.True(game.Reach("Settings") && game.RunUntil(() => !LevelTransitionManager.Instance.IsFading));
			game.Click("Settings/LangButton");
			game.Click("Settings/LangPop/French");
			game.Click("Settings/LangPop/CloseButton");
			game.Click("Settings/HeaderBar/BackButton");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			QuitBattle(game, "tier-1");
			Assert.True(Host.Player.Find("EndGame/LoseSecondaryTitle").activeSelf);
			Assert.True(game.RunUntil(() => game.Text("EndGame/PrizeContainer/XPLine") == "+0 XP"), string.Join("\n", game.Log));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void Losses_ALostShootersRepairCountdown_BackAfterThreeLossesOffersTheShootersTab() { Run(nameof(LossesFlow)); }

		static void QuitBattle(Game game, string planet, string prize = null)
		{
			game.Click("Lobby/BattleSelectArea/" + planet + "/PlayButton");
			if (planet == "tier-2")
			{
				game.Click("PopupManager/ShooterCapturePopup(Clone)/ConfirmButton");
				game.Click("PopupManager/AllInWarningPopup(Clone)/ConfirmButton");
			}
			if (prize != null)
				Assert.True(game.RunUntil(() => game.Text("PlayField/UI/Matchup/PrizeLabel") == prize), game.Text("PlayField/UI/Matchup/PrizeLabel"));
			Assert.True(game.RunUntil(() => MyTurn), string.Join("\n", game.Log));
			Host.Player.Command("key Escape");
			game.Click("PopupManager/ArceeMessageConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("EndGame"));
			Assert.NotNull(Host.Player.Find("EndGame/LoseContainer"));
		}

		static void LossesFlow(Server server, string data)
		{
			Game game = ReadyForIronMoon(server, data, 5000);
			QuitBattle(game, "tier-1");
			game.Click("EndGame/LoseContainer/PlayAgainButton");
			Assert.True(game.Reach("Lobby"));

			QuitBattle(game, "tier-1");
			game.Click("EndGame/LoseContainer/SelectButton");
			Assert.True(game.Reach("Lobby"));
			Assert.False(game.RunUntil(() => Host.Player.Find("PopupManager/DialogPopupWithImage(Clone)") != null, 50));

			QuitBattle(game, "tier-2", "9600");
			Account bob = Account(server, "Bob");
			Assert.Equal(0u, bob.Cyvavel);
			Assert.InRange(bob.Lead.ReadyAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 9 * 60000L, 10 * 60000L);
			Assert.True(game.RunUntil(() => game.Text("EndGame/LostStatusLabel") == "TANK is being repaired"));
			Assert.True(game.RunUntil(() => System.Text.RegularExpressions.Regex.IsMatch(game.Text("EndGame/CooldownInventoryWidget/RepairCountdownLabel") ?? "", "^(09:[0-5][0-9]|10:00)$")));
			game.Click("EndGame/LoseContainer/SelectButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopupWithImage(Clone)/TitleLabel") == "Need an upgrade?"));
			game.Click("PopupManager/DialogPopupWithImage(Clone)/Button1");
			Assert.True(game.Reach("Buy"));
			Assert.True(game.RunUntil(() => Host.Player.Find("Buy/InfoPanel/ShootersToggle").GetComponent<UIPanel>().alpha == 1f));
		}

		[Fact]
		public void Stealing_AKnockoutLossOnAStealingPlanetLosesTheLeadShooter() { Run(nameof(StealFlow)); }

		static void StealFlow(Server server, string data)
		{
			Game game = ReadyForIronMoon(server, data, 5000);
			game.Click("Lobby/BattleSelectArea/tier-2/PlayButton");
			game.Click("PopupManager/ShooterCapturePopup(Clone)/ConfirmButton");
			game.Click("PopupManager/AllInWarningPopup(Clone)/ConfirmButton");
			PlayToTheEnd(game, "drag 360 600 104 600 10");
			Assert.Contains(game.Log, l => l.Contains("reason = knockoutLose"));
			Assert.True(game.RunUntil(() => game.Text("EndGame/LostStatusLabel") == "Shooter lost!"), string.Join("\n", Host.Player.Screen()));
			Assert.DoesNotContain(Account(server, "Bob").Shooters, s => s.ShooterId == "shoot-tank");
			game.Click("EndGame/LoseContainer/SelectButton");
			Assert.True(game.Reach("Lobby"));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void TheTutorial_StartingPodInGacha_ThenTheTipsAndOpticoBattleToEndGame() { Run(nameof(TutorialFlow)); }

		static void TutorialFlow(Server server, string data)
		{
			Game game = Game.ToRegistration(server, data);
			game.Type("Registration/UserNameInput", "Bob");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/TitleLabel") == "Welcome!"), string.Join("\n", game.Log));
			Assert.Null(Host.Player.Find("Lobby/BattleSelectArea/tier-1"));
			game.Click("PopupManager/DialogPopup(Clone)/Button1");
			Assert.True(game.Reach("Gacha"), string.Join("\n", game.Log));
			Assert.True(game.RunUntil(() => Host.Player.Find("Gacha/TapToStop").GetComponent<UILabel>().alpha == 1f), string.Join("\n", game.Log));
			game.Click("Gacha/TapArea");
			Assert.True(game.RunUntil(() => game.Text("Gacha/PodName") == ShooterData.GetShooterFromID(Account(server, "Bob").Shooters[1].ShooterId).Name.ToUpper()), string.Join("\n", game.Log));
			if (game.RunUntil(() => Host.Player.Find("SuperDemonstrationWindow(Clone)/CloseButton") != null, 100))
				game.Click("SuperDemonstrationWindow(Clone)/CloseButton");
			game.Click("Gacha/OkayButtonAlpha");
			Assert.True(game.Reach("PlayField"), string.Join("\n", game.Log));
			Assert.Equal(2u, Account(server, "Bob").TutorialStep);

			int tips = 0;
			for (int i = 0; i < 400 && Application.loadedLevelName != "EndGame"; i++)
			{
				if (Time.timeScale == 0f)
				{
					float held = Time.time;
					game.RunUntil(() => false, 20);
					Assert.Equal(held, Time.time);
					Assert.Contains(Host.Player.Screen(), l => l.StartsWith("TutorialUITip(Clone)/Panel/Body: "));
					tips++;
					game.Click("TutorialUITip(Clone)/Panel/OKButton");
				}
				else if (MyTurn)
				{
					Host.Player.Command("drag 360 600 360 472 10");
					game.RunUntil(() => !MyTurn, 5);
				}
				else
					game.RunUntil(() => false, 20);
			}
			Assert.True(game.Reach("EndGame"), string.Join("\n", game.Log));
			Assert.Contains(game.Log, l => l.Contains("layout data for play-npvp20_06"));
			Assert.True(tips >= 2);
			Assert.Equal(3u, Account(server, "Bob").TutorialStep);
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
			Account bob = Account(server, "Bob");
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
			string[] bonuses = Enumerable.Range(0, 8).Select(i => game.Text("EndGame/PrizeContainer/BonusLine" + i + "/Shot")).Where(t => t != null).ToArray();
			foreach (string shot in bob.SkillShots)
				Assert.Contains(bonuses, b => b.StartsWith(SkillShotData.SkillShots.First(s => s.ItemID == shot).DisplayName));
			Assert.DoesNotContain(game.Log.Skip(from), l => l.Contains("Exception"));
		}
	}
}
