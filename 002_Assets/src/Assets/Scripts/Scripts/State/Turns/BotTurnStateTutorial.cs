/*
 * Runs one turn of the scripted tutorial match against a bot, and chains itself: unless the game
 * is over, each turn ends by entering a fresh instance with no server round trip, so static flags
 * carry which tips were already shown. Enter advances the active player, subscribes to launch,
 * special, pause and knockout events, gathers non-playfield rigidbodies and, after an optional
 * respawn, runs a setup callback whose switch on the turn count scripts that turn. Update runs a
 * fixed clock that forces Transition on expiry; otherwise it waits for players, darbles and
 * rigidbodies to settle. Each tip freezes the game with Time.timeScale 0 and passes a callback
 * that sets it back to 1.
 */
using UnityEngine;
using System.Collections.Generic;

public sealed class BotTurnStateTutorial : IFSMState<GameManager>
{
	/// <summary>
	/// Seconds per turn; reaching it forces Transition even if the board is still moving.
	/// </summary>
	private const float TURN_TIME = 20f;

	private List<NetworkRigidbody> m_Rigidbodies = new List<NetworkRigidbody>();

	private float m_TimeElapsed;
	private bool m_TimeRunning;
	private bool m_Done;

	private TutorialUITip m_Tip;

	/// <summary>
	/// Static so each tip is shown at most once across the fresh instances created every turn.
	/// </summary>
	private static bool ms_ScoreTutorialShown;
	private static bool ms_SuperTutorialShown;
	private static bool ms_KnockoutTutorialShown;
	private static bool ms_FatalKnockoutTutorialShown;
	private static bool ms_ControlTutorialShown = false;
	/// <summary>
	/// Hand hint from the controls or special tip, dismissed on the next launch or special.
	/// </summary>
	private static TipHand ms_ActiveTipHand;

	public void Enter()
	{
		// Iterate turn count.
		CPlayField.Instance.IncrementTurnCount();
		if (GameManager.LogStates)
		{
			Debug.Log("BotTurnStateTutorial::vEnter() -> Turn " + CPlayField.Instance.TurnCount);
		}

		// Alternates the active player: with two players, 0 becomes 1 and 1 becomes 0.
		GameManager.Instance.ActivePlayer = (GameManager.Instance.ActivePlayer + 1) % GameManager.Instance.Players.Length;

		GameManager.PausedEvent += this.HandlePause;
		ShooterInput.ShooterLaunchedEvent += this.ShooterLaunched;
		Special.SpecialFiredEvent += this.SpecialUsed;
		Darble.KnockedOutEvent += this.HandleDarbleKnockout;
		Player.KnockedOutEvent += this.HandleShooterKnockout;

		foreach (NetworkRigidbody rb in GameObject.FindObjectsOfType<NetworkRigidbody>())
		{
			if (!rb.PlayfieldType)
			{
				this.m_Rigidbodies.Add(rb);
			}
		}

		NetworkRigidbodyManager.Instance.SleepAll();

		Player active = GameManager.Instance.GetActivePlayer();

		// Set up player and local variables.
		Player local = GameManager.Instance.Players[GameManager.Instance.LocalPlayer];
		// The bot is the player after the local one, wrapping around.
		Player bot   = GameManager.Instance.Players[(GameManager.Instance.LocalPlayer + 1) % GameManager.Instance.Players.Length];
		// Runs either at once or as the respawn callback, so the turn scripting below comes after
		// any respawn.
		Callback setup = new Callback(delegate()
		{
			foreach (Player p in GameManager.Instance.Players)
			{
				p.TurnStart();
			}

			CPlayField.Instance.vDisplayTurn(GameManager.Instance.IsActivePlayer());
			GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);

			this.m_TimeRunning = true;

			// Turn-by-turn script keyed on TurnCount, already incremented above; count 4 and
			// counts outside 0 to 6 add no scripting.
			switch (CPlayField.Instance.TurnCount)
			{
				case 0:
					Debug.Log("Tutorial Turn 0 -> Skipping player turn and removing all charges.");
					// On turn 0 the local shooter's collision is switched off with SkipTurn as the
					// callback, its charge is drained by 999, and the bot's special is disabled.
					local.SetCollision(false, local.SkipTurn);
					local.GetCachedComponent<Charge>().ModifyCharge(-999);
					bot.GetCachedComponent<ShooterInputBot>().SpecialLogic = ShooterInputBot.BotSpecialLogic.Disabled;
					local.ExtraUsed = true;
					break;
				case 1:
					Debug.Log("Tutorial Turn 1 -> Setting bot to Cyvavel mode and subscribing to score event.");
					bot.GetCachedComponent<ShooterInputBot>().AimLogic = ShooterInputBot.BotAimLogic.TargetCyvavel;
					break;
				case 2:
					Debug.Log("Tutorial Turn 2 -> De-invisible player, show controls tutorial, subscribe to knockout event.");
					// Collision returns on turn 2 with HandlePlayerFirstTurn as the callback,
					// which shows the controls tip and drag hint.
					local.SetCollision(true, this.HandlePlayerFirstTurn);
					break;
				case 3:
					Debug.Log("Tutorial Turn 3 -> Setting bot to Shooter mode.");
					bot.GetCachedComponent<ShooterInputBot>().AimLogic = ShooterInputBot.BotAimLogic.TargetShooter;
					break;
				case 4:
					break;
				case 5:
					Debug.Log("Tutorial Turn 5 -> Setting bot to Random mode at 60% power, show Special tutorial.");
					bot.GetCachedComponent<ShooterInputBot>().AimLogic = ShooterInputBot.BotAimLogic.Random;
					bot.GetCachedComponent<ShooterInputBot>().SpecialLogic = ShooterInputBot.BotSpecialLogic.Always;
					bot.GetCachedComponent<ShooterInputBot>().MaxShotForce = 0.6f;
					bot.UseSpecial();
					AnalyticsManager.LogEvent("TUTORIAL.BOT_SUPER");
					break;
				case 6:
					Debug.Log("Tutorial Turn 6 -> Enable player special.");
					// Turn 6 adds 999 charge and redraws the turn display before the special tip
					// is shown.
					local.GetCachedComponent<Charge>().ModifyCharge(999);
					CPlayField.Instance.vDisplayTurn(GameManager.Instance.IsActivePlayer());
					this.HandlePlayerSpecialReady();
					break;
			}
		});

