/*
 * Runs the local player's turn in a networked two-player match. Enter gathers the non-playfield
 * rigidbodies, subscribes to launch, pause and server events, makes the local player active and,
 * after an optional respawn, starts the turn. Update drives the clock until the shot is launched,
 * then waits for every player, darble and gathered rigidbody to settle before calling Transition
 * once. Transition either ends the game or sends the serialized board to the server, whose
 * turn-end reply switches to PassivePlayerTurnState; Exit removes the subscriptions.
 */
using UnityEngine;
using System.Collections.Generic;

public sealed class ActivePlayerTurnState : IFSMState<GameManager>
{
	private bool m_Done;
	private Player[] m_Players;
	/// <summary>
	/// Set only by the launch event; until then Update never ends the turn, however long the board
	/// stays still.
	/// </summary>
	private bool m_ShotReceived;
	private float m_TimeElapsed;
	private bool m_TimeRunning;
	private List<NetworkRigidbody> m_Rigidbodies = new List<NetworkRigidbody>();
	/// <summary>
	/// Turn length in seconds; the clock receives elapsed divided by this, so 5 s into the turn it
	/// shows 0.25.
	/// </summary>
	private float m_MaxTime = 20f;

	public void Enter() {

        CPlayField.Instance.IncrementTurnCount();

		if (GameManager.LogStates)
		{
			Debug.Log("ActivePlayerTurnState::vEnter()");
		}

		this.m_Players = Object.FindObjectsOfType<Player>();

		// Bodies flagged PlayfieldType are left out, so they never hold up the settle check in
		// Update.
		foreach (NetworkRigidbody rb in GameObject.FindObjectsOfType<NetworkRigidbody>())
		{
			if (!rb.PlayfieldType)
			{
				this.m_Rigidbodies.Add(rb);
			}
		}

		NetworkRigidbodyManager.Instance.SleepAll();

		SocketManager.DarturnTurnEndResponseEvent += this.HandleDarturnTurnEndResponseEvent;
		ShooterInput.ShooterLaunchedEvent += this.HandleShooterLaunched;
		GameManager.PausedEvent += this.HandlePausedEvent;
		SocketManager.DarturnEndResponseEvent += this.HandleDarturnEnd;

		GameManager.Instance.ActivePlayer = GameManager.Instance.LocalPlayer;
		NetworkRigidbodyManager.Instance.Reset(true);

		Player active = GameManager.Instance.GetActivePlayer();
		// A hidden or off-field shooter is respawned unless the local player has three or more
		// knockouts; in that case FinishSetup is passed as the respawn callback instead of running
		// at once.
		if ((active.Hidden || active.OffPlayfield()) && GameManager.Instance.KnockOuts[GameManager.Instance.LocalPlayer] < 3)
		{
			active.Respawn(FinishSetup);
		}
		else
		{
			FinishSetup();
		}

		if (GameManager.Instance != null && GameManager.Instance.Game.players != null 
			&& GameManager.Instance.ActivePlayer >=0 && GameManager.Instance.ActivePlayer < GameManager.Instance.Game.players.Count)
		{
			string activePlayerID = GameManager.Instance.Game.players[GameManager.Instance.ActivePlayer].id;
			CrittercismManager.LeaveBreadcrumb("Start turn for: " + activePlayerID + " with shooter: " + GameManager.Instance.GetActivePlayer().m_Shooter.ItemId);
		}
	}

	/// <summary>
	/// The clock starts only after the server turn-start call and every player's TurnStart, so no
	/// turn time passes before setup has run.
	/// </summary>
	private void FinishSetup()
	{
		GameManager.Instance.ResetSkillShot();
		DarturnNet.DarturnTurnStart(GameManager.Instance.GameID);
		
		foreach (Player player in GameManager.Instance.Players)
		{
			player.TurnStart();
		}

		CPlayField.Instance.vDisplayTurn(true);

		this.m_TimeRunning = true;
	}

