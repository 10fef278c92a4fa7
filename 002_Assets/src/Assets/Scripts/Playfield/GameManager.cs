/*
 * Runs one playfield match as a singleton component. Awake subscribes to static events from
 * darbles, players, shooter input, orthify and the socket manager, and creates a state machine.
 * Start reads the mode and any joined game from DataStore and starts the machine in the state that
 * mode needs. LoadLevel sizes the per-player arrays, imports the layout and calls PostInitialize,
 * which sets m_LevelLoaded; only after that does FixedUpdate tick the machine. Scores, knockouts,
 * shots, timers and skill-shot tallies are kept here and reported to the HUD and to the network.
 * CleanUp undoes the subscriptions, reports an unfinished match and destroys the component.
 */
using Data;
using StandaloneEditor;
using Ionic.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GameManager : MonoBehaviour {
    /// <summary>
    /// IsSolo covers the two MISSION modes and isMultiplayer covers MULTI_TURN and SYNCTEST. BOT
    /// belongs to neither, so the code that treats BOT as two-player checks it separately.
    /// </summary>
    public enum GameMode {
        MULTI_TURN,
        MISSION_TIMED,
        MISSION_PAR,
        BOT,
        SYNCTEST
    }
    /// <summary>
    /// Raised when the Countdown coroutine finishes. That happens when it reaches zero and also
    /// when StopCountdown clears m_TimerActive.
    /// </summary>
    public delegate void CountdownOver();
    public static event CountdownOver CountdownOverEvent;

    /// <summary>
    /// Raised from OnApplicationPause. msPaused is 0 when pausing and the time spent paused when
    /// resuming.
    /// </summary>
    public delegate void Paused( bool paused, long msPaused );
    public static event Paused PausedEvent;

    /// <summary>
    /// In seconds. FixedUpdate gathers the local player's points and spawns at most one floating
    /// score effect per interval, so a burst of knockouts shows as one summed number.
    /// </summary>
    private const float ScoreInterval = 0.5f;

    /// <summary>
    /// Set in Awake and never cleared. Event handlers read it as well as `this`.
    /// </summary>
    public static GameManager Instance{
        get;
        private set;
    }

    public static bool Bot = false;
    public string GameID = "";
    public bool Join = false;
    public int Cost = 0;
    public int TimeToBeat = 0;

    /// <summary>
    /// Index into Players and into Game.players. Initialize resets it to 0. DarbleKnockedOut
    /// credits points to this index.
    /// </summary>
    public int ActivePlayer;
    public Player[] Players;

    public Texture Player1Img;
    public Texture Player2Img;

    /// <summary>
    /// Sized to PlayerCount by Initialize. WinScoreDarbles and LoseScoreDarbles keep every entry at
    /// zero or above.
    /// </summary>
    public int[] Scores{get; private set;}
    /// <summary>
    /// A count of 3 for any player ends the match, both in CheckOver and in PlayerKnockedOut.
    /// UpdateHUD shows 3 minus this value as lives left.
    /// </summary>
    public int[] KnockOuts;
    public bool Forced = false;
    public int SecondsRemaining;
    public int SecondsElapsed;
    /// <summary>
    /// Grows by 5 for each shooter knockout in MISSION_TIMED while required darbles remain.
    /// </summary>
    public int SecondsLost;

    public int ShotsTaken;
    /// <summary>
    /// Lowered by one on each launch and on each knockout in MISSION_PAR, never below zero. Values
    /// above 99 are drawn as blank text.
    /// </summary>
    public int ShotsRemaining;
    public int Timeouts = 0;
    public bool ShowedTie;

    public Game Game;
    /// <summary>
    /// Filled from tagged objects in SetupLevel and extended through UpdateDarbles. Entries can
    /// become null after their objects are destroyed, so readers check each one.
    /// </summary>
    public List<GameObject> Darbles;
    public LevelData LevelData{ get; private set; }
    public GameMode Mode = GameMode.MISSION_PAR;
    public PlayfieldData PFData{ get; private set; }
    public int PlayerCount = 1;
    /// <summary>
    /// Stays -1 until something outside Awake sets it. GetLocalPlayer returns null while it is
    /// negative, and GetRemotePlayer then picks index 0.
    /// </summary>
    public int LocalPlayer = -1;
    public string Level = "";
    public bool PlayTestMode = false;
    public bool PurchaseWait = false;
    public bool PurchasePrompted = false;

    /// <summary>
    /// Holds the most recent turn start or turn end payload for this GameID. ApplyStoredState
    /// copies it into Scores and KnockOuts and then clears it, so each payload is applied once.
    /// </summary>
    private JSONObject m_StoredState;

    public static readonly bool LogStates = true;

    public bool CleaningUp{ get; private set; }

    private FiniteStateMachine<GameManager> m_FSM;
    private TextMesh m_TimerMesh;
    private bool m_TimerActive = false;
    /// <summary>
    /// Set by EndGame. Once set, CleanUp skips the leave report and HandleDarturnEnd ignores later
    /// surrenders.
    /// </summary>
    private bool m_GameEnded = false;
    private int m_MaxScore;
    /// <summary>
    /// Timestamp taken when the app pauses. OnApplicationPause subtracts it on resume.
    /// </summary>
    private double m_PauseMS = 0;
    public readonly List<SkillShotData.SkillShot> ScoredSkillShots = new List<SkillShotData.SkillShot>();
    /// <summary>
    /// Points the local player has scored since the last floating effect. FixedUpdate resets it to
    /// zero.
    /// </summary>
    private int m_RecentScored;
    private float m_ScoreElapsed;
    private bool m_LevelLoaded = false;
    /// <summary>
    /// This field and the next three are tallies for the current shot. ResetSkillShot clears them,
    /// the knockout handlers fill them and CheckSkillShot matches them against SkillShotData.
    /// </summary>
    private bool m_RivalScored = false;
    private uint m_DarblesScored = 0;
    private bool m_WasCombo = false;
    private uint m_ScoredStoredBanks = 0;

    /// <summary>
    /// Number of socket errors handled since the last successful reconnect. Once it reaches 3,
    /// HandleSocketError stops retrying and bails out.
    /// </summary>
    private int m_SocketReconnectCount;
    private ToastPopup m_ReconnectPopup;
    /// <summary>
    /// Milliseconds left for the rival to reconnect. HandleRivalReconnectTimer counts it down in
    /// steps of 100.
    /// </summary>
    private long m_ReconnectTimeout;
    /// <summary>
    /// The running countdown coroutine, kept so a new disconnect or a reconnect can stop it.
    /// </summary>
    private Coroutine m_RivalReconnectRoutine;

    // ---------------------------------------------------------------------------
    // Init
    // ---------------------------------------------------------------------------

    public void Awake(){
        // Set before subscribing, because the handlers use Instance.
        Instance = this;
        // Every subscription here has a matching removal in CleanUp. The events are static, so a
        // missing removal would keep calling into a destroyed manager.
        Player.KnockedOutEvent += PlayerKnockedOut;
        Darble.KnockedOutEvent += DarbleKnockedOut;
        SocketManager.DarturnTurnStartResponseEvent += HandleDarturnTurnStartResponse;
        SocketManager.DarturnTurnEndResponseEvent += HandleDarturnTurnEndResponse;
        SocketManager.DarturnEndResponseEvent += HandleDarturnEnd;
        Orthify.OnOrthify += HandleOrthification;
        ShooterInput.ShooterLaunchedEvent += ShooterLaunched;
        SocketManager.SocketErrorEvent += HandleSocketError;
        SocketManager.DarturnRivalDisconnectedEvent += HandleRivalDisconnectedEvent;
        SocketManager.DarturnRivalReconnectedEvent += HandleRivalReconnectedEvent;

        // The machine is only created here. Start initializes it, because the start state depends
        // on Mode and PlayTestMode, which are not known until then.
        m_FSM = new FiniteStateMachine<GameManager>();
        LocalPlayer = -1;
    }

    private void Start(){
        DataStore.Add( "buildmode", NetworkManager.BuildMode );

        // Must run before StateForGameMode. In the editor it sets PlayTestMode, which decides the
        // BOT start state.
        CheckEditorLoad();

        // A stored game means this match joins an existing one. The entry is removed so a later
        // scene does not join it again.
        Game? game = DataStore.Get<Game?>( "game" );

        if( game != null ){
            GameID = game.Value.id;
            Join = true;
            DataStore.Remove( "game" );
        }

        // The inspector value of Mode is the fallback when DataStore holds no game mode.
        Mode = DataStore.Get<GameMode>( "gamemode", Mode );
        m_FSM.Initialize( StateForGameMode( Mode ) );
    }

    private void FixedUpdate(){
        // Nothing runs until PostInitialize. Before that, Players, Darbles and PFData may not be
        // ready for the states.
        if( !m_LevelLoaded ){
            return;
        }

        // The state machine is frozen while a purchase is pending, but the score-effect timer
        // below keeps running.
        if( !PurchaseWait ){
            m_FSM.Update();
        }

        // With a 0.02 s fixed step, about 25 steps pass before the interval is reached.
        m_ScoreElapsed += Time.fixedDeltaTime;

        if( m_ScoreElapsed >= ScoreInterval ){
            m_ScoreElapsed = 0;

            if( m_RecentScored > 0 ){
                GameObject scoreEffect = GameObject.Instantiate( Resources.Load<GameObject>( "Prefabs/Playfield/ScoreEffect" ) );
                scoreEffect.GetComponent<ScoreEffect>().Initialize( m_RecentScored );
                // m_RecentScored only grows for the LocalPlayer index, so the effect appears above
                // the local player's shooter.
                scoreEffect.transform.position = Players[LocalPlayer].transform.position + Vector3.up;
                m_RecentScored = 0;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Update
    // ---------------------------------------------------------------------------
    
    private void Update(){}

    // ---------------------------------------------------------------------------
    // Cleanup
    // ---------------------------------------------------------------------------

    private void OnDestroy(){
        // CleanUp returns early if it has already run. This matters because CleanUp ends with
        // Destroy(this), which brings the code back here.
        CleanUp();
    }

    // ---------------------------------------------------------------------------

    private void OnApplicationPause( bool paused ){
        // Pausing only records the time and reports 0. Resuming reports the difference: a pause at
        // stamp 1000 and a resume at 4500 sends 3500.
        long pauseTime = 0;

        if( paused ){
            m_PauseMS = DateTimeExtensions.TimeStamp();
        }else{
            pauseTime = (long)(DateTimeExtensions.TimeStamp() - m_PauseMS);
        }

        // Portrait orientation is forced again on both pause and resume.
        Screen.orientation = ScreenOrientation.Portrait;

        if( PausedEvent != null ){
            PausedEvent( paused, pauseTime );
        }
    }

    // ---------------------------------------------------------------------------
    // Interface
    // ---------------------------------------------------------------------------

    public void ChangeState( IFSMState<GameManager> p_State ){
        m_FSM.ChangeState( p_State );
    }

    /// <summary>
    /// LevelData comes from the level ID in normal play, or from the "levelLoad" JSON in the
    /// multifield editor. In any other playtest case it stays unchanged and an error is logged.
    /// Player count and arrays are set up before PostInitialize, because SetupLevel calls
    /// UpdateHUD, which reads Scores. If LevelData or the layout is missing, an error popup
    /// appears, `loaded` is never called and m_LevelLoaded stays false.
    /// </summary>
    public void LoadLevel( string level, Callback loaded = null ){
        // Interpret based on playtest...
        if( !PlayTestMode ){
            Level = level;
            LevelData = MultifieldData.GetLevelFromID( Level );

            CrittercismManager.LeaveBreadcrumb( "Playfield (Mode): " + Mode );
            CrittercismManager.LeaveBreadcrumb( "Playfield (Level): " + level );

        }else if( EditorTools.IsMultifieldEditor ){
            LevelData = new MultifieldData();
            LevelData.Initialize( DataStore.Get<JSONObject>( "levelLoad" ) );
        }else{
            Debug.LogError( "PlayTestMode is TRUE but StandaloneEditor.EditorTools.IsSolofieldEditor/IsMultifieldEditor are FALSE." );
        }

        SetupPlayerInfo();
        Initialize();

        if( !PlayTestMode ){
            if( LevelData == null ){
                UnityEngine.Debug.LogError( "GameManager.InstantiateLevel() -> LevelData for Level \"" + Level + "\" is null." );
                PopupManager.SpawnError( "unrecoverableError",
                                         LevelSelect.GoToLobby,
                                         2, "levelData == NULL" );
                return;
            }

            // The layout arrives through a callback, so PFData and PostInitialize are set up only
            // when it comes back.
            LevelData.GetLayout( ( JSONObject layout ) => {
                if( layout == null ){
                    UnityEngine.Debug.LogError( "GameManager.InstantiateLevel() -> Layout for Level \"" + Level + "\" is null." );
                    PopupManager.SpawnError( "unrecoverableError",
                                             LevelSelect.GoToLobby,
                                             2, "layout == NULL" );
                    return;
                }

                if( PFData != null ){
                    // Destroys an earlier import, such as one from CheckEditorLoad, so two
                    // playfields never coexist.
                    Destroy( PFData );
                }

                PFData = Importer.ImportPlayfield( layout, true );

                PostInitialize();

                if( loaded != null ){
                    loaded();
                }
            } );
        }else{
            // In playtest the playfield is expected to be imported already, as CheckEditorLoad
            // does in the editor.
            PostInitialize();
            
            if( loaded != null ){
                loaded();
            }
        }
    }

    // ---------------------------------------------------------------------------

    public void StartCountdown( int seconds, bool show = true ){
        // With show false the text is left alone, but SecondsRemaining still counts down and
        // CountdownOverEvent still fires.
        m_TimerActive = true;
        SecondsRemaining = seconds;
        StartCoroutine( Countdown( show ) );
    }

    public void SetShots( int shots ){
        ShotsRemaining = shots;

        // Uses m_TimerMesh, which SetupLevel assigns only in solo modes.
        if( shots <= 99 ){
            m_TimerMesh.text = ShotsRemaining.ToString();
        }else{
            m_TimerMesh.text = "";
        }
    }

    public void StopCountdown(){
        // The coroutine sees this only after its current one-second wait. It then writes the final
        // text and raises CountdownOverEvent.
        m_TimerActive = false;
    }

    // ---------------------------------------------------------------------------

    public void StartTimer(){
        // Counts up from 0 in whole seconds into SecondsElapsed and the solo timer text until
        // StopTimer.
        m_TimerActive = true;
        SecondsElapsed = 0;
        StartCoroutine( Countup() );
    }

    public void StopTimer(){
        m_TimerActive = false;
    }

    public void PostInitialize(){
        // SetupLevel runs before the flag is set, so the first FixedUpdate tick already sees
        // Darbles and the UI in place.
        SetupLevel();
        m_LevelLoaded = true;
    }

    // ---------------------------------------------------------------------------

    public void SetTimerText( string value ){
        if( m_TimerMesh != null ){
            m_TimerMesh.text = value;
        }
    }

    public bool isMultiplayer(){
        return Mode == GameMode.MULTI_TURN
            || Mode == GameMode.SYNCTEST;
    }

    public bool IsSolo(){
        return Mode == GameMode.MISSION_PAR
            || Mode == GameMode.MISSION_TIMED;
    }

    /// <summary>
    /// Compares by reference. Returns -1 when Players is null or the player is not in it.
    /// </summary>
    public int GetPlayerIndex( Player player ){
        if( Players == null ){
            return -1;
        }

        for( int i = 0; i < Players.Length; ++i ){
            if( Players[i] == player ){
                return i;
            }
        }

        return -1;
    }

    public Player GetRivalPlayer( Player player ){
        if( IsSolo() ){
            return null;
        }

        int index = GetPlayerIndex( player );

        if( Players == null || index < 0 || index >= Players.Length ){
            return null;
        }

        // Takes the next index and wraps around. With two players, index 1 gives (1+1)%2 = 0.
        return Players[( index + 1 ) % Players.Length];
    }

    public Player GetActivePlayer(){
        if( Players == null || ActivePlayer < 0 || ActivePlayer >= Players.Length ){
            return null;
        }
        return Players[ActivePlayer];
    }

    public Player GetLocalPlayer(){
        if( Players == null || Players.Length <= LocalPlayer || LocalPlayer < 0 ){
            return null;
        }

        return Players[LocalPlayer];
    }

    public Player GetRemotePlayer(){
        // Assumes two players. A LocalPlayer of 0 gives 1, and any other value, including -1,
        // gives 0.
        int remote = LocalPlayer == 0 ? 1 : 0;
        if( Players == null || Players.Length <= remote || remote < 0 ){
            return null;
        }

        return Players[remote];
    }

    // ---------------------------------------------------------------------------

    public void CleanUp(){
        // Guard against running twice. OnDestroy calls this again after the Destroy(this) at the
        // end.
        if( CleaningUp ){
            return;
        }

        Debug.Log("OrderProcessed:" + NetworkRigidbodyManager.Instance.GetReceivedOrder() );
        Debug.Log( "Started GameManager cleanup!" );

        // Removed before anything else so a later scene does not read this match's link.
        DataStore.Remove( "linked_match" );

        CleaningUp = true;

        SocketManager.SocketErrorEvent -= HandleSocketError;
        SocketManager.DarturnRivalDisconnectedEvent -= HandleRivalDisconnectedEvent;
        SocketManager.DarturnRivalReconnectedEvent -= HandleRivalReconnectedEvent;
        SocketManager.DarturnTurnStartResponseEvent -= HandleDarturnTurnStartResponse;
        SocketManager.DarturnTurnEndResponseEvent -= HandleDarturnTurnEndResponse;
        SocketManager.DarturnEndResponseEvent -= HandleDarturnEnd;
        Darble.KnockedOutEvent -= DarbleKnockedOut;
        Player.KnockedOutEvent -= PlayerKnockedOut;
        Orthify.OnOrthify -= HandleOrthification;
        ShooterInput.ShooterLaunchedEvent -= ShooterLaunched;

        // Only a match that is not a playtest and has not ended is reported as abandoned.
        // MULTI_TURN sends a leave through SendLeft. BOT sends both scores, knockouts and player
        // IDs, plus the active player's ID. Other modes send nothing.
        if( !PlayTestMode && !m_GameEnded ){
            switch( Mode ){
                case GameMode.MULTI_TURN:
                    SendLeft();
                    break;
                case GameMode.BOT:
                    DarbotNet.End( Instance.GameID,
                                   Instance.Scores[0],
                                   Instance.Scores[1],
                                   Instance.KnockOuts[0],
                                   Instance.KnockOuts[1],
                                   Instance.Game.players[0].id,
                                   Instance.Game.players[1].id,
                                   Instance.Game.players[Instance.ActivePlayer].id,
                                   true,
                                   null );
                    break;
            }
        }

        // Runs after the report above, because setting m_GameEnded first would have no effect on
        // it but would mark the match as over.
        EndGame();

        if( m_FSM != null ){
            m_FSM.ForceExit();
        }

        // Only MULTI_TURN and SYNCTEST close the socket. BOT and solo modes leave it open.
        if( isMultiplayer() && SocketManager.Instance ){
            SocketManager.Instance.CloseSocket( false, false );
        }
           
        // Base music resumes unless the top of the scene history is "EndGame". It is also skipped
        // when the transition manager is not awake or the history is empty.
        if( Singleton<LevelTransitionManager>.IsAwake
        &&  Singleton<LevelTransitionManager>.Instance.SceneHistory.Count > 0
        &&  Singleton<LevelTransitionManager>.Instance.SceneHistory.Peek() != "EndGame" ){
                SoundManager.PlayBaseMusic();
        }

        // Removes only this component. OnDestroy then calls CleanUp again, which returns at once
        // because CleaningUp is set.
        Destroy(this);
    }

    public void EndGame(){
        // Only the scoring events are dropped here. Socket and turn events stay subscribed until
        // CleanUp. Removing a handler that is not subscribed does nothing, so calling this twice
        // is harmless.
        Darble.KnockedOutEvent -= DarbleKnockedOut;
        Player.KnockedOutEvent -= PlayerKnockedOut;

        m_GameEnded = true;

        if( CPlayField.Instance ){
            CPlayField.Instance.HideBackButton();
            CPlayField.Instance.StopLowTimeLoop();
            CPlayField.Instance.StopHeartBeatLoop();
        }
    }

    public bool GameOver(){
        return m_GameEnded;
    }

    public void PlayBGM(){
        SoundManager.Music music = SoundManager.Music.Mission;

        // MULTI_TURN and BOT get battle music. Both mission modes and SYNCTEST get mission music.
        if( Mode == GameMode.MULTI_TURN || Mode == GameMode.BOT ){
            music = SoundManager.Music.Battle;
        }

        SoundManager.PlayMusic( music, true, 0.5f );
    }

    public void LoadFaces(){
        if( PFData == null ){
            Debug.LogError( "PFData was NULL when calling GameManager.LoadFaces()" );
            return;
        }

        // Player 0 uses MultiPlayer1 and every other index uses MultiPlayer2. Game.players must
        // hold at least PlayerCount entries.
        for( int i = 0; i < PlayerCount; ++i ){
            Data.Player player = Game.players[i];
            PlayfieldPortraitUI portrait = ( i == 0 ) ? PFData.MultiPlayer1 : PFData.MultiPlayer2;

            if( portrait == null ){
                Debug.LogError( "No portrait UI could be found for player " + i );
                continue;
            }

            if( string.IsNullOrEmpty( player.pict ) ){
                portrait.UpdateSprite(null);
            }else{
                // The download finishes later. The callback builds a sprite from the whole texture
                // with a centred pivot.
                AssetCacheManager.DownloadAndCacheImage( player.pict, ( pict ) => {
                    portrait.UpdateSprite( Sprite.Create( 
                                            pict, 
                                            new Rect( 0f, 0f, pict.width, pict.height ), 
                                            new Vector2( 0.5f, 0.5f ) ) );
                } );
            }

            // Shows the text before the first '@' or space, so "player one" becomes "player".
            portrait.UpdateName( player.name.Split( '@', ' ' )[0] );

            // The portrait shows the special at the shooter's SpecialIndex. An unknown shooter ID
            // clears it.
            ShooterData shooter = ShooterData.GetShooterFromID( player.shooterId );

            if( shooter == null ){
                portrait.UpdateSuper( null );
            }else{
                portrait.UpdateSuper( Special.SpecialList[ shooter.SpecialIndex ] );
            }
        }
    }

    /// <summary>
    /// 1.0 or more stops the low-time loop, 0.75 up to 1.0 starts it, and lower values leave it as
    /// it is. SetupLevel passes 2, which takes the stop branch.
    /// </summary>
    public void SetClock( int playerIndex, float percentage ){
        if( PFData == null ){
            return;
        }

        PlayfieldPortraitUI portrait = ( playerIndex == 0 ) ? PFData.MultiPlayer1 : PFData.MultiPlayer2;
        if( portrait != null ){
            portrait.UpdateTimer( percentage );
        }

        if( CPlayField.Instance ){
            if( percentage >= 1.0f ){
                CPlayField.Instance.StopLowTimeLoop();
            }else if( percentage >= 0.75f ){
                CPlayField.Instance.PlayLowTimeLoop();
            }
        }
    }

    public void UpdateHUD(){
        // Solo modes have no multiplayer HUD, so there is nothing to update.
        if( IsSolo() ){
            return;
        }

        if( CPlayField.Instance == null 
        ||  CPlayField.Instance.HUD == null ){
            Debug.LogError( "There should be a HUD, but there wasn't!" );
            return;
        }

        for( int i = 0; i < PlayerCount; ++i ){
            if( i == GetPlayerIndex( GetLocalPlayer() ) ){
                // Lives shown are 3 minus knockouts: one knockout shows 2.
                CPlayField.Instance.HUD.UpdateLocal( (uint)Scores[i], (uint)(3 - KnockOuts[i]) );
            }else{
                CPlayField.Instance.HUD.UpdateRemote( (uint)Scores[i], (uint)(3 - KnockOuts[i]) );
            }
        }

        if( Scores == null || Scores.Length < 2 || LocalPlayer < 0 ){ return; }

        int localIndex = LocalPlayer;
        // Flipping the low bit gives the other slot: 0 becomes 1 and 1 becomes 0.
        int remoteIndex = 1 ^ localIndex;

        PlayfieldHUD hud = CPlayField.Instance.HUD;

        // With one darble left, both lead glows are hidden. The locked-win glow goes to whoever is
        // ahead, and both conditions hold on a tie, so both sides light up then.
        if( DarblesRemaining() == 1 ){
            hud.LocalLeadGlow.Widget.alpha = 0f;
            hud.RemoteLeadGlow.Widget.alpha = 0f;

            if( Scores[localIndex] >= Scores[remoteIndex] ){
                hud.LocalLockedWinGlow.enabled = true;
                hud.LocalLeadGlow.enabled = true;
                hud.LocalLifeGlow._gameobject.SetActive( false );
            }
            if( Scores[localIndex] <= Scores[remoteIndex] ){
                hud.RemoteLockedWinGlow.enabled = true;
                hud.RemoteLeadGlow.enabled = true;
                hud.RemoteLifeGlow._gameobject.SetActive( false );
            }
        }else if( DarblesRemaining() > 1
        ){
            // Once the one-darble branch has enabled a lead glow, this branch leaves the HUD
            // alone.
            if( hud.LocalLeadGlow.enabled || hud.RemoteLeadGlow.enabled ){
                return;
            }         

            // Adds the number of darbles left, not their values. With local 2, remote 7 and 4
            // left, 6 < 7 marks the local side as losing.
            int localMax = Scores[localIndex] + DarblesRemaining();
            int remoteMax = Scores[remoteIndex] + DarblesRemaining();

            if( localMax < Scores[remoteIndex] ){
                hud.LocalScore.color = hud.LosingLabelColor;
                hud.RemoteLeadGlow.Widget.alpha = 1f;
                hud.RemoteLifeGlow._gameobject.SetActive( false );
            }else if( remoteMax < Scores[localIndex] ){
                hud.RemoteScore.color = hud.LosingLabelColor;
                hud.LocalLeadGlow.Widget.alpha = 1f;
                hud.LocalLifeGlow._gameobject.SetActive( false );
            }
        }
    }

    public void WinScoreDarbles( int playerIndex, int amount ){
        if( CPlayField.Instance != null ){
            // The destroy sound plays only while a playfield instance exists.
            SoundManager.PlaySound( SoundManager.Sound.DarbleDestroy );
        }

        // Player Scored
        if( Scores != null && playerIndex >= 0 && playerIndex < Scores.Length ){
            // Clamped at zero, so a negative amount can lower a score but never below 0.
            Scores[playerIndex] = Mathf.Max( Scores[playerIndex] + amount, 0 );
        }

        UpdateHUD();

        // Floating Score Text Effect when shooter darbles go in
        if( playerIndex == LocalPlayer ){
            m_RecentScored += amount;
        }

        // The per-shot total that CheckSkillShot compares with the table. ResetSkillShot clears
        // it.
        m_DarblesScored += (uint)amount;
    }

    public void LoseScoreDarbles( int playerIndex, int amount ){
        // Player Loses Score
        if( Scores != null && playerIndex >= 0 && playerIndex < Scores.Length ){
            // Clamped: a score of 3 losing 5 becomes 0.
            Scores[playerIndex] = Mathf.Max( Scores[playerIndex] - amount, 0 );
        }

        UpdateHUD();
    }


    public void ApplyStoredState() {
        if( m_StoredState == null ) { return; }

        Debug.Log( "GameManager.ApplyStoredState()" );

        // State
        JSONObject players = m_StoredState.Get("players", JSONObject.nullJO);

        if( players.IsNull || Game.players == null ) { return; }    // ASSERT

        for( int i = 0; i < Game.players.Count; ++i ) {
            // Each player's entry is found by ID under "players". A missing entry gives an empty
            // object, so Get returns the current value and leaves it unchanged.
            JSONObject playerResult = players.Get(Game.players[i].id, JSONObject.obj);
            if( Scores != null && Scores.Length > 0) {
                Scores[i] = playerResult.Get( "score", Scores[i] );
            }
            if( KnockOuts != null && KnockOuts.Length > 0) { 
                KnockOuts[i] = playerResult.Get( "knockouts", KnockOuts[i] );
            }
        }

        UpdateHUD();
        m_StoredState = null;
    }

    /// <summary>
    /// True when no remaining darble has Required set. A null list, or one with only destroyed or
    /// non-required darbles, also counts as cleared.
    /// </summary>
    public bool CyvavelCleared(){
        if( Darbles != null ){
            foreach( GameObject darbleObject in Darbles ){
                if( darbleObject != null ){
                    Darble darbleScript = darbleObject.GetComponent<Darble>();
                    if( darbleScript != null && darbleScript.Required ){
                        return false;
                    }
                }
            }
        }
        
        return true;
    }

    public bool CheckOver(){
        // Over when any player reaches 3 knockouts, or when required darbles are cleared and the
        // game is solo or not tied. At 4 to 4 with everything cleared, play continues.
        return KnockOuts[0] >= 3 
        || ( KnockOuts.Length > 1 && KnockOuts[1] >= 3 )
        || (CyvavelCleared() && (Scores.Length == 1 || !IsTied() ) ); 
    }

    public bool IsActivePlayer(){
        return ActivePlayer == LocalPlayer;
    }

    public bool IsTied(){
        // Reads slots 0 and 1. CheckOver only calls it after the Scores.Length == 1 test fails.
        return Scores[0] == Scores[1];
    }

    public void UpdateDarbles( List<GameObject> darbles ){
        int max = 0;
        foreach( var darbleObject in darbles ){
            darbleObject.transform.rotation = UnityEngine.Random.rotation;
            max += darbleObject.GetComponent<Darble>().Value;
        }
        Darbles.AddRange( darbles );
        m_MaxScore = max;
    }

    /// <summary>
    /// Adds the darble's value to the running maximum and gives it a random starting rotation, as
    /// SetupLevel does.
    /// </summary>
    public void UpdateDarbles( Darble darble ){
        darble.transform.rotation = UnityEngine.Random.rotation;
        m_MaxScore += darble.Value;
        Darbles.Add( darble.gameObject );
    }

    /// <summary>
    /// Counts darbles that still exist and are unscored, regardless of their point values.
    /// </summary>
    public int DarblesRemaining(){
       int remaining = 0;

       if( Darbles != null ){
           foreach( GameObject darble in Darbles ){
               if( darble != null 
               &&  darble.GetComponent<Darble>() != null
               && !darble.GetComponent<Darble>().IsScored ){
                    remaining++;
               }
           }
       }
       return remaining;
    }

    /// <summary>
    /// The callback runs after `sec` seconds on this component's coroutine, so it does not run if
    /// the component is destroyed first.
    /// </summary>
    public void waitForTimeCo( float sec, Callback val ){
        StartCoroutine( waitForTime( sec, () => {
            val();
        } ) );
    }

    public static IEnumerator waitForTime( float sec, Callback val ){
        yield return new WaitForSeconds( sec );
        val();
    }

    public void ForceGameOver(){
        // Only sets the flag. Other code has to read Forced to act on it.
        Forced = true;
    }

    // ---------------------------------------------------------------------------
    // Private Implementation
    // ---------------------------------------------------------------------------

    private void Initialize(){
        ActivePlayer = 0;
        // Fresh arrays every load. Scores and knockouts start at 0, and Players slots stay null
        // until filled.
        Players = new Player[PlayerCount];
        Scores = new int[PlayerCount];
        KnockOuts = new int[PlayerCount];
    }

    private void SetupPlayerInfo(){
        if( isMultiplayer() || Mode == GameMode.BOT ){
            // BOT counts as two-player here even though isMultiplayer excludes it.
            PlayerCount = 2;
        }else{
            PlayerCount = 1;
        }
    }

    private void SetupLevel(){
        // Setup UI
        if( isMultiplayer() || Mode == GameMode.BOT ){
            // Two-player modes hide the solo UI and fill both clocks. Solo modes hide the
            // multiplayer UI and cache the timer text.
            if( PFData.SoloUI != null ){
                PFData.SoloUI.gameObject.SetActive( false );
            }

            int playerCount = PlayerCount;
            for( int i = 0; i < playerCount; ++i ){
                SetClock( i, 2f );
            }
        }else{
            if( PFData.MultiUI != null ){
                PFData.MultiUI.gameObject.SetActive( false );
            }
            // This TextMesh is the one target for the countdown, the count-up and the shots
            // display.
            m_TimerMesh = PFData.SoloTimer.GetComponent<TextMesh>();

            if( m_TimerMesh != null ){
                m_TimerMesh.text = "";
                MeshRenderer mesh = m_TimerMesh.GetComponent<MeshRenderer>();
                if( mesh != null ){
                    mesh.sortingLayerName = "Floor";
                }
            }
        }

        // Setup Darblet info
        m_MaxScore = 0;
        Darbles = new List<GameObject>( GameObject.FindGameObjectsWithTag("Darble") );
        // Walks backward so RemoveAt does not shift entries that have not been visited yet.
        // Removing index 5 of 8 leaves 0 to 4 still to check.
        for( int i = (Darbles.Count - 1); i >= 0; --i ){
            GameObject darbleObject = Darbles[i];
            if( darbleObject == null ){
                Debug.LogError( "GameManager::SetUpLevel() -> Removing null Darble in playfield: " + LevelData.ItemId );
                Darbles.RemoveAt( i );
                continue;
            }

            darbleObject.transform.rotation = UnityEngine.Random.rotation;
            Darble darbleScript = darbleObject.GetComponent<Darble>();

            if( darbleScript == null ){
                Debug.LogError( "GameManager::SetUpLevel() -> Destroying Darble without Darble component attached in playfield: " + LevelData.ItemId );
                Darbles.RemoveAt( i );
                // An object tagged "Darble" without a Darble component is destroyed, not just
                // dropped from the list.
                Destroy( darbleObject );
                continue;
            }

            m_MaxScore += darbleScript.Value;
        }

        UpdateHUD();
    }

    private IFSMState<GameManager> StateForGameMode( GameMode gameMode ){
        switch( gameMode ){
            case GameMode.MULTI_TURN:
            case GameMode.MISSION_TIMED:
            case GameMode.MISSION_PAR:
            // MULTI_TURN, both missions and any unknown mode share StartGameState. Only BOT
            // depends on PlayTestMode.
            default:
                return new StartGameState();
            case GameMode.BOT:
                if( PlayTestMode ){
                    return new PlaytestBotStartGameState();
                }else{
                    return new BotStartGameState();
                }
            case GameMode.SYNCTEST:
                return new SyncTestGameState();
        }
    }

    // ---------------------------------------------------------------------------
    // Coroutines
    // ---------------------------------------------------------------------------
    private IEnumerator Countdown( bool show ){
        // With 3 seconds and show true, it shows 3, 2 and 1 one second apart. It then shows 0
        // after the loop and raises the event.
        while( SecondsRemaining > 0 && m_TimerActive )
        {
            if( show ){
                m_TimerMesh.text = SecondsRemaining.ToString();
            }
            yield return new WaitForSeconds( 1 );
            SecondsRemaining--;
        }

        if( show ){
            m_TimerMesh.text = SecondsRemaining.ToString();
        }

        if( CountdownOverEvent != null ){
            CountdownOverEvent.Invoke();
        }
    }

    private IEnumerator Countup(){
        // Shows 0 first and adds one per second. After StopTimer it writes the final count once.
        while( m_TimerActive )
        {
            m_TimerMesh.text = SecondsElapsed.ToString();
            yield return new WaitForSeconds( 1 );
            SecondsElapsed++;
        }

        m_TimerMesh.text = SecondsElapsed.ToString();
    }

    public void SendLeft(){
        // Reports nothing without a GameID, two players and two scores. Otherwise it sends both
        // sides' scores and knockouts in Game.players order.
        if( string.IsNullOrEmpty( GameID ) ){
            return;
        }
        if( Game.players == null || Game.players.Count < 2 ) { 
            return; 
        }

        if( Scores == null || Scores.Length < 2 ) { 
            return; 
        }

        DarturnNet.DarturnEnd( GameID, 
                               Game.players[0].id, 
                               Scores[0], 
                               KnockOuts[0],
                               Game.players[1].id,
                               Scores[1],
                               KnockOuts[1],
                               true );
    }

    public void ResetSkillShot(){
        // Call before a shot so CheckSkillShot sees only that shot's tallies. Combo batons are
        // cleared on every darble and player, and players start counting banks again.
        m_DarblesScored = 0;
        m_RivalScored = false;
        m_WasCombo = false;
        m_ScoredStoredBanks = 0;

        Darbles.ForEach( ( GameObject darbleGO ) => {
            if( darbleGO != null ){
                Darble d = (Darble)darbleGO.GetComponent( typeof( Darble ) );
                if( d != null ){
                    d.ComboBaton = 0;
                    d.HadComboBaton = false;
                }
            }
        } );

        for( int i = 0; i < Players.Length; ++i ){
            Players[i].ComboBaton = 0;
            Players[i].HadComboBaton = false;
            Players[i].Banks = 0;
            Players[i].CountingBanks = true;
        }
    }

    public void CheckSkillShot( bool active ){
        // Banks are capped at 4 before matching, so 6 stored banks match a table entry of 4.
        if( m_ScoredStoredBanks > 4 ){
            m_ScoredStoredBanks = 4;
        }

        SkillShotData.SkillShot skillShot = new SkillShotData.SkillShot();

        bool found = false;
        for( int ss = 0; ss < SkillShotData.SkillShots.Length; ++ss ){
            // The first table entry wins. Darbles scored and the rival flag must match exactly. A
            // Banks value of 0 accepts any bank count, and an entry without Combo accepts either
            // combo state.
            if( SkillShotData.SkillShots[ss].DarblesScored == m_DarblesScored
            &&  SkillShotData.SkillShots[ss].RivalScored == m_RivalScored ){
               if( SkillShotData.SkillShots[ss].Banks == m_ScoredStoredBanks
               ||  SkillShotData.SkillShots[ss].Banks == 0 ){
                   if( SkillShotData.SkillShots[ss].Combo == m_WasCombo
                   || !SkillShotData.SkillShots[ss].Combo ){
                        skillShot = SkillShotData.SkillShots[ss];
                        found = true;
                        break;
                   }
               }
            }
        }

        if( found ){
            //SKILL SHOT PARTICLE EFFECT
            Debug.Log( "SKILL SHOT:" + skillShot.ItemID );
            // The effect prefab is named by ItemID and spawns even when active is false. Only an
            // active shot is recorded, reported and rewarded.
            GameObject.Instantiate( Resources.Load<GameObject>( "Prefabs/Playfield/skillshots/" + skillShot.ItemID ) );

            if( active ){
                ScoredSkillShots.Add( skillShot );
                DarbotNet.SkillShotMade( skillShot.ItemID );

                if( skillShot.DarblesRewarded > 0 ){
                    StartCoroutine( WaitAndFloat( skillShot.DarblesRewarded ) );
                }
            }
        }
    }

    private IEnumerator WaitAndFloat( uint score ){
        // Waits 1.5 s so the reward number appears after the skill shot effect.
        yield return new WaitForSeconds( 1.5f );

        GameObject scoreEffect = GameObject.Instantiate( Resources.Load<GameObject>( "Prefabs/Playfield/SkillShotScoreEffect" ) );
        scoreEffect.GetComponent<SkillShotScoreEffect>().Initialize( score );
        scoreEffect.transform.position = Players[LocalPlayer].transform.position + Vector3.up;
    }

    // ---------------------------------------------------------------------------
    // Private
    // ---------------------------------------------------------------------------

    private void CheckEditorLoad(){
        // Only in the editor: the playfield is imported straight from "levelLoad", and playtest
        // mode is switched on before Start picks a state.
        if( EditorTools.IsInEditor() ){
            if( PFData != null ){
                Destroy( PFData );
            }

            PlayTestMode = true;
            PFData = Importer.ImportPlayfield( DataStore.Get<JSONObject>( "levelLoad" ), true );
        }
    }

    // ---------------------------------------------------------------------------
    // Evemts
    // ---------------------------------------------------------------------------

    private void DarbleKnockedOut( Darble sender ){
        // Points go to the active player. The combo flag and stored banks are overwritten on each
        // knockout, so the last darble knocked out decides them.
        WinScoreDarbles( ActivePlayer, sender.Value );

        m_WasCombo = sender.ComboBaton > 2;
        m_ScoredStoredBanks = sender.StoredBanks;

        if( sender != null && isMultiplayer() ){
            string playerId = Game.players[ActivePlayer].id;
            CrittercismManager.LeaveBreadcrumb( "Player: " + playerId + " knocked out: " + sender.GetType().Name + " with shooter: " + GetActivePlayer().m_Shooter.ItemId );
            Debug.Log( "Player: " + playerId + " knocked out: " + sender.GetType().Name + " with shooter: " + GetActivePlayer().m_Shooter.ItemId );
        }
    }

    private void PlayerKnockedOut( Player sender ){
        // Knocking out a shooter other than the active one counts as a rival score for skill-shot
        // matching.
        if( sender != GetActivePlayer() ){
            m_RivalScored = true;
            m_WasCombo = sender.ComboBaton > 2;
            m_ScoredStoredBanks = sender.StoredBanks;
        }

        SoundManager.PlaySound( SoundManager.Sound.ShooterDestroy );

        // Two-player modes (including BOT) count the knockout, and 3 forces game over. Solo modes
        // skip to the penalties below.
        if( isMultiplayer() || Mode == GameMode.BOT ){
            int player = -1;
            for( int i = 0; i < Players.Length; ++i ){
                if( Players[i] == sender ){
                    player = i;
                }
            }

            if( player >= 0 && player < KnockOuts.Length ){
                KnockOuts[player]++;
            }

            UpdateHUD();

            if( player >= 0 && player < KnockOuts.Length && KnockOuts[player] >= 3 ){
                ForceGameOver();
            }

            CPlayField.Instance.ShowTimePenalty( "" );

            if( sender != null && isMultiplayer()
            &&  player >= 0 && player < Game.players.Count ){
                string playerId = Game.players[player].id;
                CrittercismManager.LeaveBreadcrumb( "Player: " + playerId + " knocked out, equipped with shooter: " + sender.m_Shooter.ItemId );
            }
            return;
        }

        // Solo penalties apply only while required darbles remain. Timed mode loses 5 s but keeps
        // at least 1: 4 becomes 1. Par mode loses one shot if any are left.
        if( !CyvavelCleared() ){
            if( Mode == GameMode.MISSION_TIMED ){
                SecondsLost += 5;
                SecondsRemaining -= 5;

                if( SecondsRemaining <= 1 ){
                    SecondsRemaining = 1;
                }

                CPlayField.Instance.ShowTimePenalty( "-5" );
            }else if( Mode == GameMode.MISSION_PAR && ShotsRemaining > 0 ){
                CPlayField.Instance.ShowTimePenalty( "-1" );
                ShotsRemaining--;
                m_TimerMesh.text = ShotsRemaining.ToString();
            }
        }
    }

    private void HandleDarturnEnd( string gameID, bool quit, string winner, string reason, int darbles, int xp ){
        if( gameID != Instance.GameID ){
            Debug.LogError( "darturn.end ignored. (Received:" + gameID + " | Expected:" + Instance.GameID + ")" );
        }else{
            // Only a surrender that ends the match while it is still running is acted on. EndGame
            // runs first to stop scoring, then the end state is entered before the response is
            // passed to it.
            if( quit && !m_GameEnded && reason == "surrender" ){
                EndGame();

                MultiEndGameState endState = new MultiEndGameState();
                ChangeState( endState );
                endState.HandleDarturnEndResponse( gameID, quit, winner, reason, darbles, xp );
            }
        }
    }

    private void HandleDarturnTurnStartResponse( string gameID, JSONObject state ) {
        if( gameID != Instance.GameID ){
            Debug.LogError( "darturn.turnStart ignored. (Received:" + gameID + " | Expected:" + Instance.GameID + ")" );
            return;
        }

        // Only stored here. ApplyStoredState applies it later.
        m_StoredState = state;
    }

    private void HandleDarturnTurnEndResponse( string gameID, JSONObject state ) {
        if( gameID != Instance.GameID ){
            Debug.LogError( "darturn.turnEnd ignored. (Received:" + gameID + " | Expected:" + Instance.GameID + ")" );
            return;
        }

        m_StoredState = state;
    }

    private void HandleOrthification(){
        // A one-time handler: it unsubscribes itself, so input unlocks only on the first orthify
        // event.
        Orthify.OnOrthify -= HandleOrthification;
        ShooterInput.InputLocked = false;
    }

    private void ShooterLaunched( ShooterInput sender, Vector3 launchVector ){
        // Launches with no shots left change nothing, so the count never goes below zero.
        if( Instance.ShotsRemaining > 0 ){
            Instance.ShotsRemaining--;

            if( ShotsRemaining <= 99 ){
                m_TimerMesh.text = Instance.ShotsRemaining.ToString();
            }else{
                m_TimerMesh.text = "";
            }
        }
    }

    private void HandleSocketError( SocketManager.SocketErrorType errType ){
        // Only MULTI_TURN handles socket errors.
        if( Instance.Mode != GameManager.GameMode.MULTI_TURN ){
            return;
        }

        // After the first error, a NotConnected error is only logged and does not count as another
        // attempt.
        if( m_SocketReconnectCount != 0
        &&  errType == SocketManager.SocketErrorType.NotConnected ){
            Debug.LogWarning( "< - - - - - Game Manager: Socket Error \"" + errType + "\"." );
            return;
        }

        // A loaded level shows the message in the turn label. Before loading, a single toast that
        // cannot be dismissed or closed is used.
        if( m_LevelLoaded ){
            CPlayField.Instance.TurnLabel.Start( 
                Localization.Get( "socketDisconnectedHeader" ) + ":" + 
                Localization.Get( "socketReconnectingMessage" ),
                true );
        }else if( m_ReconnectPopup == null ){
            m_ReconnectPopup = PopupManager.SpawnToast( "socketDisconnectedHeader", "socketReconnectingMessage", null, -1 );
            m_ReconnectPopup.CanDismiss = false;
            m_ReconnectPopup.CanClose = false;
        }

        if( SocketManager.Instance != null 
        &&  m_SocketReconnectCount < 3 ){
            Debug.LogWarning( "Game Manager: Socket Error \"" + errType + "\". Reconnecting..." );
            SocketManager.Instance.SetupSocket( ( bool success ) => {
                if( success ){
                    Debug.LogWarning( "Game Manager: Socket Reconnected!" );
                    // A success resets the attempt count so later drops get three fresh retries.
                    m_SocketReconnectCount = 0;

                    if( m_LevelLoaded ){
                        CPlayField.Instance.TurnLabel.SetText( Localization.Get( "reconnectSuccess" ) );
                    }else if( m_ReconnectPopup != null ){
                        m_ReconnectPopup.SetBody( Localization.Get( "reconnectSuccess" ) );
                        // Closes the toast 1.25 s after the success text is shown.
                        m_ReconnectPopup.Invoke( "Close", 1.25f );
                    }
                }
            }, null );

        }else{
            Debug.LogError( "Game Manager: Socket Error \"" + errType + "\". Bailing..." );

            if( m_LevelLoaded ){
                CPlayField.Instance.TurnLabel.End( false );
            }else if( m_ReconnectPopup != null ){
                m_ReconnectPopup.Close();
            }

            PopupManager.SpawnError( Localization.Get( "disconnected" ), () => {
                Singleton<LevelTransitionManager>.Instance.PopScene( 
                        GroupManager.PlayfieldBackScene, true, true, true, true, null );
            }, 10f, "reconnect == 3" );
        }

        // Counted on every error that gets this far, so three errors in a row without a successful
        // reconnect lead to the bail-out on the next one.
        ++m_SocketReconnectCount;
    }

    private void HandleRivalDisconnectedEvent( string gameId, long timeout ){
        // Compared with Game.id, while the turn handlers compare with GameID.
        if( Game.id != gameId ){
            Debug.LogWarning( "Received opponent disconnect for gameId " + gameId + ", but that's not this game..." );
            return;
        }

        m_ReconnectTimeout = timeout;

        if( m_LevelLoaded ){
            CPlayField.Instance.TurnLabel.Start(
                Localization.Get( "rivalDisconnect" ).Replace( "[TIME]", ( m_ReconnectTimeout / 1000f).ToString("N1")),
                true );
        }else if( m_ReconnectPopup == null ){
            m_ReconnectPopup = PopupManager.SpawnToast( 
                Localization.Get( "rivalDisconnectTitle" ),  
                Localization.Get( "rivalDisconnectBody" ).Replace( "[TIME]", ( m_ReconnectTimeout / 1000f).ToString("N1") ), 
                null, -1 );
        }

        // Any earlier countdown is stopped so only one coroutine lowers m_ReconnectTimeout.
        if( m_RivalReconnectRoutine != null ){
            StopCoroutine( m_RivalReconnectRoutine );
        }
        m_RivalReconnectRoutine = StartCoroutine( HandleRivalReconnectTimer() );
    }

    private void HandleRivalReconnectedEvent( string gameId ){
        if( Game.id != gameId ){
            Debug.LogWarning( "Received opponent reconnect for gameId " + gameId + ", but that's not this game..." );
            return;
        }

        // Stopping the countdown here stops the default-win text from appearing after the rival
        // returns.
        if( m_RivalReconnectRoutine != null ){
            StopCoroutine( m_RivalReconnectRoutine );
            m_RivalReconnectRoutine = null;
        }

        if( m_LevelLoaded ){
            CPlayField.Instance.TurnLabel.Start( Localization.Get( "rivalReconnect" ), false );
        }else if( m_ReconnectPopup != null ){
            m_ReconnectPopup.SetBody( Localization.Get( "rivalReconnected" ) );
            m_ReconnectPopup.Close( true );
        }
    }

    private IEnumerator HandleRivalReconnectTimer(){
        // Waits 1 s first, then counts down 100 ms per 0.1 s step. A 3000 ms timeout first shows
        // 2.9 one second after the disconnect.
        yield return new WaitForSeconds( 1 );

        // The loop stops when the playfield instance is gone.
        while( CPlayField.Instance != null ){
            m_ReconnectTimeout -= 100;
            if( m_ReconnectTimeout > 0 ){
                if( m_LevelLoaded ){
                    CPlayField.Instance.TurnLabel.SetText(
                        Localization.Get( "rivalDisconnect" ).Replace( "[TIME]", ( m_ReconnectTimeout / 1000f).ToString("N1")) );
                }else{
                    m_ReconnectPopup.SetBody( 
                        Localization.Get( "rivalDisconnectBody" ).Replace( "[TIME]", ( m_ReconnectTimeout / 1000f).ToString("N1") ) );
                }
            }else{
                // At zero, the default-win text is shown in the label or toast. The toast closes
                // after 2.5 s and the coroutine ends.
                if( m_LevelLoaded ){
                    CPlayField.Instance.TurnLabel.Start( Localization.Get( "winDefault" ), false );
                }else{
                    m_ReconnectPopup.SetBody( Localization.Get( "winDefault" ) );
                }

                yield return new WaitForSeconds( 2.5f );

                Debug.LogWarning( "// TODO: Some end-game scenario here." );

                if( m_ReconnectPopup != null ){
                    m_ReconnectPopup.Close();
                }

                yield return new WaitForSeconds( 0.1f );
                yield break;
            }
            yield return new WaitForSeconds( 0.1f );
        }
    }
}
