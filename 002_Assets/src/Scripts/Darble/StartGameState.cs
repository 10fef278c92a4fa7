/*
 * Runs the game manager's state machine step that takes the local player from the matchup screen
 * into the first turn of a live match, or hands off to a bot match. Enter subscribes to socket and
 * pause events and picks one of four entry paths from DataStore keys: accepting a linked
 * challenge, sending a challenge request, group play, or plain matchmaking. It then shows the
 * matchup panel and opens the socket with a callback that sends the chosen request. The server's
 * match-made reply either builds a bot game or loads the playfield and fetches the game state,
 * after which coWaitForMatchup runs Setup once the matchup UI finishes. The camera-in-place event
 * sends ready, the server's start or turn-start reply decides who acts first and runs the
 * countdown, and Exit drops each handler this state adds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class StartGameState : IFSMState<GameManager>
{
	/// <summary>
	/// Set true only when the countdown ends, just before switching to a turn state; Exit reads it
	/// to decide whether the player must still be taken out of the match queue.
	/// </summary>
	private bool m_Ready = false;
	/// <summary>
	/// Set when the match-made reply has type "bot"; coWaitForMatchup then closes the socket and
	/// moves to BotStartGameState instead of running Setup.
	/// </summary>
	private bool m_Bot = false;
	/// <summary>
	/// True from the plain-matchmaking MatchAdd until a match is made; while true, pausing leaves
	/// the queue and resuming rejoins it.
	/// </summary>
	private bool m_Matchmaking = false;

	public StartGameState()
	{
	}

	public void Update()
	{ }
	public void Enter()
	{
		// A new GameObject carrying a SocketManager is made when there is no instance; the check
		// below still returns if the socket manager or playfield is not available.
		if (SocketManager.Instance == null)
			new GameObject("SocketManager", typeof(SocketManager));

		// HACK - This happens when hopping back into playField too fast from a play or GotoPlanet
		if (this == null || !SocketManager.Instance || !CPlayField.Instance)
		{
			// Returning here leaves no handlers subscribed; removing absent delegates in Exit has
			// no effect in C#.
			return;
		}

		if (GameManager.LogStates)
			Debug.Log("StartGameState::vEnter()");
		
		// Reset so that leaving this state before the countdown ends removes the player from the
		// queue.
		m_Ready = false;
		
		// Add abort matchup events
		SocketManager.MatchAddResponseEvent += HandleMatchAddResponseEvent;
		SocketManager.MatchAddFailedResponseEvent += HandleMatchAddFailedResponseEvent;
		// The match-made, failure and timeout handlers unsubscribe themselves when they fire, so
		// each reply is handled at most once.
		SocketManager.MatchMadeResponseEvent += HandleMatchMadeResponseEvent;
		SocketManager.MatchMadeFailedResponseEvent += HandleMatchMadeFailedResponseEvent;
		SocketManager.MatchTimeoutResponseEvent += HandleMatchTimeoutResponseEvent;
		SocketManager.MatchErrorResponseEvent += HandleMatchErrorResponseEvent;

		// Add pause code
		GameManager.PausedEvent += HandlePausedEvent;

		// Add challenge events
		SocketManager.ChallengeRejectEvent += SocketManager_ChallengeRejectEvent;
		SocketManager.ChallengeChallengerGoneEvent += SocketManager_ChallengeChallengerGoneEvent;
		SocketManager.ChallengeChallengerPlayingEvent += SocketManager_ChallengeChallengerPlayingEvent;
		SocketManager.ChallengeWaitEvent += SocketManager_ChallengeWaitEvent;

		// A null rivalName shows the matchup panel without a rival. SocketManager calls cCbfn with
		// the socket setup result; the match-made path treats false as "socket setup failed".
		string rivalName = null;
		Callback<bool> cCbfn;

		// Branch order sets priority: linked_match wins over rivalId, which wins over a starred
		// groupId; anything else is plain matchmaking.
		if(DataStore.Has("linked_match"))
		{
			// The flag is removed at once so re-entering does not repeat the accept; rivalId stays
			// stored because the callback reads it later.
			DataStore.Remove("linked_match");
			Debug.Log("MultiStartGameState.Enter() CHALLENGE ACCEPT -> rivalId = " + DataStore.Get<string>("rivalId") + ", groupId = " + DataStore.Get<string>("groupId"));
			// A missing or empty rivalId shows an error popup whose action pops back to the
			// playfield back scene; the socket is never opened.
			if (string.IsNullOrEmpty(DataStore.Get<string>("rivalId", null)))
			{
				Debug.LogError("Entered matchup with linked_match but no rivalId. -> Dumping datastore.");
				DataStore.Dump();
				PopupManager.SpawnError("matchupError", () =>
				{
					Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true, null);
				}, 3.0f, "rivalId == NULL");
				return;
			}
			rivalName = DataStore.Get<string>("rivalName", null);
			// The socket result is ignored; the accept is sent as soon as SocketManager reports
			// back.
			cCbfn = delegate(bool b)
			{
				DarturnNet.ChallengeAccept(DataStore.Get<string>("rivalId"), null);
			};
		}
		else if(DataStore.Has("rivalId"))
		{
			Debug.Log("MultiStartGameState.Enter() CHALLENGE REQUEST -> rivalId = " + DataStore.Get<string>("rivalId") + ", groupId = " + DataStore.Get<string>("groupId"));
			if(string.IsNullOrEmpty(DataStore.Get<string>("rivalId", null)))
			{
				Debug.LogError("Entered matchup with a NULL rivalId. -> Dumping datastore.");
				DataStore.Dump();
				PopupManager.SpawnError("matchupError", () =>
				{
					Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true, null);
				}, 3.0f, "rivalId == NULL");
				return;
			}
			// Challenging the local user's own id is refused with the same error path.
			if(DataStore.Get<string>("rivalId", null) == User.Me.Uid)
			{
				Debug.LogError("Entered matchup with a rivalId equal to User.Me.Uid. -> Dumping datastore.");
				DataStore.Dump();
				PopupManager.SpawnError("matchupError", () =>
				{
					Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true, null);
				}, 3.0f, "rivalId == User.Me.Uid");
				return;
			}
			rivalName = DataStore.Get<string>("rivalName", null);
			// The id is copied into a local before being removed from DataStore, so the callback
			// sends the captured value.
			string rivalID = DataStore.Get<string>("rivalId");
			DataStore.Remove("rivalId");
			cCbfn = delegate(bool b)
			{
				DarturnNet.ChallengeRequest(rivalID, false, null);
			};
		}
		else if(DataStore.Has("groupId") && DataStore.Get<string>("groupId").Contains("*"))
		{
			Debug.LogError("MultiStartGameState.Enter() PLAY LOCAL -> Play anyone locally.");
			rivalName = DataStore.Get<string>("groupName", null);
			cCbfn = delegate(bool b)
			{
				DarturnNet.MatchAdd(DataStore.Get<string>("tier"), false, false);
			};
		}
		else
		{
			Debug.Log("MultiStartGameState.Enter()");
			// The stored rival name is cleared so the matchup panel and later screens show no
			// stale rival.
			DataStore.Remove("rivalName");
			rivalName = null;
			cCbfn = delegate(bool b)
			{
				// With a working socket the player joins the queue for the tier, honouring
				// forceBot; on failure the game switches straight to a bot match, marking
				// direct_bot and closing the socket first.
				if (b)
				{
					m_Matchmaking = true;
					DarturnNet.MatchAdd(DataStore.Get<string>("tier"), DataStore.Get<bool>("forceBot"));
				}
				else
				{
					DataStore.Add("direct_bot", true);
					GameManager.Instance.Mode = GameManager.GameMode.BOT;
					if (SocketManager.Instance)
					{
						SocketManager.Instance.CloseSocket();
					}
					GameManager.Instance.ChangeState(new BotStartGameState());
				}
			};
		}

		// The panel appears before the socket opens, so it is up while the connection and request
		// are in flight.
		CPlayField.Instance.showMatchUp(rivalName, false);

		// Do the stuff
		SocketManager.Instance.SetupSocket(cCbfn);
	}

	public void Exit(bool forced = false)
	{
		if (GameManager.LogStates)
			Debug.Log ("StartGameState::vExit()");

		// Remove DarturnStart events
		SocketManager.DarturnStartResponseEvent -= HandleDarturnStartResponseEvent;
		SocketManager.DarturnTurnStartResponseEvent -= HandleDarturnTurnStartResponseEvent;

		// Remove matchup events
		SocketManager.MatchAddResponseEvent -= HandleMatchAddResponseEvent;
		SocketManager.MatchAddFailedResponseEvent -= HandleMatchAddFailedResponseEvent;
		SocketManager.MatchMadeResponseEvent -= HandleMatchMadeResponseEvent;
		SocketManager.MatchMadeFailedResponseEvent -= HandleMatchMadeFailedResponseEvent;
		SocketManager.MatchTimeoutResponseEvent -= HandleMatchTimeoutResponseEvent;
		SocketManager.MatchErrorResponseEvent -= HandleMatchErrorResponseEvent;

		// Remove darturn events
		SocketManager.DarturnGetResponseEvent -= HandleDarturnGetResponseEvent;
		SocketManager.DarturnGetFailedResponseEvent -= HandleDarturnGetFailedResponseEvent;
		SocketManager.DarturnWaitingEvent -= HandleDarturnWaitingEvent;
		CameraTrack.InPlaceEvent -= HandleInPlaceEvent;

		GameManager.PausedEvent -= HandlePausedEvent;
		GameManager.CountdownOverEvent -= HandleCountdownOver;

		// Remove challenge events
		SocketManager.ChallengeRejectEvent -= SocketManager_ChallengeRejectEvent;
		SocketManager.ChallengeChallengerGoneEvent -= SocketManager_ChallengeChallengerGoneEvent;
		SocketManager.ChallengeChallengerPlayingEvent -= SocketManager_ChallengeChallengerPlayingEvent;
		SocketManager.ChallengeWaitEvent -= SocketManager_ChallengeWaitEvent;

		// Remove from match finder
		if(!m_Ready && CPlayField.Instance != null && !CPlayField.Instance.Matchup.MatchupFinished)
		{
			// Runs only if the countdown never finished and the matchup panel is still open; the
			// tier falls back to "low" as in HandlePausedEvent.
			DarturnNet.MatchRemove(DataStore.Get<string>("tier", "low"));
		}
	}

	/// <summary>
	/// Started by coWaitForMatchup for live matches; it waits for the end of the frame so the game
	/// data from darturn.get is in place before shooters are read from it.
	/// </summary>
	private IEnumerator Setup()
	{
		//Wait for darturn game to update
		yield return new WaitForEndOfFrame();
		int i = 0;
		//Instantiate playfield closed shooters
		for(; i < GameManager.Instance.PlayerCount; ++i)
		{
			//Load shooter and assign so that it's accessable
			bool remote = i != GameManager.Instance.LocalPlayer;
			// Remote players use the shooter id from the game data, the local player uses their
			// lead shooter; each waits frame by frame until its data is fully initialized.
			ShooterData skData = remote ? ShooterData.GetShooterFromID(GameManager.Instance.Game.players[i].shooterId) : User.Me.GetLeadShooterInstance();
			while(!skData.FullyInitialized)
			{
				yield return null;
			}

			// Player 0 stands at SpawnPoint1 facing SpawnPoint2, any other index at SpawnPoint2
			// facing SpawnPoint1; with two players, index 1 gets SpawnPoint2 looking toward
			// SpawnPoint1.
			Vector3 spawnPoint = (i == 0) ? GameManager.Instance.PFData.SpawnPoint1 : GameManager.Instance.PFData.SpawnPoint2;
			Vector3 otherSpawnPoint = (i == 0) ? GameManager.Instance.PFData.SpawnPoint2 : GameManager.Instance.PFData.SpawnPoint1;
			GameObject shooter = ShooterLoader.LoadPlayfieldClosedShooter(skData, GameManager.Instance.PFData.transform.TransformPoint(spawnPoint), Quaternion.LookRotation(otherSpawnPoint - spawnPoint, Vector3.up));
			GameManager.Instance.Players[i] = shooter.GetComponent<Player>();

			//Initialize
			GameManager.Instance.Players[i].Initialize(remote, skData);
		}

		// matchTime is the seconds between the matchup panel opening and this point.
		AnalyticsManager.LogEvent("BATTLE.PLAY", new Dictionary<string, object>
		{
			{ "tier", DataStore.Get<string>("tier", "low") },
			{ "playfield", DataStore.Get<string>("level", "none") },
			{ "matchType", "live" },
			{ "localShooter", User.Me.EquippedShooter },
			{ "remoteShooter", GameManager.Instance.GetRemotePlayer().m_Shooter.ItemId },
			{ "matchTime", Time.time - CPlayField.Instance.Matchup.m_TimeSinceEntered }
		});

		// From here the flow moves through events: the camera's in-place event sends ready, and
		// the server's start or turn-start reply runs Transition; subscribing only now keeps those
		// handlers from running before Players is filled.
		CPlayField.Instance.Matchup.Hide();

		//Add events
		SocketManager.DarturnStartResponseEvent += HandleDarturnStartResponseEvent;
		SocketManager.DarturnTurnStartResponseEvent += HandleDarturnTurnStartResponseEvent;

		//Add in place event
		CameraTrack.InPlaceEvent += HandleInPlaceEvent;

		//intro stuff
		GameManager.Instance.PlayBGM();
		
		CPlayField.Instance.TrackCam.Play(false);
		
		// Shadows load for every darble and every player once the intro camera starts.
		foreach(GameObject darb in GameManager.Instance.Darbles)
		{
			darb.GetComponent<Darble>().LoadShadow();
		}

		foreach(Player pla in GameManager.Instance.Players)
		{
			pla.LoadShadow();
		}
	}

	/// <summary>
	/// Called by either start handler after ActivePlayer is set; it hooks the countdown end, starts
	/// a 3-step countdown, shows ready-go after 0.75 seconds and hides the rival-ready marker.
	/// </summary>
	private void Transition()
	{
		//Add countdown event
		GameManager.CountdownOverEvent += HandleCountdownOver;
		//Play countdown sound
		SoundManager.PlaySound(SoundManager.Sound.Countdown);

		//start the countdown
		GameManager.Instance.StartCountdown(3, false);

		GameManager.Instance.waitForTimeCo(0.75f, () =>
		{
			CPlayField.Instance.ShowReadyGo();
		});
		
		CPlayField.Instance.HideRivalReady();
	}

	/// <summary>
	/// The passive index is the next player round the table: with active 1 and two players, (1 + 1)
	/// % 2 = 0 loses collision.
	/// </summary>
	private void HandleCountdownOver()
	{
		//remove event
		GameManager.CountdownOverEvent -= HandleCountdownOver;

		//disable passive player collision
		int passivePlayer = (GameManager.Instance.ActivePlayer + 1) % GameManager.Instance.Players.Length;
		GameManager.Instance.Players[passivePlayer].SetCollision(false);

		//switch to first update state - the active player goes first
		m_Ready = true;

		// m_Ready is already true here, so Exit sees the match as started and skips queue removal;
		// the local player sends rigidbody state only when acting first.
		if (GameManager.Instance.IsActivePlayer())
		{
			NetworkRigidbodyManager.Instance.Sender = true;
			GameManager.Instance.ChangeState(new ActivePlayerTurnState());
		}
		else
		{
			NetworkRigidbodyManager.Instance.Sender = false;
			GameManager.Instance.ChangeState(new PassivePlayerTurnState());
		}
	}

	/// <summary>
	/// Polls once a second until the matchup panel finishes or the playfield is gone. A missing
	/// playfield leaves the queue, pops the scene and shows an error; otherwise a bot match goes to
	/// BotStartGameState and a live one runs Setup.
	/// </summary>
	private IEnumerator coWaitForMatchup()
	{
		while(CPlayField.Instance != null && !CPlayField.Instance.Matchup.MatchupFinished)
		{
			yield return new WaitForSeconds(1.0f);
		}

		if(CPlayField.Instance == null)
		{
			Debug.LogError("CPlayField Instance is null while waiting for matchup!");
			DarturnNet.MatchRemove(DataStore.Get<string>("tier", "low"));
			Singleton<LevelTransitionManager>.Instance.PopScene();
			PopupManager.SpawnError("matchupError", null, 2.0f, "playfield == NULL");
			yield break;
		}

		if(m_Bot)
        {
			if(SocketManager.Instance)
			{
				SocketManager.Instance.CloseSocket();
			}
			GameManager.Instance.Mode = GameManager.GameMode.BOT;
			GameManager.Instance.ChangeState(new BotStartGameState());
		}
		else
		{
			GameManager.Instance.StartCoroutine(Setup());
		}
	}

	private IEnumerator coBotSetup(string botId)
	{
		JSONObject botDataJson = DataStore.Get<List<JSONObject>>("botData").Find((JSONObject match) =>
		{
			return match.Get("oid", string.Empty) == botId;
		});

		if (botDataJson == null)
		{
			Debug.LogError("No bot info can be found for \"" + botId + "\".");
			PopupManager.SpawnError(Localization.Get("noBotDataFound"), Singleton<LevelTransitionManager>.Instance.PopScene, 2.0f, "botData == NULL");
			yield break;
		}		

		GameManager.Instance.Game = new Data.Game()
		{
			players = new List<Data.Player>()
			{
				new Data.Player()
				{
					id = User.Me.Uid,
					name = User.Me.Name,
					shooterId = User.Me.EquippedShooter.ShooterID,
					status = "OK",
					pict = User.Me.PictURL
				},
				new Data.Player()
				{
					id = botDataJson.Get("oid", string.Empty),
					name = botDataJson.Get("name", string.Empty),
					shooterId = botDataJson.Get("shooter", string.Empty),
					status = "OK",
					pict = botDataJson.Get("pict",string.Empty)
				}
			}
		};

		CPlayField.Instance.Matchup.ShowSecondPlayer(GameManager.Instance.Game.players[1], true);
		
		//Wait for the matchup to finish
		while(!CPlayField.Instance.Matchup.MatchupFinished)
		{
			yield return new WaitForSeconds(1.0f);
		}

		GameManager.Instance.Mode = GameManager.GameMode.BOT;

		//Change to game start
		GameManager.Instance.ChangeState(new BotStartGameState());

		AnalyticsManager.LogEvent("HP.BOTPLAY");
		AnalyticsManager.LogEvent("BATTLE.PLAY", new Dictionary<string, object>
		{
			{ "tier", DataStore.Get<string>("tier", "low") },
			{ "playfield", DataStore.Get<string>("level", "none") },
			{ "matchType", "bot" },
			{ "localShooter", GameManager.Instance.Game.players[0].shooterId },
			{ "remoteShooter", GameManager.Instance.Game.players[1].shooterId },
			{ "matchTime", Time.time - CPlayField.Instance.Matchup.m_TimeSinceEntered }
		});
	}

	/// <summary>
	/// The queue join was accepted; only the add handlers are dropped, while the match-made and
	/// timeout handlers keep waiting.
	/// </summary>
	private void HandleMatchAddResponseEvent()
	{
		SocketManager.MatchAddResponseEvent -= HandleMatchAddResponseEvent;
		SocketManager.MatchAddFailedResponseEvent -= HandleMatchAddFailedResponseEvent;
	}

	/// <summary>
	/// A failed queue join is only logged; the matchup panel stays open.
	/// </summary>
	private void HandleMatchAddFailedResponseEvent(string code, string message)
	{
		//Remove Events
		SocketManager.MatchAddResponseEvent -= HandleMatchAddResponseEvent;
		SocketManager.MatchAddFailedResponseEvent -= HandleMatchAddFailedResponseEvent;

		Debug.LogError("code:" + code + "\nmessage:" + message);
	}

	/// <summary>
	/// Clearing m_Matchmaking first stops pause events from touching the queue once a match exists;
	/// popups are closed before the matchup UI changes.
	/// </summary>
	private void HandleMatchMadeResponseEvent(string gameID, string playfield, string type, JSONObject botPlayer, int reward, string newHost)
	{
		m_Matchmaking = false;
		//Remove Init Events
		SocketManager.MatchMadeResponseEvent -= HandleMatchMadeResponseEvent;
		SocketManager.MatchMadeFailedResponseEvent -= HandleMatchMadeFailedResponseEvent;
		SocketManager.MatchTimeoutResponseEvent -= HandleMatchTimeoutResponseEvent;

		//Clear popups if any
		Singleton<PopupManager>.Instance.ClearQueue(true);
		Singleton<PopupManager>.Instance.ForceClosePopup();

		// Handlers are already removed, so a match reported after the playfield is gone is
		// dropped.
		if(CPlayField.Instance == null)
		{
			Debug.LogError("MultiStartGameState.HandleMatchMadeResponseEvent() -> Playfield Instance is null!");
			return;
		}

		//Hide back button
		CPlayField.Instance.MatchupBackButton.SetActive(false);

		// For the "home" tier the matchup panel is rebuilt without a rival name.
		if(DataStore.Get<string>("tier") == "home")
		{
			CPlayField.Instance.DestroyGarnoRio();
			CPlayField.Instance.showMatchUp(null);
		}

		//Show prize
		if (reward > 0)
		{
			CPlayField.Instance.Matchup.PrizeLabel.text = reward.ToString();
		}
		
		//Is this match a bot?
		if (type == "bot")
		{
			// The bot game is built locally from the profile and the bot JSON, with fallback
			// values for missing fields; coWaitForMatchup then switches to the bot state.
			m_Bot = true;

			//set player
			Data.Game game = new Data.Game();
			Data.Player local = new Data.Player()
			{
				id = User.Me.Uid,
				name = User.Me.Name,
				shooterId = User.Me.EquippedShooter.ShooterID,
				status = "OK",
				pict = User.Me.PictURL
			};
			Data.Player bot = new Data.Player()
			{
				id = botPlayer.Get("oid", "invalid"),
				name = botPlayer.Get("name", "invalidName"),
				shooterId = botPlayer.Get("leadShooter", "shoot-ratchet-a"),
				status = "OK",
				pict = botPlayer.Get("pict",string.Empty)
			};

			game.players = new List<Data.Player>()
			{
				local,
				bot
			};

			//Clear the last challenged id
			User.LastChallengedUserId.Clear();

			GameManager.Instance.Game = game;

			CPlayField.Instance.Matchup.ShowSecondPlayer(bot, true);

			//This is used to align UI correctly
			GameManager.Instance.StartCoroutine(coWaitForMatchup());

			//set the game id
			GameManager.Instance.GameID = gameID;

			//Set the level
			GameManager.Instance.Level = playfield;

			//Clear current failure streak so we don't get nail-biter rewards
			AnalyticsManager.LogEvent("DARBLE.LOSE", new Dictionary<string, object>
			{
				{ "type", "BOT.PLAY" }
			});
			AnalyticsManager.LogEvent("BATTLE.PLAY", new Dictionary<string, object>
			{
				{ "tier", DataStore.Get<string>("tier", "low") },
				{ "playfield", DataStore.Get<string>("level", "none") },
				{ "matchType", "bot" },
				{ "localShooter", local.shooterId },
				{ "remoteShooter", bot.shooterId },
				{ "matchTime", Time.time - CPlayField.Instance.Matchup.m_TimeSinceEntered }
			});
		}
		else
		{
			//set types
			Callback<bool> cCbFn = delegate(bool b)
			{
				// A failed socket setup sends the player back with an error; on success the level
				// loads and the game state is requested.
				if (!b)
				{
					PopupManager.SpawnError("matchupError", () =>
					{
						Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true, null);
					}, 3.0f, "socket setup failed");
					return;
				}
				//change states to load game
				GameManager.Instance.LoadLevel(playfield, delegate()
				{
					GameManager.Instance.GameID = gameID;

					//Get the game state
					SocketManager.DarturnGetResponseEvent += HandleDarturnGetResponseEvent;
					SocketManager.DarturnGetFailedResponseEvent += HandleDarturnGetFailedResponseEvent;
					DarturnNet.DarturnGet(GameManager.Instance.GameID);

					if (Debug.isDebugBuild)
					{
						GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/SPSDisplay"));
					}

					AnalyticsManager.LogEvent("DARBLE.LOSE", new Dictionary<string, object>
					{
						{ "type", "BATTLE.PLAY" }
					});
				});
			};

			//Do we need a new socket?
			if (newHost == null)
			{
				cCbFn(true);
			}
			else
			{
				SocketManager.Instance.SetupSocket(cCbFn, newHost);
			}			
		}
	}

	/// <summary>
	/// The match-made and timeout handlers are dropped and the error logged; the add handlers are
	/// left as they are.
	/// </summary>
	private void HandleMatchMadeFailedResponseEvent(string code, string message)
	{
		//Remove Init Events
		SocketManager.MatchMadeResponseEvent -= HandleMatchMadeResponseEvent;
		SocketManager.MatchMadeFailedResponseEvent -= HandleMatchMadeFailedResponseEvent;
		SocketManager.MatchTimeoutResponseEvent -= HandleMatchTimeoutResponseEvent;

		Debug.LogError("code:" + code + "\nmessage:" + message);
	}

	/// <summary>
	/// On a timeout an invite popup is shown, and its action sends the player to the lobby.
	/// </summary>
	private void HandleMatchTimeoutResponseEvent()
	{
		AnalyticsManager.LogEvent("MATCHUP.TIMEOUT");
		
		User.Me.GetInviteMessage(delegate(string msg, string lnk)
		{
			FriendQuestPopup fqp = PopupManager.CreatePopup<FriendQuestPopup>();
			
			Callback a = delegate()
			{
				// Switch to planet select
				LevelSelect.GoToLobby();
			};

			fqp.Initialize(msg, "noMatchAvailable", lnk, false, a);
		});
	}

	private void HandleMatchErrorResponseEvent(string message)
	{
		// The server's message appears in a toast that is given GameManager.CleanUp as its
		// callback.
		PopupManager.SpawnArceeToast(Localization.Get("errorTitle"), message, GameManager.Instance.CleanUp, 2.0f);
	}

	/*
	*	Darturn specific events
	*/

	private void HandleDarturnGetResponseEvent(string gameID, JSONObject data)
	{		
		// Replies for another game id are ignored and the handlers stay subscribed for the
		// matching one.
		if (gameID != GameManager.Instance.GameID)
		{
			Debug.LogError("darturn.get ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		//Remove calback
		SocketManager.DarturnGetResponseEvent -= HandleDarturnGetResponseEvent;
		SocketManager.DarturnGetFailedResponseEvent -= HandleDarturnGetFailedResponseEvent;

		JSONObject playerOrders = data.GetField("playerOrder");
		// The local index is the position of the user's id in playerOrder; with [rival, me],
		// LocalPlayer becomes 1. If the id is absent, LocalPlayer keeps its earlier value.
		for (int i = 0; i < playerOrders.list.Count; ++i)
		{
			if(playerOrders.list[i].str == UserPreferences.UserId)
			{
				GameManager.Instance.LocalPlayer = i;
				break;
			}
		}

		//actor!
		if (GameManager.Instance.LocalPlayer == 0)
		{
			// Only player index 0 is made rigidbody Master here.
			NetworkRigidbodyManager.Instance.Master = true;
		}
		
		//populates Game data from the live game
		GameManager.Instance.Game = Data.Game.FromJSON(data);

		// Each player whose id is not the local one fills the panel's second slot.
		foreach (Data.Player p in GameManager.Instance.Game.players)
		{
			if(p.id != UserPreferences.UserId)
			{
				CPlayField.Instance.Matchup.ShowSecondPlayer(p, false);
			}
		}

		//Load pfps
		GameManager.Instance.LoadFaces();

        //This is used to align UI correctly
        GameManager.Instance.StartCoroutine(coWaitForMatchup());
	}

	private void HandleDarturnGetFailedResponseEvent(string code, string message)
	{
		//Remove calbacks
		SocketManager.DarturnGetResponseEvent -= HandleDarturnGetResponseEvent;
		SocketManager.DarturnGetFailedResponseEvent -= HandleDarturnGetFailedResponseEvent;

		Debug.LogError("code:" + code + "\nmessage:" + message);
	}

	/// <summary>
	/// darturn.start means the local player goes second: with LocalPlayer 0, ActivePlayer = (0 + 1)
	/// % 2 = 1. Both start handlers are removed so only the first reply for this game runs
	/// Transition.
	/// </summary>
	private void HandleDarturnStartResponseEvent(string gameID)
	{
		if (gameID != GameManager.Instance.GameID)
		{
			Debug.LogError("darturn.start ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		//Remove events
		SocketManager.DarturnStartResponseEvent -= HandleDarturnStartResponseEvent;
		SocketManager.DarturnTurnStartResponseEvent -= HandleDarturnTurnStartResponseEvent;

		//Local is passive
		GameManager.Instance.ActivePlayer = (GameManager.Instance.LocalPlayer + 1) % 2;

		Transition();
	}

	/// <summary>
	/// darturn.turnStart makes the local player act first; both start handlers are removed for the
	/// same single-run reason.
	/// </summary>
	private void HandleDarturnTurnStartResponseEvent(string gameID, JSONObject state)
	{
		if (gameID != GameManager.Instance.GameID)
		{
			Debug.LogError("darturn.turnStart ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		//Remove events
		SocketManager.DarturnTurnStartResponseEvent -= HandleDarturnTurnStartResponseEvent;
		SocketManager.DarturnStartResponseEvent -= HandleDarturnStartResponseEvent;

		//Local is active
		GameManager.Instance.ActivePlayer = GameManager.Instance.LocalPlayer;
		
		//Swap this to ActivePlayer turn start state(which you want to stay in since you acted last)
		Transition();
	}

	//CameraTrack InPlaceEvent - Called when the camera is in place
	private void HandleInPlaceEvent()
	{
		//Remove event
		CameraTrack.InPlaceEvent -= HandleInPlaceEvent;

		//Add wait event
		SocketManager.DarturnWaitingEvent += HandleDarturnWaitingEvent;

		//Send ready
		DarturnNet.DarturnReady(GameManager.Instance.GameID);
	}
	
	/// <summary>
	/// Shows the rival-ready marker, which Transition hides again when the countdown starts.
	/// </summary>
	private void HandleDarturnWaitingEvent(string gameID)
	{
		//HACK - This gets called when leaderboard loads up and if both players are in place. Which leads to the UI awkwardness of being at camera.start
		CPlayField.Instance.ShowRivalReady();
	}

	/// <summary>
	/// Ignored unless plain matchmaking is under way and the tier is not "home"; pausing leaves the
	/// queue and resuming rejoins it with forceBot.
	/// </summary>
	private void HandlePausedEvent(bool paused, long msPaused)
	{
		if(!m_Matchmaking || DataStore.Get<string>("tier", null) == "home")
		{
			return;
		}

		if (paused)
		{
			DarturnNet.MatchRemove(DataStore.Get<string>("tier", "low"));
		}
		else
		{
			DarturnNet.MatchAdd(DataStore.Get<string>("tier", "low"), DataStore.Get<bool>("forceBot"));
		}
	}

	/// <summary>
	/// Looks up the user, puts their name in place of [USERNAME], forgets them as a pending
	/// challenge, and sends the player back once they press okay.
	/// </summary>
	private void SocketManager_ChallengeRejectEvent(string userID)
	{
		GroupManager.GetUser(userID, (user) =>
		{
			string localMessage = Localization.Get("challengeReject").Replace("[USERNAME]", user.Name);
			User.LastChallengedUserId.Remove(userID);
			PopupManager.SpawnDialog("challengeRejectHeader", localMessage, new KeyValuePair<string, Callback>("okay", () =>
			{
				Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true, null);
			}));
		});
	}

	/// <summary>
	/// Reopens the matchup panel without a rival name and removes the GarnoRio object.
	/// </summary>
	private void SocketManager_ChallengeWaitEvent(string userID)
	{
		
		CPlayField.Instance.showMatchUp(null, false);
		CPlayField.Instance.DestroyGarnoRio();
	}

	private void SocketManager_ChallengeChallengerGoneEvent(string userID)
	{
		// A challengerGone carrying the local id is swapped for the stored rivalId before the
		// challenge is sent again.
		if(userID == User.Me.Uid)
		{
			Debug.LogError("A REAL BIG BAD IS HAPPENING. challenge.challengerGone returned the LOCAL user's ID\nReplacing with rivalId!");
			userID = DataStore.Get<string>("rivalId");
		}
		
		DarturnNet.ChallengeRequest(userID, false);
		CPlayField.Instance.showMatchUp(null);
		CPlayField.Instance.DestroyGarnoRio();
	}

	private void SocketManager_ChallengeChallengerPlayingEvent(string userID)
	{
		if (CPlayField.Instance != null)
		{
			// Ignored with no matchup panel, a finished matchup, or a user still listed as last
			// challenged.
			if(CPlayField.Instance.Matchup == null || (CPlayField.Instance.Matchup != null && (CPlayField.Instance.Matchup.MatchupFinished || User.LastChallengedUserId.Contains(userID))))
			{
				Debug.LogWarning("Received challenge.challengerPlaying but ignoring since you're already in a game!");
				return;
			}

			GroupManager.GetUser(userID, (user) =>
			{				
				string localMessage = Localization.Get("challengeReject").Replace("[USERNAME]", user.Name);
				PopupManager.SpawnDialog("challengeRejectHeader", localMessage, new KeyValuePair<string, Callback>("okay", () =>
				{
					Debug.Log("Count" + User.LastChallengedUserId.Count);
					// The scene pops only if no match was made and no challenged ids remain; the
					// id is removed right after the dialog spawns, before okay is pressed.
					if (!CPlayField.Instance.Matchup.IsMatched() && User.LastChallengedUserId.Count == 0)
					{
						Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true, null);
					}
				}));
				User.LastChallengedUserId.Remove(userID);
			});
		}
	}
}
