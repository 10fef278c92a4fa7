/*
 * Runs one turn of the offline playtest, moving the active slot on by one each time and
 * re-entering itself until the game ends. Enter advances the active player, subscribes to the
 * launch and pause events, records the non-playfield network rigidbodies and sleeps them all, then
 * starts the turn directly or after a respawn. Update runs a 20-second clock. Either a timeout or
 * the point where every player, darble and recorded rigidbody has settled calls Transition, which
 * moves to PlaytestBotEndGameState or a fresh PlaytestBotTurnState. Exit unsubscribes and, unless
 * forced, ends the turn for each player.
 */
using System.Collections.Generic;
using Data;
using UnityEngine;

public sealed class PlaytestBotTurnState : IFSMState<GameManager>
{
    private const float m_MaxTime = 20f;

    private float m_TimeElapsed;
    private bool m_TimeRunning;
    /// <summary>
    /// Set once everything has settled, so later frames don't call Transition again from the settle
    /// check.
    /// </summary>
    private bool m_Done;

    /// <summary>
    /// Non-playfield rigidbodies found at Enter. Entries become null if their object is destroyed
    /// during the turn.
    /// </summary>
    private readonly List<NetworkRigidbody> m_Rigidbodies = new List<NetworkRigidbody>();

    public PlaytestBotTurnState()
    {
    }

    public void Enter()
    {
        CPlayField.Instance.IncrementTurnCount();

        if (GameManager.LogStates) { Debug.Log("PlaytestBotTurnState::vEnter()"); }

        // With two players, slot 1 becomes 0 and slot 0 becomes 1.
        GameManager.Instance.ActivePlayer =
            (GameManager.Instance.ActivePlayer + 1) % GameManager.Instance.Players.Length;

        ShooterInput.ShooterLaunchedEvent += this.ShooterLaunched;
        GameManager.PausedEvent += this.HandlePausedEvent;

        var rigidbodies = Object.FindObjectsOfType<NetworkRigidbody>();
        for (var i = 0; i < rigidbodies.Length; ++i)
        {
            if (rigidbodies[i].PlayfieldType) {
                // Playfield Rigidbodies will always respond
                continue;
            }

            this.m_Rigidbodies.Add(rigidbodies[i]);
        }
        NetworkRigidbodyManager.Instance.SleepAll();

        var player = GameManager.Instance.GetActivePlayer();
        // Shared start-of-turn work, run directly or as the respawn callback. It sets the clock to
        // 2 and starts the timer.
        var startTurn = new Callback(() => {
            foreach (var p in GameManager.Instance.Players) { p.TurnStart(); }

            CPlayField.Instance.vDisplayTurn(GameManager.Instance.IsActivePlayer());
            GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);

            m_TimeRunning = true;
        });

        if (player.Hidden || player.OffPlayfield()) {
            // The count checked is the local player's knock-outs. Below 3, the active player
            // respawns before the turn starts; otherwise the turn starts without a respawn.
            if (GameManager.Instance.KnockOuts[GameManager.Instance.LocalPlayer] < 3) {
                player.Respawn(startTurn);
            }
            else {
                // The local player had three KOs and stayed that way for the
                // turn transition period, so the game is over
                startTurn();
            }
        }
        else {
            startTurn();
        }

        CPlayField.Instance.vDisplayTurn(GameManager.Instance.IsActivePlayer());
    }

    public void Update()
    {
        if (this.m_TimeRunning)
        {
            this.m_TimeElapsed += Time.deltaTime;
            // With 20 seconds, 10 elapsed shows 0.5 on the clock.
            if (this.m_TimeElapsed < m_MaxTime)
            {
                GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, this.m_TimeElapsed / m_MaxTime);
            }
            else
            {
                GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);
                // Timeouts are counted only on turns where IsActivePlayer is true, and the second
                // one forces game over before the transition.
                if (GameManager.Instance.IsActivePlayer())
                {
                    GameManager.Instance.Timeouts++;
                    if (GameManager.Instance.Timeouts >= 2)
                    {
                        GameManager.Instance.ForceGameOver();
                    }
                }

                // Returning here skips the settle checks, because the turn already ended on time.
                this.Transition();
                return;
            }
        }
        else
        {
            // the clock wasn't counting down
            // jump to half way
            GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);
        }

        if (this.m_Done)
        {
            return;
        }

        // wait until the players are done
        foreach (var player in GameManager.Instance.Players)
        {
            if (!player.DoneTurn)
            {
                return;
            }
        }

        // Missing darbles, or darbles without a Darble component, are skipped rather than holding
        // the turn open.
        foreach (var darble in GameManager.Instance.Darbles)
        {
            if (darble == null || darble.GetComponent<Darble>() == null)
            {
                // Happens when hit with Osham
                continue;
            }

            if (!darble.GetComponent<Darble>().DoneTurn)
            {
                return;
            }
        }

        foreach (var rb in this.m_Rigidbodies)
        {
            // Osham will delete the rigidbodies. If a darble or obstacle is
            // destroyed when it was in this list, it will still be here.
            if (rb == null || rb.CompareTag("Obstacle"))
            {
                continue;
            }

            // Obstacle-tagged bodies are ignored; any other recorded body that is still awake
            // holds the turn open for another frame.
            if (!rb.IsSleeping)
            {
                return;
            }
        }

        this.m_Done = true;
        this.Transition();
    }

    public void Exit(bool forced = false)
    {
        if (GameManager.LogStates) { Debug.Log("PlaytestBotTurnState::vExit()"); }

        ShooterInput.ShooterLaunchedEvent -= this.ShooterLaunched;
        GameManager.PausedEvent -= this.HandlePausedEvent;

        if (forced) {
            return;
        }

        foreach (var player in GameManager.Instance.Players) { player.TurnEnd(); }
    }

    private void Transition()
    {
        var cyvavelCleared = GameManager.Instance.CyvavelCleared();
        var isTied = GameManager.Instance.IsTied();
        // The playtest ends when Forced is set or the cyvavel is cleared without a tie. A cleared
        // tie spawns the sudden-death prefab once, and play continues with a new turn.
        if (GameManager.Instance.Forced || (cyvavelCleared && !isTied)) {
            GameManager.Instance.ChangeState(new PlaytestBotEndGameState());
            return;
        }

        if (cyvavelCleared && isTied && !GameManager.Instance.ShowedTie)
        {
            GameManager.Instance.ShowedTie = true;
            var tie = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/sudden_death"));
        }

        GameManager.Instance.ChangeState(new PlaytestBotTurnState());
    }

    #region EventHandlers
    private void ShooterLaunched(ShooterInput sender, Vector3 launchVector)
    {
        this.m_TimeRunning = false;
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
