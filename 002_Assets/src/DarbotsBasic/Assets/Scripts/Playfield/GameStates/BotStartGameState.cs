/*
 * Starts a match against a bot and runs it up to the first turn. Enter picks a source for the
 * game: a server-created game against a chosen home bot, a server-created game on the current
 * tier, or the locally set level with no server call. Server games load the playfield, then
 * coWaitForMatchup waits for the matchup intro before Setup spawns both shooters; local games go
 * to Setup directly. Setup subscribes HandleOrthification, which starts the countdown and
 * subscribes HandleCountdownOver, which hands control to a turn state. Exit removes both
 * subscriptions in case either is still pending.
 */
using Data;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

[TutorialStep(2)]
public sealed class BotStartGameState : TutorialStep, IFSMState<GameManager>
{
    public BotStartGameState()
    {

    }

    public void Enter()
    {
        if (GameManager.LogStates)
        {
            Debug.Log("BotStartGameState::vEnter()");
        }

        // The home-bot path needs both the home tier and a stored botId. The direct_bot flag is
        // checked only when that test fails.
        if (DataStore.Get<string>("tier") == "home" && DataStore.Has<string>("botId"))
        {
            CPlayField.Instance.showMatchUp(null, false);

            // Copied before the removal below, because the callback uses it to find the bot in the
            // created game.
            string botId = DataStore.Get<string>("botId");
            DarbotNet.Create("home", botId, new Callback<NetworkException, JSONObject>((ex, response) =>
            {
                if (ex != null)
                {
                    GameManager.Instance.CleanUp();
                    PopupManager.SpawnArceeToast(ex.Code, ex.Message, LevelTransitionManager.Instance.PopScene);
                    return;
                }

                JSONObject game = response.GetField("game");
                // The game from the reply replaces GameManager's game, and its oid becomes the
                // GameID that the turn and end states use later.
                GameManager.Instance.Game = Game.FromJSON(game);
                GameManager.Instance.GameID = game.GetField("oid").str;
                string playfield = game.GetField("playfieldId").str;

                if (CurrentStep.HasValue)
                    playfield = "play-npvp20_06";//Special playfield for tutorial

                // The bot is looked up here by its id, while the direct_bot path below shows
                // players[1].
                CPlayField.Instance.Matchup.ShowSecondPlayer(GameManager.Instance.Game.GetPlayer(botId), true);

                // Setup starts only after the level loads and the matchup intro finishes.
                GameManager.Instance.LoadLevel(playfield, () => { GameManager.Instance.StartCoroutine(coWaitForMatchup()); });
            }));

            // Removed right after the request is issued, so a later entry takes the home-bot path
            // again only if a new botId is stored.
            DataStore.Remove("botId");
        }
        else if(DataStore.Get<bool>("direct_bot"))
        {
            CPlayField.Instance.showMatchUp(null, false);

            // Cleared before the request so the flag is used once. A null bot id is sent along
            // with the current tier.
            DataStore.Remove("direct_bot");
            DarbotNet.Create(DataStore.Get<string>("tier"), null, new Callback<NetworkException, JSONObject>((ex, response) =>
            {
                if (ex != null)
                {
                    GameManager.Instance.CleanUp();
                    PopupManager.SpawnArceeToast(ex.Code, ex.Message, LevelTransitionManager.Instance.PopScene);
                    return;
                }

                JSONObject game = response.GetField("game");
                GameManager.Instance.Game = Game.FromJSON(game);
                GameManager.Instance.GameID = game.GetField("oid").str;
                string playfield = game.GetField("playfieldId").str;

                CPlayField.Instance.Matchup.ShowSecondPlayer(GameManager.Instance.Game.players[1], true);
                GameManager.Instance.LoadLevel(playfield, () => { GameManager.Instance.StartCoroutine(coWaitForMatchup()); });
            }));
        }
        else
        {
            // There is no server game here: the level already in GameManager.Level loads, and
            // Setup runs straight after.
            GameManager.Instance.LoadLevel(GameManager.Instance.Level, () => { GameManager.Instance.StartCoroutine(Setup()); });
        }
    }

