// Stand-in for the game's group, chat and presence server: groups (group.*), users.get, user.rivals, and on the live socket
// the group chat (group.subscribe, group.messageList, group.message, group.userStatus, group.usersOnline, group.memberUpdate)
// and the local queue of nearby players (queue.add, queue.localUsers, queue.remove, presence.connected/disconnected).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
	/// <summary>A group of friends, or the rival group of two users ("oid1|oid2"), with its chat.</summary>
	public sealed class Group
	{
		public string Oid;
		public string Name;
		public bool Rival;
		public long CreatedAt;
		public long ModifiedAt;
		public readonly List<GroupMember> Members = new List<GroupMember>();
		/// <summary>The chat, oldest first: {oid, msgType (simple, system, gamePlayed), data, ts, sender}.</summary>
		public readonly List<JsonObject> Messages = new List<JsonObject>();

		public GroupMember Member(string userId) { return Members.Find(m => m.UserId == userId); }
	}

	public sealed class GroupMember
	{
		public string UserId;
		public uint Wins;
		public uint Losses;
		/// <summary>group.setUserPref: "chat" and "battle" notifications, "True" or "False".</summary>
		public readonly Dictionary<string, string> Prefs = new Dictionary<string, string>();
	}

	/// <summary>A live connection's presence: the groups whose chat it has open, and its spot in the local queue.</summary>
	public sealed class Presence
	{
		public string Status = "online";
		public readonly HashSet<string> Subscribed = new HashSet<string>();
		public bool Queued;
		public double Latitude;
		public double Longitude;
	}

	public static class GroupRoutes
	{
		/// <summary>Players within this distance of each other are nearby (queue.localUsers).</summary>
		public const double NEAR_KM = 10;
		const int HISTORY = 50;

		static readonly object s_Clock = new object();
		static long s_LastTs;
		static int s_LastId;

		public static void Add(Server server)
		{
			server.Add("group.getAll", GetAll);
			server.Add("group.get", call => WithGroup(call, group => Reply.Ok(new JsonObject { ["group"] = GroupJson(call.Server, group) })));
			server.Add("group.create", Create);
			server.Add("group.getRival", GetRival);
			server.Add("group.setName", SetName);
			server.Add("group.addUsers", AddUsers);
			server.Add("group.removeMe", RemoveMe);
			server.Add("group.setUserPref", call => WithGroup(call, group =>
			{
				group.Member(call.Account.Oid).Prefs[call.Str("key") ?? string.Empty] = call.Str("value") ?? string.Empty;
				return Reply.Ok(new JsonObject());
			}));
			server.Add("group.getMessage", call => WithGroup(call, group => Reply.Ok(new JsonObject
			{
				["message"] = call.Account.Name + " invites you to the group " + group.Name + " on Darbles: cyvavel://gi/" + group.Oid,
				["link"] = "cyvavel://gi/" + group.Oid
			})));
			server.Add("group.addMe", AddMe);
			server.Add("users.get", UsersGet);
			server.Add("user.rivals", call => Reply.Ok(new JsonObject { ["users"] = Users(call.State, call.Account.Rivals) }));

			server.AddLive("group.subscribe", Subscribe);
			server.AddLive("group.messageList", (connection, message) => WithGroup(connection, message, group =>
				new JsonObject { ["event"] = "group.messageList", ["groupId"] = group.Oid, ["data"] = new JsonArray(group.Messages.Skip(Math.Max(0, group.Messages.Count - HISTORY)).Select(m => (JsonNode)m.DeepClone()).ToArray()) }));
			server.AddLive("group.message", Message);
			server.AddLive("queue.add", QueueAdd);
			server.AddLive("queue.localUsers", (connection, message) => new JsonObject
			{
				["event"] = "queue.localUsers",
				["userIds"] = new JsonArray(Near(connection.Server.State, connection, Number(message, "lat"), Number(message, "lon")).Select(c => (JsonNode)c.Account.Oid).Distinct().ToArray())
			});
			server.AddLive("queue.remove", (connection, message) =>
			{
				Dequeue(connection.Server.State, connection);
				return null;
			});
			server.LiveClosed += connection =>
			{
				lock (server.State)
					Left(server.State, connection);
			};
		}

		// ---- groups ----

		// {groupIds} -> {group: [...], lastMessages: {groupId: message}}: the listed groups the user is a member of.
		static Reply GetAll(Call call)
		{
			JsonArray groups = new JsonArray();
			JsonObject last = new JsonObject();
			foreach (JsonNode id in call.Body["groupIds"] as JsonArray ?? new JsonArray())
			{
				Group group;
				if (id == null || !call.State.Groups.TryGetValue(id.ToString(), out group) || group.Member(call.Account.Oid) == null)
					continue;
				groups.Add(GroupJson(call.Server, group));
				if (group.Messages.Count > 0)
					last[group.Oid] = group.Messages[group.Messages.Count - 1].DeepClone();
			}
			return Reply.Ok(new JsonObject { ["group"] = groups, ["lastMessages"] = last });
		}

		// {name} -> {group}: a new group with its creator as its only member.
		static Reply Create(Call call)
		{
			string name = (call.Str("name") ?? string.Empty).Trim();
			if (name.Length == 0)
				return Reply.Error(400, "emptyName", "A group needs a name.");
			Group group = NewGroup(call.State, NewId(), name, false, call.Account);
			Post(call.State, group, System(call.Account.Name + " created the group."), null);
			return Reply.Ok(new JsonObject { ["group"] = GroupJson(call.Server, group) });
		}

		// {opponentId} -> {group}: the rival group of the user and the opponent.
		static Reply GetRival(Call call)
		{
			Account rival;
			string opponentId = call.Str("opponentId") ?? string.Empty;
			if (opponentId == call.Account.Oid || !call.State.Accounts.TryGetValue(opponentId, out rival))
				return Reply.Error(404, "userNotFound", "No such opponent: " + opponentId);
			return Reply.Ok(new JsonObject { ["group"] = GroupJson(call.Server, RivalGroup(call.State, call.Account, rival)) });
		}

		/// <summary>The rival group of two users (asked for, or their match played), made on first asking and joined again by
		/// one who left it; each becomes the other's rival.</summary>
		internal static Group RivalGroup(GameState state, Account user, Account rival)
		{
			string id = string.CompareOrdinal(user.Oid, rival.Oid) < 0 ? user.Oid + "|" + rival.Oid : rival.Oid + "|" + user.Oid;
			Group group;
			if (!state.Groups.TryGetValue(id, out group))
				group = NewGroup(state, id, user.Name + " vs " + rival.Name, true, user);
			foreach (Account member in new[] { user, rival })
				if (group.Member(member.Oid) == null)
					Join(group, member);
			if (!user.Rivals.Contains(rival.Oid))
				user.Rivals.Add(rival.Oid);
			if (!rival.Rivals.Contains(user.Oid))
				rival.Rivals.Add(user.Oid);
			return group;
		}

		// {groupId, name} -> {group}
		static Reply SetName(Call call)
		{
			return WithGroup(call, group =>
			{
				string name = (call.Str("name") ?? string.Empty).Trim();
				if (group.Rival)
					return Reply.Error(400, "rivalGroup", "A rival group keeps its name.");
				if (name.Length == 0)
					return Reply.Error(400, "emptyName", "A group needs a name.");
				group.Name = name;
				Post(call.State, group, System(call.Account.Name + " renamed the group " + name + "."), null);
				return Reply.Ok(new JsonObject { ["group"] = GroupJson(call.Server, group) });
			});
		}

		// {groupId, userIds} -> {group}: the known users join; the open chats hear of them (group.memberUpdate).
		static Reply AddUsers(Call call)
		{
			return WithGroup(call, group =>
			{
				if (group.Rival)
					return Reply.Error(400, "rivalGroup", "A rival group has two members.");
				JsonArray added = new JsonArray();
				foreach (JsonNode id in call.Body["userIds"] as JsonArray ?? new JsonArray())
				{
					Account user;
					if (id == null || !call.State.Accounts.TryGetValue(id.ToString(), out user) || group.Member(user.Oid) != null)
						continue;
					Join(group, user);
					added.Add(MemberJson(call.Server, group.Member(user.Oid)));
					Post(call.State, group, System(call.Account.Name + " added " + user.Name + "."), null);
				}
				if (added.Count > 0)
					ToListeners(call.State, group, new JsonObject { ["event"] = "group.memberUpdate", ["groupId"] = group.Oid, ["members"] = added }, null);
				return Reply.Ok(new JsonObject { ["group"] = GroupJson(call.Server, group) });
			});
		}

		// {groupId} -> {group}: the user joins the group its invite link names (cyvavel://gi/<groupId>); the open chats hear of it.
		static Reply AddMe(Call call)
		{
			Group group;
			string id = call.Str("groupId") ?? string.Empty;
			if (!call.State.Groups.TryGetValue(id, out group) || group.Rival)
				return Reply.Error(404, "groupNotFound", "No such group: " + id);
			if (group.Member(call.Account.Oid) == null)
			{
				Join(group, call.Account);
				Post(call.State, group, System(call.Account.Name + " joined the group."), null);
				ToListeners(call.State, group, new JsonObject { ["event"] = "group.memberUpdate", ["groupId"] = group.Oid, ["members"] = new JsonArray(MemberJson(call.Server, group.Member(call.Account.Oid))) }, null);
			}
			return Reply.Ok(new JsonObject { ["group"] = GroupJson(call.Server, group) });
		}

		// {groupId} -> {}: the user leaves; a group left empty is gone.
		static Reply RemoveMe(Call call)
		{
			return WithGroup(call, group =>
			{
				group.Members.Remove(group.Member(call.Account.Oid));
				call.Account.Groups.Remove(group.Oid);
				if (group.Members.Count == 0)
					call.State.Groups.Remove(group.Oid);
				else
					Post(call.State, group, System(call.Account.Name + " left the group."), null);
				return Reply.Ok(new JsonObject());
			});
		}

		static Reply WithGroup(Call call, Func<Group, Reply> then)
		{
			Group group;
			string id = call.Str("groupId") ?? string.Empty;
			if (!call.State.Groups.TryGetValue(id, out group))
				return Reply.Error(404, "groupNotFound", "No such group: " + id);
			if (group.Member(call.Account.Oid) == null)
				return Reply.Error(400, "notMember", "The user is not a member of the group.");
			return then(group);
		}

		static Group NewGroup(GameState state, string id, string name, bool rival, Account creator)
		{
			long now = NextTs();
			Group group = new Group { Oid = id, Name = name, Rival = rival, CreatedAt = now, ModifiedAt = now };
			state.Groups.Add(id, group);
			Join(group, creator);
			return group;
		}

		static void Join(Group group, Account user)
		{
			group.Members.Add(new GroupMember { UserId = user.Oid });
			if (!user.Groups.Contains(group.Oid))
				user.Groups.Add(group.Oid);
		}

		static string NewId()
		{
			lock (s_Clock)
				return "9" + (++s_LastId).ToString("x23");
		}

		/// <summary>Milliseconds since the epoch, never the same twice: the client keys a chat's messages by their time.</summary>
		public static long NextTs()
		{
			lock (s_Clock)
				return s_LastTs = Math.Max(GameState.Now, s_LastTs + 1);
		}

		/// <summary>The group object of GroupData: oid, name, groupType, members with their status and prefs, dates.</summary>
		public static JsonObject GroupJson(Server server, Group group)
		{
			return new JsonObject
			{
				["oid"] = group.Oid,
				["name"] = group.Name,
				["groupType"] = group.Rival ? "Rival" : "Standard",
				["members"] = new JsonArray(group.Members.Select(m => (JsonNode)MemberJson(server, m)).ToArray()),
				["createdAt"] = group.CreatedAt,
				["modifiedAt"] = group.ModifiedAt
			};
		}

		static JsonObject MemberJson(Server server, GroupMember member)
		{
			JsonObject prefs = new JsonObject();
			foreach (KeyValuePair<string, string> pref in member.Prefs)
				prefs[pref.Key] = pref.Value;
			return new JsonObject { ["userId"] = member.UserId, ["wins"] = member.Wins, ["losses"] = member.Losses, ["status"] = Status(server, member.UserId), ["prefs"] = prefs };
		}

		// ---- users ----

		// ?ids=a,b -> {users: [{oid, name, level, pict, lastSeen}]}, the known ones.
		static Reply UsersGet(Call call)
		{
			JsonArray users = Users(call.State, (call.Query["ids"] ?? string.Empty).Split(','));
			return users.Count == 0 ? Reply.Error(404, "userNotFound", "No such users.") : Reply.Ok(new JsonObject { ["users"] = users });
		}

		static JsonArray Users(GameState state, IEnumerable<string> ids)
		{
			JsonArray users = new JsonArray();
			foreach (string id in ids)
			{
				Account user;
				if (state.Accounts.TryGetValue(id.Trim(), out user))
					users.Add(new JsonObject { ["oid"] = user.Oid, ["name"] = user.Name, ["level"] = user.Level, ["pict"] = user.Pict, ["lastSeen"] = user.InstallDate });
			}
			return users;
		}

		// ---- chat ----

		/// <summary>A system message of the chat.</summary>
		public static JsonObject System(string text)
		{
			return new JsonObject { ["msgType"] = "system", ["data"] = text };
		}

		/// <summary>Adds a message (simple, system or gamePlayed) to the group's chat, stamped with its oid and time, and hands it
		/// to every open chat of the group but the sender's (group.message).</summary>
		public static JsonObject Post(GameState state, Group group, JsonObject message, LiveConnection sender)
		{
			message["oid"] = NewId();
			message["ts"] = group.ModifiedAt = NextTs();
			group.Messages.Add(message);
			ToListeners(state, group, new JsonObject { ["event"] = "group.message", ["groupId"] = group.Oid, ["message"] = message.DeepClone() }, sender);
			return message;
		}

		// {groupIds}: the connection hears the groups' chats; it is told who is online (group.usersOnline), the others that it is (group.userStatus).
		static JsonObject Subscribe(LiveConnection connection, JsonObject message)
		{
			GameState state = connection.Server.State;
			foreach (JsonNode id in message["groupIds"] as JsonArray ?? new JsonArray())
			{
				Group group;
				if (id == null || !state.Groups.TryGetValue(id.ToString(), out group) || group.Member(connection.Account.Oid) == null)
				{
					connection.Send(LiveRoutes.Error("notMember", "The user is not a member of the group " + id + "."));
					continue;
				}
				Of(state, connection).Subscribed.Add(group.Oid);
				connection.Send(new JsonObject
				{
					["event"] = "group.usersOnline",
					["groupId"] = group.Oid,
					["members"] = new JsonArray(group.Members.Select(m => (JsonNode)new JsonObject { ["userId"] = m.UserId, ["status"] = Status(connection.Server, m.UserId) }).ToArray())
				});
				ToListeners(state, group, UserStatus(group.Oid, connection.Account.Oid, Status(connection.Server, connection.Account.Oid)), connection);
			}
			return null;
		}

		// {groupId, data}: a member's message, acknowledged with its time (status "sent"); an empty one is refused.
		static JsonObject Message(LiveConnection connection, JsonObject message)
		{
			return WithGroup(connection, message, group =>
			{
				string text = Call.Str(message, "data") ?? string.Empty;
				if (text.Trim().Length == 0)
					return LiveRoutes.Error("emptyMessage", "An empty message is not sent.");
				Account sender = connection.Account;
				JsonObject posted = Post(connection.Server.State, group, new JsonObject
				{
					["msgType"] = "simple",
					["data"] = text,
					["sender"] = new JsonObject { ["userId"] = sender.Oid, ["name"] = sender.Name, ["pict"] = sender.Pict }
				}, connection);
				return new JsonObject { ["event"] = "group.message", ["status"] = "sent", ["data"] = new JsonObject { ["ts"] = posted["ts"].DeepClone(), ["oid"] = posted["oid"].DeepClone() } };
			});
		}

		static JsonObject WithGroup(LiveConnection connection, JsonObject message, Func<Group, JsonObject> then)
		{
			Group group;
			string id = Call.Str(message, "groupId") ?? string.Empty;
			if (!connection.Server.State.Groups.TryGetValue(id, out group) || group.Member(connection.Account.Oid) == null)
				return LiveRoutes.Error("notMember", "The user is not a member of the group " + id + ".");
			return then(group);
		}

		static JsonObject UserStatus(string groupId, string userId, string status)
		{
			return new JsonObject { ["event"] = "group.userStatus", ["groupId"] = groupId, ["member"] = new JsonObject { ["userId"] = userId, ["status"] = status } };
		}

		/// <summary>Sends the event to every connection that has the group's chat open, but one.</summary>
		static void ToListeners(GameState state, Group group, JsonObject ev, LiveConnection except)
		{
			foreach (KeyValuePair<LiveConnection, Presence> listener in state.Presence.ToArray())
				if (listener.Key != except && listener.Value.Subscribed.Contains(group.Oid) && group.Member(listener.Key.Account.Oid) != null)
					listener.Key.Send((JsonObject)ev.DeepClone());
		}

		/// <summary>The live server goes down: it tells each connection to restart its socket ("restartSocket"), and hands
		/// out no live token until it is back (GameState.LiveDown).</summary>
		public static void TakeLiveDown(Server server)
		{
			lock (server.State)
				server.State.LiveDown = true;
			foreach (LiveConnection connection in server.Connections)
			{
				JsonObject restart = LiveRoutes.Error("liveDown", "The live server is going down.");
				restart["action"] = "restartSocket";
				connection.Send(restart);
			}
		}

		// ---- presence and the local queue ----

		static Presence Of(GameState state, LiveConnection connection)
		{
			Presence presence;
			if (!state.Presence.TryGetValue(connection, out presence))
				state.Presence.Add(connection, presence = new Presence());
			return presence;
		}

		/// <summary>A user's status: that of their live connection ("online", or what a match sets), else "offline".</summary>
		public static string Status(Server server, string userId)
		{
			foreach (LiveConnection connection in server.Connections)
				if (connection.Account != null && connection.Account.Oid == userId)
					return server.State.Presence.TryGetValue(connection, out Presence presence) ? presence.Status : "online";
			return "offline";
		}

		// {lat, lon}: the user waits in the local queue; the players near are told (presence.connected).
		static JsonObject QueueAdd(LiveConnection connection, JsonObject message)
		{
			GameState state = connection.Server.State;
			Presence presence = Of(state, connection);
			presence.Latitude = Number(message, "lat");
			presence.Longitude = Number(message, "lon");
			presence.Queued = true;
			foreach (LiveConnection near in Near(state, connection, presence.Latitude, presence.Longitude))
				near.Send(new JsonObject { ["event"] = "presence.connected", ["userId"] = connection.Account.Oid });
			return null;
		}

		static void Dequeue(GameState state, LiveConnection connection)
		{
			Presence presence;
			if (!state.Presence.TryGetValue(connection, out presence) || !presence.Queued)
				return;
			presence.Queued = false;
			foreach (LiveConnection near in Near(state, connection, presence.Latitude, presence.Longitude))
				near.Send(new JsonObject { ["event"] = "presence.disconnected", ["userId"] = connection.Account.Oid });
		}

		// A closed connection leaves the queue, and its user's groups hear that they are offline.
		static void Left(GameState state, LiveConnection connection)
		{
			if (connection.Account == null)
				return;
			Dequeue(state, connection);
			state.Presence.Remove(connection);
			string status = Status(connection.Server, connection.Account.Oid);
			foreach (string id in connection.Account.Groups)
			{
				Group group;
				if (state.Groups.TryGetValue(id, out group))
					ToListeners(state, group, UserStatus(group.Oid, connection.Account.Oid, status), connection);
			}
		}

		/// <summary>The other users' connections waiting in the local queue within NEAR_KM of the spot.</summary>
		static List<LiveConnection> Near(GameState state, LiveConnection from, double latitude, double longitude)
		{
			return state.Presence.Where(p => p.Value.Queued && p.Key.Account.Oid != from.Account.Oid
				&& Km(latitude, longitude, p.Value.Latitude, p.Value.Longitude) <= NEAR_KM).Select(p => p.Key).ToList();
		}

		static double Km(double lat1, double lon1, double lat2, double lon2)
		{
			double rad = Math.PI / 180, dLat = (lat2 - lat1) * rad, dLon = (lon2 - lon1) * rad;
			double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
			return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
		}

		static double Number(JsonObject json, string name)
		{
			double value;
			return json[name] is JsonValue v && v.TryGetValue(out value) ? value : 0;
		}
	}
}
