/*
 * Ends a match against a bot. It hides the matchup labels, reports the final scores, knockouts and
 * winner to the server, and turns the server's reply into analytics events and the data for the
 * end-of-battle scene. While the report is in flight, WaitForResponse shows a waiting popup if no
 * reply has come after one second, and the reply callback closes it; the two share mCallFinished
 * and mLoadingOpen. In playtest mode or in the editor nothing is sent, and a confirm popup offers
 * to save the board instead. Reaching this state also completes tutorial step 2.
 */
using Data;
using StandaloneEditor;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

[TutorialStep(2)]
public sealed class BotEndGameState : TutorialStep, IFSMState<GameManager>
{
    const string ENDGAME_PREFAB = "Prefabs/GUI/Popup/EndGame/EndBattlePopup";
    /// <summary>
    /// The End callback sets this as its first step. WaitForResponse reads it to skip the waiting
    /// popup when the reply arrived within the delay.
    /// </summary>
    bool mCallFinished = false;
    /// <summary>
    /// True only while the waiting popup opened by WaitForResponse is up, so the callback closes it
    /// once and only if it was opened.
    /// </summary>
    bool mLoadingOpen;

    public BotEndGameState()
    {
        
    }

    public void Enter()
    {
        if (GameManager.LogStates)
        {
            Debug.Log("BotEndGameState::vEnter()");
        }

        CPlayField.Instance.MatchupShooterLabelsWidget.cachedGameObject.SetActive(false);
        CPlayField.Instance.EndGameUI();
        
        // The server report runs only for real matches; playtests and editor runs take the
        // save-board branch below.
        if (!GameManager.Instance.PlayTestMode && !EditorTools.IsInEditor())
        {
            StartTutorial();
            // Two timeouts count as a surrender. BotTurnState forces game over at this same count,
            // so a match that ended that way is reported as surrendered.
            bool surrendered = GameManager.Instance.Timeouts >= 2;
            // The coroutine starts before the request so that its one-second delay runs alongside
            // the network call.
            CoroutineSlave.Begin(WaitForResponse(1.0f));
            GameManager.Instance.EndGame();

            DarbotNet.End(GameManager.Instance.GameID, GameManager.Instance.Scores[0], GameManager.Instance.Scores[1], GameManager.Instance.KnockOuts[0],GameManager.Instance.KnockOuts[1], GameManager.Instance.Game.players[0].id, GameManager.Instance.Game.players[1].id, GameManager.Instance.Game.players[GameManager.Instance.ActivePlayer].id, surrendered,
                new Callback<NetworkException, JSONObject>((NetworkException ex, JSONObject response) => {
                    // Marked finished before the popup check, so a WaitForResponse that is still
                    // waiting sees the reply and shows no popup.
                    mCallFinished = true;
                    if (mLoadingOpen)
                    {
                        LevelTransitionManager.Instance.CloseLoad(); 
                        mLoadingOpen = false;
                    }

                    TierData tData = TierData.GetLevelFromID(DataStore.Get("tier", string.Empty));
                    // The prize field defaults to cyvavel. A tier whose Reward map has a premium
                    // key reads the premium field instead, and a tier that is not found keeps the
                    // default.
                    string prizeType = "cyvavel";
                    if (tData != null && tData.Reward.ContainsKey(RewardType.premium))
                        prizeType = "premium";

                    int prize = 0, xp = 0;
                    bool knockout = false;
                    bool won = false;

                    JSONObject result = response.GetField("result");
                    if(result != null)
                    {
                        // Player 0 wins when the reply's winner id matches theirs. A missing
                        // winner field defaults to player 0's id, so won becomes true.
                        won = GameManager.Instance.Game.players[0].id == result.Get<string>("winner", GameManager.Instance.Game.players[0].id);
                        // Losers read loserReward. A missing reward object becomes an empty one,
                        // so prize and xp stay 0. The double values are cast to int, so 12.7
                        // becomes 12.
                        JSONObject rewards = result.Get(won ? "reward" : "loserReward", new JSONObject());
                        prize = (int) rewards.Get(prizeType, 0.0);
                        xp = (int) rewards.Get("exp", 0.0);
                        knockout = result.Get("knockoutWin", false);
                    }

                    if (won)
                    {
                        AnalyticsManager.LogEvent(prizeType == "cyvavel" ? "DARBLE.GAIN" : "CUBE.GAIN", new Dictionary<string, object>
                        {
                            {"gain", prize},
                            {"type", "BOT.RESULT"}
                        });
                    }
                    AnalyticsManager.LogEvent("BOT.RESULT", new Dictionary<string, object>
                    {
                        {"playfield", GameManager.Instance.LevelData.ItemId},
                        {"prize", won ? prize : 0},
                        {"expPrize", xp},
                        {"won", won}
                    });
                    // Surrender outranks knockout. For example, a knockout the local side won
                    // gives reason knockoutWin with end condition life, and a match with neither
                    // surrender nor knockout gives darbleWin or darbleLose with end condition
                    // darble.
                    string reason, endCon;
                    if (surrendered)
                    {
                        reason = "surrender";
                        endCon = "quit";
                    }
                    else if (knockout)
                    {
                        reason = "knockout";
                        reason += (won? "Win" : "Lose");
                        endCon = "life";
                    }
                    else
                    {
                        reason = "darble"; 
                        reason += (won ? "Win" : "Lose");
                        endCon = "darble";
                    }
                    // The winner id is player 0's when won is true, otherwise player 1's.
                    CrittercismManager.LeaveBreadcrumb("BotEnd for: " + GameManager.Instance.GameID + "\nWinner: " + (won ? GameManager.Instance.Game.players[0].id : GameManager.Instance.Game.players[1].id) + "\nReason: " + reason);
                    AnalyticsManager.LogEvent("BATTLE.RESULT", new Dictionary<string, object>
                    {
                        {"endCondition", endCon},
                        {"turnCount", CPlayField.Instance.TurnCount},
                        {"superCount", CPlayField.Instance.SuperCount},
                        {"wasShooterTaken", knockout ? GameManager.Instance.Game.players[1].shooterId : string.Empty},
                        {"rewardType", tData.Reward.ContainsKey(RewardType.cyvavel) ? "darble" : "premium"},
                        {"rewardAmount", prize},
                        {"result", won ? "win" : "loss"}
                    });

                    // Built as a callback and run at once below. The end scene reads the init data
                    // stored under endBattleInit.
                    Callback showEndBattle = new Callback(() =>
                    {
                        // 1 ^ LocalPlayer flips 0 to 1 and 1 to 0, which picks the opponent's
                        // shooter.
                        EndBattleWindow.EndBattleInit endBattle = new EndBattleWindow.EndBattleInit(ShooterData.GetShooterFromID(GameManager.Instance.Game.players[GameManager.Instance.LocalPlayer].shooterId),
                            User.Me.EquippedShooter,
                            ShooterData.GetShooterFromID(GameManager.Instance.Game.players[1 ^ GameManager.Instance.LocalPlayer].shooterId),
                            xp, prize, won,
                            reason, TierData.GetLevelFromID(DataStore.Get<string>("tier")).Stealing,
                            new Texture[] { GameManager.Instance.Player1Img, GameManager.Instance.Player2Img }, GameManager.Instance.LocalPlayer,
                            GameManager.Instance.KnockOuts, GameManager.Instance.ScoredSkillShots.ToArray());

                        DataStore.Add("endBattleInit", endBattle);
                        LevelTransitionManager.Instance.LoadScene("EndGame", true, false, null, true, true, true, true);
                    });

                    // The end-battle scene is loaded even when the request failed. The error
                    // branch then cleans up and shows a toast whose dismissal pops the scene.
                    showEndBattle();

                    if (ex != null)
                    {
                        GameManager.Instance.CleanUp();
                        PopupManager.SpawnArceeToast(ex.Code, ex.Message, LevelTransitionManager.Instance.PopScene);
                    }
                })
            );
        }
        else
        {
            // YES saves the playtested board with the stored levelLoad data and pops the scene
            // when done; NO pops the scene at once.
            PopupManager.SpawnConfirm("Playtest Complete\nSave the board to cyvavel-data?", new KeyValuePair<string, Callback>("YES", () =>
            {
                MultifieldEditor.Save(GameManager.Instance.LevelData as MultifieldData, DataStore.Get<JSONObject>("levelLoad"), true, LevelTransitionManager.Instance.PopScene);
            }), new KeyValuePair<string, Callback>("NO", LevelTransitionManager.Instance.PopScene), null, false);
        }
    }

