using System;
using System.Collections.Generic;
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
	public class GroupTests : ServerTest
	{
		public override void Dispose()
		{
			Environment.SetEnvironmentVariable("DARBLES_LOCATION", null);
			base.Dispose();
		}

		void RunTwo(string first, string second) { Game.RunTwo(GetType(), first, second, m_Server, m_Data); }

		/// <summary>A guest of that name (its own data folder) on the Lobby, then the "home" planet's group list.</summary>
		static Game ToGroups(Server server, string data, string name)
		{
			Game game = Game.ToLobby(server, Path.Combine(data, name), name);
			game.Click("Lobby/BattleSelectArea/home/PlayButton");
			Assert.True(game.Reach("GroupManager"), string.Join("\n", game.Log));
			return game;
		}

		static T[] All<T>() where T : Component { return UnityEngine.Object.FindObjectsOfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray(); }

		static string PathOf(Component c) { return c.transform.parent == null ? c.name : PathOf(c.transform.parent) + "/" + c.name; }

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
			Assert.Equal(bob.Name + " invites you to play Darbles: cyvavel://ui/" + bob.Oid, User.Me.ShareMessage);

			Assert.True(lobbyExceptions == game.Exceptions.Count(), string.Join("\n====\n", game.Exceptions));

			game.Click("GroupManager/BackButton");
			Assert.True(game.Reach("Lobby"));
		}

		// ---- 2. group chat ----

		[Fact]
		public void GroupChat_TheInviteLinkJoins_HistoryAndMessagesPassBetweenMembers_EmptyIsNotSent_DroppedSocketDisconnects() { RunTwo(nameof(ChatAnn), nameof(ChatBob)); }

		static void ChatAnn(Server server, string data)
		{
			Game game = ToGroups(server, data, "Ann");
			game.Click("GroupManager/NewGroupButton");
			Assert.True(game.Reach("GroupChat"));
			// Bob joins by the group's invite link, and a game of theirs was played in the group.
			Assert.True(game.RunUntil(() => GroupOf(server, "Bob") != null));
			Account ann = Account(server, "Ann"), bob = Account(server, "Bob");
			lock (server.State)
			{
				GroupRoutes.Post(server.State, GroupOf(server, "Ann"), new JsonObject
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
			Assert.Equal("Ann invites you to the group Ann's Group on Darbles: cyvavel://gi/" + GroupOf(server, "Ann").Oid, GroupChat.Instance.Group.ShareMessage);
		}

		static void ChatBob(Server server, string data)
		{
			Game game = ToGroups(server, data, "Bob");
			Assert.True(game.RunUntil(() => GroupOf(server, "Ann") != null));
			Host.Player.Command("link cyvavel://gi/" + GroupOf(server, "Ann").Oid);
			Assert.True(game.RunUntil(() => Host.Player.Find("PopupManager/ConfirmPopup(Clone)") != null), string.Join("\n", game.Log));
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("GroupChat"));
			Assert.True(game.RunUntil(() => Bubbles().SequenceEqual(new[] { "S:Ann created the group.", "S:Bob joined the group.", "G:Ann defeated Bob!" })), string.Join("|", Bubbles()));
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
			Assert.True(game.Reach("Lobby"));
		}

		// ---- 3. rival chat ----

		[Fact]
		public void RivalChat_OpensFromTheRivalEntry_PlayStartsABattleWithTheRival() { Run(nameof(RivalFlow)); }

		static void RivalFlow(Server server, string data)
		{
			Game game = ToGroups(server, data, "Bob");
			Account bob = Account(server, "Bob"), ann;
			Group rival;
			lock (server.State)
			{
				ann = server.State.CreateAccount("Ann", null, null, server.Catalog);
				rival = new Group { Oid = bob.Oid + "|" + ann.Oid, Name = "Bob vs Ann", Rival = true, CreatedAt = GroupRoutes.NextTs() };
				rival.Members.Add(new GroupMember { UserId = bob.Oid, Wins = 2, Losses = 1 });
				rival.Members.Add(new GroupMember { UserId = ann.Oid, Wins = 1, Losses = 2 });
				server.State.Groups.Add(rival.Oid, rival);
				bob.Groups.Add(rival.Oid);
				ann.Groups.Add(rival.Oid);
				GroupRoutes.Post(server.State, rival, new JsonObject { ["msgType"] = "simple", ["data"] = "Rematch?", ["sender"] = new JsonObject { ["userId"] = ann.Oid, ["name"] = "Ann" } }, null);
			}
			ReloadGroups(game);
			Assert.True(game.RunUntil(() => All<GroupEntryRival>().Any(e => e.NameLabel.text == "Ann")), string.Join("\n", game.Log));

			game.Click(PathOf(All<GroupEntryRival>().Single()) + "/PlayButton");
			Assert.True(game.Reach("GroupRival"));
			Assert.True(game.RunUntil(() => Bubbles().SequenceEqual(new[] { "R:Ann:Rematch?" })), string.Join("\n", game.Log));
			Assert.Equal("Ann", game.Text("GroupRival/RivalNameLabel"));
			Assert.Equal("2 - 1", game.Text("GroupRival/StatsLabel"));

			game.Type("GroupRival/ChatInput", "Sure");
			Assert.True(game.RunUntil(() => Bubbles().Last() == "L:Sure"));
			lock (server.State)
				Assert.Equal("Sure", rival.Messages.Last()["data"].ToString());

			Assert.True(game.RunUntil(() => Host.Player.Find("GroupRival/PlayButton").GetComponent<UIButton>().isEnabled));
			game.Click("GroupRival/PlayButton");
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Playfield"));
			Assert.Equal(GameManager.GameMode.MULTI_TURN, DataStore.Get<GameManager.GameMode>("gamemode"));
			Assert.Equal(ann.Oid, DataStore.Get<string>("rivalId"));
			Assert.Equal("Ann", DataStore.Get<string>("rivalName"));
			Assert.Equal(rival.Oid, DataStore.Get<string>("groupId"));
		}

		// ---- 4. rename a group and add members ----

		[Fact]
		public void RenameAndAddMembers_RivalsAndNearbyPlayersAreCandidates_NewMembersReadTheChat()
		{
			Environment.SetEnvironmentVariable("DARBLES_LOCATION", "48.8584,2.2945");
			RunTwo(nameof(AddedAnn), nameof(AddingBob));
		}

		/// <summary>Turns on local play on the group list, as the user does, and opens the nearby players.</summary>
		static void ToNearby(Game game)
		{
			game.Click("GroupManager/LocationToggles/LocationOnToggle");
			Assert.True(game.RunUntil(() => UserPreferences.LocalEnabled && game.Shows("GroupManager/EntryGrid/LocalEntry")), string.Join("\n", game.Log));
			game.Click("GroupManager/EntryGrid/LocalEntry/PlayButton");
			Assert.True(game.Reach("GroupLocal"));
		}

		static bool Queued(Server server, string name)
		{
			lock (server.State)
				return server.State.Presence.Any(p => p.Value.Queued && p.Key.Account.Name == name);
		}

		static void AddedAnn(Server server, string data)
		{
			Game game = ToGroups(server, data, "Ann");
			ToNearby(game);
			Assert.True(game.RunUntil(() => Queued(server, "Ann")));
			Assert.True(game.RunUntil(() => GroupOf(server, "Ann") != null, 6000));

			game.Click("GroupLocal/BackButton");
			Assert.True(game.Reach("GroupManager"));
			ReloadGroups(game);
			Assert.True(game.RunUntil(() => All<GroupEntry>().Any(e => e.NameLabel.text == "Friends")));
			game.Click(PathOf(All<GroupEntry>().Single()) + "/PlayButton");
			Assert.True(game.Reach("GroupChat"));
			Assert.True(game.RunUntil(() => Bubbles().Contains("S:Bob added Ann.")), string.Join("\n", game.Log));
			Assert.Equal(new[] { "S:Bob added Ann.", "S:Bob added Cy.", "S:Bob created the group.", "S:Bob renamed the group Friends." }, Bubbles().OrderBy(b => b));
		}

		static void AddingBob(Server server, string data)
		{
			Game game = ToGroups(server, data, "Bob");
			lock (server.State)
				Account(server, "Bob").Rivals.Add(server.State.CreateAccount("Cy", null, null, server.Catalog).Oid);
			game.Click("GroupManager/LocationToggles/LocationOnToggle");
			Assert.True(game.RunUntil(() => UserPreferences.LocalEnabled && Queued(server, "Ann")));

			game.Click("GroupManager/NewGroupButton");
			Assert.True(game.Reach("GroupChat"));
			Assert.True(game.RunUntil(() => GroupChat.Instance.AddMemberWindow.Active));
			Assert.True(game.RunUntil(() => All<GroupMemberAddWindowEntry>().Length == 2), string.Join("\n", game.Log));
			Assert.Equal(new[] { "Ann", "Cy" }, All<GroupMemberAddWindowEntry>().Select(e => e.NameLabel.text).OrderBy(n => n));

			game.Type("GroupChat/AddMemberWindow/GroupNameInput", "Friends");
			Assert.True(game.RunUntil(() => game.Text("GroupChat/GroupNameTranslationLabel") == "Friends"));
			Assert.Equal("Friends", GroupOf(server, "Bob").Name);

			foreach (GroupMemberAddWindowEntry entry in All<GroupMemberAddWindowEntry>().OrderBy(e => e.NameLabel.text))
				game.Click(PathOf(entry.CheckBox));
			game.Click("GroupChat/AddMemberWindow/AddButton");
			Assert.True(game.RunUntil(() => All<GroupMemberEntry>().Length == 3), string.Join("\n", game.Log));
			Assert.Equal(new[] { "Ann", "Bob", "Cy" }, All<GroupMemberEntry>().Select(m => m.NameLabel.text).OrderBy(n => n));
			Assert.Equal(3, GroupOf(server, "Bob").Members.Count);
			Assert.True(game.RunUntil(() => All<GroupMemberAddWindowEntry>().Length == 0));
		}

		// ---- 5. notification settings ----

		[Fact]
		public void NotificationSettings_TogglesSendTheGroupsPrefs_TheNextGroupGetGivesThemBack() { Run(nameof(SettingsFlow)); }

		static void SettingsFlow(Server server, string data)
		{
			Game game = ToGroups(server, data, "Bob");
			game.Click("GroupManager/NewGroupButton");
			Assert.True(game.Reach("GroupChat"));
			Assert.True(game.RunUntil(() => GroupChat.Instance.SettingsWindow.ChatNotifOnToggle.value));

			game.Click("GroupChat/SettingsButton");
			Assert.True(GroupChat.Instance.SettingsWindow.Active);
			game.Click("GroupChat/SettingsWindow/ChatNotifOffToggle");
			game.Click("GroupChat/SettingsWindow/BattleNotifOffToggle");
			GroupMember bob = GroupOf(server, "Bob").Member(Account(server, "Bob").Oid);
			Assert.True(game.RunUntil(() => { lock (server.State) return bob.Prefs.GetValueOrDefault("chat") == "False" && bob.Prefs.GetValueOrDefault("battle") == "False"; }));
			game.Click("GroupChat/SettingsWindow/CloseButton");
			Assert.False(GroupChat.Instance.SettingsWindow.Active);

			game.Click("GroupChat/BackButton");
			Assert.True(game.Reach("GroupManager"));
			game.Click(PathOf(All<GroupEntry>().Single()) + "/PlayButton");
			Assert.True(game.Reach("GroupChat"));
			Assert.True(game.RunUntil(() => GroupChat.Instance.SettingsWindow.ChatNotifOffToggle.value && GroupChat.Instance.SettingsWindow.BattleNotifOffToggle.value));
			Assert.False(GroupChat.Instance.Group.ChatNotifs);
			Assert.False(GroupChat.Instance.Group.BattleNotifs);
			Assert.False(GroupChat.Instance.SettingsWindow.ChatNotifOnToggle.value);
		}

		// ---- 6. nearby players ----

		[Fact]
		public void NearbyPlayers_ListThePlayersAtTheSameSpot_StatusUpdatesLive_RefreshAndBackLeaveTheQueue()
		{
			Environment.SetEnvironmentVariable("DARBLES_LOCATION", "48.8584,2.2945");
			RunTwo(nameof(NearbyAnn), nameof(NearbyBob));
		}

		static string[] Nearby() { return All<GroupMemberEntry>().Where(e => e.transform.parent.name == "MemberGrid").Select(e => e.NameLabel.text).OrderBy(n => n).ToArray(); }

		static void NearbyAnn(Server server, string data)
		{
			Game game = ToGroups(server, data, "Ann");
			ToNearby(game);
			Assert.Equal("Nearby Players", game.Text("GroupLocal/GroupNameLabel"));
			Assert.True(game.RunUntil(() => Nearby().SequenceEqual(new[] { "Bob" }), 6000), string.Join("\n", game.Log));
			Assert.Equal("online", All<GroupMemberEntry>().Single().Member.Status);

			Assert.True(game.RunUntil(() => File.Exists(Path.Combine(data, "refreshed")), 6000));
			game.Click("GroupLocal/BackButton");
			Assert.True(game.Reach("GroupManager"));
			Assert.False(Queued(server, "Ann"));
		}

		static void NearbyBob(Server server, string data)
		{
			Game game = ToGroups(server, data, "Bob");
			Assert.True(game.RunUntil(() => Queued(server, "Ann"), 6000));
			ToNearby(game);
			Assert.True(game.RunUntil(() => Nearby().SequenceEqual(new[] { "Ann" })), string.Join("\n", game.Log));

			game.Click("GroupLocal/RefreshButton");
			Assert.False(Host.Player.Find("GroupLocal/RefreshButton").GetComponent<UIButton>().isEnabled);
			Assert.True(game.RunUntil(() => Nearby().SequenceEqual(new[] { "Ann" }) && Host.Player.Find("GroupLocal/RefreshButton").GetComponent<UIButton>().isEnabled));
			File.WriteAllText(Path.Combine(data, "refreshed"), "");

			Assert.True(game.RunUntil(() => Nearby().Length == 0, 6000));
			game.Click("GroupLocal/BackButton");
			Assert.True(game.Reach("GroupManager"));
			Assert.True(game.RunUntil(() => !Queued(server, "Bob")));
		}

		[Fact]
		public void NearbyPlayers_WithoutALocation_TheFallbackFailsAndSaysSo() { Run(nameof(NoLocationFlow)); }

		static void NoLocationFlow(Server server, string data)
		{
			Game game = ToGroups(server, data, "Bob");
			game.Click("GroupManager/LocationToggles/LocationOnToggle");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/TitleLabel") == "Location Unavailable"), string.Join("\n", game.Log));
			Assert.Equal("Turn on location services, then try again.", game.Text("PopupManager/DialogPopup(Clone)/BodyLabel"));
			Assert.False(UserPreferences.LocalEnabled);
			Assert.Null(Host.Player.Find("GroupManager/EntryGrid/LocalEntry"));
			Assert.Equal(LocationService.State.Fail, LocationService.ServiceState);
		}

		// ---- 7. challenge a friend from a group ----

		[Fact]
		public void Challenge_ANearbyPlayerFromTheList_GetsTheRivalGroupAndOpensThePlayField()
		{
			Environment.SetEnvironmentVariable("DARBLES_LOCATION", "48.8584,2.2945");
			RunTwo(nameof(ChallengedAnn), nameof(ChallengingBob));
		}

		static void ChallengedAnn(Server server, string data)
		{
			Game game = ToGroups(server, data, "Ann");
			ToNearby(game);
			Assert.True(game.RunUntil(() => Account(server, "Bob")?.Rivals.Count == 1, 6000));
		}

		static void ChallengingBob(Server server, string data)
		{
			Game game = ToGroups(server, data, "Bob");
			Assert.True(game.RunUntil(() => Queued(server, "Ann"), 6000));
			ToNearby(game);
			Assert.True(game.RunUntil(() => Nearby().SequenceEqual(new[] { "Ann" })));

			game.Click(PathOf(All<GroupMemberEntry>().Single(e => e.transform.parent.name == "MemberGrid")) + "/PlayButton");
			Assert.True(game.RunUntil(() => Application.loadedLevelName == "Playfield"), string.Join("\n", game.Log));
			Account ann = Account(server, "Ann"), bob = Account(server, "Bob");
			string rival = string.CompareOrdinal(ann.Oid, bob.Oid) < 0 ? ann.Oid + "|" + bob.Oid : bob.Oid + "|" + ann.Oid;
			Assert.Equal(rival, DataStore.Get<string>("groupId"));
			Assert.Equal("Bob vs Ann", DataStore.Get<string>("groupName"));
			Assert.Equal(ann.Oid, DataStore.Get<string>("rivalId"));
			Assert.Equal("Ann", DataStore.Get<string>("rivalName"));
			Assert.Equal(GameManager.GameMode.MULTI_TURN, DataStore.Get<GameManager.GameMode>("gamemode"));
			Assert.Equal("home", DataStore.Get<string>("tier"));
			Assert.Contains(rival, User.Me.Groups);
			Assert.Equal(new[] { ann.Oid }, bob.Rivals);
		}
	}
}
