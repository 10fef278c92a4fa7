/*
 * Ends a playtest match against the bot. Enter hides the matchup shooter labels, shows the
 * end-game UI and asks whether to save the board. YES saves the level data with the stored
 * levelLoad JSON and pops the scene in the save callback, while NO pops the scene at once. Update
 * does nothing, and Exit only logs.
 */
using System.Collections.Generic;
using Data;
using StandaloneEditor;
using UnityEngine;

public sealed class PlaytestBotEndGameState : IFSMState<GameManager>
{
    public PlaytestBotEndGameState()
    {
    }

    public void Enter()
    {
        if (GameManager.LogStates) { Debug.Log("PlaytestBotEndGameState::vEnter()"); }

        CPlayField.Instance.MatchupShooterLabelsWidget.cachedGameObject.SetActive(false);
        CPlayField.Instance.EndGameUI();
        PopupManager.SpawnConfirm("Playtest Complete\nSave the board to cyvavel-data?",
            new KeyValuePair<string, Callback>("YES", delegate() {
                MultifieldEditor.Save(GameManager.Instance.LevelData as MultifieldData, DataStore.Get<JSONObject>("levelLoad"), true,
                    () => { LevelTransitionManager.Instance.PopScene(); });
            }),
            new KeyValuePair<string, Callback>("NO", delegate() {
                LevelTransitionManager.Instance.PopScene();
            }));
    }

    public void Update()
    {
    }

    public void Exit(bool forced = false)
    {
        if (GameManager.LogStates) { Debug.Log("PlaytestBotEndGameState::vExit()"); }

        if (forced) {
            return;
        }
    }
}
