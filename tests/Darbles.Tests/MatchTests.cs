using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameServer;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>Online matches between two starts of the game: matchmaking, turns relayed through the server, the end, challenges,
	/// invite links and push.</summary>
	public class MatchTests : ServerTest
	{
		/// <summary>What the two starts tell each other (their fields at a turn's end), by name.</summary>
		readonly ConcurrentDictionary<string, string> m_Shared = new ConcurrentDictionary<string, string>();

		void RunTwo(string first, string second) { Game.RunTwo(GetType(), first, second, m_Server, m_Data, m_Shared); }

		/// <summary>Two starts that meet on a planet: the first waits there for the second, and no bot comes meanwhile.</summary>
		void RunPaired(string first, string second)
		{
			lock (m_Server.State)
				m_Server.State.BotWaitPings = 100;
			RunTwo(first, second);
		}

		static LiveGame Match(Server server) { lock (server.State) return server.State.LiveGames.Values.LastOrDefault(); }

		/// <summary>A new guest of that name (its own data folder) on the Lobby, past the tutorial, its planets shown.</summary>
		static Game ToPlanets(Server server, string data, string name)
		{
			Game game = Game.ToLobby(server, Path.Combine(data, name), name);
			Assert.True(game.RunUntil(() => User.Me.TutorialStep == TutorialStep.COMPLETED));
			Assert.True(game.Reach("Lobby"));
			Assert.True(game.Shows("Lobby/BattleSelectArea/tier-1/PlayButton"));
			return game;
		}

		static bool MyTurn { get { return GameManager.Instance?.GetLocalPlayer()?.GetComponent<ShooterInputLocal>()?.InputActive == true; } }

		/// <summary>The name of the battle's state (GameManager's state machine), "" outside a battle.</summary>
		static string State
		{
			get
			{
				const BindingFlags FIELD = BindingFlags.NonPublic | BindingFlags.Instance;
				object fsm = GameManager.Instance == null ? null : typeof(GameManager).GetField("m_FSM", FIELD).GetValue(GameManager.Instance);
				return fsm?.GetType().GetField("m_CurrentState", FIELD).GetValue(fsm)?.GetType().Name ?? "";
			}
		}

		/// <summary>Both players on the planet: the first waits there, the second is paired with it.</summary>
		static Game ToMatch(Server server, string data, string name, bool first)
		{
			Game game = ToPlanets(server, data, name);
			if (!first)
				Assert.True(game.RunUntil(() => { lock (server.State) return server.State.Waiting.Count == 1; }));
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.Reach("PlayField"));
			return game;
		}

		// ---- 1. matchmaking ----

		[Fact]
		public void Matchmaking_TwoPlayersOnAPlanetArePaired_EachMatchupShowsTheOther_TheFirstTakesTheFirstTurn()
		{
			RunPaired(nameof(PairAnn), nameof(PairBob));
			LiveGame match = Match(m_Server);
			Assert.Equal(new[] { "Ann", "Bob" }, match.Players.Select(p => p.Name));
			Assert.Equal("tier-1", match.Tier);
		}

		/// <summary>The matchup shows the rival's name before the match begins; then the player's turn comes, or the rival's.</summary>
		static void Matchup(Game game, string rival, bool first)
		{
			bool shown = false;
			Assert.True(game.RunUntil(() => (shown |= CPlayField.Instance.Matchup != null && CPlayField.Instance.Matchup.Player2Name.text == rival)
				&& State == (first ? "ActivePlayerTurnState" : "PassivePlayerTurnState"), 3000), State + string.Join("\n", game.Exceptions));
			Assert.Equal(first, MyTurn);
		}

		static void PairAnn(Server server, string data, ConcurrentDictionary<string, string> shared) { Matchup(ToMatch(server, data, "Ann", true), "Bob", true); }

		static void PairBob(Server server, string data, ConcurrentDictionary<string, string> shared) { Matchup(ToMatch(server, data, "Bob", false), "Ann", false); }

		[Fact]
		public void Matchmaking_BackWhileWaitingLeavesTheQueue_ALonePlayerWithNoBotTimesOut()
		{
			lock (m_Server.State)
				m_Server.State.MatchWaitPings = 1;
			Game.Run(GetType(), nameof(AloneFlow), m_Server, m_Data);
		}

		static void AloneFlow(Server server, string data)
		{
			Game game = ToPlanets(server, data, "Ann");
			lock (server.State)
				foreach (string bot in new[] { "bot-optico", "bot-ratchet", "bot-brick" })
					Account(server, "Ann").BotTimes[bot] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.Reach("PlayField"));
			Assert.True(game.RunUntil(() => { lock (server.State) return server.State.Waiting.Count == 1; }));
			game.Click("PlayField/UI/Matchup/BackButton");
			Assert.True(game.Reach("Lobby"));
			lock (server.State)
				Assert.Empty(server.State.Waiting);

			// Alone on the planet past the wait, with every bot resting: the code's timeout message, then the Lobby.
			game.Click("Lobby/BattleSelectArea/tier-1/PlayButton");
			Assert.True(game.Reach("PlayField"));
			Assert.True(game.RunUntil(() => game.Text("PopupManager/FriendQuestPopup(Clone)/Title") == "No match is available right now. Invite a friend to play!", 1500), string.Join("\n", Host.Player.Screen()));
			lock (server.State)
				Assert.Empty(server.State.Waiting);
			Assert.True(game.RunUntil(() => !Host.Player.Find("PopupManager/FriendQuestPopup(Clone)").GetComponent<TweenAlpha>().enabled));
			game.Click("PopupManager/FriendQuestPopup(Clone)/Page4Widget/Page4Button");
			Assert.True(game.Reach("Lobby"));
		}

		// ---- 2. turns ----

		/// <summary>The field as this start shows it: each moving body (by its network id) where it lies, and the scores and knockouts.</summary>
		static Dictionary<int, Vector3> Field()
		{
			return UnityEngine.Object.FindObjectsOfType<NetworkRigidbody>().Where(b => !b.PlayfieldType && b.gameObject.activeInHierarchy).ToDictionary(b => b.ID, b => b.transform.position);
		}

		static string Print(Dictionary<int, Vector3> field)
		{
			return string.Join(";", field.OrderBy(b => b.Key).Select(b => b.Key + ":" + b.Value.x.ToString("F3") + "," + b.Value.z.ToString("F3")))
				+ "|" + string.Join(",", GameManager.Instance.Scores) + "|" + string.Join(",", GameManager.Instance.KnockOuts);
		}

		static void AssertAlike(string expected, string actual)
		{
			string[] e = expected.Split('|'), a = actual.Split('|');
			Assert.Equal(e.Skip(1), a.Skip(1));
			Func<string, Dictionary<string, float[]>> bodies = s => s.Split(';').Where(b => b.Length > 0).ToDictionary(b => b.Split(':')[0], b => b.Split(':')[1].Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
			Dictionary<string, float[]> eb = bodies(e[0]), ab = bodies(a[0]);
			Assert.Equal(eb.Keys.OrderBy(k => k), ab.Keys.OrderBy(k => k));
			foreach (string id in eb.Keys)
				Assert.True(Math.Abs(eb[id][0] - ab[id][0]) < 0.02f && Math.Abs(eb[id][1] - ab[id][1]) < 0.02f, id + ": " + expected + " / " + actual);
		}

		/// <summary>The clock of a player (its share of the 20-second turn) on this field's portrait.</summary>
		static float Clock(int player)
		{
			Material timer = (player == 0 ? GameManager.Instance.PFData.MultiPlayer1 : GameManager.Instance.PFData.MultiPlayer2).TimerGraphic.material;
			var values = (Dictionary<string, object>)typeof(Material).GetField("m_Properties", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(timer);
			return values.TryGetValue("_Cutoff", out object cutoff) ? (float)cutoff : 0;
		}

		[Fact]
		public void Turns_AShotIsReplayedOnTheOtherField_BothEndItAlike_TheClockRunsOut_ATauntShows()
		{
			RunPaired(nameof(TurnsAnn), nameof(TurnsBob));
		}

		static void TurnsAnn(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToMatch(server, data, "Ann", true);
			Assert.True(game.RunUntil(() => MyTurn, 3000), string.Join("\n", game.Exceptions));
			Host.Player.Command("drag 360 600 360 344 10");
			Assert.True(game.RunUntil(() => State == "PassivePlayerTurnState", 2500), string.Join("\n", game.Exceptions));
			shared["Ann"] = Print(Field());

			// Bob's turn: Ann taunts him, and his clock runs out.
			Assert.True(game.RunUntil(() => Match(server).TurnRunning, 2500));
			game.Click("PlayField/UI/TauntButton");
			game.Click("PlayField/UI/TauntPane/TauntTable/TauntEntry(Clone)");
			Assert.True(game.RunUntil(() => Clock(1) > 0.5f, 1000));
			Assert.True(game.RunUntil(() => MyTurn, 2500), string.Join("\n", game.Exceptions));
			Assert.Empty(game.Exceptions);
		}

		static void TurnsBob(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToMatch(server, data, "Bob", false);
			Assert.True(game.RunUntil(() => MyTurn, 5000), string.Join("\n", game.Exceptions));
			Assert.True(shared.ContainsKey("Ann"));
			AssertAlike(shared["Ann"], Print(Field()));

			Assert.True(game.RunUntil(() => game.Text("PlayField/UI/TauntBubble(Clone)/Label") == "Good luck!", 1000), string.Join("\n", game.Log.Skip(game.Log.Count - 20)));
			float clock = 0;
			Assert.True(game.RunUntil(() => (clock = Math.Max(clock, Clock(1))) > 0 && State == "PassivePlayerTurnState", 2500), string.Join("\n", game.Exceptions));
			Assert.True(clock > 0.95f, "clock " + clock);
			Assert.Empty(game.Exceptions);
		}

		// ---- 3. the end ----

		/// <summary>Shoots at full strength up the field on each of the player's turns until the match ends on the EndGame screen.</summary>
		static void PlayToTheEnd(Game game, string drag = "drag 360 600 360 344 10")
		{
			for (int shot = 0; shot < 30 && Application.loadedLevelName != "EndGame"; shot++)
			{
				Assert.True(game.RunUntil(() => Application.loadedLevelName == "EndGame" || MyTurn, 4000), State + string.Join("\n", game.Exceptions));
				if (MyTurn)
				{
					Host.Player.Command(drag);
					Assert.True(game.RunUntil(() => !MyTurn, 5));
				}
			}
			Assert.True(game.Reach("EndGame"));
		}

		/// <summary>The EndGame screen shows the player's side of the settled match: won or lost, and the exp it brought (none to
		/// a player who quit, whose game does not wait for the result).</summary>
		static void AssertEndGame(Server server, Game game, string name, bool quit = false)
		{
			bool won = (string)Match(server).Result["winner"]["oid"] == Account(server, name).Oid;
			Assert.True(game.RunUntil(() => game.Text("EndGame/PrizeContainer/XPLine") == "+" + (quit ? 0 : won ? 20 : 10) + " XP"), game.Text("EndGame/PrizeContainer/XPLine"));
			Assert.Equal(won, Host.Player.Find("EndGame/WinContainer") != null);
			Assert.DoesNotContain(game.Log, l => l.Contains("PROBLEMS FOR: darturn.end"));
		}

		[Fact]
		public void End_TheMatchPlayedToItsEndIsSettledOnceForBoth_EachSeesItsSideOnEndGame()
		{
			RunPaired(nameof(EndAnn), nameof(EndBob));
			Account ann = Account(m_Server, "Ann"), bob = Account(m_Server, "Bob");
			LiveGame match = Match(m_Server);
			Account winner = (string)match.Result["winner"]["oid"] == ann.Oid ? ann : bob, loser = winner == ann ? bob : ann;
			Assert.Equal(new[] { 1L, 1L, 1L, 0L }, new[] { winner.Stat("battleCount"), loser.Stat("battleCount"), winner.Stat("battleWins"), loser.Stat("battleWins") });
			uint livesBonus = Catalog.Number(match.State["players"][winner.Oid].AsObject(), "knockouts", 0) == 0 ? 100u : 0u;
			Assert.Equal(new uint[] { 500 - 100 + 200 + livesBonus, 400, 20, 10 }, new[] { winner.Cyvavel - Prizes(winner), loser.Cyvavel - Prizes(loser), winner.Exp, loser.Exp });
			Assert.Contains(ann.Oid, bob.Rivals);
			Assert.Equal(new[] { 1L, 0L }, new[] { winner.Stat("rivalCount"), loser.Stat("rivalCount") });
			Assert.Equal("gamePlayed", (string)m_Server.State.Groups[string.Join("|", new[] { ann.Oid, bob.Oid }.OrderBy(o => o, StringComparer.Ordinal))].Messages.Last()["msgType"]);
		}

		/// <summary>The cyvavel a player's skill shots brought (skillshots.json).</summary>
		uint Prizes(Account player)
		{
			var prizes = System.Text.Json.Nodes.JsonNode.Parse(m_Server.Catalog.Files["skillshots.json"])["skillshots"];
			return (uint)player.SkillShots.Sum(id => (int)prizes[id]);
		}

		static void EndAnn(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToMatch(server, data, "Ann", true);
			PlayToTheEnd(game);
			AssertEndGame(server, game, "Ann");
		}

		static void EndBob(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToMatch(server, data, "Bob", false);
			PlayToTheEnd(game);
			AssertEndGame(server, game, "Bob");
		}

		[Fact]
		public void End_OnAStealingPlanetTheKnockoutWinnerTakesTheLosersLeadShooter()
		{
			RunPaired(nameof(StealAnn), nameof(StealBob));
			Account ann = Account(m_Server, "Ann"), bob = Account(m_Server, "Bob");
			Assert.Equal("knockout", (string)Match(m_Server).Result["winner"]["reason"]);
			Assert.Equal(new[] { 0, 2 }, new[] { ann, bob }.Select(p => p.Shooters.Count(s => s.ShooterId == "shoot-tank")));
		}

		/// <summary>A player with a 2-star lead (a Tank) and Rookie Rock's stars who goes to Iron Moon, where a knockout takes the shooter.</summary>
		static Game ToIronMoon(Server server, string data, string name, bool first)
		{
			Account account;
			lock (server.State)
			{
				account = server.State.CreateAccount(name, null, null, server.Catalog);
				account.TutorialStep = TutorialStep.COMPLETED;
				account.QueuedStarRewards.Clear();
				account.PlanetStars["tier-1"] = 2;
				account.LeadInstanceId = account.AddShooter("shoot-tank").Id;
				account.Cyvavel = 5000;
			}
			Game game = Game.LogIn(server, Path.Combine(data, name), account);
			if (!first)
				Assert.True(game.RunUntil(() => { lock (server.State) return server.State.Waiting.Count == 1; }));
			game.Click("Lobby/BattleSelectArea/tier-2/PlayButton");
			game.Click("PopupManager/ShooterCapturePopup(Clone)/ConfirmButton");
			game.Click("PopupManager/AllInWarningPopup(Clone)/ConfirmButton");
			Assert.True(game.Reach("PlayField"));
			return game;
		}

		static void StealAnn(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToIronMoon(server, data, "Ann", true);
			PlayToTheEnd(game, "drag 360 600 104 600 10");
			Assert.True(game.RunUntil(() => game.Text("EndGame/LostStatusLabel") == "Shooter lost!"));
		}

		static void StealBob(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToIronMoon(server, data, "Bob", false);
			PlayToTheEnd(game, "drag 360 600 360 472 10");
			Assert.True(game.RunUntil(() => Host.Player.Find("EndGame/ShooterWonLabel") != null));
			uint paid = Account(server, "Bob").Cyvavel;
			Assert.InRange(paid, 2 * 5000u, 2 * 5000u + 100);
			Assert.True(game.RunUntil(() => game.Text("EndGame/PrizeContainer/TotalLine/Reward") == paid.ToString()), game.Text("EndGame/PrizeContainer/TotalLine/Reward"));
		}

		[Fact]
		public void End_APlayerWhoQuitsLosesAndTheRivalWins()
		{
			RunPaired(nameof(QuitAnn), nameof(QuitBob));
			Assert.Equal(new[] { 1L, 0L }, new[] { Account(m_Server, "Ann").Stat("battleWins"), Account(m_Server, "Bob").Stat("battleWins") });
			Assert.Equal("surrender", (string)Match(m_Server).Result["winner"]["reason"]);
			Assert.Equal(new uint[] { 20, 0 }, new[] { Account(m_Server, "Ann").Exp, Account(m_Server, "Bob").Exp });
		}

		static void QuitAnn(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToMatch(server, data, "Ann", true);
			Assert.True(game.Reach("EndGame"), State + string.Join("\n", game.Exceptions));
			AssertEndGame(server, game, "Ann");
		}

		static void QuitBob(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToMatch(server, data, "Bob", false);
			Assert.True(game.RunUntil(() => State == "PassivePlayerTurnState", 3000));
			game.Click("PlayField/UI/BackButton");
			game.Click("PlayField/UI/MenuWindow/GiveUpButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ArceeMessageConfirmPopup(Clone)/BodyLabel") == "Quit this battle? You lose the 100 cyvavel you paid."), string.Join("\n", Host.Player.Screen()));
			game.Click("PopupManager/ArceeMessageConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("EndGame"));
			AssertEndGame(server, game, "Bob", true);
		}

		[Fact]
		public void End_APlayerWhoseRivalsSocketClosesSeesTheCountdownAndWinsByDefault()
		{
			RunPaired(nameof(GoneAnn), nameof(GoneBob));
			Assert.Equal(1, Account(m_Server, "Ann").Stat("battleWins"));
		}

		static void GoneAnn(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToMatch(server, data, "Ann", true);
			Assert.True(game.RunUntil(() => MyTurn, 3000));
			Assert.True(game.RunUntil(() => shared.ContainsKey("Bob gone"), 100));
			foreach (LiveConnection bob in server.Connections.Where(c => c.Account?.Name == "Bob"))
				bob.Close();
			Assert.True(game.RunUntil(() => game.Text("PlayField/UI/TurnLabel/Message")?.StartsWith("Your rival has left. They have 1") == true, 200), game.Text("PlayField/UI/TurnLabel/Message"));
			Assert.True(game.RunUntil(() => game.Text("PlayField/UI/TurnLabel/Message") == "You win by default!", 1000), game.Text("PlayField/UI/TurnLabel/Message"));
			Assert.True(game.Reach("EndGame"), string.Join("\n", game.Exceptions));
			AssertEndGame(server, game, "Ann");
		}

		/// <summary>Bob's game stops (the phone is off), once his match has started.</summary>
		static void GoneBob(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToMatch(server, data, "Bob", false);
			Assert.True(game.RunUntil(() => State == "PassivePlayerTurnState", 3000));
			shared["Bob gone"] = "";
		}

		// ---- 4. challenges ----

		static string PathOf(Component c) { return c.transform.parent == null ? c.name : PathOf(c.transform.parent) + "/" + c.name; }

		/// <summary>A new guest of that name on the "home" planet's group list, then in the chat of its group with the other player
		/// (made in the server's state once both accounts are there: a group of friends as group.addUsers leaves it).</summary>
		static Game ToGroupChat(Server server, string data, string name, string other)
		{
			Game game = ToPlanets(server, data, name);
			game.Click("Lobby/BattleSelectArea/home/PlayButton");
			Assert.True(game.Reach("GroupManager"));
			Assert.True(game.RunUntil(() => Account(server, other) != null));
			lock (server.State)
				if (!server.State.Groups.ContainsKey("friends"))
				{
					Group group = new Group { Oid = "friends", Name = "Friends" };
					foreach (Account member in new[] { Account(server, name), Account(server, other) })
					{
						group.Members.Add(new GroupMember { UserId = member.Oid });
						member.Groups.Add(group.Oid);
					}
					server.State.Groups.Add(group.Oid, group);
				}
			// The Lobby reloads the user, and with it the groups.
			game.Click("GroupManager/BackButton");
			Assert.True(game.Reach("Lobby"));
			game.Click("Lobby/BattleSelectArea/home/PlayButton");
			Assert.True(game.Reach("GroupManager"));
			Assert.True(game.Shows("GroupManager/EntryGrid/Friends/PlayButton") || UnityEngine.Object.FindObjectsOfType<GroupEntry>().Length == 1);
			game.Click(PathOf(UnityEngine.Object.FindObjectsOfType<GroupEntry>().Single(e => e.gameObject.activeInHierarchy)) + "/PlayButton");
			Assert.True(game.Reach("GroupChat"));
			// The chat's socket is connected once it listens to the group.
			Assert.True(game.RunUntil(() => { lock (server.State) return server.State.Presence.Any(p => p.Key.Account?.Name == name && p.Value.Subscribed.Contains("friends")); }));
			return game;
		}

		/// <summary>The code loads the playfield as "Playfield" or "PlayField": one scene.</summary>
		static bool ReachPlayField(Game game)
		{
			return game.RunUntil(() => string.Equals(Application.loadedLevelName, "PlayField", StringComparison.OrdinalIgnoreCase) && Host.Player.Find("LevelTransitionManager/Load(Clone)") == null);
		}

		static UIButton PlayAgainst(string name)
		{
			GroupMemberEntry entry = UnityEngine.Object.FindObjectsOfType<GroupMemberEntry>().FirstOrDefault(m => m.NameLabel.text == name);
			return entry?.PlayButton;
		}

		[Fact]
		public void Challenge_TheChallengedPlayerAcceptsInTheConfirm_TheMatchStartsForBoth()
		{
			RunTwo(nameof(ChallengeAnn), nameof(ChallengedBob));
			lock (m_Server.State)
			{
				Assert.Equal("home", Match(m_Server).Tier);
				System.Text.Json.Nodes.JsonObject played = m_Server.State.Groups["friends"].Messages.Last();
				Assert.Equal("gamePlayed", (string)played["msgType"]);
				Assert.Equal(new[] { false, true }, played["data"]["results"].AsArray().Select(r => (bool)r["surrendered"]));
			}
		}

		static void ChallengeAnn(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToGroupChat(server, data, "Ann", "Bob");
			Assert.True(game.RunUntil(() => PlayAgainst("Bob")?.isEnabled == true), string.Join("\n", Host.Player.Screen()));
			game.Click(PathOf(PlayAgainst("Bob")));
			Assert.True(ReachPlayField(game));
			bool waiting = false;
			Assert.True(game.RunUntil(() => (waiting |= game.Text("Playfield/UI/Matchup/WaitingStatusLabel") == "Waiting for\nBob") && MyTurn, 3000), State + string.Join("\n", game.Exceptions));
			Assert.True(game.Reach("EndGame"), State + string.Join("\n", game.Exceptions));
		}

		static void ChallengedBob(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToGroupChat(server, data, "Bob", "Ann");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ArceeMessageConfirmPopup(Clone)/TitleLabel") == "Challenge!", 2000), string.Join("\n", Host.Player.Screen()));
			Assert.Equal("Ann challenges you to a battle!", game.Text("PopupManager/ArceeMessageConfirmPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/ArceeMessageConfirmPopup(Clone)/Button1");
			Assert.True(ReachPlayField(game));
			Assert.True(game.RunUntil(() => State == "PassivePlayerTurnState", 3000), State + string.Join("\n", game.Exceptions));
			Host.Player.Command("key Escape");
			game.Click("PopupManager/ArceeMessageConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("EndGame"));
		}

		[Fact]
		public void Challenge_TheChallengedPlayerDeclines_TheChallengerIsToldAndGoesBack() { RunTwo(nameof(DeclinedAnn), nameof(DecliningBob)); }

		static void DeclinedAnn(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToGroupChat(server, data, "Ann", "Bob");
			Assert.True(game.RunUntil(() => PlayAgainst("Bob")?.isEnabled == true));
			game.Click(PathOf(PlayAgainst("Bob")));
			Assert.True(ReachPlayField(game));
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/TitleLabel") == "Challenge Declined", 2000), string.Join("\n", Host.Player.Screen()));
			Assert.Equal("Bob can't play right now.", game.Text("PopupManager/DialogPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/DialogPopup(Clone)/Button1");
			Assert.True(game.Reach("GroupChat"));
			lock (server.State)
				Assert.Empty(server.State.Challenges);
		}

		static void DecliningBob(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToGroupChat(server, data, "Bob", "Ann");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ArceeMessageConfirmPopup(Clone)/TitleLabel") == "Challenge!", 2000));
			game.Click("PopupManager/ArceeMessageConfirmPopup(Clone)/Button2");
			Assert.True(game.RunUntil(() => { lock (server.State) return server.State.Challenges.Count == 0; }, 500));
			Assert.Equal("GroupChat", Application.loadedLevelName);
		}

		[Fact]
		public void Challenge_AnOfflinePlayerGetsAPush_TheChallengerWaitsThenMayGoBack() { Game.Run(GetType(), nameof(OfflineFlow), m_Server, m_Data); }

		static void OfflineFlow(Server server, string data)
		{
			Account bob;
			lock (server.State)
			{
				bob = server.State.CreateAccount("Bob", null, null, server.Catalog);
				bob.PushToken = "bob-phone";
			}
			Game game = ToGroupChat(server, data, "Ann", "Bob");
			Assert.True(game.RunUntil(() => PlayAgainst("Bob")?.isEnabled == true));
			game.Click(PathOf(PlayAgainst("Bob")));
			Assert.True(ReachPlayField(game));
			Assert.True(game.RunUntil(() => { lock (server.State) return bob.Pushes.Count > 0; }, 1000));
			Assert.Single(bob.Pushes);
			Assert.Equal("cyvavel://gp/friends/" + Account(server, "Ann").Oid, bob.Pushes[0].Value);
			Assert.True(game.RunUntil(() => game.Text("Playfield/UI/Matchup/WaitingStatusLabel") == "Bob\nis not answering.", 3500));
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ArceeConfirmPopup(Clone)/BodyLabel") == "Your rival is not available. Go back, or keep waiting?", 500), string.Join("\n", game.Exceptions));
			game.Click("PopupManager/ArceeConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("GroupChat"));
		}

		// ---- 5. invite links, deep links and push ----

		[Fact]
		public void Push_TheGameRegisters_AnOfflinePlayerOpensTheChallengesPushAndTheMatchStarts() { RunTwo(nameof(PushAnn), nameof(PushBob)); }

		static void PushAnn(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToGroupChat(server, data, "Ann", "Bob");
			Assert.True(game.RunUntil(() => shared.ContainsKey("Bob in the Lobby") && PlayAgainst("Bob")?.isEnabled == true));
			game.Click(PathOf(PlayAgainst("Bob")));
			Assert.True(ReachPlayField(game));
			Assert.True(game.RunUntil(() => MyTurn, 4000), State + string.Join("\n", game.Exceptions));
		}

		static void PushBob(Server server, string data, ConcurrentDictionary<string, string> shared)
		{
			Game game = ToPlanets(server, data, "Bob");
			Account bob = Account(server, "Bob");
			Assert.True(game.RunUntil(() => { lock (server.State) return bob.PushToken == SystemInfo.deviceUniqueIdentifier; }));
			// The group Ann makes: the Lobby loads it with the user.
			Assert.True(game.RunUntil(() => { lock (server.State) return bob.Groups.Contains("friends"); }));
			game.Click("Lobby/BattleSelectArea/home/PlayButton");
			Assert.True(game.Reach("GroupManager"));
			game.Click("GroupManager/BackButton");
			Assert.True(game.Reach("Lobby"));
			shared["Bob in the Lobby"] = "";

			Assert.True(game.RunUntil(() => { lock (server.State) return bob.Pushes.Count > 0; }, 6000));
			Assert.Equal("cyvavel://gp/friends/" + Account(server, "Ann").Oid, bob.Pushes[0].Value);
			Host.Player.Command("link " + bob.Pushes[0].Value);
			Assert.True(ReachPlayField(game));
			Assert.True(game.RunUntil(() => State == "PassivePlayerTurnState", 4000), State + string.Join("\n", game.Exceptions));
		}

		[Fact]
		public void Links_AUserInviteJoinsTheRivalGroupAndOffersItsChat() { Game.Run(GetType(), nameof(InviteFlow), m_Server, m_Data); }

		static void InviteFlow(Server server, string data)
		{
			Account ann;
			lock (server.State)
				ann = server.State.CreateAccount("Ann", null, null, server.Catalog);
			Game game = ToPlanets(server, data, "Bob");
			Host.Player.Command("link cyvavel://ui/" + ann.Oid);
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ConfirmPopup(Clone)/TitleLabel") == "You joined the group! Go to its chat?", 500), string.Join("\n", Host.Player.Screen()));
			Account bob = Account(server, "Bob");
			lock (server.State)
				Assert.Contains(ann.Oid, bob.Rivals);
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("GroupRival"), string.Join("\n", game.Exceptions));
			Assert.Equal(string.Join("|", new[] { ann.Oid, bob.Oid }.OrderBy(o => o, StringComparer.Ordinal)), DataStore.Get<string>("groupId"));
		}

		// DeepLinker acts on a link only past the tutorial's step 4: before it, the rival group is joined and nothing is offered.
		[Fact]
		public void Links_DuringTheTutorialJoinTheRivalGroupButOfferNothing() { Game.Run(GetType(), nameof(TutorialLinkFlow), m_Server, m_Data); }

		static void TutorialLinkFlow(Server server, string data)
		{
			Account ann;
			lock (server.State)
				ann = server.State.CreateAccount("Ann", null, null, server.Catalog);
			Game game = Game.ToRegistration(server, data);
			game.Type("Registration/UserNameInput", "Bob");
			Assert.True(game.Reach("Lobby"), string.Join("\n", game.Log));
			Assert.True(User.Me.TutorialStep < 4);
			Host.Player.Command("link cyvavel://ui/" + ann.Oid);
			Account bob = Account(server, "Bob");
			Assert.True(game.RunUntil(() => { lock (server.State) return bob.Rivals.Contains(ann.Oid); }, 500));
			game.Click("PopupManager/DialogPopup(Clone)/Button1");
			game.RunUntil(() => false, 50);
			Assert.DoesNotContain(Host.Player.Screen(), line => line.Contains("You joined the group"));
		}
	}
}
