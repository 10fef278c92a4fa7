// Stand-in for the game's user routes: user.get, user.getWithStats, user.stats, inventory.get, the tutorial's steps, and user.liveTokenLocation (the live server's address and a token for it).
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public static class UserRoutes
	{
		/// <summary>The counters of userStats as User.ReadStatsObject reads them; "tierWins:&lt;tier&gt;"/"tierPlays:&lt;tier&gt;" come from Account.Stats.</summary>
		static readonly string[] STATS =
		{
			"battleCount", "localBattleCount", "trainingCount", "pachCount", "challengeCount", "battleWins", "battleWinStreak",
			"challengeWinCount", "knockoutWins", "knockouts", "pachCyvavelShot", "pachCyvavelWon", "rivalCount"
		};

		public static void Add(Server server)
		{
			server.Add("user.get", call => Reply.Ok(UserReply(call.Account)));
			server.Add("user.getWithStats", GetWithStats);
			server.Add("user.stats", call => Reply.Ok(new JsonObject { ["userStats"] = StatsJson(call.Account) }));
			server.Add("inventory.get", call => Reply.Ok(new JsonObject { ["inventory"] = InventoryJson(call.Account) }));
			server.Add("user.liveTokenLocation", LiveTokenLocation);
			server.Add("user.completeTutorial", CompleteTutorial);
			server.Add("user.forceCompleteTutorial", call =>
			{
				call.Account.TutorialStep = COMPLETED;
				return Reply.Ok(UserReply(call.Account));
			});
		}

		/// <summary>The tutorial's steps are 0 to LAST_STEP (the client's TutorialStep attributes); then it is COMPLETED.</summary>
		const uint LAST_STEP = 3, COMPLETED = 9999;

		// {tutorialStep}: the step the user has just completed; the user goes on to the next one.
		static Reply CompleteTutorial(Call call)
		{
			double step;
			if (!(call.Body["tutorialStep"] is JsonValue value && value.TryGetValue(out step)) || step != call.Account.TutorialStep)
				return Reply.Error(400, "wrongTutorialStep", "The user is on tutorial step " + call.Account.TutorialStep + ".");
			call.Account.TutorialStep = step >= LAST_STEP ? COMPLETED : (uint)step + 1;
			return Reply.Ok(UserReply(call.Account));
		}

		/// <summary>{user, inventory}: what logins and user.get answer.</summary>
		public static JsonObject UserReply(Account account)
		{
			return new JsonObject { ["user"] = UserJson(account), ["inventory"] = InventoryJson(account) };
		}

		static Reply GetWithStats(Call call)
		{
			bool freeShooter = AccountRoutes.FreeShooter(call);
			JsonObject reply = UserReply(call.Account);
			reply["freeShooter"] = freeShooter;
			reply["userStats"] = StatsJson(call.Account);
			return Reply.Ok(reply);
		}

		// {locType: public|group|local, location} -> {liveAuthToken, liveHost, liveDown}
		static Reply LiveTokenLocation(Call call)
		{
			if (call.State.LiveDown)
				return Reply.Error(503, "liveDown", "The live server is down.");
			LiveTicket ticket = new LiveTicket { Oid = call.Account.Oid, LocType = call.Str("locType") ?? "public", Location = call.Str("location") ?? string.Empty };
			string token = GameState.NewSecret(24);
			call.State.LiveTickets.Add(token, ticket);
			return Reply.Ok(new JsonObject { ["liveAuthToken"] = token, ["liveHost"] = "127.0.0.1:" + call.Server.LivePort, ["liveDown"] = false });
		}

		/// <summary>The user object of User.ReadUserObject.</summary>
		public static JsonObject UserJson(Account account)
		{
			uint level = account.Level;
			ShooterInstance lead = account.Lead;
			JsonArray groups = new JsonArray();
			foreach (string group in account.Groups)
				groups.Add(group);
			JsonObject user = new JsonObject
			{
				["oid"] = account.Oid,
				["email"] = account.Email,
				["name"] = account.Name,
				["pict"] = account.Pict,
				["darbleCount"] = account.Cyvavel,
				["premiumCount"] = account.Cubes,
				["playCount"] = account.PlayCount,
				["level"] = level,
				["exp"] = account.Exp,
				["levelExpEarned"] = account.LevelExpEarned,
				["levelExpNeeded"] = Account.ExpToPass(level),
				["levelCubeReward"] = Account.LEVEL_CUBE_REWARD,
				["tutorialStep"] = account.TutorialStep,
				["currentNodeId"] = account.CurrentNodeId,
				["installDate"] = account.InstallDate,
				["leadShooter"] = lead == null ? new JsonObject() : ShooterJson(lead),
				["collectionsCompleted"] = Strings(account.CollectionsCompleted),
				["groups"] = groups,
				["stars"] = Stars(account.PlanetStars)
			};
			AccountRoutes.AddUserFields(user, account);
			return user;
		}

		/// <summary>The inventory object of User.ReadInventoryObject.</summary>
		public static JsonObject InventoryJson(Account account)
		{
			JsonArray shooters = new JsonArray();
			JsonArray owned = new JsonArray();
			HashSet<string> seen = new HashSet<string>();
			foreach (ShooterInstance shooter in account.Shooters)
			{
				shooters.Add(ShooterJson(shooter));
				if (seen.Add(shooter.ShooterId))
					owned.Add(shooter.ShooterId);
			}
			return new JsonObject
			{
				["shooters"] = shooters,
				["shootersOwned"] = owned,
				["taunts"] = Strings(account.Taunts),
				["playfields"] = Strings(account.Playfields),
				["pachinko"] = new JsonArray()
			};
		}

		public static JsonObject StatsJson(Account account)
		{
			JsonObject stats = new JsonObject();
			foreach (string key in STATS)
				stats[key] = account.Stat(key);
			foreach (KeyValuePair<string, long> stat in account.Stats)
				stats[stat.Key] = stat.Value;
			return stats;
		}

		public static JsonObject ShooterJson(ShooterInstance shooter)
		{
			JsonObject json = new JsonObject { ["id"] = shooter.Id, ["shooterId"] = shooter.ShooterId };
			if (shooter.ReadyAt > 0)
				json["readyAt"] = shooter.ReadyAt;
			return json;
		}

		static JsonObject Stars(Dictionary<string, uint> stars)
		{
			JsonObject json = new JsonObject();
			foreach (KeyValuePair<string, uint> planet in stars)
				json[planet.Key] = planet.Value;
			return json;
		}

		static JsonArray Strings(List<string> values)
		{
			JsonArray array = new JsonArray();
			foreach (string value in values)
				array.Add(value);
			return array;
		}
	}
}
