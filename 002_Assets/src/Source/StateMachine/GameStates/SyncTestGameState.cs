/*
 * Measures the timing of rigidbody state sent through the socket echo. Enter subscribes to echo
 * replies, creates a SocketManager object if none exists and, once the socket is set up, loads the
 * stored level with Setup as the callback. Setup builds a game of the local user against the
 * default bot, spawns both shooters and waits for the camera to arrive; that starts a countdown.
 * When the countdown ends, the bot's collision is turned off, this client becomes the rigidbody
 * sender and Update begins sending. Update sends one serialized snapshot per frame up to 500, and
 * after 500 replies it logs the statistics and resets the counters for another batch.
 */
using System;
using UnityEngine;

public sealed class SyncTestGameState : IFSMState<GameManager>
{
    /// <summary>
    /// Batch size: Update sends this many snapshots and reports once the reply count equals it
    /// exactly.
    /// </summary>
    private const int MaxSends = 500;
    /// <summary>
    /// Holds the value returned by each Echo call, indexed by send number within the current batch.
    /// </summary>
    private readonly double[] SendTimes = new double[MaxSends];

    /// <summary>
    /// Set by the countdown handler; Update does nothing before then.
    /// </summary>
    private bool m_Updating;
    private int m_SyncsReceived;
    private double m_AvgTransmissionTime;
    private double m_MaxTransmissionTime;
    private int m_Sends;
    private int m_BadTransmissions;
    private double m_TotalDiff;
    /// <summary>
    /// m_Index numbers each snapshot sent, and m_ReceivedIndex is the index the next reply should
    /// carry. Neither is reset between batches, so they stay in step.
    /// </summary>
    private int m_Index;
    private int m_ReceivedIndex;
    private DateTime m_StartTime;

    public SyncTestGameState()
    {
    }

    public void Update()
    {
        if (this.m_Updating)
        {
            // The reply count is checked before sending, so a finished batch is reported once and
            // its counters are reset. The next frame then starts sending again from 0.
            if (this.m_SyncsReceived == SyncTestGameState.MaxSends)
            {
                Debug.Log("Average Transmission Time:" + this.m_AvgTransmissionTime);
                Debug.Log("Bad Transmissions:" + this.m_BadTransmissions);
                Debug.Log("Max Transmission Time:" + this.m_MaxTransmissionTime);
                Debug.Log("Total Diff:" + this.m_TotalDiff);
                // The interval is measured from the first send of the batch.
                Debug.Log("Interval Duration:" + (DateTime.UtcNow - this.m_StartTime).TotalMilliseconds);

                Debug.Log("Starting Echo");
                this.m_Sends = 0;
                this.m_AvgTransmissionTime = 0;
                this.m_SyncsReceived = 0;
                this.m_MaxTransmissionTime = 0;
                this.m_BadTransmissions = 0;
                this.m_TotalDiff = 0;
            }
            else if (this.m_Sends < SyncTestGameState.MaxSends)
            {
                var rigidbodies = NetworkRigidbodyManager.Instance.SerializeRigidbodies(false);
                // The index field lets the reply handler check arrival order.
                rigidbodies.AddField("index", this.m_Index++);
                this.SendTimes[this.m_Sends] = DarturnNet.Echo(rigidbodies);

                if (this.m_Sends == 0) {
                    this.m_StartTime = DateTime.UtcNow;
                }

                this.m_Sends++;
            }
        }
    }

    public void Enter()
    {
        if (GameManager.LogStates) { Debug.Log("SyncTestGameState::vEnter()"); }

        SocketManager.EchoResponseEvent += this.HandleEchoResponseEvent;

        if (SocketManager.Instance == null)
            new GameObject("SocketManager", typeof(SocketManager));

        // The bool passed to the setup callback is ignored; the level named under the stored level
        // key loads either way.
        SocketManager.Instance.SetupSocket(delegate (bool b) { GameManager.Instance.LoadLevel(DataStore.Get<string>("level"), Setup); }, null);
    }

    public void Exit(bool forced = false)
    {
        if (GameManager.LogStates) { Debug.Log("SyncTestGameState::vExit()"); }

        GameManager.CountdownOverEvent -= this.HandleCountdownOver;
        CameraTrack.InPlaceEvent -= this.HandleInPlaceEvent;

        SocketManager.EchoResponseEvent -= this.HandleEchoResponseEvent;

        if (forced) {
            return;
        }
    }

