// Stand-in for the game's server database: accounts, sessions and live tickets, kept in memory.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GameServer
{
	/// <summary>Everything the server stand-in keeps. Routes change it under lock(State).</summary>
	public sealed class GameState
	{
		public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
		public readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();
		public readonly Dictionary<string, LiveTicket> LiveTickets = new Dictionary<string, LiveTicket>();
		/// <summary>Mails the server sent (reg.emailPassword): address and text.</summary>
		public readonly List<KeyValuePair<string, string>> Outbox = new List<KeyValuePair<string, string>>();
		/// <summary>Settings config.list hands out: the start popup (null: none), the level that shows the recovery popup,
		/// the levels that ask for a rating, and the store page the rating opens.</summary>
		public System.Text.Json.Nodes.JsonObject StartPopup;
		public int RecoveryPopupLevel = 3;
		public uint[] RatingPromptLevels = { 4 };
		public string AndroidStore = "market://details?id=com.darbles.game";

		/// <summary>The salt handed out in every reg.* answer; the client signs authenticated bodies with it (header lgs).</summary>
		public readonly string Lgc = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant() + "1";

		// Battles against bots: the games made by multibot.create or a bot's match.made, by their id.
		public readonly Dictionary<string, BotGame> BotGames = new Dictionary<string, BotGame>();

		// ---- groups, chat and nearby players (GroupRoutes) ----
		public readonly Dictionary<string, Group> Groups = new Dictionary<string, Group>();
		/// <summary>What each open live connection has asked for: the groups it listens to, its place in the local queue.</summary>
		public readonly Dictionary<LiveConnection, Presence> Presence = new Dictionary<LiveConnection, Presence>();
		/// <summary>While the live server is down, user.liveTokenLocation hands out no token (GroupRoutes.TakeLiveDown).</summary>
		public bool LiveDown;

		// ---- online matches (MatchRoutes) ----
		/// <summary>The players waiting for an opponent, first come first.</summary>
		public readonly List<Waiting> Waiting = new List<Waiting>();
		/// <summary>The matches between two players, by their id.</summary>
		public readonly Dictionary<string, LiveGame> LiveGames = new Dictionary<string, LiveGame>();
		/// <summary>The challenges sent and not yet answered.</summary>
		public readonly List<Challenge> Challenges = new List<Challenge>();
		/// <summary>What each live connection has asked to hear of (status.subscribe): the users' status changes.</summary>
		public readonly Dictionary<LiveConnection, HashSet<string>> StatusListeners = new Dictionary<LiveConnection, HashSet<string>>();
		/// <summary>The server keeps time by a waiting player's pings (system.ping, one each 15 s of the game's time): a player
		/// alone on a planet gets a bot at this ping when the request allows one, else match.timeout at MatchWaitPings (2 minutes);
		/// a turn times out at TurnPings of its player's pings (past its 20-second clock), and a player whose rival's socket closed wins at ReconnectPings.</summary>
		public int BotWaitPings = 1, MatchWaitPings = 8, TurnPings = 3, ReconnectPings = 2;

		int m_LastId;

		/// <summary>The time as the server counts it: ms since the epoch.</summary>
		public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

		// ---- the production start, services and tools (ConfigRoutes, ToolsRoutes) ----
		/// <summary>What config.list says: the server's version, the oldest client it serves, the key of the x-sf/x-sig
		/// signature (its letters a and b stand for the request's language and client version), the advertisements
		/// (id, imageUrl, targetUrl, rotation, displayTime, displayFrequency, displayLocation, enabled).</summary>
		public string ServerVersion = "1.0.1085";
		public string ClientMinVersion = "0";
		public string Sf = "a" + NewSecret(6) + "b" + NewSecret(6);
		public readonly List<JsonObject> Ads = new List<JsonObject>();
		/// <summary>Logs sent with user.uploadLog: the account's oid and the log.</summary>
		public readonly List<KeyValuePair<string, string>> UploadedLogs = new List<KeyValuePair<string, string>>();
		/// <summary>The render benchmark's reports: perfTest.device and perfTest.complete bodies.</summary>
		public readonly List<JsonObject> PerfDevices = new List<JsonObject>();
		public readonly List<JsonObject> PerfResults = new List<JsonObject>();
		/// <summary>The network tests run over the live socket (network.test start ... stop).</summary>
		public readonly List<NetworkTest> NetworkTests = new List<NetworkTest>();

		public Account FindByEmail(string email)
		{
			foreach (Account account in Accounts.Values)
			{
				if (!string.IsNullOrEmpty(email) && string.Equals(account.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
					return account;
			}
			return null;
		}

		public Account FindByName(string name)
		{
			foreach (Account account in Accounts.Values)
			{
				if (string.Equals(account.Name, name, StringComparison.OrdinalIgnoreCase))
					return account;
			}
			return null;
		}

		public Account FromSession(string token)
		{
			string oid;
			return !string.IsNullOrEmpty(token) && Sessions.TryGetValue(token, out oid) ? Accounts[oid] : null;
		}

		/// <summary>A new account: a password of its own, the starting cyvavel and cubes, and the catalog's starting shooter (equipped) and free taunts.</summary>
		public Account CreateAccount(string name, string email, string password, Catalog catalog)
		{
			Account account = new Account
			{
				Oid = (++m_LastId).ToString("x24"),
				Name = name,
				Email = email ?? string.Empty,
				Password = password ?? NewSecret(8),
				Cyvavel = Account.START_CYVAVEL,
				Cubes = Account.START_CUBES,
				InstallDate = Now
			};
			if (!string.IsNullOrEmpty(catalog.DefaultShooter))
				account.LeadInstanceId = account.AddShooter(catalog.DefaultShooter).Id;
			account.Taunts.AddRange(catalog.StarterTaunts);
			account.QueuedStarRewards.AddRange(BattleRoutes.StartingRewards(catalog));
			Accounts.Add(account.Oid, account);
			Server.Log("CreateAccount() --> " + account.Oid + " \"" + account.Name + "\" " + account.Email);
			return account;
		}

		public string NewSession(Account account)
		{
			string token = NewSecret(32);
			Sessions.Add(token, account.Oid);
			return token;
		}

		/// <summary>Lower-case letters and digits: the client lower-cases a typed password.</summary>
		public static string NewSecret(int length)
		{
			const string CHARS = "abcdefghijkmnpqrstuvwxyz23456789";
			char[] chars = new char[length];
			for (int i = 0; i < length; i++)
				chars[i] = CHARS[RandomNumberGenerator.GetInt32(CHARS.Length)];
			return new string(chars);
		}
	}

	public sealed class Account
	{
		public const uint START_CYVAVEL = 500;
		public const uint START_CUBES = 10;
		/// <summary>The cubes each level reached brings (user's levelCubeReward).</summary>
		public const uint LEVEL_CUBE_REWARD = 1;

		public string Oid;
		public string Name;
		public string Email = string.Empty;
		public string Password;
		public string Pict = string.Empty;
		public long InstallDate;
		public uint Cyvavel;
		public uint Cubes;
		public uint Exp;
		public uint PlayCount;
		public uint TutorialStep;
		public string CurrentNodeId = "tutorial";
		public string LeadInstanceId;
		public readonly List<ShooterInstance> Shooters = new List<ShooterInstance>();
		public readonly List<string> Taunts = new List<string>();
		public readonly List<string> Playfields = new List<string>();
		public readonly List<string> Groups = new List<string>();
		/// <summary>The counters user.stats answers (battleCount, battleWins, "tierWins:&lt;tier&gt;", ...); a missing one is 0.</summary>
		public readonly Dictionary<string, long> Stats = new Dictionary<string, long>();
		// The store (StoreRoutes): the stars won on each planet (tier), which pods ask for; the IAP orders redeemed.
		public readonly Dictionary<string, uint> PlanetStars = new Dictionary<string, uint>();
		public readonly HashSet<string> RedeemedOrders = new HashSet<string>();
		// Inventory: the collections whose reward was redeemed (store.redeemCollectionReward).
		public readonly List<string> CollectionsCompleted = new List<string>();

		// Battles against bots: when each bot can be played again (ms), the skill shots made.
		public readonly Dictionary<string, long> BotTimes = new Dictionary<string, long>();
		public readonly List<string> SkillShots = new List<string>();

		// ---- groups (GroupRoutes) ----
		/// <summary>The users this one has challenged or played: user.rivals.</summary>
		public readonly List<string> Rivals = new List<string>();

		// Home and account: rewards waiting for store.redeemRewards (StarReward objects), quests, linked sign-ins, the rating and the language.
		public readonly List<System.Text.Json.Nodes.JsonObject> QueuedStarRewards = new List<System.Text.Json.Nodes.JsonObject>();
		/// <summary>Progress by quest id; a quest is complete when its progress reaches the quest's maxProgress.</summary>
		public readonly Dictionary<string, int> QuestProgress = new Dictionary<string, int>();
		/// <summary>Quests whose reward is redeemed (a repeatable one starts again from 0).</summary>
		public readonly List<string> QuestsCompleted = new List<string>();
		public string FacebookId = string.Empty;
		public string GooglePlayId = string.Empty;
		public bool Reviewed;
		public string Language = string.Empty;

		// ---- the production start, services and tools (ToolsRoutes) ----
		/// <summary>Popups (toast, dialog, reward, error) that the account's next answers carry, one an answer.</summary>
		public readonly Queue<JsonObject> Popups = new Queue<JsonObject>();
		/// <summary>The account's next answer tells the client to reload its configuration and restart.</summary>
		public bool ConfigReload;

		// ---- online matches (MatchRoutes) ----
		/// <summary>The device's push id (user.pushRegister), and the pushes the server sent it: message and url.</summary>
		public string PushToken;
		public readonly List<KeyValuePair<string, string>> Pushes = new List<KeyValuePair<string, string>>();

		int m_LastShooter;

		public bool IsGuest { get { return string.IsNullOrEmpty(Email); } }

		public ShooterInstance Lead { get { return Shooters.Find(s => s.Id == LeadInstanceId); } }

		public ShooterInstance AddShooter(string shooterId)
		{
			ShooterInstance instance = new ShooterInstance { Id = Oid + "-" + (++m_LastShooter), ShooterId = shooterId };
			Shooters.Add(instance);
			return instance;
		}

		/// <summary>Exp needed to pass a level: 100 per level number.</summary>
		public static uint ExpToPass(uint level)
		{
			return 100 * level;
		}

		public uint Level
		{
			get
			{
				uint level = 1;
				for (uint left = Exp; left >= ExpToPass(level); level++)
					left -= ExpToPass(level);
				return level;
			}
		}

		public uint LevelExpEarned
		{
			get
			{
				uint left = Exp;
				for (uint level = 1; level < Level; level++)
					left -= ExpToPass(level);
				return left;
			}
		}

		public long Stat(string key)
		{
			long value;
			return Stats.TryGetValue(key, out value) ? value : 0;
		}
	}

	public sealed class ShooterInstance
	{
		public string Id;
		public string ShooterId;
		public long ReadyAt;
	}

	/// <summary>What user.liveTokenLocation hands out and cyvavel.connect presents.</summary>
	public sealed class LiveTicket
	{
		public string Oid;
		public string LocType;
		public string Location;
	}

	/// <summary>One network test over the live socket: the device, the run packets and their bytes, and whether it was stopped.</summary>
	public sealed class NetworkTest
	{
		public string Device;
		public long StartedAt;
		public long Packets;
		public long Bytes;
		public bool Stopped;
		public LiveConnection Connection;
	}

	/// <summary>A battle against a bot: whose it is, the bot, the planet, the playfield and the bet; Ended once multibot.end has answered.</summary>
	public sealed class BotGame
	{
		public string Id;
		public string Oid;
		public string BotId;
		public string Tier;
		public string Playfield;
		/// <summary>What the player bet on an all-in planet (all its cyvavel); 0 elsewhere.</summary>
		public uint Bet;
		public bool Ended;
	}
}
