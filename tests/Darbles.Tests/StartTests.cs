using System;
using System.IO;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>The start: Splash, the server stand-in's configuration and data, registration and login, up to the Lobby.</summary>
	public class StartTests : ServerTest
	{
		static Account Find(Server server, Func<GameState, Account> find) { lock (server.State) return find(server.State); }

		[Fact]
		public void StartDownloadsTheDataAndOpensRegistration() { Run(nameof(StartFlow)); }

		static void StartFlow(Server server, string data)
		{
			var game = new Game(data, server);
			Assert.True(game.RunUntil(() => game.Text("Splash/BuildLabel") != null), string.Join("\n", game.Log));
			Assert.StartsWith("Version -> ", game.Text("Splash/BuildLabel"));
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ConfirmPopup(Clone)/TitleLabel") == "Connect to saved server\n127.0.0.1:" + server.Port + "?"));

			game.ConfirmServer();
			Assert.Equal("CUSTOM -> http://127.0.0.1:" + server.Port, game.Text("Splash/HostLabel"));
			Assert.True(File.Exists(Path.Combine(data, "cache/CUSTOM/Data/shooters.json")));
			Assert.Equal("Yes", Localization.Get("yes"));

			game.Click("Splash/SkipButton");
			Assert.True(game.Reach("Registration"));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void GuestRegistersAndReachesTheLobby() { Run(nameof(GuestFlow)); }

		static void GuestFlow(Server server, string data)
		{
			Game game = Game.ToRegistration(server, data);
			game.Type("Registration/UserNameInput", "Bob");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));

			Account bob = Find(server, s => s.FindByName("Bob"));
			Assert.True(bob.IsGuest);
			Assert.Equal("Bob", User.Me.Name);
			Assert.Equal(bob.Oid, UserPreferences.Oid);
			Assert.Equal(bob.Oid, Find(server, s => s.FromSession(UserPreferences.Session)).Oid);
			Assert.True(game.RunUntil(() => game.Text("Lobby/HeaderBar/CyvavelButton/Count") == bob.Cyvavel.ToString()));
			Assert.Equal(bob.Cubes.ToString(), game.Text("Lobby/HeaderBar/CubezButton/Count"));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void NewEmailRegistersAndReachesTheLobby() { Run(nameof(NewEmailFlow)); }

		static void NewEmailFlow(Server server, string data)
		{
			Game game = Game.ToRegistration(server, data);
			game.Type("Registration/UserNameInput", "Ann@Example.com");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));

			Account ann = Find(server, s => s.FindByEmail("ann@example.com"));
			Assert.Equal("ann@example.com", User.Me.Email);
			Assert.Equal(ann.Password, UserPreferences.Password);
			Assert.Equal(ann.Oid, Find(server, s => s.FromSession(UserPreferences.Session)).Oid);
		}

		[Fact]
		public void BadEmailIsRefusedWithTheGamesMessage() { Run(nameof(BadEmailFlow)); }

		static void BadEmailFlow(Server server, string data)
		{
			Game game = Game.ToRegistration(server, data);
			game.Type("Registration/UserNameInput", "ann@example.c");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == "That email address is not valid."));
			Assert.Equal("Registration", Application.loadedLevelName);
			lock (server.State)
				Assert.Empty(server.State.Accounts);
		}

		[Fact]
		public void SavedAccountLogsInAgainOnTheNextStart() { Run(nameof(GuestFlow)); Run(nameof(NextStartFlow)); }

		static void NextStartFlow(Server server, string data)
		{
			var game = new Game(data, server);
			game.ConfirmServer();
			game.Click("Splash/SkipButton");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.Equal("Bob", User.Me.Name);
		}

		[Fact]
		public void EmailAndPasswordLogIn_AWrongOrShortPasswordIsRefused()
		{
			Run(nameof(NewEmailFlow));
			Run(nameof(PasswordFlow), Path.Combine(m_Data, "another-device"));
		}

		static void PasswordFlow(Server server, string data)
		{
			Game game = Game.ToRegistration(server, data);
			game.Type("Registration/UserNameInput", "ann@example.com");
			Assert.True(game.RunUntil(() => game.Text("Registration/WelcomeLabel") == "ann@example.com"));

			game.Type("Registration/PasswordInput", "wrong-password");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == "Incorrect password."), string.Join("\n", game.Log));
			Assert.Equal("Registration", Application.loadedLevelName);

			game.Type("Registration/PasswordInput", "12345");
			Assert.False(Host.Player.Find("Registration/SubmitPasswordButton").GetComponent<UIButton>().isEnabled);

			game.Type("Registration/PasswordInput", Find(server, s => s.FindByEmail("ann@example.com")).Password);
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.Equal("ann@example.com", UserPreferences.Email);
		}

		[Fact]
		public void EmailMeMyPassword() { Run(nameof(NewEmailFlow)); Run(nameof(EmailPasswordFlow), Path.Combine(m_Data, "another-device")); }

		static void EmailPasswordFlow(Server server, string data)
		{
			Game game = Game.ToRegistration(server, data);
			game.Type("Registration/UserNameInput", "ann@example.com");
			game.Click("Registration/SendPasswordButton");

			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopupWithImage(Clone)/TitleLabel") == "Password sent"));
			Assert.Equal("We sent your password to ann@example.com.", game.Text("PopupManager/DialogPopupWithImage(Clone)/BodyLabel"));
			lock (server.State)
				Assert.Contains(server.State.Outbox, mail => mail.Key == "ann@example.com");
		}

		[Fact]
		public void SplashToolsSetTheServerAndProxyAndClearTheRegistration() { Run(nameof(GuestFlow)); Run(nameof(SplashToolsFlow)); }

		static void SplashToolsFlow(Server server, string data)
		{
			var game = new Game(data, server);
			game.ConfirmServer();

			game.Type("Splash/CustomServerInput", "127.0.0.1:" + server.Port);
			Assert.True(game.RunUntil(() => Host.Player.Find("Splash/SkipButton").GetComponent<UIButton>().isEnabled));
			Assert.Equal("127.0.0.1:" + server.Port, PlayerPrefs.GetString("customServerIP"));

			game.Click("Splash/ProxyButton");
			game.Type("Splash/ProxyWindow/ProxyHostInput", "127.0.0.1");
			game.Type("Splash/ProxyWindow/ProxyPortInput", "3128");
			game.Click("Splash/ProxyWindow/ProxyEnableToggle");
			game.Click("Splash/ProxyWindow/SaveButton");
			Assert.True(UserPreferences.ProxyEnable);
			Assert.Equal("127.0.0.1", UserPreferences.ProxyHost);
			Assert.Equal("3128", UserPreferences.ProxyPort);
			Assert.NotNull(BestHTTP.HTTPManager.Proxy);
			Assert.Null(Host.Player.Find("Splash/ProxyWindow"));

			game.Click("Splash/ClearRegButton");
			Assert.True(game.RunUntil(() => !PlayerPrefs.HasKey("customServerIP") && string.IsNullOrEmpty(UserPreferences.Oid)));
			Assert.Empty(Directory.GetFiles(Path.Combine(data, "cache/CUSTOM/Temp"), "*", SearchOption.AllDirectories));
		}
	}
}
