using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>Home and account: the Lobby's rewards and popups, settings, profile, log out, Facebook and Google Play, rating,
	/// recovery email, quests, level-up and collection notices.</summary>
	public class HomeTests : ServerTest
	{
		Account Bob { get { lock (m_Server.State) return m_Server.State.FindByName("Bob"); } }

		static Account Me(Server server) { lock (server.State) return server.State.FindByName(User.Me.Name); }

		static void Register(Server server, string data) { Game.ToLobby(server, data, "Bob"); }

		/// <summary>The next start of the saved account, up to the Lobby (with PlayerPrefs need_rate set first, if asked).</summary>
		static Game NextStart(Server server, string data, bool needRate = false)
		{
			var game = new Game(data, server);
			if (needRate)
				PlayerPrefs.SetInt("need_rate", 1);
			game.ConfirmServer();
			game.Click("Splash/SkipButton");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			return game;
		}

		static bool Popup(Game game, string path) { return game.Shows("PopupManager/" + path); }

		/// <summary>The popup is up and its entry animation done, as a user sees it before tapping in it.</summary>
		static bool PopupUp(Game game, string path)
		{
			return Popup(game, path) && game.RunUntil(() => !Host.Player.Find("PopupManager/" + path).GetComponent<TweenAlpha>().enabled);
		}

		// ---- 1. Home ----

		[Fact]
		public void LobbyRedeemsQueuedStarRewardsInTheirPopups()
		{
			Run(nameof(Register));
			Account bob = Bob;
			lock (m_Server.State)
			{
				foreach (JsonNode reward in JsonNode.Parse("[{\"rewardType\": \"Cyvavel\", \"quantity\": 250}, {\"rewardType\": \"Premium\", \"quantity\": 5}, {\"rewardType\": \"Gacha\", \"itemId\": \"pod-basic\"}]").AsArray())
					bob.QueuedStarRewards.Add(reward.DeepClone().AsObject());
				bob.Lead.ReadyAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
			}
			Run(nameof(RewardsFlow));
		}

		static void RewardsFlow(Server server, string data)
		{
			Game game = NextStart(server, data);
			Assert.True(game.Shows("Lobby/BattleSelectArea/tier-1"));

			// all shooters under repair: the server hands the starting shooter again
			Assert.True(Popup(game, "FreeShooterPopup(Clone)"), string.Join("\n", game.Log));
			game.Click("PopupManager/FreeShooterPopup(Clone)/OkayButton");

			Assert.True(Popup(game, "DarbleRewardPopup(Clone)"));
			Assert.Equal("You earned 250 cyvavel!", game.Text("PopupManager/DarbleRewardPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/DarbleRewardPopup(Clone)/OkayButton");
			Assert.True(Popup(game, "BonusPopup(Clone)"));
			Assert.Equal("You earned 5 cubes!", game.Text("PopupManager/BonusPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/BonusPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => game.Text("Lobby/HeaderBar/CyvavelButton/Count") == "750"));
			Assert.Equal("15", game.Text("Lobby/HeaderBar/CubezButton/Count"));

			Assert.True(Popup(game, "DialogPopup(Clone)"));
			Assert.Equal("You earned a Basic Pod!", game.Text("PopupManager/DialogPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/DialogPopup(Clone)/Button1");
			GachaScreen.InitData gacha = DataStore.Get<GachaScreen.InitData>("gachaInitData");
			Assert.Equal("pod-basic", gacha.Gacha.ItemId);
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Gacha"));
			Account bob = Me(server);
			lock (server.State)
			{
				Assert.Empty(bob.QueuedStarRewards);
				Assert.Equal(750u, bob.Cyvavel);
				Assert.Equal(bob.Shooters[bob.Shooters.Count - 1].ShooterId, gacha.ShooterWon);
			}
		}

		[Fact]
		public void StartPopupCopiesTheInviteLinkAndShowsAgainOnlyAfterItsCooldown_HeaderAndBackKey()
		{
			Run(nameof(Register));
			lock (m_Server.State)
				m_Server.State.StartPopup = (JsonObject)JsonNode.Parse("{\"itemId\": \"invite\", \"popupType\": \"link\", \"title\": \"Invite friends\", \"text\": \"Share your link!\", \"image\": \"start/invite.png\", \"actionInfo\": \"\", \"cooldown\": 60}");
			Run(nameof(StartPopupFlow));
			Run(nameof(HeaderFlow));
			Run(nameof(CooldownPassedFlow));
			lock (m_Server.State)
				m_Server.State.StartPopup = (JsonObject)JsonNode.Parse("{\"itemId\": \"cubes-sale\", \"popupType\": \"store\", \"title\": \"Cube sale\", \"text\": \"\", \"image\": \"start/sale.png\", \"actionInfo\": \"cubez\", \"cooldown\": 60}");
			Run(nameof(StorePopupFlow));
		}

		static void StorePopupFlow(Server server, string data)
		{
			Game game = NextStart(server, data);
			Assert.True(PopupUp(game, "StartPopup(Clone)"));
			game.Click("PopupManager/StartPopup(Clone)/Button");
			Assert.Equal("Cubes", DataStore.Get<string>("targetShop"));
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Buy"));
		}

		static void StartPopupFlow(Server server, string data)
		{
			Game game = NextStart(server, data);
			Assert.True(Popup(game, "StartPopup(Clone)"));
			Assert.Equal("Invite friends", game.Text("PopupManager/StartPopup(Clone)/TitleLabel"));
			game.Click("PopupManager/StartPopup(Clone)/Button");
			Assert.True(Popup(game, "ToastPopup(Clone)"), string.Join("\n", game.Log));
			Assert.Equal("cyvavel://ui/" + User.Me.Uid, GUIUtility.systemCopyBuffer);

			// the planet's rewards a star
			game.Click("Lobby/BattleSelectArea/tier-1/InfoButton");
			Assert.True(game.Shows("TierRewardWindow(Clone)/Reward1"));
			Assert.Equal("250", game.Text("TierRewardWindow(Clone)/Reward1/CurrencyLabel"));
			Assert.Equal("Basic\nPod", game.Text("TierRewardWindow(Clone)/Reward3/PodLabel"));
			Assert.True(game.RunUntil(() => !Host.Player.Find("TierRewardWindow(Clone)").GetComponent<TweenAlpha>().enabled));
			game.Click("TierRewardWindow(Clone)/CloseButton");
			Assert.True(game.RunUntil(() => Host.Player.Find("TierRewardWindow(Clone)") == null));

			// the back key on the Lobby asks to quit
			Host.Player.Command("key Escape");
			Assert.True(Popup(game, "ArceeMessageConfirmPopup(Clone)"));
			Assert.Equal("Do you want to leave Darbles?", game.Text("PopupManager/ArceeMessageConfirmPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/ArceeMessageConfirmPopup(Clone)/Button2");
			Assert.Equal("Lobby", Application.loadedLevelName);
		}

		static void HeaderFlow(Server server, string data)
		{
			Game game = NextStart(server, data);
			game.RunUntil(() => false, 100);
			Assert.Null(Host.Player.Find("PopupManager/StartPopup(Clone)"));
			game.Click("Lobby/HeaderBar/CubezButton");
			Assert.Equal("Cubes", DataStore.Get<string>("targetShop"));
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Buy"));
		}

		static void CooldownPassedFlow(Server server, string data)
		{
			var game = new Game(data, server);
			PlayerPrefs.SetString("invite_lastSeen", DateTimeOffset.UtcNow.AddMinutes(-61).ToUnixTimeMilliseconds().ToString());
			game.ConfirmServer();
			game.Click("Splash/SkipButton");
			Assert.True(game.Reach("Lobby"));
			Assert.True(Popup(game, "StartPopup(Clone)"));
		}

		// ---- 2. Settings ----

		[Fact]
		public void SettingsToggleSoundPickTheLanguageOpenLinksAndCredits() { Run(nameof(SettingsFlow)); }

		static void SettingsFlow(Server server, string data)
		{
			Game game = Game.ToLobby(server, data, "Bob");
			game.Click("Lobby/SettingsDropdown/SoundButton");
			Assert.True(SoundManager.SoundMuted);
			game.Click("Lobby/SettingsDropdown/SettingsButton");
			Assert.True(game.Reach("Settings"), string.Join("\n", game.Log));
			Assert.Equal("Sound off", game.Text("Settings/SoundLabel"));
			game.Click("Settings/SoundButton");
			Assert.Equal("Sound on", game.Text("Settings/SoundLabel"));
			game.Click("Settings/MusicButton");
			Assert.Equal("Music off", game.Text("Settings/MusicLabel"));
			Assert.True(SoundManager.MusicMuted);

			game.Click("Settings/LangButton");
			game.Click("Settings/LangPop/French");
			Assert.Equal("French", UserPreferences.Lang);
			Assert.Equal("French", Localization.language);
			Assert.True(game.RunUntil(() => { lock (server.State) return Me(server).Language == "fr"; }));
			game.Click("Settings/LangPop/CloseButton");
			Assert.True(game.RunUntil(() => Host.Player.Find("Settings/CountryFlag").GetComponent<UI2DSprite>().sprite2D != null));

			game.Click("Settings/PoliciesButton");
			game.Click("Settings/TermsButton");
			game.Click("Settings/SupportButton");
			Assert.Equal(new[] { "https://legal.example/info/PrivacyPolicy.html", "https://legal.example/info/TermsofService.html" }, Application.openedURLs.GetRange(0, 2));
			Assert.StartsWith("mailto:support@legal.example?subject=", Application.openedURLs[2]);

			game.Click("Settings/CreditsButton");
			Assert.True(game.Reach("Credits"));
			Host.Player.Command("key Escape");
			Assert.True(game.Reach("Settings"));
			game.Click("Settings/HeaderBar/BackButton");
			Assert.True(game.Reach("Lobby"));
			Assert.Empty(game.Exceptions);
		}

		// ---- 3. Profile ----

		[Fact]
		public void ProfileShowsTheStatsAndRenames_ATakenNameIsRefused()
		{
			Run(nameof(Register));
			lock (m_Server.State)
			{
				m_Server.State.CreateAccount("Ann", null, null, m_Server.Catalog);
				foreach (KeyValuePair<string, long> stat in new Dictionary<string, long> { { "battleCount", 10 }, { "battleWins", 4 }, { "battleWinStreak", 2 }, { "knockoutWins", 3 } })
					Bob.Stats[stat.Key] = stat.Value;
			}
			Run(nameof(ProfileFlow));
		}

		static void ProfileFlow(Server server, string data)
		{
			Game game = NextStart(server, data);
			game.Click("Lobby/ProfileButton");
			Assert.True(game.Reach("Profile"));
			Assert.Equal("Bob", game.Text("Profile/UserName"));
			Assert.Equal("1", game.Text("Profile/LevelLabel"));
			Assert.True(game.RunUntil(() => game.Text("Profile/WinLossLabel") == "4 / 6"));
			Assert.Equal("40%", game.Text("Profile/WinPercentLabel"));
			Assert.Equal("2", game.Text("Profile/WinStreakLabel"));

			game.Click("Profile/UserNameButton");
			game.Type("Profile/UserNameInput", "Bobby");
			Assert.True(game.RunUntil(() => game.Text("Profile/UserName") == "Bobby"));
			lock (server.State)
				Assert.NotNull(server.State.FindByName("Bobby"));
			string name = null;
			User.GetPlayerInfo(user => name = user.Name);
			Assert.True(game.RunUntil(() => name == "Bobby"));

			game.Click("Profile/UserNameButton");
			game.Type("Profile/UserNameInput", "Ann");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == "That name is taken."));
			Assert.Equal("Bobby", game.Text("Profile/UserName"));
			Assert.True(Host.Player.Find("Profile/UserNameButton").GetComponent<UIButton>().isEnabled);

			game.Click("Profile/HomeButton");
			Assert.True(game.Reach("Lobby"));
			lock (server.State)
				server.State.FindByName("Bobby").Stats["battleWins"] = 0;
			game.Click("Lobby/ProfileButton");
			Assert.True(game.Reach("Profile"));
			Assert.True(game.RunUntil(() => game.Text("Profile/WinLossLabel") == "0 / 10"));
			Assert.Equal("0%", game.Text("Profile/WinPercentLabel"));
			game.Click("Profile/BuyButton");
			Assert.Equal("Shooters", DataStore.Get<string>("targetShop"));
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Buy"));
		}

		// ---- 4. Log out ----

		[Fact]
		public void LogOutForgetsTheAccountAndTheNextStartAsksToRegister() { Run(nameof(LogoutFlow)); Run(nameof(AfterLogoutFlow)); }

		static void LogoutFlow(Server server, string data)
		{
			Game game = Game.ToLobby(server, data, "Bob");
			game.Click("Lobby/SettingsDropdown/SettingsButton");
			Assert.True(game.Reach("Settings"));
			game.Click("Settings/LogoutButton");
			Assert.True(Popup(game, "ArceeConfirmPopup(Clone)"));
			Assert.Equal("Do you want to log out?", game.Text("PopupManager/ArceeConfirmPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/ArceeConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("Registration"), string.Join("\n", game.Log));
			Assert.True(string.IsNullOrEmpty(UserPreferences.Oid));
			Assert.Null(User.Me);
			Assert.False(Directory.Exists(Path.Combine(data, "cache/CUSTOM/Temp")) && Directory.GetFiles(Path.Combine(data, "cache/CUSTOM/Temp"), "*", SearchOption.AllDirectories).Length > 0);
		}

		static void AfterLogoutFlow(Server server, string data)
		{
			var game = new Game(data, server);
			game.ConfirmServer();
			game.Click("Splash/SkipButton");
			Assert.True(game.Reach("Registration"));
		}

		// ---- 5. Facebook ----

		[Fact]
		public void FacebookLogsInFromRegistrationAndLinksFromSettings_ACancelledLogInStays()
		{
			Run(nameof(FacebookRegistrationFlow));
			Run(nameof(FacebookLinkFlow), Path.Combine(m_Data, "another-device"));
		}

		static void FacebookRegistrationFlow(Server server, string data)
		{
			Game game = Game.ToRegistration(server, data);
			game.Click("Registration/FacebookButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == "Unable to log in. Please try again."));
			Assert.Equal("Registration", Application.loadedLevelName);

			Facebook.Unity.FB.SignInForTest("fb-100", "Fay Book", "fay@example.com");
			Assert.True(game.RunUntil(() => Host.Player.Find("Registration/FacebookButton").GetComponent<UIButton>().isEnabled));
			game.Click("Registration/FacebookButton");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			lock (server.State)
			{
				Account fay = server.State.FindByEmail("fay@example.com");
				Assert.Equal("fb-100", fay.FacebookId);
				Assert.Equal(fay.Oid, User.Me.Uid);
				Assert.Equal("https://graph.facebook.com/fb-100/picture?type=large", fay.Pict);
			}
			Assert.NotNull(FacebookManager.Profile.Portrait);
		}

		static void FacebookLinkFlow(Server server, string data)
		{
			Game game = Game.ToLobby(server, data, "Bob");
			game.Click("Lobby/SettingsDropdown/SettingsButton");
			Assert.True(game.Reach("Settings"));
			Assert.Equal("Log in with Facebook", game.Text("Settings/FacebookButton/FacebookLabel"));
			Facebook.Unity.FB.SignInForTest("fb-200", "Bob Book", "");
			game.Click("Settings/FacebookButton");
			Assert.True(game.RunUntil(() => game.Text("Settings/FacebookButton/FacebookLabel") == "Log out"), string.Join("\n", game.Log));
			lock (server.State)
				Assert.Equal("fb-200", Me(server).FacebookId);

			game.Click("Settings/FacebookButton");
			Assert.True(Popup(game, "ArceeConfirmPopup(Clone)"));
			Assert.Equal("Do you want to log out of Facebook?", game.Text("PopupManager/ArceeConfirmPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/ArceeConfirmPopup(Clone)/Button1");
			Assert.Equal("Log in with Facebook", game.Text("Settings/FacebookButton/FacebookLabel"));
			Assert.False(FacebookManager.IsLoggedIn);
		}

		// ---- 6. Google Play ----

		[Fact]
		public void GooglePlaySignsInFromRegistrationAndLinksFromSettings_NobodySignedInShowsTheGameMessage()
		{
			Run(nameof(GooglePlayRegistrationFlow));
			Run(nameof(GooglePlayLinkFlow), Path.Combine(m_Data, "another-device"));
		}

		static void GooglePlayRegistrationFlow(Server server, string data)
		{
			Game game = Game.ToRegistration(server, data);
			game.Click("Registration/GPButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == "Could not sign in to Google Play."));
			Assert.Equal("Registration", Application.loadedLevelName);

			Social.SignInForTest("gp-300", "Gail");
			Assert.True(game.RunUntil(() => Host.Player.Find("Registration/GPButton").GetComponent<UIButton>().isEnabled));
			game.Click("Registration/GPButton");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			lock (server.State)
				Assert.Equal("gp-300", server.State.FindByName("Gail").GooglePlayId);
			Assert.Equal("Gail", User.Me.Name);
		}

		static void GooglePlayLinkFlow(Server server, string data)
		{
			Game game = Game.ToLobby(server, data, "Bob");
			game.Click("Lobby/SettingsDropdown/SettingsButton");
			Assert.True(game.Reach("Settings"));
			Social.SignInForTest("gp-400", "Bobby Play");
			game.Click("Settings/GCButton");
			Assert.True(game.RunUntil(() => game.Text("Settings/GCLoggedIn/GCLoggedInLabel") == "Bobby Play"), string.Join("\n", game.Log));
			Assert.Null(Host.Player.Find("Settings/GCButton"));
			lock (server.State)
				Assert.Equal("gp-400", Me(server).GooglePlayId);
		}

		// ---- 7. Rating ----

		[Fact]
		public void RatingPromptAtARatingLevel_RateLaterAndNever()
		{
			Run(nameof(Register));
			lock (m_Server.State)
			{
				m_Server.State.RecoveryPopupLevel = 0;
				Bob.Exp = 600;
			}
			Run(nameof(RateFlow));
			Run(nameof(LaterFlow));
			Run(nameof(NeverFlow));
			Run(nameof(NeverAgainFlow));
		}

		static void RateFlow(Server server, string data)
		{
			Game game = NextStart(server, data);
			Assert.Equal(4u, User.Me.Level);
			Assert.True(Popup(game, "RatingPromptPopup(Clone)"));
			game.Click("PopupManager/RatingPromptPopup(Clone)/RateButton");
			Assert.Contains("market://details?id=com.darbles.game", Application.openedURLs);
			Assert.Equal(0, PlayerPrefs.GetInt("need_rate"));
			Assert.True(game.RunUntil(() => Host.Player.Find("PopupManager/RatingPromptPopup(Clone)") == null));
			lock (server.State)
				Assert.True(Me(server).Reviewed);
		}

		static void LaterFlow(Server server, string data)
		{
			Game game = NextStart(server, data, true);
			Assert.True(Popup(game, "RatingPromptPopup(Clone)"));
			game.Click("PopupManager/RatingPromptPopup(Clone)/LaterButton");
			Assert.Equal(0, PlayerPrefs.GetInt("need_rate"));
			Assert.False(PlayerPrefs.HasKey("never_rate"));
		}

		static void NeverFlow(Server server, string data)
		{
			Game game = NextStart(server, data, true);
			Assert.True(Popup(game, "RatingPromptPopup(Clone)"));
			game.Click("PopupManager/RatingPromptPopup(Clone)/NeverButton");
			Assert.Equal(1, PlayerPrefs.GetInt("never_rate"));
			Assert.True(game.RunUntil(() => Host.Player.Find("PopupManager/RatingPromptPopup(Clone)") == null));
			PlayerPrefs.Save();
		}

		static void NeverAgainFlow(Server server, string data)
		{
			Game game = NextStart(server, data, true);
			game.RunUntil(() => false, 100);
			Assert.Null(Host.Player.Find("PopupManager/RatingPromptPopup(Clone)"));
		}

		// ---- 8. Recovery email ----

		[Fact]
		public void RecoveryEmailIsAddedOnceAndLogsIn_AMalformedOrTakenEmailIsRefused()
		{
			Run(nameof(Register));
			lock (m_Server.State)
				Bob.Exp = 300;
			Run(nameof(RecoveryFlow));
			Run(nameof(EmailLoginFlow), Path.Combine(m_Data, "another-device"));

			foreach (string[] refused in new[] { new[] { "Carl", "bob@example.com", "That email can't be added to your account." }, new[] { "Dan", "dan@example", "That email address is not valid." } })
			{
				string device = Path.Combine(m_Data, refused[0]);
				Game.Run(GetType(), nameof(RegisterAs), m_Server, device, refused[0]);
				lock (m_Server.State)
					m_Server.State.FindByName(refused[0]).Exp = 300;
				Game.Run(GetType(), nameof(RefusedEmailFlow), m_Server, device, refused[1], refused[2]);
			}
		}

		static void RegisterAs(Server server, string data, string name) { Game.ToLobby(server, data, name); }

		static void RecoveryFlow(Server server, string data)
		{
			Game game = NextStart(server, data);
			Assert.True(Popup(game, "RecoveryPopup(Clone)"));
			game.Type("PopupManager/RecoveryPopup(Clone)/EmailInput", "Bob@Example.com");
			Assert.True(game.RunUntil(() => UserPreferences.Email == "bob@example.com"), string.Join("\n", game.Log));
			Assert.True(UserPreferences.RecoveryShown);
			lock (server.State)
				Assert.Equal("bob@example.com", Me(server).Email);
		}

		static void EmailLoginFlow(Server server, string data)
		{
			Game game = Game.ToRegistration(server, data);
			game.Type("Registration/UserNameInput", "bob@example.com");
			Assert.True(game.RunUntil(() => game.Text("Registration/WelcomeLabel") == "bob@example.com"));
			game.Click("Registration/SendPasswordButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopupWithImage(Clone)/TitleLabel") == "Password sent"));
			game.Click("PopupManager/DialogPopupWithImage(Clone)/Button1");
			string mail;
			lock (server.State)
				mail = server.State.Outbox.FindLast(m => m.Key == "bob@example.com").Value;
			game.Type("Registration/PasswordInput", mail.Substring(mail.LastIndexOf(' ') + 1));
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.Equal("Bob", User.Me.Name);
		}

		static void RefusedEmailFlow(Server server, string data, string email, string message)
		{
			Game game = NextStart(server, data);
			Assert.True(Popup(game, "RecoveryPopup(Clone)"));
			game.Type("PopupManager/RecoveryPopup(Clone)/EmailInput", email);
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == message));
			lock (server.State)
				Assert.Equal("", Me(server).Email);
		}

		// ---- 9. Quests ----

		[Fact]
		public void AnInvitedPlayerCompletesTheInviteQuest_ClaimedOnce_AndTheInviteSharesItsLink()
		{
			Run(nameof(Register));
			Run(nameof(InvitedFlow), Path.Combine(m_Data, "friend"));
			lock (m_Server.State)
				Assert.Equal(1, Bob.QuestProgress["quest-invite-1"]);
			Run(nameof(QuestFlow));
		}

		static void InvitedFlow(Server server, string data)
		{
			string bob;
			lock (server.State)
				bob = server.State.FindByName("Bob").Oid;
			Game game = Game.ToRegistration(server, data, "cyvavel://ui/" + bob);
			game.Type("Registration/UserNameInput", "Ann");
			Assert.True(game.Reach("Lobby"));
		}

		static void QuestFlow(Server server, string data)
		{
			Game game = NextStart(server, data);
			Assert.True(game.RunUntil(() => Host.Player.Find("Lobby/QuestsPanel/Quest1/Complete").GetComponent<UIWidget>().alpha == 1));
			Assert.Equal("Complete! +250", game.Text("Lobby/QuestsPanel/Quest1/Complete/CompleteLabel"));
			game.Click("Lobby/QuestsPanel/Quest1");
			Assert.True(Popup(game, "DarbleRewardPopup(Clone)"));
			Assert.Equal("You earned 250!", game.Text("PopupManager/DarbleRewardPopup(Clone)/BodyLabel"));
			Assert.True(game.RunUntil(() => game.Text("Lobby/HeaderBar/CyvavelButton/Count") == "750"));
			game.Click("PopupManager/DarbleRewardPopup(Clone)/OkayButton");
			Assert.True(game.RunUntil(() => Host.Player.Find("Lobby/QuestsPanel/Quest1/Complete").GetComponent<UIWidget>().alpha == 0));
			NetworkException again = null;
			User.Me.RedeemQuest("quest-invite-1", (ex, json) => again = ex);
			Assert.True(game.RunUntil(() => again != null));
			lock (server.State)
				Assert.Equal(750u, Me(server).Cyvavel);

			// not complete: the invite, shared by each channel of share.json
			const string POPUP = "PopupManager/FriendQuestPopup(Clone)";
			game.Click("Lobby/QuestsPanel/Quest1");
			Assert.True(PopupUp(game, "FriendQuestPopup(Clone)"));
			Assert.Equal("Copy link", game.Text(POPUP + "/Page4Widget/Page4ShareGrid/0/NameLabel"));
			Assert.Equal("+250", game.Text(POPUP + "/Page4RewardAmount"));
			game.Click(POPUP + "/Page4Widget/Page4ShareGrid/0/Button");
			Assert.True(game.RunUntil(() => GUIUtility.systemCopyBuffer == "Bob invites you to play Darbles: cyvavel://ui/" + Me(server).Oid));
			Assert.True(game.RunUntil(() => Host.Player.Find(POPUP) == null && Host.Player.Find("PopupManager/ToastPopup(Clone)") == null));

			game.Click("Lobby/QuestsPanel/Quest1");
			Assert.True(PopupUp(game, "FriendQuestPopup(Clone)"));
			game.Click(POPUP + "/Page4Widget/Page4ShareGrid/1/Button");
			Assert.True(game.RunUntil(() => game.Log.Exists(l => l.Contains("Opening URL \"sms:&body=Bob%20invites%20you%20to%20play%20Darbles%3A%20cyvavel%3A%2F%2Fui%2F" + Me(server).Oid + "\""))));
			Assert.True(game.RunUntil(() => Host.Player.Find(POPUP) == null));

			game.Click("Lobby/QuestsPanel/Quest1");
			Assert.True(PopupUp(game, "FriendQuestPopup(Clone)"));
			game.Click(POPUP + "/Page4Widget/Page4ShareGrid/2/Button");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ToastPopup(Clone)/TitleLabel") == "Not shared"));
		}

		// ---- 10. Level-up and collection progress ----

		[Fact]
		public void AnAnswerThatRaisesTheLevelShowsLevelUp_ANewShooterShowsTheCollectionsProgress() { Run(nameof(LevelUpFlow)); }

		static void LevelUpFlow(Server server, string data)
		{
			Game game = Game.ToLobby(server, data, "Bob");
			lock (server.State)
				Me(server).Exp = 100;
			User.GetPlayerInfo();
			Assert.True(game.RunUntil(() => User.Me.Level == 2));
			bool done = false;
			User.Me.ShowLevelUp(() => done = true);
			Assert.True(game.Shows("LevelUpPopup(Clone)/OkayButton"));
			game.Click("LevelUpPopup(Clone)/OkayButton");
			Assert.True(done);

			lock (server.State)
				Me(server).AddShooter("shoot-tank");
			User.Me.UpdateInventory(User.Me.CheckCollectionProgress);
			Assert.True(game.Shows("Lobby/CollectionProgressToast(Clone)/Label"));
			Assert.Equal("Cosmic Crew: 1/2", game.Text("Lobby/CollectionProgressToast(Clone)/Label"));
			game.Click("Lobby/CollectionProgressToast(Clone)");
			Assert.Equal("shoot-tank", DataStore.Get<string>("focusShooter"));
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "InventoryNew"));
		}
	}
}