    private void Setup()
    {
        //Set up GameObject based on data in RoomState
        GameManager.Instance.Game = new global::Data.Game() {
            players = new System.Collections.Generic.List<global::Data.Player>() {
                new global::Data.Player {
                    id = User.Me.Uid,
                    name = User.Me.Name,
                    shooterId = User.Me.EquippedShooter.ShooterID,
                    status = "OK",
                    pict = User.Me.PictURL
                },
                new global::Data.Player {
                    id = ConfigData.DefaultBot.GetField("oid").str,
                    name = ConfigData.DefaultBot.GetField("name").str,
                    shooterId = ConfigData.DefaultBot.GetField("leadShooter").str,
                    status = "OK",
                    pict = ConfigData.DefaultBot.GetField("pict").str
                }
            }
        };

        GameManager.Instance.LoadFaces();

        //Load shooters
        for (var i = 0; i < GameManager.Instance.PlayerCount; i++)
        {
            // Remote shooters are looked up by the id in the game data; the local one is the
            // user's lead shooter instance.
            var remote = i != GameManager.Instance.LocalPlayer;
            var shooterData = remote ?
                ShooterData.GetShooterFromID(GameManager.Instance.Game.players[i].shooterId) : User.Me.GetLeadShooterInstance();
            var spawnPoint = i == 0 ?
                GameManager.Instance.PFData.SpawnPoint1 : GameManager.Instance.PFData.SpawnPoint2;
            var otherSpawnPoint = i != 0 ?
                GameManager.Instance.PFData.SpawnPoint1 : GameManager.Instance.PFData.SpawnPoint2;
            var shooter = ShooterLoader.LoadPlayfieldClosedShooter(
                shooterData, GameManager.Instance.PFData.transform.TransformPoint(spawnPoint), Quaternion.LookRotation(otherSpawnPoint - spawnPoint));
            GameManager.Instance.Players[i] = shooter.GetComponent<global::Player>();
            GameManager.Instance.Players[i].Initialize(remote, shooterData);
            GameManager.Instance.Players[i].LoadShadow();
        }

        GameManager.Instance.LocalPlayer = 0;
        // The countdown waits for the camera's in-place event, which follows the track camera
        // starting to play.
        CameraTrack.InPlaceEvent += this.HandleInPlaceEvent;
        GameManager.Instance.PlayBGM();
        CPlayField.Instance.TrackCam.Play();
    }

    private void Transition()
    {
        GameManager.CountdownOverEvent += this.HandleCountdownOver;

        GameManager.Instance.StartCountdown(3, false);
        GameManager.Instance.waitForTimeCo(0.75f, delegate() {
            CPlayField.Instance.ShowReadyGo();
        });
    }

    #region EventHandlers
    private void HandleCountdownOver()
    {
        GameManager.CountdownOverEvent -= this.HandleCountdownOver;
        // Slot 1 holds the default bot, and its collision is turned off before sending begins.
        GameManager.Instance.Players[1].SetCollision(false, null);
        NetworkRigidbodyManager.Instance.Sender = true;
        this.m_Updating = true;
        this.m_StartTime = DateTime.UtcNow;
        this.m_Sends = 0;
        Debug.Log("Starting Echo");
    }

    private void HandleInPlaceEvent()
    {
        CameraTrack.InPlaceEvent -= this.HandleInPlaceEvent;

        this.Transition();
    }

    private void HandleEchoResponseEvent(JSONObject state)
    {
        if (state == null) {
            Debug.LogError("Lost state object at ");
            return;
        }

        // Replies without a ct field are ignored entirely, including the counting and order
        // checks.
        if (state.GetField("ct") != null)
        {

            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var timestamp = DateTime.UtcNow;
            var curTimeInMs = (timestamp - epoch).TotalMilliseconds;
            var receiveTime = state.GetField("ct").n;

            // Current Unix milliseconds minus ct: now 1000500 and ct 1000200 give 300.
            var singleDiff = curTimeInMs - receiveTime;

            this.m_SyncsReceived++;
            // Running mean: replies of 100 and then 300 give (1*100 + 300)/2 = 200 after the
            // second.
            this.m_AvgTransmissionTime = ((this.m_SyncsReceived - 1) * this.m_AvgTransmissionTime + singleDiff) / this.m_SyncsReceived;
            this.m_MaxTransmissionTime = Math.Max(singleDiff, this.m_MaxTransmissionTime);
            this.m_TotalDiff += singleDiff;

            // A difference of 1000 or more counts as bad and is logged.
            if (singleDiff >= 1000)
            {
                this.m_BadTransmissions++;
                Debug.Log(curTimeInMs + " - " + receiveTime + " = " + singleDiff);
            }

            var index = (int)state.GetField("index").n;
            // A mismatch is only logged; the expected index still advances by one per reply,
            // whatever index arrived.
            if (index != this.m_ReceivedIndex)
            {
                Debug.LogError("OUT OF ORDER! (Expected:" + this.m_ReceivedIndex + ", Got: " + index + ")");
            }

            this.m_ReceivedIndex++;
        }
    }
    #endregion
}