    public void Update()
    {

    }

    public void Exit(bool forced = false)
    {
        if (GameManager.LogStates)
        {
            Debug.Log("BotStartGameStatee::vExit()");
        }

        // Both handlers are removed on every exit, forced or not, so a pending orthify or
        // countdown event cannot reach a state that has already left.
        Orthify.OnOrthify -= HandleOrthification;
        GameManager.CountdownOverEvent -= HandleCountdownOver;

        if (forced)
        {
            return;
        }

        if (GameManager.Instance != null)
        {
            // Moves the active player on by one. BotTurnState.Enter does the same, so with two
            // players the first bot turn returns to the index that was active here: 0 becomes 1,
            // then 0 again.
            GameManager.Instance.ActivePlayer = (GameManager.Instance.ActivePlayer + 1) % GameManager.Instance.Players.Length;
        }
    }
    /// <summary>
    /// Spawns one shooter per player, waiting for each one's data, then hides the matchup and waits
    /// for the orthify event.
    /// </summary>
    IEnumerator Setup()
    {
        // Index 0 is always local, so every other index is treated as remote and uses the shooter
        // from the server game.
        GameManager.Instance.LocalPlayer = 0;

        GameManager.Instance.LoadFaces();
        yield return new WaitForEndOfFrame();

        for (int i = 0; i < GameManager.Instance.PlayerCount; i++)
        {
            bool remote = i != GameManager.Instance.LocalPlayer;

            ShooterData shooterData = remote ? ShooterData.GetShooterFromID(GameManager.Instance.Game.players[i].shooterId) : User.Me.GetLeadShooterInstance();

            // Polls every 0.333 s. After 15 tries, about five seconds, it shows an error whose
            // callback pops the scene, then stops and leaves any later players unspawned.
            int curattempts = 0;
            while (!shooterData.FullyInitialized)
            {
                yield return new WaitForSeconds(0.333f);
                curattempts++;
                if (curattempts >= 15)
                {
                    PopupManager.SpawnError("matchupError", () =>
                    {
                        Debug.LogError("Matchup error: Shooter data was not fully initialized");
                        LevelTransitionManager.Instance.PopScene();
                    }, errorCode: "fullyInitialized == FALSE");
                    yield break;
                }
            }

            // Player 0 stands at SpawnPoint1 facing SpawnPoint2, and player 1 the reverse. The
            // spawn point is turned into world space through the playfield transform.
            Vector3 spawnPoint = i == 0 ? GameManager.Instance.PFData.SpawnPoint1 : GameManager.Instance.PFData.SpawnPoint2;
            Vector3 otherSpawnPoint = i != 0 ? GameManager.Instance.PFData.SpawnPoint1 : GameManager.Instance.PFData.SpawnPoint2;

            GameObject shooter = ShooterLoader.LoadPlayfieldClosedShooter(shooterData, GameManager.Instance.PFData.transform.TransformPoint(spawnPoint), Quaternion.LookRotation(otherSpawnPoint - spawnPoint, Vector3.up));
            GameManager.Instance.Players[i] = shooter.GetComponent<Player>();
            GameManager.Instance.Players[i].Initialize(remote, shooterData);
        }

        CPlayField.Instance.Matchup.Hide();
        // The countdown waits for the orthify event rather than starting here.
        Orthify.OnOrthify += HandleOrthification;
        GameManager.Instance.PlayBGM();
        CPlayField.Instance.TrackCam.Play();

        foreach (GameObject darble in GameManager.Instance.Darbles)
        {
            darble.GetComponent<Darble>().LoadShadow();
        }
        foreach (Player playerShooter in GameManager.Instance.Players)
        {
            playerShooter.LoadShadow();
        }
    }

