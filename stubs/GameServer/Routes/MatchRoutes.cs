// Stand-in for the game's live match server: players paired on a planet (match.add, through BattleRoutes, and match.remove), the
// match between two players (darturn.get, ready, turnStart, turnEnd, end, taunt; the active player's aim "da", its bodies "ds" and
// darturn.playfieldSync relayed to the other), challenges (challenge.request, accept, reject, user.challengeReject),
// the players' status (status.subscribe, status.get, user.status) and push (user.pushRegister).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
	/// <summary>A player waiting for an opponent on a planet (or a nearby spot), the pings it has waited, and whether a bot may do.</summary>
	public sealed class Waiting
	{
		public LiveConnection Connection;
		public string Place;
		public JsonObject Tier;
		public bool AllowBot;
		public int Pings;
	}

	/// <summary>A match between two players: its planet and playfield, the group whose challenge it answers, the players in their
	/// order and their bets, whose turn it is, the last turn's state, and the player whose socket closed.</summary>
	public sealed class LiveGame
	{
		public string Id;
		public string Tier;
		public string Playfield;
		public string GroupId;
		public readonly List<Account> Players = new List<Account>();
		public readonly Dictionary<string, uint> Bets = new Dictionary<string, uint>();
		public readonly HashSet<string> Ready = new HashSet<string>();
		public int Active;
		public bool TurnRunning;
		public int Pings;
		public string Gone;
		public bool Ended;
		public JsonObject State = new JsonObject();
		/// <summary>darturn.end's data, once the match is settled.</summary>
		public JsonObject Result;

		public Account Other(Account player) { return Players.Find(p => p != player); }
	}

	/// <summary>A challenge from one user to another, from a group or not, not yet answered.</summary>
	public sealed class Challenge
	{
		public string From;
		public string To;
		public string GroupId;
	}

	public static class MatchRoutes
	{
		/// <summary>What the client is told of a rival's closed socket: the time it has to come back.</summary>
		const long RECONNECT_MS = 15000;

		public static void Add(Server server)
		{
			server.AddLive("darturn.get", (connection, message) => WithGame(connection, message, game => new JsonObject
			{
				["event"] = "darturn.get",
				["gameId"] = game.Id,
				["data"] = new JsonObject
				{
					["oid"] = game.Id,
					["playfieldId"] = game.Playfield,
					["players"] = new JsonArray(game.Players.Select(p => (JsonNode)new JsonObject
					{
						["oid"] = p.Oid, ["name"] = p.Name, ["status"] = "OK", ["pict"] = Pict(p), ["shooter"] = p.Lead == null ? null : p.Lead.ShooterId
					}).ToArray()),
					["playerOrder"] = new JsonArray(game.Players.Select(p => (JsonNode)p.Oid).ToArray())
				}
			}));
			server.AddLive("darturn.ready", Ready);
			server.AddLive("darturn.turnStart", (connection, message) => WithGame(connection, message, game =>
			{
				if (game.Players[game.Active] == connection.Account)
				{
					game.TurnRunning = true;
					game.Pings = 0;
				}
				return null;
			}));
			server.AddLive("darturn.turnEnd", (connection, message) => WithGame(connection, message, game =>
			{
				if (game.Players[game.Active] == connection.Account)
					PassTurn(connection.Server, game, message["state"] as JsonObject ?? new JsonObject());
				return null;
			}));
			server.AddLive("darturn.end", End);
			server.AddLive("darturn.taunt", (connection, message) => Relay(connection, message, "gameId", game =>
				new JsonObject { ["event"] = "darturn.taunt", ["gameId"] = game.Id, ["data"] = new JsonObject { ["message"] = Call.Str(message, "message") } }));
			server.AddLive("darturn.playfieldSync", (connection, message) => Relay(connection, message, "gameId", game =>
				new JsonObject { ["event"] = "darturn.playfieldSync", ["gameId"] = game.Id, ["data"] = (message["state"] ?? new JsonObject()).DeepClone() }));
			// The active player's bodies ("ds", 20 a second while they move) and aim ("da"), unsalted and short: c for cmd, e for event.
			server.AddLive("ds", (connection, message) => Relay(connection, message, "g", game =>
			{
				game.TurnRunning = false;
				return new JsonObject { ["e"] = "ds", ["g"] = game.Id, ["d"] = (message["s"] ?? new JsonObject()).DeepClone() };
			}));
			server.AddLive("da", (connection, message) => Relay(connection, message, "g", game =>
				new JsonObject { ["e"] = "da", ["g"] = game.Id, ["d"] = new JsonObject { ["p"] = message["p"]?.DeepClone(), ["a"] = message["a"]?.DeepClone() } }));

			server.AddLive("challenge.request", ChallengeRequest);
			server.AddLive("challenge.accept", ChallengeAccept);
			server.AddLive("challenge.reject", (connection, message) => Reject(connection.Server, connection.Account, Call.Str(message, "opponentId")));
			server.Add("user.challengeReject", call =>
			{
				Reject(call.Server, call.Account, call.Str("toId"));
				return Reply.Ok(new JsonObject());
			});

			server.AddLive("status.subscribe", (connection, message) =>
			{
				HashSet<string> ids;
				if (!connection.Server.State.StatusListeners.TryGetValue(connection, out ids))
					connection.Server.State.StatusListeners.Add(connection, ids = new HashSet<string>());
				ids.UnionWith(Ids(message));
				return null;
			});
			server.AddLive("status.get", (connection, message) => new JsonObject
			{
				["event"] = "status.get",
				["statuses"] = new JsonArray(Ids(message).Select(id => (JsonNode)new JsonObject { ["id"] = id, ["status"] = GroupRoutes.Status(connection.Server, id) }).ToArray())
			});

			server.Add("user.pushRegister", call =>
			{
				call.Account.PushToken = call.Str("token");
				return Reply.Ok(new JsonObject());
			});

			server.LiveClosed += connection =>
			{
				lock (server.State)
					Closed(server, connection);
			};
		}

		// ---- matchmaking ----

		/// <summary>match.add on a planet: a player who waits there is paired with this one, and each gets match.made; else this one
		/// waits (match.add), until an opponent comes or its wait is over (Pinged).</summary>
		internal static JsonObject Add(LiveConnection connection, JsonObject tier, bool allowBot)
		{
			GameState state = connection.Server.State;
			LiveTicket ticket = connection.Ticket;
			string place = Call.Str(tier, "tier") + (ticket.LocType == "local" ? "/" + ticket.Location : string.Empty);
			state.Waiting.RemoveAll(w => w.Connection.Account == connection.Account);
			Waiting other = state.Waiting.Find(w => w.Place == place);
			if (other == null)
			{
				state.Waiting.Add(new Waiting { Connection = connection, Place = place, Tier = tier, AllowBot = allowBot });
				SetStatus(connection.Server, connection.Account, "waiting");
				return new JsonObject { ["event"] = "match.add" };
			}
			state.Waiting.Remove(other);
			connection.Send(new JsonObject { ["event"] = "match.add" });
			return Start(connection.Server, tier, other.Connection.Account, connection.Account);
		}

		// match.remove: the player stops waiting.
		internal static JsonObject Remove(LiveConnection connection, JsonObject message)
		{
			if (connection.Server.State.Waiting.RemoveAll(w => w.Connection == connection) > 0)
				SetStatus(connection.Server, connection.Account, "online");
			return new JsonObject { ["event"] = "match.remove" };
		}

		/// <summary>A new match on the planet (from a group's challenge or not): each player pays its cost; the first is told of it
		/// (match.made) and the answer for the second is returned.</summary>
		static JsonObject Start(Server server, JsonObject tier, Account first, Account second, string groupId = null)
		{
			LiveGame game = new LiveGame { Id = Guid.NewGuid().ToString("N").Substring(0, 24), Tier = Call.Str(tier, "tier"), GroupId = groupId };
			foreach (Account player in new[] { first, second })
			{
				uint bet;
				string playfield = BattleRoutes.Enter(player, tier, out bet);
				game.Playfield = game.Playfield ?? playfield;
				game.Bets[player.Oid] = bet;
				game.Players.Add(player);
			}
			server.State.LiveGames.Add(game.Id, game);
			foreach (Account player in game.Players)
				SetStatus(server, player, "playing");
			Send(server, first, Made(game, first));
			return Made(game, second);
		}

		static JsonObject Made(LiveGame game, Account to)
		{
			Account rival = game.Other(to);
			return new JsonObject
			{
				["event"] = "match.made",
				["gameId"] = game.Id,
				["fieldId"] = game.Playfield,
				["type"] = "live",
				["allInReward"] = BattleRoutes.AllInReward(game.Bets[to.Oid]),
				["player2Info"] = new JsonObject { ["oid"] = rival.Oid, ["name"] = rival.Name, ["leadShooter"] = rival.Lead == null ? null : rival.Lead.ShooterId, ["pict"] = Pict(rival) }
			};
		}

		/// <summary>The server's clock: each ping of a player counts for what it waits for. A lone player's wait ends with a bot when
		/// one is allowed, else with match.timeout; an active player's turn times out; a player whose rival has gone wins.</summary>
		internal static void Pinged(LiveConnection connection)
		{
			GameState state = connection.Server.State;
			Waiting waiting = state.Waiting.Find(w => w.Connection == connection);
			if (waiting != null && ++waiting.Pings >= (waiting.AllowBot ? state.BotWaitPings : state.MatchWaitPings))
			{
				state.Waiting.Remove(waiting);
				SetStatus(connection.Server, connection.Account, "online");
				connection.Send(waiting.AllowBot ? BattleRoutes.BotMatch(connection, waiting.Tier) : new JsonObject { ["event"] = "match.timeout" });
			}
			foreach (LiveGame game in state.LiveGames.Values.Where(g => !g.Ended && g.Players.Contains(connection.Account)).ToList())
			{
				if (game.Gone != null && game.Gone != connection.Account.Oid)
				{
					if (++game.Pings >= state.ReconnectPings)
						Settle(connection.Server, game, connection.Account, "surrender", true);
				}
				else if (game.Gone == null && game.TurnRunning && game.Players[game.Active] == connection.Account && ++game.Pings >= state.TurnPings)
					PassTurn(connection.Server, game, game.State);
			}
		}

		// ---- the match ----

		// {gameId}: once both players are ready the first one's turn starts (darturn.turnStart) and the other waits (darturn.start);
		// the first one ready hears that its rival is not yet (darturn.waiting); one ready for a match already ended hears its end.
		static JsonObject Ready(LiveConnection connection, JsonObject message)
		{
			return WithGame(connection, message, game =>
			{
				if (game.Ended)
					return new JsonObject { ["event"] = "darturn.end", ["gameId"] = game.Id, ["data"] = game.Result.DeepClone() };
				game.Ready.Add(connection.Account.Oid);
				if (game.Ready.Count < game.Players.Count)
					return new JsonObject { ["event"] = "darturn.waiting", ["gameId"] = game.Id };
				Send(connection.Server, game.Players[game.Active], new JsonObject { ["event"] = "darturn.turnStart", ["gameId"] = game.Id, ["data"] = new JsonObject() });
				Send(connection.Server, game.Other(game.Players[game.Active]), new JsonObject { ["event"] = "darturn.start", ["gameId"] = game.Id });
				return null;
			});
		}

		/// <summary>The active player's turn is over, with this state of the field and the scores: it hears darturn.turnEnd and its
		/// rival darturn.turnStart, both with the state.</summary>
		static void PassTurn(Server server, LiveGame game, JsonObject state)
		{
			Account ended = game.Players[game.Active];
			game.State = state;
			game.TurnRunning = false;
			game.Active = (game.Active + 1) % game.Players.Count;
			Send(server, ended, new JsonObject { ["event"] = "darturn.turnEnd", ["gameId"] = game.Id, ["data"] = state.DeepClone() });
			Send(server, game.Players[game.Active], new JsonObject { ["event"] = "darturn.turnStart", ["gameId"] = game.Id, ["data"] = state.DeepClone() });
		}

		// {gameId, quit, state: {players: {oid: {score, knockouts}}}}: the first report settles the match, with its state. A player
		// who quits loses; else three knockouts lose, or the lower score.
		static JsonObject End(LiveConnection connection, JsonObject message)
		{
			return WithGame(connection, message, game =>
			{
				if (game.Ended)
					return null;
				Account me = connection.Account, rival = game.Other(me);
				game.State = message["state"] as JsonObject ?? game.State;
				if (message["quit"] is JsonValue q && q.TryGetValue(out bool quit) && quit)
					Settle(connection.Server, game, rival, "surrender", true);
				else if (Value(game, me, "knockouts") >= 3 || Value(game, rival, "knockouts") >= 3)
					Settle(connection.Server, game, Value(game, me, "knockouts") >= 3 ? rival : me, "knockout", false);
				else
					Settle(connection.Server, game, Value(game, me, "score") >= Value(game, rival, "score") ? me : rival, "darble", false);
				return null;
			});
		}

		/// <summary>A player's score or knockouts in the match's last state.</summary>
		static double Value(LiveGame game, Account player, string field)
		{
			return Catalog.Number(game.State["players"]?[player.Oid] as JsonObject ?? new JsonObject(), field, 0);
		}

		/// <summary>Settles the match once for both players (BattleRoutes.Settle; a player who quit or left gets a loser's nothing),
		/// makes them rivals (the winner's rivalCount: the rivals it has beaten), puts the result in their rival group's chat and
		/// in that of the group whose challenge it answers, and tells both (darturn.end).</summary>
		static void Settle(Server server, LiveGame game, Account winner, string reason, bool quit)
		{
			GameState state = server.State;
			game.Ended = true;
			Account loser = game.Other(winner);
			Group rivalGroup = GroupRoutes.RivalGroup(state, winner, loser);
			if (rivalGroup.Member(winner.Oid).Wins == 0)
				BattleRoutes.Count(winner, "rivalCount", 1);
			// the winner's game shows a win by knockouts also when the rival who quit had lost two lives (MultiEndGameState)
			bool knockoutWin = reason == "knockout" || quit && Value(game, loser, "knockouts") >= 2;
			JsonObject reward = BattleRoutes.Settle(server.Catalog, winner, game.Tier, true, knockoutWin, quit, Value(game, winner, "knockouts"), game.Bets[winner.Oid], loser.Lead == null ? null : loser.Lead.ShooterId);
			JsonObject loserReward = BattleRoutes.Settle(server.Catalog, loser, game.Tier, false, reason == "knockout", quit, Value(game, loser, "knockouts"), game.Bets[loser.Oid], null);
			foreach (string groupId in new[] { rivalGroup.Oid, game.GroupId }.Distinct())
			{
				Group group;
				if (groupId == null || !state.Groups.TryGetValue(groupId, out group))
					continue;
				group.Member(winner.Oid).Wins++;
				group.Member(loser.Oid).Losses++;
				JsonArray results = new JsonArray(game.Players.Select(p => (JsonNode)new JsonObject
				{
					["playerId"] = p.Oid,
					["score"] = Value(game, p, "score"),
					["knockouts"] = Value(game, p, "knockouts"),
					["surrendered"] = quit && p == loser
				}).ToArray());
				GroupRoutes.Post(state, group, new JsonObject { ["msgType"] = "gamePlayed", ["data"] = new JsonObject { ["results"] = results } }, null);
			}
			game.Result = new JsonObject
			{
				["quit"] = quit,
				["winner"] = new JsonObject { ["oid"] = winner.Oid, ["reason"] = reason, ["reward"] = reward["reward"].DeepClone(), ["loserReward"] = loserReward["loserReward"].DeepClone() }
			};
			foreach (Account player in game.Players)
			{
				SetStatus(server, player, "online");
				Send(server, player, new JsonObject { ["event"] = "darturn.end", ["gameId"] = game.Id, ["data"] = game.Result.DeepClone() });
			}
		}

		/// <summary>A closed socket: its player stops waiting, and in a match its rival is told (darturn.rivalDisconnect) and wins
		/// once it has waited (Pinged).</summary>
		static void Closed(Server server, LiveConnection connection)
		{
			GameState state = server.State;
			state.Waiting.RemoveAll(w => w.Connection == connection);
			state.StatusListeners.Remove(connection);
			if (connection.Account == null || Live(server, connection.Account.Oid) != null)
				return;
			Notify(server, connection.Account.Oid, "offline");
			foreach (LiveGame game in state.LiveGames.Values.Where(g => !g.Ended && g.Gone == null && g.Players.Contains(connection.Account)))
			{
				game.Gone = connection.Account.Oid;
				game.Pings = 0;
				Send(server, game.Other(connection.Account), new JsonObject { ["event"] = "darturn.rivalDisconnect", ["gameId"] = game.Id, ["reconnectTimeout"] = RECONNECT_MS });
			}
		}

		// ---- challenges ----

		// {opponentId, groupId?}: the opponent hears it (challenge.request) on its socket, or by a push when it has none.
		static JsonObject ChallengeRequest(LiveConnection connection, JsonObject message)
		{
			Server server = connection.Server;
			Account to;
			if (!server.State.Accounts.TryGetValue(Call.Str(message, "opponentId") ?? string.Empty, out to) || to == connection.Account)
				return LiveRoutes.Error("userNotFound", "No such opponent: " + Call.Str(message, "opponentId"));
			Challenge challenge = new Challenge { From = connection.Account.Oid, To = to.Oid, GroupId = Call.Str(message, "groupId") };
			server.State.Challenges.RemoveAll(c => c.From == challenge.From && c.To == challenge.To);
			server.State.Challenges.Add(challenge);
			if (!connection.Account.Rivals.Contains(to.Oid))
				connection.Account.Rivals.Add(to.Oid);
			if (Live(server, to.Oid) != null)
				Send(server, to, new JsonObject { ["event"] = "challenge.request", ["opponentId"] = challenge.From, ["groupId"] = challenge.GroupId });
			else if (to.PushToken != null)
				to.Pushes.Add(new KeyValuePair<string, string>(connection.Account.Name + " challenged you to a game of Darbles!",
					string.IsNullOrEmpty(challenge.GroupId) || challenge.GroupId.Contains("|") ? "cyvavel://up/" + challenge.From : "cyvavel://gp/" + challenge.GroupId + "/" + challenge.From));
			return null;
		}

		// {opponentId (the challenger), groupId?}: a match on the "home" planet for both, if the challenger still waits for it.
		static JsonObject ChallengeAccept(LiveConnection connection, JsonObject message)
		{
			Server server = connection.Server;
			string from = Call.Str(message, "opponentId") ?? string.Empty;
			Challenge challenge = server.State.Challenges.Find(c => c.From == from && c.To == connection.Account.Oid);
			if (challenge == null || Live(server, from) == null)
				return new JsonObject { ["event"] = "challenge.challengerGone", ["opponentId"] = from };
			if (server.State.LiveGames.Values.Any(g => !g.Ended && g.Players.Exists(p => p.Oid == from)))
				return new JsonObject { ["event"] = "challenge.challengerPlaying", ["opponentId"] = from };
			server.State.Challenges.Remove(challenge);
			server.State.Waiting.RemoveAll(w => w.Connection.Account.Oid == from || w.Connection == connection);
			return Start(server, BattleRoutes.Tier(server.Catalog, "home"), server.State.Accounts[from], connection.Account, challenge.GroupId);
		}

		/// <summary>The challenged user turns the challenge down: the challenger hears it (challenge.reject).</summary>
		static JsonObject Reject(Server server, Account by, string challengerId)
		{
			if (server.State.Challenges.RemoveAll(c => c.From == challengerId && c.To == by.Oid) > 0)
				Send(server, server.State.Accounts[challengerId], new JsonObject { ["event"] = "challenge.reject", ["challengedId"] = by.Oid });
			return null;
		}

		// ---- status ----

		/// <summary>A player's status changes ("waiting", "playing", "online"): it is kept with its connections' presence, and those
		/// who listen to it hear it (user.status).</summary>
		static void SetStatus(Server server, Account account, string status)
		{
			foreach (LiveConnection connection in server.Connections.Where(c => c.Account == account))
			{
				Presence presence;
				if (!server.State.Presence.TryGetValue(connection, out presence))
					server.State.Presence.Add(connection, presence = new Presence());
				presence.Status = status;
			}
			Notify(server, account.Oid, status);
		}

		/// <summary>Tells each connection that listens to the user (status.subscribe) of its status.</summary>
		internal static void Notify(Server server, string userId, string status)
		{
			foreach (KeyValuePair<LiveConnection, HashSet<string>> listener in server.State.StatusListeners)
				if (listener.Value.Contains(userId))
					listener.Key.Send(new JsonObject { ["event"] = "user.status", ["userId"] = userId, ["status"] = status });
		}

		// ---- helpers ----

		/// <summary>A player's picture in a match: the matchup waits for the rival's, so one without a picture of its own shows the
		/// asset host's default portrait.</summary>
		static string Pict(Account player)
		{
			return string.IsNullOrEmpty(player.Pict) ? "portraits/default.png" : player.Pict;
		}

		/// <summary>The user's open live connection, the newest; null when it has none.</summary>
		static LiveConnection Live(Server server, string oid)
		{
			return server.Connections.LastOrDefault(c => c.Account != null && c.Account.Oid == oid);
		}

		static void Send(Server server, Account to, JsonObject message)
		{
			LiveConnection connection = Live(server, to.Oid);
			if (connection != null)
				connection.Send(message);
		}

		static IEnumerable<string> Ids(JsonObject message)
		{
			return (message["userIds"] as JsonArray ?? new JsonArray()).Where(id => id != null).Select(id => id.ToString());
		}

		/// <summary>The match the message names ("gameId"), when the user plays in it; else an error naming the command, as
		/// SocketManager.ErrorSorter reads it.</summary>
		static JsonObject WithGame(LiveConnection connection, JsonObject message, Func<LiveGame, JsonObject> then, string field = "gameId")
		{
			LiveGame game;
			string id = Call.Str(message, field) ?? string.Empty;
			if (connection.Server.State.LiveGames.TryGetValue(id, out game) && game.Players.Contains(connection.Account))
				return then(game);
			JsonObject error = LiveRoutes.Error("noGame", "No such match: " + id);
			error["inputs"] = message.DeepClone();
			return error;
		}

		/// <summary>Hands what the player sends in a match on to its rival.</summary>
		static JsonObject Relay(LiveConnection connection, JsonObject message, string field, Func<LiveGame, JsonObject> relayed)
		{
			return WithGame(connection, message, game =>
			{
				Send(connection.Server, game.Other(connection.Account), relayed(game));
				return null;
			}, field);
		}
	}
}