    public void Update()
    {
        
    }

    /// <summary>
    /// Only logs; neither a forced nor a normal exit changes any state here.
    /// </summary>
    public void Exit(bool forced = false)
    {
        if (GameManager.LogStates)
        {
            Debug.Log("BotEndGameStatee::vExit()");
        }

        if (forced)
        {
            return;
        }
    }

    /// <summary>
    /// Shows the localized waiting popup only if the End reply has not arrived after the delay, and
    /// records that it did so, letting the reply close it.
    /// </summary>
    IEnumerator WaitForResponse(float delay = 1.0f)
    {
        yield return new WaitForSeconds(delay);
        if (!mCallFinished)
        {
            mLoadingOpen = true;
            CoroutineSlave.Begin(LevelTransitionManager.Instance.ShowLoadingPopup(Localization.Get("waiting")));
        }
    }

    /// <summary>
    /// Only step 2 is handled, and it is completed as soon as it starts in this state.
    /// </summary>
    protected override void OnStartTutorial(uint step)
    {
        if (step == 2)
        {
            CompleteStep();
        }
    }

    /// <summary>
    /// Logs the tutorial match-complete analytics event when step 2 finishes.
    /// </summary>
    protected override void OnStepCompleted(uint step)
    {
        if (step == 2)
        {
            AnalyticsManager.LogEvent("TUTORIAL.MATCH_COMPLETE");
            Debug.Log("Successfully completed TutorialStep 2 in BotEndGameState.");
        }
    }
}