    /// <summary>
    /// Unsubscribes itself first so a repeated orthify event cannot restart the countdown. Ready-Go
    /// is shown 0.75 s after a three-count countdown starts.
    /// </summary>
    void HandleOrthification()
    {
        Orthify.OnOrthify -= HandleOrthification;

        GameManager.CountdownOverEvent += HandleCountdownOver;
        SoundManager.PlaySound(SoundManager.Sound.Countdown);
        GameManager.Instance.StartCountdown(3, false);

        GameManager.Instance.waitForTimeCo(0.75f, () =>
        {
            CPlayField.Instance.ShowReadyGo();
        });
    }

    /// <summary>
    /// If StartTutorial() returns false, player 1's collision is turned off and BotTurnState
    /// follows in that callback. If it returns true, this handler changes no state.
    /// </summary>
    void HandleCountdownOver()
    {
        GameManager.CountdownOverEvent -= HandleCountdownOver;

        if (GameManager.Instance == null)
        {
            Debug.LogError("No GameManager instance could be found in BotStartGameState.HandleOrthification()");
        }
        else if (GameManager.Instance.Players.Length >= 2)//Bot always plays second
        {
            if (StartTutorial() == false)
            {
                GameManager.Instance.Players[1].SetCollision(false, () =>
                {
                    GameManager.Instance.ChangeState(new BotTurnState());
                });
            }
        }
        else
        {
            // With fewer than two players it still moves to BotTurnState, skipping the collision
            // step.
            Debug.LogError("The GameManager instance did not have 2 players when referenced by BotStartGameState.HandleOrthification()");
            GameManager.Instance.ChangeState(new BotTurnState());
        }
    }

    /// <summary>
    /// Polls once a second until the matchup intro finishes or CPlayField is gone. After 60 polls
    /// it pops the scene and shows an error.
    /// </summary>
    IEnumerator coWaitForMatchup()
    {
        int waittimes = 0;

        while (CPlayField.Instance != null && !CPlayField.Instance.Matchup.MatchupFinished)
        {
            yield return new WaitForSeconds(1.0f);
            waittimes++;
            if (waittimes >= 60)//1 minutes
            {
                LevelTransitionManager.Instance.PopScene();
                PopupManager.SpawnError("matchupError", errorCode: "waittimes > maxwait");
                Debug.LogError("Matchup error: Matchup didn't finish in time.");
                yield break;
            }
        }

        // The loop also exits when CPlayField disappears, so that case is handled here before
        // Setup could use it.
        if (CPlayField.Instance == null)
        {
            Debug.LogError("CPlayField Instance is null while waiting for matchup!");
            LevelTransitionManager.Instance.PopScene();
            PopupManager.SpawnError("matchupError", errorCode: "playfield == NULL");
            yield break;
        }
        
        GameManager.Instance.StartCoroutine(Setup());
    }

    /// <summary>
    /// Step 2 turns off collision on player 0 and then player 1, chained through callbacks, before
    /// moving to the tutorial turn state. Any other step logs an error and falls back to the normal
    /// bot turn.
    /// </summary>
    protected override void OnStartTutorial(uint step)
    {
        if(step == 2)//Tutorial Coach Marks
        {
            GameManager.Instance.Players[0].SetCollision(false, () =>
            {
                GameManager.Instance.Players[1].SetCollision(false, () =>
                {
                    GameManager.Instance.ChangeState(new BotTurnStateTutorial());
                });
            });
        }
        else
        {
            Debug.LogError("Somehow got into OnStartTutorial with step " + step + " in BotStartGameState!");
            GameManager.Instance.Players[1].SetCollision(false, () =>
            {
                GameManager.Instance.ChangeState(new BotTurnState());
            });
        }
    }

    protected override void OnStepCompleted(uint step) { /* We never call TutorialStep.CompleteStep() */ }
}
