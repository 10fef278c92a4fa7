// Stand-in for the game's battle routes against bots: the bot list (user.getBotSetTimes, user.getBot), match.add on the live socket answered with a bot, multibot.create, multibot.end (the result's rewards) and skillshot.made.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer
{
	public static class BattleRoutes
	{
		public static void Add(Server server)
		{
			server.Add("user.getBotSetTimes", GetBotSetTimes);
			server.Add("user.getBot", GetBot);
			server.Add("multibot.create", Create);
			server.Add("multibot.end", End);
			server.Add("skillshot.made", SkillShotMade);
			server.AddLive("match.add", MatchAdd);
			server.AddLive("match.remove", MatchRoutes.Remove);
		}

		internal static List<JsonObject> Bots(Catalog catalog)
		{
			return catalog.List("bots.json", "bots");
		}

		static JsonObject Bot(Catalog catalog, string oid)
		{
			return Bots(catalog).Find(b => Call.Str(b, "oid") == oid);
		}

		internal static JsonObject Tier(Catalog catalog, string tier)
		{
			return catalog.List("battle.json", null).Find(t => Call.Str(t, "tier") == tier);
		}

		static long TimeRemaining(Account account, string botId)
		{
			long readyAt;
			return account.BotTimes.TryGetValue(botId, out readyAt) ? Math.Max(0, readyAt - GameState.Now) : 0;
		}

		// -> {bots: [{oid, name, level, pict, shooter}], botTimes: {oid: ms until the bot can be played}}
		static Reply GetBotSetTimes(Call call)
		{
			JsonArray bots = new JsonArray();
			JsonObject times = new JsonObject();
			foreach (JsonObject bot in Bots(call.Catalog))
			{
				bots.Add(bot.DeepClone());
				times[Call.Str(bot, "oid")] = TimeRemaining(call.Account, Call.Str(bot, "oid"));
			}
			return Reply.Ok(new JsonObject { ["bots"] = bots, ["botTimes"] = times });
		}

		// -> {bot}: the next bot the user can play, in turn by the user's battles.
		static Reply GetBot(Call call)
		{
			JsonObject bot = NextBot(call.Catalog, call.Account);
			return bot == null ? Reply.Error(404, "noBots", "There are no bots.") : Reply.Ok(new JsonObject { ["bot"] = bot.DeepClone() });
		}

		static JsonObject NextBot(Catalog catalog, Account account)
		{
			List<JsonObject> ready = Bots(catalog).FindAll(b => TimeRemaining(account, Call.Str(b, "oid")) == 0);
			return ready.Count == 0 ? null : ready[(int)(account.Stat("battleCount") % ready.Count)];
		}

		/// <summary>A new battle against the bot on the planet: its cost is taken and one of its playfields is picked in turn.</summary>
		static BotGame NewGame(GameState state, Catalog catalog, Account account, JsonObject tier, string botId)
		{
			BotGame game = new BotGame
			{
				Id = Guid.NewGuid().ToString("N").Substring(0, 24),
				Oid = account.Oid,
				BotId = botId,
				Tier = Call.Str(tier, "tier")
			};
			game.Playfield = Enter(account, tier, out game.Bet);
			state.BotGames[game.Id] = game;
			return game;
		}

		/// <summary>The planet's cost taken from a player who enters a battle there (on an all-in planet, minCyvavel, all its
		/// cyvavel: the bet), and the playfield picked in turn.</summary>
		internal static string Enter(Account account, JsonObject tier, out uint bet)
		{
			JsonArray fields = tier["fieldIds"].AsArray();
			JsonObject cost = tier["cost"] as JsonObject ?? new JsonObject();
			bet = cost["minCyvavel"] == null ? 0 : account.Cyvavel;
			account.Cyvavel -= bet;
			account.Cyvavel -= Math.Min(account.Cyvavel, (uint)Catalog.Number(cost, "cyvavel", 0));
			account.Cubes -= Math.Min(account.Cubes, (uint)Catalog.Number(cost, "premium", 0));
			return (string)fields[(int)(account.Stat("battleCount") % fields.Count)];
		}

		/// <summary>match.made's allInReward: on an all-in planet the winner takes double its bet.</summary>
		internal static JsonObject AllInReward(uint bet)
		{
			return bet == 0 ? null : new JsonObject { ["cyvavel"] = 2 * bet };
		}

		// {tier, botId?} -> {game: {oid, playfieldId, players: [the user, the bot]}}
		static Reply Create(Call call)
		{
			JsonObject tier = Tier(call.Catalog, call.Str("tier"));
			if (tier == null)
				return Reply.Error(400, "badTier", "No such planet: " + call.Str("tier"));
			JsonObject bot = call.Str("botId") != null ? Bot(call.Catalog, call.Str("botId")) : NextBot(call.Catalog, call.Account);
			if (bot == null)
				return Reply.Error(404, "noBots", "There is no such bot.");
			if (TimeRemaining(call.Account, Call.Str(bot, "oid")) > 0)
				return Reply.Error(400, "botNotReady", "The bot is resting.");
			BotGame game = NewGame(call.State, call.Catalog, call.Account, tier, Call.Str(bot, "oid"));
			ShooterInstance lead = call.Account.Lead;
			JsonArray players = new JsonArray
			{
				new JsonObject { ["oid"] = call.Account.Oid, ["name"] = call.Account.Name, ["status"] = "OK", ["pict"] = call.Account.Pict, ["shooter"] = lead == null ? null : lead.ShooterId },
				new JsonObject { ["oid"] = Call.Str(bot, "oid"), ["name"] = Call.Str(bot, "name"), ["status"] = "OK", ["pict"] = Call.Str(bot, "pict"), ["shooter"] = Call.Str(bot, "shooter") }
			};
			return Reply.Ok(new JsonObject { ["game"] = new JsonObject { ["oid"] = game.Id, ["playfieldId"] = game.Playfield, ["players"] = players } });
		}

		// live {tier, allowBot, forceBot?}: a forced bot comes at once; else the player is paired with one who waits on the planet,
		// or waits there (MatchRoutes), to get an allowed bot once the wait is over.
		static JsonObject MatchAdd(LiveConnection connection, JsonObject message)
		{
			JsonObject tier = Tier(connection.Server.Catalog, Call.Str(message, "tier"));
			bool allowBot = message["allowBot"] is JsonValue allow && allow.TryGetValue(out bool a) && a;
			bool forceBot = message["forceBot"] is JsonValue force && force.TryGetValue(out bool f) && f;
			if (tier == null)
				return new JsonObject { ["event"] = "match.error", ["message"] = "No such planet: " + Call.Str(message, "tier") };
			if (forceBot)
				return BotMatch(connection, tier);
			return MatchRoutes.Add(connection, tier, allowBot && NextBot(connection.Server.Catalog, connection.Account) != null);
		}

		/// <summary>match.made with the next bot the user can play on the planet; match.timeout when no bot is ready.</summary>
		internal static JsonObject BotMatch(LiveConnection connection, JsonObject tier)
		{
			JsonObject bot = NextBot(connection.Server.Catalog, connection.Account);
			if (bot == null)
				return new JsonObject { ["event"] = "match.timeout" };
			connection.Send(new JsonObject { ["event"] = "match.add" });
			BotGame game = NewGame(connection.Server.State, connection.Server.Catalog, connection.Account, tier, Call.Str(bot, "oid"));
			return new JsonObject
			{
				["event"] = "match.made",
				["gameId"] = game.Id,
				["fieldId"] = game.Playfield,
				["type"] = "bot",
				["allInReward"] = AllInReward(game.Bet),
				["player2Info"] = new JsonObject { ["oid"] = Call.Str(bot, "oid"), ["name"] = Call.Str(bot, "name"), ["leadShooter"] = Call.Str(bot, "shooter"), ["pict"] = Call.Str(bot, "pict") }
			};
		}

		// {gameId, results: [{playerId, score, knockouts, isBot, surrendered}], whoTurn} -> {result: {winner, knockoutWin, reward, loserReward}, user, inventory}
		static Reply End(Call call)
		{
			BotGame game;
			if (!call.State.BotGames.TryGetValue(call.Str("gameId") ?? string.Empty, out game) || game.Oid != call.Account.Oid)
				return Reply.Error(404, "noGame", "No such battle.");
			if (game.Ended)
				return Reply.Error(400, "gameEnded", "The battle has ended.");
			JsonObject player = null, bot = null;
			foreach (JsonNode result in call.Body["results"] as JsonArray ?? new JsonArray())
			{
				if (Call.Str(result.AsObject(), "playerId") == game.Oid)
					player = result.AsObject();
				else if (Call.Str(result.AsObject(), "playerId") == game.BotId)
					bot = result.AsObject();
			}
			if (player == null || bot == null)
				return Reply.Error(400, "badResults", "The results do not name the battle's players.");
			game.Ended = true;

			Account account = call.Account;
			bool surrendered = player["surrendered"] is JsonValue s && s.TryGetValue(out bool sur) && sur;
			double playerKnockouts = Catalog.Number(player, "knockouts", 0), botKnockouts = Catalog.Number(bot, "knockouts", 0);
			bool knockoutWin = !surrendered && (playerKnockouts >= 3 || botKnockouts >= 3);
			bool won = !surrendered && (knockoutWin ? botKnockouts >= 3 : Catalog.Number(player, "score", 0) > Catalog.Number(bot, "score", 0));

			JsonObject botData = Bot(call.Catalog, game.BotId);
			JsonObject prizes = Settle(call.Catalog, account, game.Tier, won, knockoutWin, surrendered, playerKnockouts, game.Bet, botData == null ? null : Call.Str(botData, "shooter"));
			if (botData != null && Catalog.Number(botData, "cooldown", 0) > 0)
				account.BotTimes[game.BotId] = GameState.Now + (long)Catalog.Number(botData, "cooldown", 0) * 1000;

			JsonObject reply = UserRoutes.UserReply(account);
			reply["result"] = new JsonObject
			{
				["winner"] = won ? game.Oid : game.BotId,
				["knockoutWin"] = knockoutWin,
				["reward"] = prizes["reward"].DeepClone(),
				["loserReward"] = prizes["loserReward"].DeepClone()
			};
			return Reply.Ok(reply);
		}

		/// <summary>A battle's result for one of its players: the winner's reward (double its bet on an all-in planet, and the
		/// lives bonus when none of its lives was lost) or the loser's (no prize, half the exp, none to one who surrendered), the
		/// level's cubes, the counters, and on a stealing planet the shooters a knockout takes (the rival's lead, unless premium, is
		/// the winner's; the loser's lead is lost) or the repair time of a loser's shooter. Answers {reward, loserReward}.</summary>
		internal static JsonObject Settle(Catalog catalog, Account account, string tierId, bool won, bool knockoutWin, bool surrendered, double knockouts, uint bet, string rivalShooter)
		{
			JsonObject tier = Tier(catalog, tierId);
			JsonObject reward = (tier["reward"] as JsonObject ?? new JsonObject()).DeepClone().AsObject();
			if (bet > 0)
				reward["cyvavel"] = 2.0 * bet;
			JsonObject loserReward = new JsonObject();
			foreach (KeyValuePair<string, JsonNode> prize in reward)
				loserReward[prize.Key] = prize.Key == "exp" && !surrendered ? Math.Floor(Catalog.Number(reward, "exp", 0) / 2) : 0;
			JsonObject mine = won ? reward : loserReward;
			bool stealing = tier["stealing"] is JsonValue steal && steal.GetValue<bool>();
			uint level = account.Level;
			account.Cyvavel += (uint)Catalog.Number(mine, "cyvavel", 0) + (won && knockouts == 0 ? (uint)Catalog.Number(SkillShotPrizes(catalog), "lives_bonus", 0) : 0);
			account.Cubes += (uint)Catalog.Number(mine, "premium", 0);
			account.Exp += (uint)Catalog.Number(mine, "exp", 0);
			account.Cubes += (account.Level - level) * Account.LEVEL_CUBE_REWARD;
			account.PlayCount++;
			Count(account, "battleCount", 1);
			Count(account, "tierPlays:" + tierId, 1);
			if (won)
			{
				Count(account, "battleWins", 1);
				Count(account, "tierWins:" + tierId, 1);
				Count(account, "battleWinStreak", 1);
				if (knockoutWin)
					Count(account, "knockoutWins", 1);
				if (stealing && knockoutWin && Stealable(catalog.Shooter(rivalShooter ?? string.Empty)))
					account.AddShooter(rivalShooter);
				CheckStar(account, tier, tierId);
			}
			else
			{
				account.Stats["battleWinStreak"] = 0;
				ShooterInstance lead = account.Lead;
				JsonObject shooter = lead == null ? null : catalog.Shooter(lead.ShooterId);
				if (stealing && Stealable(shooter) && knockoutWin)
				{
					account.Shooters.Remove(lead);
					account.LeadInstanceId = null;
				}
				else if (stealing && Stealable(shooter))
					lead.ReadyAt = GameState.Now + RepairMinutes(catalog, (int)Catalog.Number(shooter, "stars", 0)) * 60000L;
			}
			return new JsonObject { ["reward"] = reward, ["loserReward"] = loserReward };
		}

		/// <summary>A shooter that a stealing planet takes: any but a premium one.</summary>
		static bool Stealable(JsonObject shooter)
		{
			return shooter != null && !(shooter["premium"] is JsonValue p && p.GetValue<bool>());
		}

		internal static void Count(Account account, string stat, long by)
		{
			account.Stats[stat] = account.Stat(stat) + by;
		}

		/// <summary>repairs.json's time (minutes, as the game shows it) for a shooter of that many stars.</summary>
		static long RepairMinutes(Catalog catalog, int stars)
		{
			JsonObject repair = catalog.List("repairs.json", "repairs").Find(r => Catalog.Number(r, "stars", -1) == stars);
			return repair == null ? 0 : (long)Catalog.Number(repair, "time", 0);
		}

		/// <summary>What a new account starts with in its queue: the first pod of the store that costs cyvavel, as a star reward.</summary>
		public static List<JsonObject> StartingRewards(Catalog catalog)
		{
			JsonObject pod = catalog.List("gacha.json", "gachas").Find(g => !(g["premium"] is JsonValue p && p.GetValue<bool>()));
			return pod == null ? new List<JsonObject>() : new List<JsonObject> { new JsonObject { ["rewardType"] = "Gacha", ["itemId"] = Call.Str(pod, "itemId") } };
		}

		// A win may earn the planet's next star: its requirements met by the user's wins and plays there, its reward queued.
		static void CheckStar(Account account, JsonObject tier, string tierId)
		{
			uint stars;
			account.PlanetStars.TryGetValue(tierId, out stars);
			JsonArray all = tier["stars"] as JsonArray;
			if (all == null || stars >= all.Count)
				return;
			JsonObject needs = all[(int)stars]["starRequirements"] as JsonObject ?? new JsonObject();
			if (account.Stat("tierWins:" + tierId) < Catalog.Number(needs, "wins", 0) || account.Stat("tierPlays:" + tierId) < Catalog.Number(needs, "played", 0)
				|| account.Stat("rivalCount") < Catalog.Number(needs, "rivals", 0))
				return;
			account.PlanetStars[tierId] = stars + 1;
			if (all[(int)stars]["starReward"] is JsonObject reward && Call.Str(reward, "rewardType") != "Nil")
				account.QueuedStarRewards.Add(reward.DeepClone().AsObject());
		}

		/// <summary>skillshots.json: the cyvavel each skill shot, and the lives bonus, brings.</summary>
		static JsonObject SkillShotPrizes(Catalog catalog)
		{
			byte[] data;
			return catalog.Files.TryGetValue("skillshots.json", out data) ? Server.ParseObject(Encoding.UTF8.GetString(data))["skillshots"] as JsonObject : null;
		}

		// {skillshot} -> {}: the skill shot's prize (skillshots.json) is the user's.
		static Reply SkillShotMade(Call call)
		{
			JsonObject prizes = SkillShotPrizes(call.Catalog);
			string id = call.Str("skillshot");
			if (prizes == null || id == null || prizes[id] == null)
				return Reply.Error(400, "badSkillShot", "No such skill shot: " + id);
			call.Account.SkillShots.Add(id);
			call.Account.Cyvavel += (uint)Catalog.Number(prizes, id, 0);
			return Reply.Ok(new JsonObject());
		}
	}
}
