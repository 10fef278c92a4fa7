using System;
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>Groups and chat: the group list on the "home" planet, group and rival chat between two starts, renaming and
	/// adding members, notification settings, nearby players and challenging a friend.</summary>
	public class GroupTests : IDisposable
	{
		readonly Server m_Server = new Server();
		readonly string m_Data = Path.Combine(Path.GetTempPath(), "darbles-test-" + Guid.NewGuid().ToString("N"));

		public GroupTests() { m_Server.Start(0); }

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("DARBLES_LOCATION", null);
			m_Server.Dispose();
			try { Directory.Delete(m_Data, true); } catch (IOException) { }
		}

		void Run(string body) { Game.Run(GetType(), body, m_Server, m_Data); }

		void RunTwo(string first, string second) { Game.RunTwo(GetType(), first, second, m_Server, m_Data); }

		/// <summary>A new guest of that name (its own data folder) on the Lobby, then the "home" planet's group list.</summary>
		static Game ToGroups(Server server, string data, string name)
		{
			Game game = Game.ToLobby(server, Path.Combine(data, name), name);
			game.Click("Lobby/BattleSelectArea/home/PlayButton");
			Assert.True(game.Reach("GroupManager"), string.Join("\n", game.Log));
			return game;
		}

		static T[] All<T>() where T : Component { return UnityEngine.Object.FindObjectsOfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray(); }

		static string PathOf(Component c) { return c.transform.parent == null ? c.name : PathOf(c.transform.parent) + "/" + c.name; }

		static Account Account(Server server, string name) { lock (server.State) return server.State.FindByName(name); }

		// ---- 1. the group list ----

		[Fact]
		public void GroupList_NewGroupOpensItsChat_LeavingTakesItOff_InviteAndBack() { Run(nameof(GroupListFlow)); }

		static void GroupListFlow(Server server, string data)
		{
			Game game = ToGroups(server, data, "Bob");
			int lobbyExceptions = game.Exceptions.Count();
			Assert.Equal("Home", game.Text("GroupManager/TierNameLabel"));
			Assert.True(game.RunUntil(() => All<BotEntry>().Any(b => b.NameLabel.text == "optico")), string.Join("\n", game.Log));

			game.Click("GroupManager/NewGroupButton");
			Assert.True(game.Reach("GroupChat"), string.Join("\n", game.Log));
			Account bob = Account(server, "Bob");
			Group group;
			lock (server.State)
				group = server.State.Groups[bob.Groups.Single()];
			Assert.Equal("Bob's Group", group.Name);
			Assert.True(game.RunUntil(() => game.Text("GroupChat/GroupNameTranslationLabel") == "Bob's Group"));

			game.Click("GroupChat/BackButton");
			Assert.True(game.Reach("GroupManager"));
			Assert.True(game.RunUntil(() => All<GroupEntry>().Any(e => e.NameLabel.text == "Bob's Group")), string.Join("\n", game.Log));

			game.Click(PathOf(All<GroupEntry>().Single()) + "/LeaveGroupButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ArceeConfirmPopup(Clone)/BodyLabel") == "Leave Bob's Group?"));
			game.Click("PopupManager/ArceeConfirmPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => All<GroupEntry>().Length == 0 && Account(server, "Bob").Groups.Count == 0));
			lock (server.State)
				Assert.Empty(server.State.Groups);

			game.Click("GroupManager/NewFriendButton");
			Assert.True(game.RunUntil(() => game.Shows("PopupManager/FriendQuestPopup(Clone)")));
			Assert.Equal(bob.Name + " invites you to play Darbles.", User.Me.ShareMessage);

			Assert.Equal(lobbyExceptions, game.Exceptions.Count());

			game.Click("GroupManager/BackButton");
			Assert.True(game.Reach("Lobby"));
		}
	}
}