		if ((active.Hidden || active.OffPlayfield()) && GameManager.Instance.KnockOuts[GameManager.Instance.LocalPlayer] < 3)
		{
			active.Respawn(setup);
		}
		else
		{
			setup();
		}

		// Runs even while setup is still waiting on a respawn; setup calls vDisplayTurn again once
		// it runs.
		CPlayField.Instance.vDisplayTurn(GameManager.Instance.IsActivePlayer());

		if (GameManager.Instance != null && GameManager.Instance.Game.players != null
			&& GameManager.Instance.ActivePlayer >=0 && GameManager.Instance.ActivePlayer < GameManager.Instance.Game.players.Count)
		{
			string activePlayerID = GameManager.Instance.Game.players[GameManager.Instance.ActivePlayer].id;
			CrittercismManager.LeaveBreadcrumb("Start tutorial turn for: " + activePlayerID + " with shooter: " + GameManager.Instance.GetActivePlayer().m_Shooter.ItemId);
		}
	}

	public void Update()
	{
		if (this.m_TimeRunning)
		{
			this.m_TimeElapsed += Time.deltaTime;

			if (this.m_TimeElapsed < TURN_TIME)
			{
				// For example 5 s into the turn the clock shows 5 / 20 = 0.25.
				GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, this.m_TimeElapsed / TURN_TIME); // Set the clock!
			}
			else
			{
				// Expiry forces the turn end without the settle checks below.
				GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);

				this.Transition();

				return;
			}
		}
		else
		{
			// Before setup and after the launch the clock is pinned at 2.
			GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);
		}
		
		if (this.m_Done == true)
		{
			return;
		}

		foreach (Player player in GameManager.Instance.Players)
		{
			if (!player.DoneTurn)
			{
				return;
			}
		}

		foreach (GameObject darbleObj in GameManager.Instance.Darbles)
		{
			if (darbleObj == null || darbleObj.GetComponent<Darble>() == null)
			{
				continue;
			}

			if (!darbleObj.GetComponent<Darble>().DoneTurn)
			{
				return;
			}
		}

		foreach (NetworkRigidbody rb in this.m_Rigidbodies)
		{
			if (rb == null || rb.CompareTag("Obstacle"))
			{
				continue;
			}

			if (!rb.IsSleeping)
			{
				return;
			}
		}

		// Keeps later frames from repeating the settle checks and Transition.
		this.m_Done = true;

		this.Transition();
	}

	public void Exit(bool forced = false)
	{
		if (GameManager.LogStates)
		{
			Debug.Log("BotTurnStateTutorial::vExit()");
		}

		GameManager.PausedEvent -= this.HandlePause;
		ShooterInput.ShooterLaunchedEvent -= this.ShooterLaunched;
		Special.SpecialFiredEvent -= this.SpecialUsed;
		Darble.KnockedOutEvent -= this.HandleDarbleKnockout;
		Player.KnockedOutEvent -= this.HandleShooterKnockout;

		if (forced)
		{
			return;
		}

		foreach (Player player in GameManager.Instance.Players)
		{
			player.TurnEnd();
		}
	}

	private void Transition()
	{
		bool cleared = GameManager.Instance.CyvavelCleared();
		bool tie = GameManager.Instance.IsTied();

		// A forced end or a cleared, untied board goes to BotEndGameState; otherwise a new
		// tutorial turn starts directly, showing the sudden-death prefab once if the board is
		// cleared but tied.
		if (GameManager.Instance.Forced || (cleared && !tie))
		{
			AnalyticsManager.LogEvent("TUTORIAL.SCORED_MOST");
			GameManager.Instance.ChangeState(new BotEndGameState());
		}
		else
		{
			if (cleared && tie && !GameManager.Instance.ShowedTie)
			{
				GameManager.Instance.ShowedTie = true;
				GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/sudden_death"));
			}
			GameManager.Instance.ChangeState(new BotTurnStateTutorial());
		}
	}

	private void HandlePause(bool paused, long ms)
	{
		if (paused)
		{
			return;
		}

		// Only a resume after 30000 ms or more shows the inactivity tip; the pause itself and
		// shorter pauses are ignored.
		if (ms < 30000L)
		{
			return;
		}

		Time.timeScale = 0f;

		TutorialUITip.Open("tutorialInactivity", new Vector2(0f, 100f), delegate()
		{
			Time.timeScale = 1f;
		}, true);
	}

	#region Tutorial Logic
	/// <summary>
	/// Stops the turn clock and dismisses any hand hint once the shot is fired.
	/// </summary>
	private void ShooterLaunched(ShooterInput sender, Vector3 launchVector)
	{
		this.m_TimeRunning = false;	

		if (ms_ActiveTipHand != null)
		{
			ms_ActiveTipHand.Exit(null);
		}
	}

	private void SpecialUsed(bool sendOnTrigger)
	{
		if (ms_ActiveTipHand != null)
		{
			ms_ActiveTipHand.Exit(null);
		}
	
		// A fired special also dismisses the hand hint before this event is logged.
		AnalyticsManager.LogEvent("TUTORIAL.USER_SUPER");
	}

	private void HandlePlayerFirstTurn()
	{
		ms_ControlTutorialShown = true;

		Player local = GameManager.Instance.GetLocalPlayer();
		// The drag hand is kept in ms_ActiveTipHand so ShooterLaunched can dismiss it.
		ms_ActiveTipHand = TipHandDrag.Spawn(local.transform, new Vector2(-50f, 0f), new Vector2(-100f, -100f), true);
		ms_ActiveTipHand.AnimationDuration = 2f;

		Time.timeScale = 0f;

		TutorialUITip.Open("tutorialFirstTurn", new Vector3(0f, 100f, 0f), delegate()
		{
			Time.timeScale = 1f;
		}, true);
	}

	private void HandleDarbleKnockout(Darble darble)
	{
		// Unsubscribes on the first darble knockout of this turn, so later knockouts in the same
		// turn do nothing; the static flag limits the tip to one showing overall.
		Darble.KnockedOutEvent -= this.HandleDarbleKnockout;

		if (ms_ScoreTutorialShown)
		{
			return;
		}

		ms_ScoreTutorialShown = true;

		Transform pointer = null;
		TutorialUITip.ArrowDirection direction;
		Vector2 offset = new Vector2(0f, BotTurnStateTutorial.TURN_TIME);

		// The arrow points at the active side's score: the local score with a left arrow and x
		// offset 40 on the player's turn, the remote score with a right arrow and -40 otherwise.
		if (GameManager.Instance.IsActivePlayer())
		{
			pointer = CPlayField.Instance.HUD.LocalScore.cachedTransform;
			direction = TutorialUITip.ArrowDirection.Left;
			offset.x = 40f;
		}
		else
		{
			pointer = CPlayField.Instance.HUD.RemoteScore.cachedTransform;
			direction = TutorialUITip.ArrowDirection.Right;
			offset.x = -40f;
		}

		Time.timeScale = 0f;

		TutorialUITip tip = TutorialUITip.Open("tutorialDarbleKnockout", new Vector3(0f, 100f, 0f), delegate()
		{
			Time.timeScale = 1f;
		}, true);
		tip.AddArrow(pointer, direction, offset, true);
	}

	private void HandleShooterKnockout(Player sender)
	{
		// The first knockout of either shooter shows the lives tip. After that, a Players[0]
		// knockout that leaves KnockOuts[0] at 2 or more is undone by one, so 2 drops back to 1,
		// and the fatal-knockout tip shows once.
		if (ms_KnockoutTutorialShown)
		{
			if (sender != GameManager.Instance.Players[0] || GameManager.Instance.KnockOuts[0] < 2)
			{
				return;
			}

			Debug.Log("Tutorial nullifying player knockout.");

			if (!ms_FatalKnockoutTutorialShown)
			{
				ms_FatalKnockoutTutorialShown = true;

				Time.timeScale = 0f;

				TutorialUITip.Open("tutorialFatalKnockout", new Vector2(0f, 100f), delegate()
				{
					Time.timeScale = 1f;
				}, true);
			}

			GameManager.Instance.KnockOuts[0]--;
		}
		else
		{
			ms_KnockoutTutorialShown = true;

			Transform pointer = null;
			if (sender == GameManager.Instance.Players[0])
			{
				// Points at the third life icon, so each side's lives list needs at least three
				// entries.
				pointer = CPlayField.Instance.HUD.LocalLives[2].cachedTransform;
			}
			else
			{
				pointer = CPlayField.Instance.HUD.RemoteLives[2].cachedTransform;
			}

			Time.timeScale = 0f;

			TutorialUITip tip = TutorialUITip.Open("tutorialLivesBody", new Vector3(0f, 100f, 0f), delegate()
			{
				Time.timeScale = 1f;
			}, true);
			tip.AddArrow(pointer, TutorialUITip.ArrowDirection.Up, new Vector2(0f, -20f), true);

			AnalyticsManager.LogEvent("TUTORIAL.LOST_LIFE");
		}
	}

	private void HandlePlayerSpecialReady()
	{
		if (ms_SuperTutorialShown)
		{
			return;
		}

		ms_SuperTutorialShown = true;

		// Without an active super meter nothing is shown, but the shown flag is already set, so
		// the tip is not tried again.
		if (CPlayField.Instance.SuperMeterManager.ActiveMeter != null)
		{
			ms_ActiveTipHand = TipHandPress.Spawn(CPlayField.Instance.SuperMeterManager.ActiveMeter.Background.transform, new Vector2(0f, -100f), true);

			Time.timeScale = 0f;

			// The tip goes lower, at y -400, when Players[0] is at positive z, and at y 100
			// otherwise.
			m_Tip = TutorialUITip.Open("tutorialSuper", new Vector3(0f, GameManager.Instance.Players[0].transform.position.z > 0f ? -400f : 100f, 0f), delegate()
			{
				Time.timeScale = 1f;
			}, true);

			// One-shot listener so firing the special closes the tip as if OK were clicked.
			Special.SpecialFiredEvent += this.Special_SpecialFiredEvent;
		}
	}

	private void Special_SpecialFiredEvent(bool sendOnTrigger)
	{
		// Removes itself first so it runs at most once per subscription.
		Special.SpecialFiredEvent -= this.Special_SpecialFiredEvent;

		// If the player activates their special, just skip the OK.
		if (m_Tip != null)
		{
			m_Tip.OnOKClicked();
		}
	}
	#endregion // Tutorial Logic
}
