/*
 * Runs one turn of a bot match, with each turn a fresh instance created by Transition. Enter
 * advances the active player and starts the turn, respawning the active shooter first if needed.
 * It also starts a 20-second clock that a launch stops. Update ends the turn on timeout, or once
 * every player, darble and tracked rigidbody has settled. Transition then chooses between the end
 * state and another turn.
 */
using Data;
using System.Collections.Generic;
using UnityEngine;

public sealed class BotTurnState : IFSMState<GameManager>
{
    /// <summary>
    /// m_MaxTime is the turn limit in seconds; the clock shows m_TimeElapsed / m_MaxTime.
    /// </summary>
    float m_TimeElapsed = 0f, m_MaxTime = 20;
    bool m_TimeRunning;
    bool m_Done;
    
    /// <summary>
    /// Holds the rigidbodies whose PlayfieldType is false, gathered in Enter; Update waits for each
    /// of them to sleep.
    /// </summary>
    List<NetworkRigidbody> m_Rigidbodies = new List<NetworkRigidbody>();

    public BotTurnState()
    {
        
    }

    public void Enter()
    {
        CPlayField.Instance.IncrementTurnCount();
        if (GameManager.LogStates)
        {
            Debug.Log("BotTurnState::vEnter()");
        }

        // Done at the start of each turn, so two players alternate 0, 1, 0.
        GameManager.Instance.ActivePlayer = (GameManager.Instance.ActivePlayer + 1) % GameManager.Instance.Players.Length;


        ShooterInput.ShooterLaunchedEvent += ShooterLaunched;
        GameManager.PausedEvent += HandlePausedEvent;

        NetworkRigidbody[] rigidbs = Object.FindObjectsOfType<NetworkRigidbody>();
        for (int i = 0; i < rigidbs.Length; ++i)
        {
            if (!rigidbs[i].PlayfieldType)
            {
                m_Rigidbodies.Add(rigidbs[i]);
            }   
        }

        NetworkRigidbodyManager.Instance.SleepAll();

        Player localPlayer = GameManager.Instance.GetActivePlayer();

        Callback startTurn = new Callback(() =>
        {
            GameManager.Instance.ResetSkillShot();
            foreach (Player playerShooter in GameManager.Instance.Players)
            {
                playerShooter.TurnStart();
            }
            CPlayField.Instance.vDisplayTurn(GameManager.Instance.IsActivePlayer());

            // 2 is the value the clock takes whenever it is not counting. Update replaces it once
            // m_TimeRunning is set.
            GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2f);
            m_TimeRunning = true;

            // The bot may taunt only when IsActivePlayer() is false.
            if(!GameManager.Instance.IsActivePlayer())
                BotTalk();
        });


        // The active player is respawned first when hidden or off the playfield, provided the
        // local player has fewer than 3 knockouts. The turn then starts from Respawn's callback.
        if ((localPlayer.Hidden || localPlayer.OffPlayfield())
             && GameManager.Instance.KnockOuts[GameManager.Instance.LocalPlayer] < 3)
        {
            localPlayer.Respawn(startTurn);
        }
        else
        {
            startTurn();
        }