	public void Update()
	{
		if (this.m_TimeRunning)
		{
			this.m_TimeElapsed += Time.deltaTime;

			if (this.m_TimeElapsed < this.m_MaxTime)
			{
				GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, this.m_TimeElapsed / this.m_MaxTime); // Set the clock!
			}
		}
		else
		{
			// Before FinishSetup and after the launch the clock is pinned at 2, outside the 0 to 1
			// range used while timing.
			GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);
		}

		if (this.m_Done == true)
		{
			return;
		}

		// Each check below returns on the first unfinished object, so Transition runs on the first
		// frame where all of them pass.
		if (!this.m_ShotReceived)
		{
			return;
		}

		foreach (Player player in this.m_Players)
		{
			if (!player.DoneTurn)
			{
				return;
			}
		}

		foreach (GameObject darbleObj in GameManager.Instance.Darbles)
		{
			if (darbleObj == null)
			{
				continue;
			}
			
			Darble darble = darbleObj.GetComponent<Darble>();

			if (darble == null)
			{
				continue;
			}

			if (!darble.DoneTurn)
			{
				return;
			}
		}

		foreach (NetworkRigidbody rb in this.m_Rigidbodies)
		{
			if (rb == null)
			{
				continue;
			}

			// Obstacle-tagged bodies are skipped so a moving obstacle cannot keep the turn open.
			if (rb.CompareTag("Obstacle"))
			{
				continue;
			}

			if (!rb.IsSleeping)
			{
				return;
			}
		}

		this.Transition();

		// Stops a second Transition, and so a second turn-end report, on later frames.
		this.m_Done = true;
	}

	public void Exit(bool forced = false)
	{
		if (GameManager.LogStates)
		{
			Debug.Log("ActivePlayerTurnState::vExit()");
		}

		ShooterInput.ShooterLaunchedEvent -= this.HandleShooterLaunched;
		SocketManager.DarturnTurnEndResponseEvent -= HandleDarturnTurnEndResponseEvent;
		GameManager.PausedEvent -= this.HandlePausedEvent;
		SocketManager.DarturnEndResponseEvent -= this.HandleDarturnEnd;

		// A forced exit only drops the subscriptions; stored state, TurnEnd and the skill-shot
		// check are skipped.
		if (forced)
		{
			return;
		}
		
		GameManager.Instance.ApplyStoredState();
		
		foreach (Player player in GameManager.Instance.Players)
		{
			player.TurnEnd();
		}
		
		GameManager.Instance.CheckSkillShot(true);
	}

	private void Transition()
	{
		JSONObject data = NetworkRigidbodyManager.Instance.SerializeRigidbodies(true);
		NetworkRigidbodyManager.Instance.Sender = false;

		bool cleared = GameManager.Instance.CyvavelCleared();
		bool tie = GameManager.Instance.IsTied();

		// A forced end or a cleared, untied board goes to MultiEndGameState; a cleared tie shows
		// sudden death once per match through ShowedTie and keeps playing.
		if (GameManager.Instance.Forced || (cleared && !tie))
		{
			GameManager.Instance.ChangeState(new MultiEndGameState());
		}
		else
		{
			if (cleared && tie && !GameManager.Instance.ShowedTie)
			{
				GameManager.Instance.ShowedTie = true;
				GameObject o = (GameObject)GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/sudden_death"));
			}

			// Indices 0 and 1 must exist in every list read here.
			DarturnNet.DarturnTurnEnd(
				GameManager.Instance.GameID,
				data,
				GameManager.Instance.Game.players[0].id,
				GameManager.Instance.Scores[0],
				GameManager.Instance.KnockOuts[0],
				GameManager.Instance.Players[0].GetComponent<NetworkRigidbody>().ID,

				GameManager.Instance.Game.players[1].id,
				GameManager.Instance.Scores[1],
				GameManager.Instance.KnockOuts[1],
				GameManager.Instance.Players[1].GetComponent<NetworkRigidbody>().ID
			);
		}
	}

	private void HandleDarturnTurnEndResponseEvent(string gameID, JSONObject state)
	{
		// Replies for another game are logged and dropped.
		if (gameID != GameManager.Instance.GameID)
		{
			Debug.LogError("darturn.turnEnd ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		GameManager.Instance.ChangeState(new PassivePlayerTurnState());
	}

	private void HandleShooterLaunched(ShooterInput sender, Vector3 launchVector)
	{
		this.m_ShotReceived = true;
		this.m_TimeRunning = false;
	}
	
	private void HandleDarturnEnd (string gameID, bool quit, string winner, string reason, int darbles, int xp)
	{
		if (gameID != GameManager.Instance.GameID)
		{
			Debug.LogError("darturn.end ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		// A surrender reason is ignored here; otherwise the game ends and the new end state
		// receives the same arguments right after ChangeState.
		if (reason != "surrender")
		{
			GameManager.Instance.EndGame();

			MultiEndGameState newState = new MultiEndGameState();
			GameManager.Instance.ChangeState(newState);
			newState.HandleDarturnEndResponse(gameID, quit, winner, reason, darbles, xp);
		}
	}

	private void HandlePausedEvent(bool paused, long msPaused)
	{
		// Checked on resume: a pause longer than ConfigData.ClientMaxPause, compared in the same
		// unit as msPaused, abandons the match.
		if (!paused && msPaused > ConfigData.ClientMaxPause)
		{
			CPlayField.HandleMatchAbandoned();
		}
	}
}
