using System;
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>The production start from Intro, the HTTP client's rules, the app-wide services, secure save, ad banners and the
	/// developers' tools, against the server stand-in that NetworkManager's GLOBAL host points at.</summary>
	public class ServicesTests : ServerTest
	{
		/// <summary>A start from Intro that reaches the scene, with its loading ball closed.</summary>
		static Game Intro(Server server, string data, string scene)
		{
			var game = new Game(data, server, "Intro");
			Assert.True(game.Reach(scene), string.Join("\n", game.Log));
			return game;
		}

		// ---- 1. the production start ----

		[Fact]
		public void IntroPlaysTheMovieOnce_RegistersWhenNoneIsSaved_ThenLogsTheSavedGuestIn()
		{
			Run(nameof(FirstIntroFlow));
			Run(nameof(NextIntroFlow));
		}

		static void FirstIntroFlow(Server server, string data)
		{
			Game game = Intro(server, data, "Registration");
			Assert.Contains("PlayMovie.Play() --> Intro.mp4", game.Log.Select(l => l.Substring(l.IndexOf("=> ") + 3)));
			Assert.Equal(1, PlayerPrefs.GetInt("MovieLastPlayed"));
			Assert.Equal("GLOBAL", NetworkManager.BuildMode);
			Assert.Equal("https://api.backend.example:443", NetworkManager.GetHostUrl);

			game.Type("Registration/UserNameInput", "Bob");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.True(!game.Exceptions.Any(), string.Join("\n", game.Exceptions));
		}

		static void NextIntroFlow(Server server, string data)
		{
			Game game = Intro(server, data, "Lobby");
			Assert.Equal("Bob", User.Me.Name);
			Assert.DoesNotContain(game.Log, l => l.EndsWith("PlayMovie.Play() --> Intro.mp4"));
			Assert.Contains(game.Log, l => l.Contains("cmd = reg.guestLogin"));
		}

		[Fact]
		public void IntroLogsTheSavedEmailAccountIn() { Run(nameof(EmailRegisterFlow)); Run(nameof(EmailIntroFlow)); }

		static void EmailRegisterFlow(Server server, string data)
		{
			Game game = Intro(server, data, "Registration");
			game.Type("Registration/UserNameInput", "ann@example.com");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
		}

		static void EmailIntroFlow(Server server, string data)
		{
			Game game = Intro(server, data, "Lobby");
			Assert.Equal("ann@example.com", User.Me.Email);
			Assert.Contains(game.Log, l => l.Contains("cmd = reg.login"));
		}

		[Fact]
		public void IntroAppliesTheSavedProxy()
		{
			Run(nameof(ProxyFlow));
		}

		static void ProxyFlow(Server server, string data)
		{
			var game = new Game(data, server, "Intro");
			UserPreferences.ProxyEnable = true;
			UserPreferences.ProxyHost = "127.0.0.1";
			UserPreferences.ProxyPort = server.Port.ToString();
			Assert.True(game.Reach("Registration"), string.Join("\n", game.Log));
			Assert.Equal(new Uri("http://127.0.0.1:" + server.Port), BestHTTP.HTTPManager.Proxy.Address);
		}

		[Fact]
		public void AnOldServerOrClientVersionIsShown()
		{
			lock (m_Server.State)
				m_Server.State.ServerVersion = "1.0.1000";
			Run(nameof(OldServerFlow));
			lock (m_Server.State)
				m_Server.State.ClientMinVersion = "9.0";
			Run(nameof(OldClientFlow));
		}

		static void OldServerFlow(Server server, string data)
		{
			Game game = Intro(server, data, "Registration");
			game.Type("Registration/UserNameInput", "Bob");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == "The server (1.0.1000) is older than this game needs (1.0.1085)."), string.Join("\n", game.Log));
			lock (server.State)
				Assert.Empty(server.State.Accounts);
		}

		static void OldClientFlow(Server server, string data)
		{
			var game = new Game(data, server, "Intro");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/TitleLabel") == "Update needed"), string.Join("\n", game.Log));
			Assert.Equal("Loading", Application.loadedLevelName);
		}

		// ---- 2. the HTTP client's rules ----

		/// <summary>A new email account registered from Intro, on the Lobby.</summary>
		static Game EmailLobby(Server server, string data)
		{
			Account ann;
			lock (server.State)
			{
				ann = server.State.CreateAccount("ann", "ann@example.com", null, server.Catalog);
				ann.TutorialStep = TutorialStep.COMPLETED;
				ann.QueuedStarRewards.Clear();
			}
			Game game = Intro(server, data, "Registration");
			game.Type("Registration/UserNameInput", "ann@example.com");
			Assert.True(game.RunUntil(() => game.Text("Registration/WelcomeLabel") == "ann@example.com"), string.Join("\n", game.Log));
			game.Type("Registration/PasswordInput", ann.Password);
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			return game;
		}

		[Fact]
		public void AnExpiredSessionLogsInAgainAndTheCallIsRetried() { Run(nameof(ExpiredSessionFlow)); }

		static void ExpiredSessionFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			string expired = UserPreferences.Session;
			lock (server.State)
				server.State.Sessions.Clear();

			User answered = null;
			User.GetPlayerInfo(user => answered = user);
			Assert.True(game.RunUntil(() => answered != null), string.Join("\n", game.Log));
			Assert.Contains(game.Log, l => l.Contains("401 Invalid Auth error during user.get call."));
			Assert.NotEqual(expired, UserPreferences.Session);
			lock (server.State)
				Assert.Equal("ann@example.com", server.State.FromSession(UserPreferences.Session).Email);
			Assert.Equal("Lobby", Application.loadedLevelName);
		}

		[Fact]
		public void AFailedLoginOutsideRegistrationForgetsTheAccount() { Run(nameof(FailedLoginFlow)); }

		static void FailedLoginFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			lock (server.State)
			{
				server.State.Sessions.Clear();
				server.State.FindByEmail("ann@example.com").Password = "changed";
			}

			User.GetPlayerInfo();
			Assert.True(game.Reach("Registration"), string.Join("\n", game.Log));
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/TitleLabel") == "Logged out"), string.Join("\n", game.Log));
			Assert.Equal("", UserPreferences.Email);
			Assert.Null(User.Me);
		}

		[Fact]
		public void PopupsThatAnswersNameAreShown() { Run(nameof(PopupFlow)); }

		static void PopupFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			Func<string, string> popup = type => type + "(Clone)/";
			var shown = new[]
			{
				new { Popup = "{\"type\": \"toast\", \"title\": \"Hello\", \"body\": \"A toast\", \"time\": 1}", Path = "ToastPopup", Label = "BodyLabel", Text = "A toast", Close = (string)null },
				new { Popup = "{\"type\": \"dialog\", \"title\": \"News\", \"body\": \"A dialog\", \"button\": \"okay\"}", Path = "DialogPopup", Label = "BodyLabel", Text = "A dialog", Close = "Button1" },
				new { Popup = "{\"type\": \"dialog\", \"title\": \"News\", \"body\": \"A picture\", \"image\": \"popups/news.png\"}", Path = "DialogPopupWithImage", Label = "BodyLabel", Text = "A picture", Close = "Button1" },
				new { Popup = "{\"type\": \"reward\", \"title\": \"Gift\", \"reward\": \"cyvavel:100\"}", Path = "DarbleRewardPopup", Label = "BodyLabel", Text = "You won 100 cyvavel!", Close = "OkayButton" },
				new { Popup = "{\"type\": \"error\", \"body\": \"An error\", \"code\": \"E42\"}", Path = "ErrorPopup", Label = "BodyLabel", Text = "An error", Close = "CancelButton" }
			};
			foreach (var expected in shown)
			{
				lock (server.State)
					server.State.FindByEmail("ann@example.com").Popups.Enqueue(Server.ParseObject(expected.Popup));
				User.GetPlayerInfo();
				string path = "PopupManager/" + expected.Path + "(Clone)/";
				Assert.True(game.RunUntil(() => game.Text(path + expected.Label) == expected.Text), expected.Path + "\n" + string.Join("\n", game.Log));
				if (expected.Close != null)
					game.Click(path + expected.Close);
				Assert.True(game.RunUntil(() => Host.Player.Find(path) == null));
			}
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void ConfigReloadReloadsTheConfigurationAndRestartsAtIntro() { Run(nameof(ConfigReloadFlow)); }

		static void ConfigReloadFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			lock (server.State)
			{
				server.State.FindByEmail("ann@example.com").ConfigReload = true;
				server.State.ServerVersion = "1.0.2000";
			}
			User.GetPlayerInfo();
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Intro"), string.Join("\n", game.Log));
			Assert.Equal("1.0.2000", ConfigData.ServerVersion.ToString());
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.Equal("ann@example.com", User.Me.Email);
		}

		// ---- 3. app-wide services ----

		[Fact]
		public void TheBackKeyGoesBackFromThePasswordPanel() { Run(nameof(EmailRegisterFlow)); Run(nameof(BackKeyFlow)); }

		static void BackKeyFlow(Server server, string data)
		{
			Game game = Intro(server, Path.Combine(data, "another-device"), "Registration");
			game.Type("Registration/UserNameInput", "ann@example.com");
			Assert.True(game.RunUntil(() => game.Text("Registration/WelcomeLabel") == "ann@example.com"));
			Assert.Equal(1f, Host.Player.Find("Registration/PasswordPanel").GetComponent<UIPanel>().alpha);

			Host.Player.Command("key Escape");
			Assert.Equal(1f, Host.Player.Find("Registration/EmailPanel").GetComponent<UIPanel>().alpha);
			Assert.Equal(0f, Host.Player.Find("Registration/PasswordPanel").GetComponent<UIPanel>().alpha);
		}

		[Fact]
		public void NoServerResponseShowsTheFatalErrorWhoseRetryLoadsTheConfigurationAgain() { Run(nameof(FatalErrorFlow)); }

		static void FatalErrorFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			int port = server.Port;
			server.Stop();
			User.GetPlayerInfo();
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/BodyLabel") == "Something went wrong. Please try again."), string.Join("\n", game.Log));
			Assert.Equal("Error", game.Text("PopupManager/DialogPopup(Clone)/TitleLabel"));

			server.Start(port);
			game.Click("PopupManager/DialogPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Intro"), string.Join("\n", game.Log));
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.Equal("ann@example.com", User.Me.Email);
		}

		[Fact]
		public void AFullDiskShowsTheDiskFullPopup() { Run(nameof(DiskFullFlow)); }

		static void DiskFullFlow(Server server, string data)
		{
			Game game = Intro(server, data, "Registration");
			File.CreateSymbolicLink(AssetCacheManager.GetSaveFile() + ".tmp", "/dev/full");
			game.Type("Registration/UserNameInput", "Bob");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == "Your device is out of storage space. Free some space and try again."), string.Join("\n", game.Log));
			Assert.Contains(game.Log, l => l.Contains("Handle Disk Full"));
			Assert.Null(Host.Player.Find("PopupManager/ErrorPopup(Clone)/CancelButton"));
		}

		[Fact]
		public void ReturningAfterFiveMinutesAwayDownloadsANewDataVersion() { Run(nameof(ReturnFlow)); }

		static void ReturnFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			int version = ConfigData.ActiveVersion;
			PlayerLoop.SendToAll("OnApplicationFocus", false);
			Assert.NotEqual("", PlayerPrefs.GetString("lostFocusTime"));

			string root = Path.Combine(data, "server");
			CopyFolder(Path.Combine(Catalog.FindRepoRoot(), "stubs", "GameServer", "Data"), Path.Combine(root, "stubs", "GameServer", "Data"));
			File.WriteAllText(Path.Combine(root, "stubs", "GameServer", "Data", "news.json"), "{\"news\": []}");
			server.Catalog = new Catalog(root);

			PlayerLoop.SendToAll("OnApplicationFocus", true);
			game.RunUntil(() => false, 20);
			Assert.Equal("Lobby", Application.loadedLevelName);

			PlayerPrefs.SetString("lostFocusTime", (DateTimeExtensions.TimeStamp() - 6 * 60 * 1000).ToString());
			PlayerLoop.SendToAll("OnApplicationFocus", true);
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Intro"), string.Join("\n", game.Log));
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.Equal(server.Catalog.Version, ConfigData.ActiveVersion);
			Assert.NotEqual(version, ConfigData.ActiveVersion);
			Assert.True(File.Exists(AssetCacheManager.GetDataCacheFile("news.json")));
		}

		static void CopyFolder(string from, string to)
		{
			foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(to, Path.GetRelativePath(from, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
		}

		// ---- 4. secure save ----

		[Fact]
		public void SecureSaveIsKeptEncryptedForThisDevice_AnotherDevicesFileIsNotRead_ClearingEmptiesIt()
		{
			Run(nameof(SecureSaveFlow));
			Run(nameof(SecureReadBackFlow));
			Run(nameof(AnotherDeviceFlow));
		}

		static void SecureSaveFlow(Server server, string data)
		{
			Game game = Intro(server, data, "Registration");
			game.Type("Registration/UserNameInput", "Bob");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			SecurePrefs.Set("recentlyUsedShooters", "{\"shoot-rookie\":1448928000123}");
			SecurePrefs.Save();

			string saved = File.ReadAllText(AssetCacheManager.GetSaveFile());
			Assert.DoesNotContain("recentlyUsedShooters", saved);
			Assert.Contains("recentlyUsedShooters|{\"shoot-rookie\":1448928000123}", SecurePrefs.Decrypt(saved, SystemInfo.deviceUniqueIdentifier));
		}

		static void SecureReadBackFlow(Server server, string data)
		{
			Intro(server, data, "Lobby");
			Assert.Equal(1448928000123, User.Me.RecentlyUsedShooters["shoot-rookie"]);

			Singleton<CGlobals>.Instance.vClearData();
			Assert.Equal("", File.ReadAllText(AssetCacheManager.GetSaveFile()));
			Assert.Equal("", UserPreferences.Oid);
		}

		static void AnotherDeviceFlow(Server server, string data)
		{
			var game = new Game(data, server, "Intro");
			Account bob;
			lock (server.State)
				bob = server.State.FindByName("Bob");
			File.WriteAllText(Path.Combine(data, "GLOBAL", "Save", "user.sav"), SecurePrefs.Encrypt("oid|" + bob.Oid + "\rpassword|" + bob.Password + "\r", "another-device"));
			Assert.True(game.Reach("Registration"), string.Join("\n", game.Log));
			Assert.Equal("", UserPreferences.Oid);
		}

		// ---- 5. ad banners ----

		[Fact]
		public void AdBannersTurnByThemselves_ATapOpensTheirLinkOrTheStoreTab() { Run(nameof(AdBannerFlow)); }

		static void AdBannerFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			Func<string, Vector3> at = path => Host.Player.Find(path).transform.localPosition;
			Assert.True(game.Shows("Lobby/AdBanner/ad-cubes"));
			Assert.Null(Host.Player.Find("Lobby/AdBanner/ad-shooters"));
			Assert.True(Host.Player.Find("Lobby/AdBanner/ad-news/Image").GetComponent<UI2DSprite>().enabled);
			Assert.Equal(Vector3.zero, at("Lobby/AdBanner/ad-news"));
			Assert.Equal(new Vector3(-640, 0, 0), at("Lobby/AdBanner/ad-cubes"));

			Assert.True(game.RunUntil(() => at("Lobby/AdBanner/ad-cubes") == Vector3.zero, 300));
			Assert.Equal(new Vector3(640, 0, 0), at("Lobby/AdBanner/ad-news"));

			game.Click("Lobby/AdBanner/ad-news");
			Assert.Contains("Application.OpenURL(https://news.example/darbles)", game.Log);

			game.Click("Lobby/AdBanner/ad-cubes");
			Assert.True(game.Reach("Buy"), string.Join("\n", game.Log));
			Assert.True(game.Shows("Buy/AdBanner/ad-shooters"));
			Assert.Null(Host.Player.Find("Buy/AdBanner/ad-news"));
			game.Click("Buy/AdBanner/ad-shooters");
			Assert.False(DataStore.Has("targetShop"));
			Assert.Equal("Buy", Application.loadedLevelName);
		}

		// ---- 6. the debug menu ----

		/// <summary>Fifteen taps on the Lobby's hidden trigger show the debug button, which opens the debug menu.</summary>
		static void OpenDebugMenu(Game game)
		{
			for (int i = 0; i < 15; i++)
				game.Click("Lobby/DebugTrigger");
			game.Click("Lobby/DebugButton");
			Assert.True(game.Shows("Lobby/DebugMenu/LevelUpButton"));
		}

		[Fact]
		public void DebugMenuCheats() { Run(nameof(DebugCheatsFlow)); }

		static void DebugCheatsFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			for (int i = 0; i < 14; i++)
				game.Click("Lobby/DebugTrigger");
			Assert.Null(Host.Player.Find("Lobby/DebugButton"));
			OpenDebugMenu(game);

			game.Click("Lobby/DebugMenu/LevelUpButton");
			Assert.True(game.RunUntil(() => { lock (server.State) return server.State.FindByEmail("ann@example.com").Level == 2; }, 100));

			game.Click("Lobby/DebugMenu/LogButton");
			Assert.True(Singleton<LogManager>.Instance.ManagerEnabled);

			game.Click("Lobby/DebugMenu/DeviceButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ToastPopup(Clone)/TitleLabel") == "::::: Device Details :::::"));
			Assert.Contains("Processor Count: " + Environment.ProcessorCount, game.Text("PopupManager/ToastPopup(Clone)/BodyLabel"));
			game.Click("Lobby/DebugMenu/GraphicsButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ToastPopup(Clone)/TitleLabel") == "::::: Graphics Device Details :::::"));

			game.Click("Lobby/DebugMenu/DoubleDoubleButton");
			Assert.Equal("Double Double", Localization.language);
			Assert.Equal("Double Double", UserPreferences.Lang);
			game.Click("Lobby/DebugMenu/DoubleDoubleButton");
			Assert.Equal("English", Localization.language);

			game.Click("Lobby/DebugMenu/ServerInfoButton");
			Assert.True(CSettings.ShowServerInfo);

			game.Click("Lobby/DebugMenu/GodModeButton");
			Assert.Contains("Application.OpenURL(https://api.backend.example:443/admin/user/" + User.Me.Uid + ")", game.Log);

			game.Click("Lobby/DebugMenu/UnlockedShootersButton");
			Assert.True(game.Shows("UnlockedShootersWindow(Clone)/CloseButton"));
			Assert.True(!game.Exceptions.Any(), string.Join("\n", game.Exceptions));

			game.Click("Lobby/DebugMenu/ForceShooterButton");
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Buy"), string.Join("\n", game.Log));
			Assert.Equal("shoot-bumblebee-a", DataStore.Get<string>("forceShooterPurchase"));
		}

		[Fact]
		public void DebugMenuFromAHeldTriggerLogsOutToSplash() { Run(nameof(DebugLogoutFlow)); }

		static void DebugLogoutFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			GameObject trigger = Host.Player.Find("Lobby/DebugTrigger");
			trigger.SendMessage("OnPress", true);
			game.RunUntil(() => false, 400);
			trigger.SendMessage("OnPress", false);
			Assert.Null(Host.Player.Find("Lobby/DebugButton"));
			trigger.SendMessage("OnPress", true);
			game.RunUntil(() => false, 500);
			trigger.SendMessage("OnPress", false);
			game.Click("Lobby/DebugButton");

			game.Click("Lobby/DebugMenu/LogoutButton");
			Assert.True(game.Reach("Splash"), string.Join("\n", game.Log));
			Assert.Null(User.Me);
			Assert.Equal("", UserPreferences.Email);
		}

		// ---- 7. log console, log upload and crash check ----

		[Fact]
		public void LogConsoleFiltersAndFormatsTheLog_DumpWritesAndUploadsIt() { Run(nameof(LogConsoleFlow)); }

		static void LogConsoleFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			OpenDebugMenu(game);
			game.Click("Lobby/DebugMenu/LogButton");
			User.GetPlayerInfo();
			Assert.True(game.RunUntil(() => game.Text("LogManager/TextList").Contains("cmd = user.get,")));
			Assert.True(uint.Parse(game.Text("LogManager/LogToggle/Count")) > 0);

			game.Type("LogManager/FilterInput", "cmd = user.get,");
			Assert.All(game.Text("LogManager/TextList").Split('\n'), line => Assert.Contains("cmd = user.get,", line));
			game.Type("LogManager/FilterInput", "");
			game.Click("LogManager/LogToggle");
			Assert.DoesNotContain("][Log][-]", game.Text("LogManager/TextList"));
			Assert.Contains("][Warning][-]", game.Text("LogManager/TextList"));
			game.Click("LogManager/LogToggle");

			game.Click("LogManager/ToolsButton");
			game.Click("LogManager/Tools/ShowTimeToggle");
			game.Click("LogManager/Tools/ShowFileToggle");
			Assert.False(UserPreferences.LogShowTimeEnable);
			Assert.False(UserPreferences.LogShowFileEnable);
			User.GetPlayerInfo();
			Assert.Contains(game.Log, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\(\d+\): ProcessWrite\(\) => WriteHTTP\(\) Get -> api\.backend\.example:443, cmd = user\.get,"));

			game.Click("LogManager/Tools/DumpButton");
			string dump = Directory.GetFiles(Path.Combine(data, "GLOBAL", "Logs"), "debugLog-*.txt").Single();
			Assert.StartsWith("--- Log File for User ann@example.com from ", File.ReadAllText(dump));
			Assert.True(game.RunUntil(() => game.Text("LogManager/TextList").Contains("[DEBUG] Log file successfully uploaded to api.backend.example")));
			lock (server.State)
				Assert.Contains(server.State.UploadedLogs, log => log.Value.StartsWith("--- Log File for User ann@example.com"));
		}

		[Fact]
		public void AStartAfterAnUncleanEndUploadsTheStoredLog()
		{
			Run(nameof(EmailRegisterFlow));
			Run(nameof(CrashReportFlow));
			Run(nameof(CleanStartFlow));
		}

		static void CrashReportFlow(Server server, string data)
		{
			Game game = Intro(server, data, "Lobby");
			Assert.Contains(game.Log, l => l.EndsWith("App failed to close successfully."));
			Assert.True(game.RunUntil(() => { lock (server.State) return server.State.UploadedLogs.Any(log => log.Value.Contains("PlayMovie.Play() --> Intro.mp4")); }, 100));
			Application.Quit();
		}

		static void CleanStartFlow(Server server, string data)
		{
			Game game = Intro(server, data, "Lobby");
			Assert.DoesNotContain(game.Log, l => l.EndsWith("App failed to close successfully."));
		}

		// ---- 8. network tests ----

		[Fact]
		public void NetworkTestRunsOverTheLiveSocketAndShowsItsFigures() { Run(nameof(NetworkTestFlow)); }

		static void NetworkTestFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			OpenDebugMenu(game);
			game.Click("Lobby/DebugMenu/NetworkTestButton");
			Assert.True(game.Reach("TestNetwork"), string.Join("\n", game.Log));
			Assert.Equal("5000", game.Text("TestNetwork/PacketCountWidget"));

			game.Type("TestNetwork/PacketCountWidget", "100");
			game.Click("TestNetwork/StartButton");
			Assert.True(game.RunUntil(() => game.Text("TestNetwork/StatusLabel") == "Finished!", 2000), string.Join("\n", game.Log));
			Assert.Equal("100 : 0", game.Text("TestNetwork/SuccessFailLabel"));
			Assert.Matches(@"^\d+ms \{Max: \d+\}$", game.Text("TestNetwork/AverageDelayLabel"));
			Assert.Matches(@"^[1-9][\d,]*\.\d\d bytes$", game.Text("TestNetwork/AverageSizeLabel"));
			Assert.EndsWith(" cmd/sec", game.Text("TestNetwork/AverageCPSLabel"));
			Assert.EndsWith(" kbps", game.Text("TestNetwork/AverageBPSLabel"));
			Assert.True(game.RunUntil(() => { lock (server.State) return server.State.NetworkTests.Single().Stopped; }, 100));
			lock (server.State)
			{
				Assert.Equal(100, server.State.NetworkTests[0].Packets);
				Assert.Equal("PC", server.State.NetworkTests[0].Device);
			}
		}

		[Fact]
		public void SyncTestEchoesThePlayfieldOverTheLiveSocketAndLogsTheTimings() { Run(nameof(SyncTestFlow)); }

		static void SyncTestFlow(Server server, string data)
		{
			Game game = EmailLobby(server, data);
			DataStore.Add("tier", "tier-1");
			DataStore.Add("level", "field-square");
			DataStore.Add("gamemode", GameManager.GameMode.SYNCTEST);
			LevelTransitionManager.Instance.LoadScene("PlayField");
			Assert.True(game.RunUntil(() => game.Log.Any(l => l.EndsWith("Starting Echo")), 2000), string.Join("\n", game.Log));
			Assert.Equal("optico", GameManager.Instance.Game.players[1].name);
			Assert.True(game.RunUntil(() => game.Log.Any(l => l.Contains("Average Transmission Time:")), 3000), string.Join("\n", game.Log));
			Assert.Contains(game.Log, l => l.Contains("Bad Transmissions:"));
			Assert.Contains(game.Log, l => l.Contains("Interval Duration:"));
			Assert.DoesNotContain(game.Log, l => l.Contains("OUT OF ORDER"));
			Assert.True(!game.Exceptions.Any(), string.Join("\n", game.Exceptions));
		}

		// ---- 9. the render benchmark ----

		[Fact]
		public void RenderBenchmarkReportsTheDeviceAndEachQualityStepThenQuits() { Run(nameof(BenchmarkFlow)); }

		static void BenchmarkFlow(Server server, string data)
		{
			var game = new Game(data, server, "TestPerformanceSplash");
			Assert.True(game.RunUntil(() => PlayerLoop.QuitRequested, 6000), string.Join("\n", game.Log));
			Assert.Equal("GLOBAL", NetworkManager.BuildMode);
			lock (server.State)
			{
				Assert.Equal("PC", Call.Str(server.State.PerfDevices.Single(), "device"));
				Assert.Equal(new[] { "Low", "Medium", "High" }, server.State.PerfResults.Select(r => Call.Str(r, "shaderVariant")));
				Assert.All(server.State.PerfResults, r => Assert.Equal("shoot-rookie", Call.Str(r, "shooterId")));
				Assert.All(server.State.PerfResults, r => Assert.InRange((double)r["results"]["totalFrames"], 1499, 1501));
			}
		}
	}
}