        CPlayField.Instance.vDisplayTurn(GameManager.Instance.IsActivePlayer());
        // Guards the index before reading the active player's id for the breadcrumb.
        if (GameManager.Instance != null && GameManager.Instance.Game.players != null && GameManager.Instance.ActivePlayer >= 0 && GameManager.Instance.ActivePlayer < GameManager.Instance.Game.players.Count)
        {
            string playerid = GameManager.Instance.Game.players[GameManager.Instance.ActivePlayer].id;
            CrittercismManager.LeaveBreadcrumb("Start turn for: " + playerid + " with shooter: " + GameManager.Instance.GetActivePlayer().m_Shooter.ItemId);
        }
    }

    public void Update()
    {
        if (m_TimeRunning)
        {
            m_TimeElapsed += Time.deltaTime;

            // For example, 5 s into the turn shows 5 / 20 = 0.25.
            if (m_TimeElapsed < m_MaxTime)
            {
                GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, m_TimeElapsed/ m_MaxTime);
            }
            else
            {
                GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2);
                // Only the local player's timeouts count. The second one forces game over, which
                // BotEndGameState reports as a surrender.
                if (GameManager.Instance.IsActivePlayer())
                {
                    GameManager.Instance.Timeouts++;
                    if(GameManager.Instance.Timeouts >= 2)
                    {
                        GameManager.Instance.ForceGameOver();
                    }
                }
                Transition();
                return;
            }
        }
        else
        {
            GameManager.Instance.SetClock(GameManager.Instance.ActivePlayer, 2);
        }
        

        // m_Done stops Transition from running again on later frames.
        if (m_Done)
        {
            return;
        }

        // Every check returns early, so the turn ends only on the first frame where all players
        // and live darbles are done and every tracked non-obstacle rigidbody sleeps. Null entries
        // are skipped.
        foreach (Player playerShooter in GameManager.Instance.Players)
        {
            if (!playerShooter.DoneTurn)
            {
                return;
            }
        }

        foreach (GameObject darble in GameManager.Instance.Darbles)
        {
            if (darble == null || darble.GetComponent<Darble>() == null)
            {

            }
            else if (!darble.GetComponent<Darble>().DoneTurn)
            {
                return;
            }
        }

        foreach (NetworkRigidbody nRigidb in m_Rigidbodies)
        {
            if(nRigidb == null || nRigidb.CompareTag("Obstacle"))
            {

            }
            else if (!nRigidb.IsSleeping)
            {
                return;
            }
            
        }
        m_Done = true;
        Transition();
    }

    public void Exit(bool forced = false)
    {
        if (GameManager.LogStates)
        {
            Debug.Log("BotTurnState::vExit()");
        }

        ShooterInput.ShooterLaunchedEvent -= ShooterLaunched;
        GameManager.PausedEvent -= HandlePausedEvent;
        

        // Normal exits end the turn for every player and check skill shots; forced exits only drop
        // the event handlers.
        if (forced)
        {
            return;
        }

        foreach (Player playerShooter in GameManager.Instance.Players)
        {
            playerShooter.TurnEnd();
        }

        GameManager.Instance.CheckSkillShot(GameManager.Instance.IsActivePlayer());
    }

    /// <summary>
    /// Forced games and cleared boards without a tie end the match. A cleared board with a tie
    /// shows the sudden-death prefab once per game, tracked by ShowedTie, and play goes on.
    /// </summary>
    void Transition()
    {
        bool cyvavelCleared = GameManager.Instance.CyvavelCleared();
        bool tied = GameManager.Instance.IsTied();
        if(GameManager.Instance.Forced || (cyvavelCleared && !tied))
        {
            GameManager.Instance.ChangeState(new BotEndGameState());
        }
        else
        {
            if (cyvavelCleared && tied && !GameManager.Instance.ShowedTie)
            {
                GameManager.Instance.ShowedTie = true;
                Object.Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/sudden_death"));
            }

            GameManager.Instance.ChangeState(new BotTurnState());
        }
    }

    void BotTalk()
    {
        // Random.Range with ints excludes 4, so rand is 0 to 3 and a taunt is sent on one turn in
        // four.
        int rand = Random.Range(0, 4);
        if (rand != 0)
            return;
        TauntData data = TauntData.Taunts[Random.Range(0, TauntData.Taunts.Count)];
        string message = data.Messages[Random.Range(0, data.Messages.Length)];

        CPlayField.Instance.HandleDarturnTaunt(GameManager.Instance.GameID, message);
    }

    /// <summary>
    /// A launch stops the clock, so the turn can no longer time out.
    /// </summary>
    void ShooterLaunched(ShooterInput sender, Vector3 launchVector)
    {
        m_TimeRunning = false;
    }

    private void HandlePausedEvent(bool paused, long msPaused)
    {
        // Resuming after a pause longer than ConfigData.ClientMaxPause milliseconds abandons the
        // match.
        if (!paused && msPaused > ConfigData.ClientMaxPause)
        {
            CPlayField.HandleMatchAbandoned();
        }
    }
}
