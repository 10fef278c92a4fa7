using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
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

		static Group GroupOf(Server server, string name) { lock (server.State) return server.State.Groups.Values.FirstOrDefault(g => g.Member(Account(server, name)?.Oid) != null && !g.Rival); }

		/// <summary>The chat's bubbles, oldest first, as "L:" (the user's own), "R:" (another's, with the sender), "S:" (system) or "G:" (a game played) and the text.</summary>
		static string[] Bubbles()
		{
			return All<GroupChatBubble>().Where(b => b.transform.parent.name == "ChatGrid" && b.Message != null).OrderBy(b => b.Message.Time)
				.Select(b => b.Message is ChatMessageResults ? "G:" + b.MessageLabel.text : b.Message is ChatMessageSystem ? "S:" + b.MessageLabel.text
					: ((ChatMessageData)b.Message).UserId == User.Me.Uid ? "L:" + b.MessageLabel.text : "R:" + b.SenderLabel.text + ":" + b.MessageLabel.text).ToArray();
		}

		/// <summary>Leaves the group list for the Lobby and comes back: the Lobby reloads the user, and with it their groups.</summary>
		static void ReloadGroups(Game game)
		{
			game.Click("GroupManager/BackButton");
			Assert.True(game.Reach("Lobby"));
			game.Click("Lobby/BattleSelectArea/home/PlayButton");
			Assert.True(game.Reach("GroupManager"));
		}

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

		// ---- 2. group chat ----

		[Fact]
		public void GroupChat_HistoryAndMessagesPassBetweenMembers_EmptyIsNotSent_DroppedSocketDisconnects() { RunTwo(nameof(ChatAnn), nameof(ChatBob)); }

		static void ChatAnn(Server server, string data)
		{
			Game game = ToGroups(server, data, "Ann");
			game.Click("GroupManager/NewGroupButton");
			Assert.True(game.Reach("GroupChat"));
			Assert.True(game.RunUntil(() => Account(server, "Bob") != null && GroupOf(server, "Ann") != null));

			// Bob is a member as the server keeps it, and a game of theirs was played in the group.
			Account ann = Account(server, "Ann"), bob = Account(server, "Bob");
			lock (server.State)
			{
				Group group = GroupOf(server, "Ann");
				group.Members.Add(new GroupMember { UserId = bob.Oid });
				bob.Groups.Add(group.Oid);
				GroupRoutes.Post(server.State, group, new JsonObject
				{
					["msgType"] = "gamePlayed",
					["data"] = new JsonObject { ["results"] = new JsonArray(new JsonObject { ["playerId"] = ann.Oid, ["score"] = 3 }, new JsonObject { ["playerId"] = bob.Oid, ["score"] = 1, ["knockouts"] = 3 }) }
				}, null);
			}
			Assert.True(game.RunUntil(() => Bubbles().Contains("G:Ann defeated Bob!")), string.Join("|", Bubbles()));

			Assert.True(game.RunUntil(() => Bubbles().Contains("R:Bob:Hello Ann")), string.Join("|", Bubbles()));
			game.Type("GroupChat/ChatInput", "Hi Bob");
			Assert.True(game.RunUntil(() => Bubbles().Contains("L:Hi Bob")));

			game.Click("GroupChat/InviteButton");
			Assert.True(game.RunUntil(() => game.Shows("PopupManager/FriendQuestPopup(Clone)")));
			Assert.Equal("Ann invites you to the group Ann's Group on Darbles.", GroupChat.Instance.Group.ShareMessage);
		}

		static void ChatBob(Server server, string data)
		{
			Game game = ToGroups(server, data, "Bob");
			Assert.True(game.RunUntil(() => GroupOf(server, "Bob") != null));
			ReloadGroups(game);
			Assert.True(game.RunUntil(() => All<GroupEntry>().Length == 1));
			game.Click(PathOf(All<GroupEntry>().Single()) + "/PlayButton");
			Assert.True(game.Reach("GroupChat"));
			Assert.True(game.RunUntil(() => Bubbles().SequenceEqual(new[] { "S:Ann created the group.", "G:Ann defeated Bob!" })), string.Join("\n", game.Log));
			Assert.Equal(new[] { "Ann", "Bob" }, All<GroupMemberEntry>().Select(m => m.NameLabel.text).OrderBy(n => n));

			game.Type("GroupChat/ChatInput", "Hello Ann");
			Assert.True(game.RunUntil(() => Bubbles().Contains("L:Hello Ann")), string.Join("|", Bubbles()));
			Assert.Equal("", game.Text("GroupChat/ChatInput"));
			Assert.True(game.RunUntil(() => Bubbles().Last() == "R:Ann:Hi Bob"), string.Join("\n", game.Log));

			int sent = GroupOf(server, "Bob").Messages.Count;
			game.Type("GroupChat/ChatInput", "   ");
			game.Click("GroupChat/SendButton");
			game.RunUntil(() => false, 10);
			Assert.Equal(sent, GroupOf(server, "Bob").Messages.Count);
			Assert.Equal("R:Ann:Hi Bob", Bubbles().Last());

			// The live server goes down: the chat shows the reconnect toast, retries, and gives up.
			GroupRoutes.TakeLiveDown(server);
			bool toast = false;
			Assert.True(game.RunUntil(() =>
			{
				toast |= game.Text("PopupManager/ToastPopup(Clone)/BodyLabel") == "Reconnecting...";
				return game.Text("PopupManager/ErrorPopup(Clone)/BodyLabel") == "You have been disconnected.";
			}), string.Join("\n", game.Log));
			Assert.True(toast);
			Assert.Equal(3, game.Log.Count(l => l.Contains("Group Chat: Socket Error \"NoToken\". Reconnecting...")));
			game.Click("PopupManager/ErrorPopup(Clone)");
			Assert.True(game.Reach("GroupManager"));
		}
	}
}
