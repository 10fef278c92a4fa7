/*
 * Runs the turn in which the remote opponent plays while the local player watches. Enter bumps the
 * turn count, puts the network rigidbodies to sleep, subscribes to the server's turn-start and
 * game-end replies and to the launch and pause events, and makes the non-local slot active. If
 * that player is hidden or off the playfield, it is respawned before FinishSetup starts the clock.
 * Update advances the clock and, once the rigidbody queue is empty, runs a stored game-over
 * callback or ends the turn after the server's turn-start reply. Exit drops the same subscriptions
 * and, unless forced, applies the stored state and closes out the turn.
 */
using System;
using System.Linq;
using Data;
using UnityEngine;

public sealed class PassivePlayerTurnState : IFSMState<GameManager>
{
    /// <summary>
    /// Set only by a turn-start reply whose game ID matches. Update acts on it only while no
    /// game-over callback is pending and the rigidbody queue is empty.
    /// </summary>
    private bool m_TransitionReady;
    private float m_TimeElapsed;
    private bool m_TimeRunning;
    /// <summary>
    /// Deferred game-over action set by a non-surrender end message. Update runs it only once the
    /// rigidbody queue drains, so the remote turn's physics settles first.
    /// </summary>
    private Callback m_GameOver;
    /// <summary>
    /// Turn length in seconds that scales the clock: with 20, 5 seconds elapsed shows 0.25.
    /// </summary>
    private float m_MaxTime = 20f;

    public PassivePlayerTurnState()
    {
    }

    public void Enter()
    {
        CPlayField.Instance.IncrementTurnCount();

        if (GameManager.LogStates) { Debug.Log("PassivePlayerTurnState::vEnter()"); }

        NetworkRigidbodyManager.Instance.SleepAll();

        SocketManager.DarturnTurnStartResponseEvent += this.HandleDarturnTurnStartResponseEvent;
        ShooterInput.ShooterLaunchedEvent += this.HandleShooterLaunched;
        SocketManager.DarturnEndResponseEvent += this.HandleDarturnEnd;
        GameManager.PausedEvent += this.HandlePausedEvent;

        // The active slot is whichever one isn't local: local 0 gives active 1, and any other
        // local value gives 0.
        GameManager.Instance.ActivePlayer = (GameManager.Instance.LocalPlayer == 0) ? 1 : 0;

        NetworkRigidbodyManager.Instance.Reset(false);

        var player = GameManager.Instance.GetActivePlayer();
        // FinishSetup runs either at once or as the respawn callback, so the clock starts only
        // after a hidden or off-field player is back.
        if (player.Hidden || player.OffPlayfield())
        {
            player.Respawn(this.FinishSetup);
        }
        else
        {
            this.FinishSetup();
        }

        // Bounds-checks the players list before reading the id used in the breadcrumb.
        if (GameManager.Instance != null && GameManager.Instance.Game.players != null
            && GameManager.Instance.ActivePlayer >= 0
            && GameManager.Instance.ActivePlayer < GameManager.Instance.Game.players.Count)
        {
            string pid = GameManager.Instance.Game.players[GameManager.Instance.ActivePlayer].id;
            CrittercismManager.LeaveBreadcrumb("Start turn for: " + pid + " with shooter: " + GameManager.Instance.GetActivePlayer().m_Shooter.ItemId);
        }
    }

    private void FinishSetup()
    {
        GameManager.Instance.ResetSkillShot();

        foreach (var player in GameManager.Instance.Players) { player.TurnStart(); }

        CPlayField.Instance.vDisplayTurn(false);
        // From here Update advances the clock until a launch stops it.
        this.m_TimeRunning = true;
    }

    public void Exit(bool forced = false)
    {
        if (GameManager.LogStates) { Debug.Log("PassivePlayerTurnState::vExit()"); }

        ShooterInput.ShooterLaunchedEvent -= this.HandleShooterLaunched;

        SocketManager.DarturnTurnStartResponseEvent -= this.HandleDarturnTurnStartResponseEvent;
        SocketManager.DarturnEndResponseEvent -= this.HandleDarturnEnd;
        GameManager.PausedEvent -= this.HandlePausedEvent;

        // A forced exit only drops the subscriptions and skips the end-of-turn bookkeeping.
        if (forced)
        {
            return;
        }

        GameManager.Instance.ApplyStoredState();
        // 2 is the same value Update writes when the clock isn't counting.
        GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);

        foreach (var player in GameManager.Instance.Players) { player.TurnEnd(); }

        GameManager.Instance.CheckSkillShot(false);
    }

    public void Update()
    {
        if (this.m_TimeRunning)
        {
            this.m_TimeElapsed += Time.deltaTime;
            // Past m_MaxTime the clock keeps its last value; this state does not end the turn on
            // time.
            if (this.m_TimeElapsed < this.m_MaxTime)
            {
                GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, this.m_TimeElapsed / this.m_MaxTime);
            }
        }
        else
        {
            // the clock wasn't counting down
            // jump to half way
            GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);
        }

        // Nothing resolves until the network rigidbody queue is empty, and a pending game-over
        // callback takes priority over a ready turn change.
        if (NetworkRigidbodyManager.Instance.QueueEmpty)
        {
            if (this.m_GameOver != null)
            {
                this.m_GameOver();
            }
            else if (this.m_TransitionReady)
            {
                this.EndTurn();
            }
        }
    }

    private void EndTurn()
    {
        var cyvavelCleared = GameManager.Instance.CyvavelCleared();
        var isTied = GameManager.Instance.IsTied();
        // The turn passes back to the local player unless the cyvavel is cleared without a tie. A
        // cleared tie also spawns the sudden-death prefab once, guarded by ShowedTie. Cleared and
        // not tied leaves the state unchanged here.
        if (!cyvavelCleared || isTied)
        {
            if (cyvavelCleared
                && isTied && !GameManager.Instance.ShowedTie)
            {
                GameManager.Instance.ShowedTie = true;
                var tie = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/sudden_death"));
            }

            GameManager.Instance.ChangeState(new ActivePlayerTurnState());
        }
    }

    #region EventHandlers
    private void HandleDarturnTurnStartResponseEvent(string gameID, JSONObject state)
    {
        // Replies for any other game ID are logged and dropped.
        if (gameID != GameManager.Instance.GameID) {
            Debug.LogError("darturn.turnStart ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
            return;
        }

        this.m_TransitionReady = true;
    }

    private void HandleShooterLaunched(ShooterInput sender, Vector3 launchVector)
    {
        this.m_TimeRunning = false;
    }

    private void HandleDarturnEnd(string gameID, bool quit, string winner, string reason, int darbles, int xp)
    {
        if (gameID != GameManager.Instance.GameID) {
            Debug.LogError("darturn.end ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
            return;
        }

        // A surrender reason sets no callback here. Any other end is stored rather than applied,
        // so EndGame and the switch to MultiEndGameState wait for Update, and the end state is
        // entered before it receives the reply data.
        if (reason != "surrender") {
            // Wait for other player to finish turn
            this.m_GameOver = () => {
                GameManager.Instance.EndGame();
                var end = new MultiEndGameState();
                GameManager.Instance.ChangeState(end);
                end.HandleDarturnEndResponse(gameID, quit, winner, reason, darbles, xp);
            };
        }
    }

    private void HandlePausedEvent(bool paused, long msPaused)
    {
        // Resuming after a pause longer than ConfigData.ClientMaxPause is treated as abandoning
        // the match.
        if (!paused && msPaused > ConfigData.ClientMaxPause) {
            CPlayField.HandleMatchAbandoned();
        }
    }
    #endregion
}
