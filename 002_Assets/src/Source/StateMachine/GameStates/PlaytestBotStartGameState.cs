/*
 * Sets up an offline playtest of the local player against a bot, with both sides using the one
 * test shooter. Enter builds a two-player Game, loads fake user data and the shooter's JSON, and
 * only after the shooter's assets are confirmed does it load the level and start the Setup
 * coroutine. Setup spawns both shooters facing each other and subscribes to the orthify event.
 * That handler starts a countdown of 3, and the countdown handler turns off the second player's
 * collision and switches to PlaytestBotTurnState. Each handler unsubscribes itself, and Exit
 * removes both in case the state leaves early.
 */
using System.Collections;
using Data;
using StandaloneEditor;
using UnityEngine;

public sealed class PlaytestBotStartGameState : IFSMState<GameManager>
{
    private const string TEST_SHOOTER = "shoot-optico-a";

    private ShooterData m_Shooter;

    public PlaytestBotStartGameState()
    {
    }

    public void Enter()
    {
        if (GameManager.LogStates) { Debug.Log("PlaytestBotStartGameState::vEnter()"); }

        //Set up GameObject based on data in RoomState
        GameManager.Instance.Game = new Game {
            players = new System.Collections.Generic.List<Data.Player> {
                 new Data.Player {
                    id = "0",
                    name = "You",
                    shooterId = TEST_SHOOTER,
                    status = string.Empty
                },
                new Data.Player {
                    id = "0",
                    name = "Bot",
                    shooterId = TEST_SHOOTER,
                    status = string.Empty
                }
            }
        };

        User.LoadFake(TEST_SHOOTER);
        m_Shooter = EditorTools.LoadSingleFromData<ShooterData>("/shooters/"+ TEST_SHOOTER +".json");
        // When the shooter file is missing, Enter shows an error whose action pops the scene and
        // stops before any level loading.
        if (m_Shooter == null)
        {
            PopupManager.SpawnError("Failed to find " + TEST_SHOOTER, LevelTransitionManager.Instance.PopScene, 2.0f, "shooter == NULL");
            return;
        }

        // Yes, this lambda goes all the way to the end
        m_Shooter.ConfirmAssets(ready => {
            if (ready) {
                // Setup board
                GameManager.Instance.LoadLevel(null, delegate() {
                    GameManager.Instance.StartCoroutine(this.Setup());
                });
            }
            else {
                PopupManager.SpawnError("Failed to load " + TEST_SHOOTER, LevelTransitionManager.Instance.PopScene, 2.0f, "ready == FALSE");
            }
        });
    }

    public void Update()
    {
    }

    public void Exit(bool forced = false)
    {
        if (GameManager.LogStates) { Debug.Log("PlaytestBotStartGameState::vExit()"); }

        Orthify.OnOrthify -= this.HandleOrthification;
        GameManager.CountdownOverEvent -= this.HandleCountdownOver;

        if (forced) {
            return;
        }

        if (GameManager.Instance != null)
        {
            // PlaytestBotTurnState.Enter advances the slot again, so with two players and
            // ActivePlayer 0, this sets 1 and the turn state sets it back to 0.
            GameManager.Instance.ActivePlayer = 
                (GameManager.Instance.ActivePlayer + 1) % GameManager.Instance.Players.Length;
        }
    }

    private IEnumerator Setup()
    {
        GameManager.Instance.LocalPlayer = 0;
        GameManager.Instance.LoadFaces();
        // Waits for the end of the frame after loading faces, before any shooter is spawned.
        yield return new WaitForEndOfFrame();

        //Load shooters
        for (int i = 0; i < GameManager.Instance.PlayerCount; ++i)
        {
            // LocalPlayer was just set to 0, so slot 1 is the remote one. Each shooter spawns at
            // its own point, turned to face the other point.
            var remote = i != GameManager.Instance.LocalPlayer;
            var spawnPoint = i == 0 ?
                GameManager.Instance.PFData.SpawnPoint1 : GameManager.Instance.PFData.SpawnPoint2;
            var otherSpawnPoint = i != 0 ?
                GameManager.Instance.PFData.SpawnPoint1 : GameManager.Instance.PFData.SpawnPoint2;
            var shooter = ShooterLoader.LoadPlayfieldClosedShooter(m_Shooter,
                GameManager.Instance.PFData.transform.TransformPoint(spawnPoint),
                Quaternion.LookRotation(otherSpawnPoint - spawnPoint));
            GameManager.Instance.Players[i] = shooter.GetComponent<Player>();
            GameManager.Instance.Players[i].Initialize(remote, m_Shooter);
        }

        CPlayField.Instance.Matchup.Hide();

        // Subscribing only after both players are spawned means the countdown chain can't start
        // before they exist.
        Orthify.OnOrthify += this.HandleOrthification;
        GameManager.Instance.PlayBGM();
        CPlayField.Instance.TrackCam.Play();

        foreach (var darble in GameManager.Instance.Darbles) {
            darble.GetComponent<Darble>().LoadShadow();
        }
        foreach (var player in GameManager.Instance.Players) {
            player.LoadShadow();
        }
    }

    private void HandleOrthification()
    {
        // Unsubscribing first means a repeated orthify event can't restart the countdown.
        Orthify.OnOrthify -= this.HandleOrthification;
        GameManager.CountdownOverEvent += this.HandleCountdownOver;

        SoundManager.PlaySound(SoundManager.Sound.Countdown, reverb: false);
        // The ready-go display is delayed by 0.75 through waitForTimeCo.
        GameManager.Instance.StartCountdown(3, false);
        GameManager.Instance.waitForTimeCo(0.75f, CPlayField.Instance.ShowReadyGo);
    }

    private void HandleCountdownOver()
    {
        GameManager.CountdownOverEvent -= this.HandleCountdownOver;

        if (GameManager.Instance == null)
        {
            Debug.LogError("No GameManager instance could be found in PlaytestBotStartGameState.HandleOrthification()");
            return; // This state is probably no longer current
        }

        // With two players, the turn state starts only from the callback after player 2's
        // collision is off. With fewer, the problem is logged and the turn state starts at once.
        if (GameManager.Instance.Players.Length >= 2) {
            GameManager.Instance.Players[1].SetCollision(false, delegate() {
                GameManager.Instance.ChangeState(new PlaytestBotTurnState());
            });
        }
        else {
            Debug.LogError("The GameManager instance did not have 2 players when referenced by PlaytestBotStartGameState.HandleOrthification()");
            GameManager.Instance.ChangeState(new PlaytestBotTurnState());
        }
    }
}
