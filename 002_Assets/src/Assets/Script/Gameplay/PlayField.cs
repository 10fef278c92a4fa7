/*
 * Drives the playfield scene's UI, sound and quit flow, and exposes the live controller through
 * the static Instance, which is set in Awake and cleared in OnDestroy. Awake chooses the taunt
 * title for the language, subscribes to the socket taunt, Orthify and special-fired events, and
 * fills the taunt table. Start waits in a coroutine for the level data before it closes the
 * loading transition, and meanwhile sets up the taunt pane tween and finds the HUD. When Orthify
 * fires, HandleOnOrthify runs once: it hooks the back button to vOnGiveUpPressed and sets up the
 * taunt button, back button and HUD. The give-up flow shows confirm popups whose quit action calls
 * the static Quit, which stores end-battle data in DataStore and loads the EndGame scene.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Data;
using Ionic.Zip;
using System.Xml.Serialization;
using StandaloneEditor;

public sealed class CPlayField : CBaseComponent
{
  /// <summary>
  /// Static handle that other code, including WaitAndRivalReady and HideRivalReady here, uses to
  /// reach the live playfield; it is null before Awake and after OnDestroy.
  /// </summary>
  public static CPlayField Instance = null;

  public Camera FlyCamera;
  public GameManager	GameManager;
  public GameObject GamePlay;

  //
  // GarnoRio
  //
  [Header("GarnoRio")]
  public GameObject GarnoRioPrefab;
  /// <summary>
  /// Created on the first ShowGarnoRio call as a child of this object, hidden by HideGarnoRio and
  /// destroyed by DestroyGarnoRio; while it is active in the hierarchy, vOnGiveUpPressed sends back
  /// presses to it.
  /// </summary>
  private GameObject GarnoRioObj;

  //
  // Matchup 
  //
  [Header("Matchup")]
  public MatchupPanel Matchup;
  public GameObject MatchupBackButton;
  public UIWidget MatchupShooterLabelsWidget;
  public CHeaderBar HeaderBar;

  /// <summary>
  /// Stops showMatchUp from building the panel twice; hideMatchUp clears it.
  /// </summary>
  private bool m_MatchupShown = false;
  public bool MatchupShown
  {
    get { return m_MatchupShown; }
    private set { m_MatchupShown = value; }
  }

  //
  // Solo Playfield Display
  //
  [Header("Solo Play")]
  public UIWidget SoloShooterInfoWidget;
  public UILabel SoloLevelName;             
  public UILabel SoloShooterName;       
  public UILabel SoloSuperName;

  //
  // Onscreen UI
  //
  [Header("Onscreen UI")]
  public GameObject BackButton;
  public TurnIndicator TurnIndicator;
  public SuperMeterManager SuperMeterManager;
  public GameObject TimePenalty;
  public PlayerTurnLabel TurnLabel;
  public Transform        OriginTapPoint;

  public UI2DSprite         MenuWindow;
  /// <summary>
  /// Overwritten in Start with the menu window's starting local Y.
  /// </summary>
  public float              MenuWindowY;
  /// <summary>
  /// Tracks which way the menu tween last played; vOnMenuPressed flips it after each press.
  /// </summary>
  private bool              m_MenuDown = false;
  public UILabel            MusicLabel;

  public PlayfieldHUD HUD                 = null;

  //
  // Cameras
  //
  [Header("Cameras")]
  public Camera[]           SceneCameras;
  public Camera[]           AimGuideCameras;
  public int                 CameraIndex = 0;
  public Camera             CameraBoard = null;
  public Camera             CameraNGUI  = null;
  public CameraTrack        TrackCam;

  //
  // Taunt Interface stuff
  //
  [Header("Taunts")]
  public GameObject TauntBubble;
	public GameObject TauntPane;
	public UITable    TauntTable;
	public GameObject TauntButton;
  public GameObject TauntTitle, TauntSecondaryTitle;

  /// <summary>
  /// True while the taunt pane is slid in; OnTauntPanePressed toggles it, and EndGameUI reverses
  /// the tween only when it is set.
  /// </summary>
  private bool m_TauntPaneShowing = false;
  
  //
  // VFX 
  //
  [Header("VFX")]
  public GameObject ReadyGo;
  public GameObject ShooterReturn;

  //
  // Turn Counting
  //
  [Space(10.0f)]
  [HideInInspector]
  public int  TurnCount = -1;
  [HideInInspector]
  public int  SuperCount = 0;

  //
  // Sound Management
  //
  private LoopSound m_LowTimeLoop;
  private LoopSound m_HeartBeatLoop;

  private void Start()
  {
    // The coroutine runs alongside the rest of Start and waits at least one frame before it checks
    // the level data.
    StartCoroutine(EnsureLoadDone());

    MenuWindowY = MenuWindow.transform.localPosition.y;
    // The label names the action the button will take, so muted music offers "turnMusicOn".
    MusicLabel.text = SoundManager.MusicMuted ? Localization.Get( "turnMusicOn" ) : Localization.Get( "turnMusicOff" );

	// Just for solo levels we might not have one.
	// If we don't have one, we need to spawn it.
	if( !TurnIndicator )
	{
		// Loads the prefab from Resources and casts it; the next line assumes the prefab carries a
		// TurnIndicator.
		GameObject turnIndicatorObject = (GameObject)Instantiate( Resources.Load("Prefabs/PlayField/TurnIndicator") );
		TurnIndicator = turnIndicatorObject.GetComponent<TurnIndicator>( );
	}
		// Runs the widget's Update once so the pane's local position is current before the tween
		// ends are read from it.
		TauntPane.GetComponent<UIWidget>().Update();
		TweenPosition tween = TauntPane.GetComponent<TweenPosition>();
		// Both ends start at the current position, then "to" moves 2000 units left, so PlayForward
		// slides the pane 2000 units left and PlayReverse brings it back.
		tween.from = tween.transform.localPosition;
		tween.to = tween.transform.localPosition;
		tween.to.x -= 2000.0f;
		// The table was filled by LoadTaunts in Awake; this puts the scroll view back at its
		// start.
		TauntTable.GetComponent<UIScrollView>().ResetPosition();

    //
    // this may be null if we're running through the playfield entirely!
    //
    if (HUD == null)
    {
      // Looks first for any PlayfieldHUD in the scene, then for an object named "HUD"; if neither
      // exists, HUD stays null. HandleOnOrthify repeats this search.
      HUD = FindObjectOfType<PlayfieldHUD>();
      if (HUD == null)
      {
        GameObject hudGO = GameObject.Find("HUD");
        if (hudGO != null)
        {
          HUD = hudGO.GetComponent<PlayfieldHUD>();
        }
      }
    }
  }

  IEnumerator EnsureLoadDone()
  {
    Debug.Log("Checking for loaded playfield");
    yield return new WaitForEndOfFrame();
    // Outside play-test mode the level data must also report FullyInitialized; in play-test mode a
    // non-null LevelData is enough.
    while(GameManager.Instance.LevelData == null || ( !GameManager.Instance.PlayTestMode && !GameManager.Instance.LevelData.FullyInitialized ) )
    {
      yield return null;
    }
    Debug.Log("Playfield fully loaded!");
    
    // Waits two more frame ends before the taunt UI is changed and the load screen closes.
    yield return new WaitForEndOfFrame();
    yield return new WaitForEndOfFrame();

	if( GameManager.Instance.PlayTestMode )
	{
		// disable Taunt stuff
		TauntPane.SetActive( false );
		TauntButton.SetActive( false );
		TauntBubble.SetActive( false );
	}

    // Reached only after the level data check above has passed.
    LevelTransitionManager.Instance.CloseLoad( true );
  }

  private void Awake()
  {
    // Awake runs before any Start in the loaded scene, so Start-time code can already use
    // Instance.
    Instance = this;

    // TauntTitle is shown only for English, hiding the secondary title; in other languages the
    // secondary title is shown if present. A non-English game with no secondary title leaves both
    // as they are.
    if( TauntTitle && Localization.language == Constants.SUPPORTED_LANGUAGES[ Constants.SUPPORTEDLANG.ENGLISH ] )
    {
      if( TauntSecondaryTitle )
      {
        TauntSecondaryTitle.SetActive( false );
      }

      TauntTitle.SetActive( true );
    }
    else if( TauntSecondaryTitle )
    {
      if( TauntTitle )
      {
        TauntTitle.SetActive( false );
      }

      TauntSecondaryTitle.SetActive( true );
    }

    // OnDestroy removes each of these subscriptions, and HandleOnOrthify removes its own on its
    // first call.
    SocketManager.DarturnTauntEvent += HandleDarturnTaunt;
    Orthify.OnOrthify               += HandleOnOrthify;
    Special.SpecialFiredEvent       += OnSpecialFired;

    // Called in Awake so the table is filled before Start resets its scroll view.
    LoadTaunts();
  }

  public void OnDestroy()
  {
    Instance = null;
    // Removes the give-up handler that HandleOnOrthify may have added; removing a delegate that
    // was never added leaves a C# event unchanged.
    CGlobals.backButtonPressedEvent -= vOnGiveUpPressed;
    SocketManager.DarturnTauntEvent -= HandleDarturnTaunt;
    Orthify.OnOrthify               -= HandleOnOrthify;
    Special.SpecialFiredEvent       -= OnSpecialFired;

    // Only the low-time loop is stopped here; the heartbeat loop is left to StopHeartBeatLoop.
    StopLowTimeLoop();
    
    DataStore.Remove( "forceBot" );
  }

  public void vOnGameOver()
  {
    int totalScore = 0;
    for (int i = 0; i < GameManager.Scores.Length; ++i)
    {
      totalScore += GameManager.Scores[i];
    }

    totalScore -= GameManager.Scores[GameManager.LocalPlayer];

  }


  /// <summary>
  /// On the local turn, shows the indicator for the active player's ShooterInput and the super
  /// meter, then plays the match-found sound; otherwise hides both. In either case it stops the
  /// low-time loop and starts the turn label with "yourTurn" or "rivalsTurn".
  /// </summary>
  public void vDisplayTurn(bool p_YourTurn)
  {
    if ( p_YourTurn )
    {
      if (TurnIndicator != null && GameManager.Instance != null)
      {
        Player activePlayer = GameManager.Instance.GetActivePlayer();
        if (activePlayer != null)
        {
          TurnIndicator.Show(activePlayer.GetComponent<ShooterInput>());
        }
      }

      if(SuperMeterManager != null)
      {
        SuperMeterManager.Show( );
      }

      SoundManager.PlaySound( SoundManager.Sound.MatchFound );
    }
    else
    {
      if (TurnIndicator != null)
      {
        TurnIndicator.Hide();
      }
      
      if(SuperMeterManager != null)
      {
        SuperMeterManager.Hide( );
      }
    }

    if (GameManager.Instance)
    {
      // Every turn change silences the low-time warning, so PlayLowTimeLoop must start it again
      // for the new turn.
      StopLowTimeLoop();

      TurnLabel.Start( ( p_YourTurn ? "yourTurn" : "rivalsTurn" ), false );
    }
  }

  /// <summary>
  /// Unlike vDisplayTurn, this has no null checks and calls TurnIndicator.Show with no shooter.
  /// </summary>
  public void DisplayShoot(bool showShoot)
  {
    if(showShoot)
    {
      TurnIndicator.Show();
      SuperMeterManager.Show();
    }
    else
    {
      TurnIndicator.Hide();
      SuperMeterManager.Hide();
    }
  }

  public void ShowSoloInfo()
  {    
    SoloShooterInfoWidget.cachedGameObject.SetActive( true );

    // In play-test mode the name comes from the level data; otherwise from DataStore
    // "missionLevelName", with "Tutorial" when the key is absent.
    if( GameManager.Instance.PlayTestMode )
    {
      SoloLevelName.text = GameManager.LevelData.Name;
    }
    else
    {
      string levelName = DataStore.Get<string>("missionLevelName", "Tutorial");
      SoloLevelName.text = levelName;
    }
    
    ShooterData shooter = ShooterData.GetShooterFromID(User.Me.EquippedShooter.InstanceID);
    SoloShooterName.text = shooter.Name.ToUpper();
    
    // The shooter's SpecialIndex must lie within Special.SpecialList.
    SoloSuperName.text = Special.SpecialList[shooter.SpecialIndex].Name;
    
    // The matchup panel is destroyed for solo play; vOnGiveUpPressed tests it with !Matchup, which
    // Unity's object comparison makes true after Destroy.
    Destroy( Matchup.gameObject );
  }

  public void ShowGarnoRio()
  {
    // Builds the object only once; later calls reuse the hidden object and run Initialize again.
    if(GarnoRioObj == null)
    {
      GarnoRioObj = NGUITools.AddChild(gameObject, GarnoRioPrefab);
        
      //If we're a nGUI prefab let's initialize our anchors
      UIWidget uiWidget = GarnoRioObj.GetComponent<UIWidget>();
      if(uiWidget)
      {
        // Anchors the widget to this object with zero offsets on each side.
        uiWidget.SetAnchor(gameObject, 0, 0, 0, 0);
      }

    }

    GarnoRio garnoRioScript  = GarnoRioObj.GetComponent<GarnoRio>();
    if(garnoRioScript)
    {
      garnoRioScript.Initialize(true);
    }
    else
    {
      // Without the script the scene is popped and the header bar is never shown.
      Debug.LogError("GarnoRio script not attached to the GarnoRioPrefab!");
      LevelTransitionManager.Instance.PopScene();
      return;
    }
    HeaderBar._gameobject.SetActive( true );
  }

  public void HideGarnoRio()
  {
    if(HeaderBar != null)
    {
      HeaderBar._gameobject.SetActive( false );
    }

    if(GarnoRioObj != null)
    {
      GarnoRioObj.SetActive(false);
    }
  }

  public void DestroyGarnoRio()
  {
    if(HeaderBar != null)
    {
      HeaderBar._gameobject.SetActive( false );
    }

    if(GarnoRioObj != null)
    {
      Destroy(GarnoRioObj);
    }
  }

  public void showMatchUp( string challengedUsername = null, bool bot = false )
  {
    // A repeat call only updates the waiting text with the challenged name, and not for bot
    // matches; it does not show the panel again.
    if( MatchupShown )
    {
      if( challengedUsername != null && !bot )
      {
        Matchup.WaitingStatusLabel.text = Localization.Get( "matchupWaiting" ) + "\n" + challengedUsername;
      }
      return;
    }

    SoundManager.PlayBaseMusic();

    MatchupShown = true;
    
    // Describes the local user to the panel: UserPreferences.Email as the name, the picture URL
    // and the equipped shooter's ID.
    Data.Player myPlayer = new Data.Player();
    myPlayer.name = UserPreferences.Email;
    myPlayer.pict = User.Me.PictURL;
    myPlayer.shooterId = User.Me.EquippedShooter.ShooterID;
    MatchupShooterLabelsWidget.cachedGameObject.SetActive( true );
    Matchup.Show( challengedUsername, bot );

    Matchup.ShowFirstPlayer( myPlayer );
  }

  public void hideMatchUp()
  {
    MatchupShown = false;
    Matchup.Hide();
  }

  public void HideBackButton()
  {
		BackButton.SetActive(false);
    // Unhooks the back-button handler so that back presses no longer open the quit flow.
    CGlobals.backButtonPressedEvent -= vOnGiveUpPressed;
  }

  public void LoadTaunts()
  {
    // Leaves the table unfilled when no user is loaded.
    if (User.Me == null)
    {
      return;
    }
    UITable tauntTable = TauntTable;

    if (tauntTable != null)
    {
      // The "TauntEntry" child is a template: each message of each owned taunt gets one clone, so
      // two taunts with three messages each give six entries.
      GameObject tauntPrefab = tauntTable.transform.FindChild("TauntEntry").gameObject;
    
      //We want to repopulate the taunts that the player has
      foreach (string tauntID in User.Me.TauntInventory)
      {
        string[] mesgs = TauntData.GetTauntFromID(tauntID).Messages;
        for (int i = 0; i < mesgs.Length; ++i)
        {
          GameObject go = NGUITools.AddChild(tauntTable.gameObject, tauntPrefab);
          UILabel nguiLabel = go.GetComponent<UILabel>();
          UILocalize nguiLocalize = go.GetComponent<UILocalize>();

          if (nguiLabel)
          {
            nguiLabel.text = mesgs[i];
          }
          if (nguiLocalize)
          {
            // The message is also set as the localize key, and OnTauntPressed later reads that key
            // back as the message to send.
            nguiLocalize.key = mesgs[i];
          }
        }
      }
      // repositionNow lays the new children out on the table's next update, and the template is
      // destroyed so it does not remain as an entry.
      tauntTable.repositionNow = true;
      Destroy(tauntPrefab);
    }
    else
    {
      Debug.LogError("Taunt Table could not be found in CPlayfield.LoadTaunts()");
    }
  }

  public void HandleOnOrthify()
  {
    // This overload is the one subscribed in Awake, so an Orthify event shows the taunt button,
    // the back button and the HUD.
    HandleOnOrthify(true, true, true);
  }

  public void HandleOnOrthify(bool showTaunt, bool showBackButton, bool showHUD)
  {
    // Does nothing while the game manager is cleaning up, and in that case stays subscribed.
    if(GameManager.Instance.CleaningUp)
    {
      return;
    }

    // The back button opens the give-up flow except in bot games at tutorial step 2 or below.
    if( User.Me.TutorialStep > 2 || GameManager.Instance.Mode != GameManager.GameMode.BOT )
    {
		CGlobals.backButtonPressedEvent                 += vOnGiveUpPressed;
    }
    // Unsubscribes so the setup runs only once per playfield, even if Orthify fires again.
    Orthify.OnOrthify                               -= HandleOnOrthify;

    TauntTable.Reposition();
    //We want to diasble the taunt button in Shoot Mode
    if (GameManager.Instance.isMultiplayer() || GameManager.Instance.Mode == GameManager.GameMode.BOT)
    {
      NGUITools.SetActive(TauntButton, showTaunt);
    }

    // Outside the editor, an early-tutorial bot game shows the back button at half alpha with its
    // collider off, so it is visible but cannot be tapped.
    if( !EditorTools.IsInEditor() && User.Me.TutorialStep <= 2 && GameManager.Instance.Mode == GameManager.GameMode.BOT )
    {
      Instance.BackButton.GetComponent<UIWidget>().alpha  = 0.5f;
      Instance.BackButton.GetComponent<BoxCollider>().enabled = false;
    }
    BackButton.SetActive(showBackButton);
    
    if(MatchupShooterLabelsWidget != null)
    {
      MatchupShooterLabelsWidget.cachedGameObject.SetActive( false );
    }
    
    if(SoloShooterInfoWidget != null)
    {
      SoloShooterInfoWidget.cachedGameObject.SetActive( false );
    }
    
    // Solo play stops here after the info widgets are hidden, so the HUD is not set up.
    if (this.GameManager.IsSolo())
    {
      return;
    }

    if(HUD == null)
    {
      HUD = FindObjectOfType<PlayfieldHUD>();
    }

    if(HUD == null)
    {
      GameObject hudGO = GameObject.Find("HUD");
      if(hudGO != null)
      {
        HUD = hudGO.GetComponent<PlayfieldHUD>();
      }
    }

    if(HUD == null)
    {
      Debug.LogError("There should be a HUD, but there wasn't!");
      return;
    }
    
    if (showHUD)
    {
      // Play-test games have no reward; otherwise the reward comes from the tier whose ID is
      // stored in DataStore under "tier".
      if(this.GameManager.PlayTestMode)
      {
        HUD.Initialize( RewardType.Nil, 0f );
      }
      else
      {
        RewardType rewardType;
        uint rewardAmount;

        TierData tier = TierData.GetLevelFromID( DataStore.Get<string>( "tier" ) );
        tier.GetReward( out rewardType, out rewardAmount );

        HUD.Initialize( rewardType, rewardAmount );
      }
      HUD._gameobject.SetActive( true );
    }
    else if (HUD._gameobject.activeSelf)
    {
      HUD._gameobject.SetActive( false );
    }

  }

  private void OnSpecialFired(bool sendOnTrigger)
  {
    // Counts every special fired, whatever sendOnTrigger holds.
    SuperCount++;
  }

  public void IncrementTurnCount()
  {
    TurnCount++;
  }



  public void ShowReadyGo()
  {
    // Spawns a new ReadyGo effect on each call, at the prefab's own position and rotation.
    GameObject vfx = Instantiate( ReadyGo );
  }

  public void ShowShooterReturn( Vector3 posn )
  {
    // Places the effect at posn with no rotation and plays the respawn sound.
    Instantiate( ShooterReturn, posn, Quaternion.identity );

    SoundManager.PlaySound( SoundManager.Sound.Respawn );
  }

  public void PlayLowTimeLoop( )
  {
    if( null == m_LowTimeLoop )
    {
      m_LowTimeLoop = SoundManager.PlaySoundLoop( SoundManager.Sound.LowTime );
    }
  }

  public void StopLowTimeLoop( )
  {
    if( null != m_LowTimeLoop )
    {
      m_LowTimeLoop.StopLoop( );
      m_LowTimeLoop = null;
    }
  }

  public void PlayHeartBeatLoop( )
  {
    if( null == m_HeartBeatLoop )
    {
      m_HeartBeatLoop = SoundManager.PlaySoundLoop( SoundManager.Sound.HeartBeat );
      // Music fades out over one second only when the heartbeat starts; StopHeartBeatLoop restores
      // the previous music volume.
      SoundManager.FadeOutMusic( 1.0f );
    }
  }

  public void StopHeartBeatLoop( )
  {
    if( null != m_HeartBeatLoop )
    {
      m_HeartBeatLoop.StopLoop( );
      m_HeartBeatLoop = null;
      SoundManager.RestorePrevMusicClipVolume( );
    }
  }

  public static void HandleMatchAbandoned()
  {
    // Cleans up the game at once; the toast's callback later removes "opponentId" and runs Quit.
    GameManager.Instance.CleanUp();

    PopupManager.SpawnArceeToast(
      "youQuit"
      , "abandoned"
      , delegate
      {
        DataStore.Remove("opponentId");
        CPlayField.Quit();
      }
      , 2f );
  }

  public void ShowRivalReady( )
  {
    // Started by name so HideRivalReady can stop it by the same name; if it is hidden within the
    // two seconds, "rivalGettingReady" is never shown.
    StartCoroutine( "WaitAndRivalReady" );
  }

  public void HideRivalReady( )
  {
    StopCoroutine( "WaitAndRivalReady" );
    CPlayField.Instance.TurnLabel.End( false );
  }

  private IEnumerator WaitAndRivalReady( )
  {
    yield return new WaitForSeconds( 2.0f );
    CPlayField.Instance.TurnLabel.Start( "rivalGettingReady", true );
  }

  public void OnMusicPressed( )
  {
    SoundManager.ToggleMusicVolume();
    // Refreshes the label with the same rule Start uses.
    MusicLabel.text = SoundManager.MusicMuted ? Localization.Get( "turnMusicOn" ) : Localization.Get( "turnMusicOff" );
  }

  public void EndGameUI()
  {
    // get rid of all sounds (except music)
    SoundManager.StopSounds( );

	HideBackButton();
    // Together with HideBackButton above, this leaves no way back into the quit flow or the taunts
    // from the end screen.
    NGUITools.SetActive(TauntButton, false);

    // slide the taunt table off screen
    if( m_TauntPaneShowing )
    {
      // Slides the pane out and shrinks the button's collider by the same 1000 factor that
      // OnTauntPanePressed uses.
      TweenPosition tweenPos = TauntPane.GetComponent<TweenPosition>();
      tweenPos.PlayReverse();
      BoxCollider bc = TauntButton.GetComponent<BoxCollider>();
      Vector3 newSize = bc.size;
      newSize = bc.size / 1000.0f;
      TauntButton.GetComponent<BoxCollider>().size = newSize;

      m_TauntPaneShowing = false;
    }
  }


//
// TAUNT BEHAVIOR
//

  public void OnTauntPanePressed()
  {
    // Opening scales TauntButton's collider up 1000 times, so a size of (100, 50, 1) becomes
    // (100000, 50000, 1000); closing divides by 1000 to restore it. Both steps are needed in
    // pairs, or the collider keeps growing or shrinking.
    TweenPosition tweenPos = TauntPane.GetComponent<TweenPosition>();

    if( m_TauntPaneShowing )
    {
      tweenPos.PlayReverse();
      BoxCollider bc = TauntButton.GetComponent<BoxCollider>();
      Vector3 newSize = bc.size;
      newSize = bc.size / 1000.0f;
      TauntButton.GetComponent<BoxCollider>().size = newSize;
    }
    else
    {
      tweenPos.PlayForward();
      BoxCollider bc = TauntButton.GetComponent<BoxCollider>();
      Vector3 newSize = bc.size;
      newSize = bc.size * 1000.0f;
      TauntButton.GetComponent<BoxCollider>().size = newSize;
    }

    m_TauntPaneShowing = !m_TauntPaneShowing;

  }

  public void OnTauntPressed( UILocalize localize )
  {
    // Toggles the pane, so picking a taunt closes it.
    OnTauntPanePressed();

    string mesg = string.Empty;

    if (localize != null)
    {
      mesg = localize.key;
    }

    Debug.Log("Message:" + mesg);

    // Only MULTI_TURN games send the taunt over the network; other modes show it locally only.
    if (GameManager.Instance.Mode == GameManager.GameMode.MULTI_TURN)
    {
      DarturnNet.DarturnTaunt( GameManager.Instance.GameID, mesg );
    }

    GameObject playerGO = null;
    Camera popupCamera = null;
    // After game over the bubble points at "PlayerYou" and uses "PopupCamera"; during play it
    // points at the local player, or at their portrait when the player is out of bounds.
    if( GameManager.Instance.GameOver() )
    {
      playerGO = GameObject.Find( "PlayerYou" );
      popupCamera = GameObject.Find( "PopupCamera" ).GetComponent<Camera>();
    }
    else
    {
      playerGO = GameManager.Instance.Players[ GameManager.Instance.LocalPlayer ].gameObject;
      if( !playerGO.GetComponent<BoundsCheck>().InBounds )
      {
        // Local player 0 uses the MultiPlayer1 portrait and player 1 uses MultiPlayer2.
        playerGO = ( GameManager.Instance.LocalPlayer == 0 ? 
          GameManager.Instance.PFData.MultiPlayer1.PortraitSprite.gameObject: 
          GameManager.Instance.PFData.MultiPlayer2.PortraitSprite.gameObject );
      }
      popupCamera = GameObject.FindGameObjectWithTag( "MainCamera" ).GetComponent<Camera>();
    }
    // Clones the TauntBubble template under the template's own parent, so the template stays for
    // later taunts.
    GameObject tauntBubbleGO = NGUITools.AddChild( TauntBubble.transform.parent.gameObject, TauntBubble );
    tauntBubbleGO.GetComponent<TauntBubble>().Initialize( playerGO, mesg, popupCamera, CameraNGUI );
  }

  public void OnTauntBuyMorePressed()
  {
    OnTauntPanePressed();
    // Closes the pane before showing the toast.
    PopupManager.SpawnArceeToast("buyAfter", "buyAfter", null );
  }

  public void vOnMenuPressed()
  {
    if( m_MenuDown )
    {
      MenuWindow.GetComponent<TweenPosition>().PlayReverse();
    }
    else
    {
      MenuWindow.GetComponent<TweenPosition>().PlayForward();
    }

    m_MenuDown = !m_MenuDown;
  }

	public void vOnGiveUpPressed()
	{
		// Does nothing while any popup is open. Otherwise the order is: GarnoRio's back handler,
		// then the quit confirm when no matchup panel is active, then the matchup's back handler.
		if(!PopupManager.Instance.HasActivePopup())
		{
			if(GarnoRioObj && GarnoRioObj.activeInHierarchy)
			{
				GarnoRio hp = GarnoRioObj.GetComponent<GarnoRio>();
				if(hp)
					hp.OnHPBackButtonPressed();
				else
					HeaderBar.OnBackPressed();
			}
			else if(!Matchup || !Matchup._gameobject.activeInHierarchy)
			{
				if( GameManager.Instance.PlayTestMode )
				{
					// A play-test quit returns to the editor by popping the scene, with no cost
					// check.
					PopupManager.SpawnConfirm(
						"Quit Playtest and return to Editor?",
						new KeyValuePair<string, Callback>("quitCaps", LevelTransitionManager.Instance.PopScene ),
						new KeyValuePair<string, Callback>("cancelCaps", null),
						null,
						false
					);

					return;
				}

				uint cost;

				// The stealing rule of the tier is dropped if any player has a premium shooter.
				bool steal = TierData.GetLevelFromID( DataStore.Get<string>( "tier" ) ).Stealing;
				if( steal )
				{
					foreach( Player p in GameManager.Instance.Players )
					{
						if( p.m_Shooter.Premium )
						{
							steal = false;
							break;
						}
					}
				}

				// At least two knockouts by the local player count as progress; with one knockout
				// even a stealing tier shows the plain quit popup.
				bool significantProgress = GameManager.Instance.KnockOuts[ GameManager.Instance.LocalPlayer ] >= 2;

				CostType costType;

				TierData tier = TierData.GetLevelFromID( DataStore.Get<string>( "tier" ) );
				tier.GetCost( out costType, out cost );

				if( steal && significantProgress )
				{
					string shooterId = GameManager.Instance.GetLocalPlayer().m_Shooter.ItemId;
					ShooterData shooter = ShooterData.GetShooterFromID( shooterId );
					if(shooter != null)
					{
						// The popup is built in the callback once the closed sprite arrives; if
						// the shooter data is not found, no popup appears at all.
						shooter.GetClosedSprite( delegate(Sprite ShooterClosedHiRes)
						{
							ConfirmPopup popup = PopupManager.SpawnAnimationConfirm(
								Localization.Get( "quitCaps" ) + "?"
								, Localization.Get( "confirmQuitShooter" ).Replace( "[CYVAVEL]", cost.ToString() )
								, new KeyValuePair<string, Callback>( Localization.Get( "quit" ), Quit )
								, new KeyValuePair<string, Callback>( Localization.Get( "cancel" ), null )
								, null, true );

							// Adds the LoseShooterUIAnim prefab under the popup's "2 Content
							// Widget" child, 70 units up.
							GameObject popupGO = NGUITools.AddChild( popup.transform.Find( "2 Content Widget" ).gameObject, Resources.Load<GameObject>("Prefabs/GUI/LoseShooterUIAnim") );
							popupGO.GetComponent<LoseShooterUIAnim>().Initialize( ShooterClosedHiRes );
							popupGO.transform.localPosition = new Vector3( 0, 70, 0 );
						});
					}
				}
				else
				{
					PopupManager.SpawnArceeMessageConfirm(Localization.Get( "quitCaps" ) + "?"
					, cost > 0 ? Localization.Get( "confirmQuitDarble" ).Replace( "[CYVAVEL]", cost.ToString() ) : Localization.Get("quitPlayfield")
					, new KeyValuePair<string, Callback>(Localization.Get( "quit" ), Quit)
					, new KeyValuePair<string, Callback>(Localization.Get( "cancel" ), null)
					, null, true, false );
				}
			}
			else if(Matchup && Matchup.BackButton.activeSelf)
			{
				Matchup.OnBackPressed();
			}
		}
	}

  public void ShowTimePenalty( string label )
  {
    // Each call spawns a fresh penalty effect.
    GameObject timePenalty = (GameObject)GameObject.Instantiate( TimePenalty );
    timePenalty.GetComponent<TimePenalty>().Play( label );
  }

  public void HandleDarturnTaunt(string gameID, string message)
  {
    // The breadcrumb is recorded before any check, so ignored taunts are logged too.
    CrittercismManager.LeaveBreadcrumb("Display taunt message of " + message + " in gameID: " + gameID);

    if (TauntBubble == null || GameManager.Instance == null || GameManager.Instance.CleaningUp)
    {
      return;
    }

    // Taunts for other games are logged and dropped.
    if (gameID != GameManager.Instance.GameID)
    {
      Debug.LogError("darturn.taunt ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
      return;
    }

    GameObject playerGO = null;
    Camera popupCamera = null;
    if (GameManager.Instance.GameOver())
    {
      // After game over the bubble points at "PlayerThem"; a missing popup camera is only warned
      // about and passed on as null.
      playerGO = GameObject.Find("PlayerThem");
      GameObject cameraGO = GameObject.Find("PopupCamera");
      if (cameraGO != null)
      {
        popupCamera = cameraGO.GetComponent<Camera>();
      }
      else
      {
        Debug.LogWarning("CPlayField::HandleDarturnTaunt -> GameObject named \"PopupCamera\" cannot be found!");
      }
    }
    else
    {
      // The opponent index flips 0 and 1: local 0 gives 1, and local 1 gives 0.
      int otherPlayerIndex = (GameManager.Instance.LocalPlayer + 1) % 2;
      if (GameManager.Instance.Players.Length <= otherPlayerIndex || GameManager.Instance.Players[otherPlayerIndex] == null)
      {
        Debug.LogError("Other player is null.");
        return;
      }
      playerGO = GameManager.Instance.Players[otherPlayerIndex].gameObject;
      if (GameManager.Instance.Players[otherPlayerIndex].Hidden)
      {
        // If the opponent is hidden, their portrait is used; local player 1 means the opponent is
        // player 0, hence MultiPlayer1.
        playerGO = ( GameManager.Instance.LocalPlayer == 1 ? 
          GameManager.Instance.PFData.MultiPlayer1.PortraitSprite.gameObject: 
          GameManager.Instance.PFData.MultiPlayer2.PortraitSprite.gameObject );
      }
      GameObject mainCameraGO = GameObject.FindGameObjectWithTag("MainCamera");
      if (mainCameraGO != null)
      {
        popupCamera = mainCameraGO.GetComponent<Camera>();
      }
      else
      {
        Debug.LogWarning("CPlayField::HandleDarturnTaunt -> GameObject tagged \"MainCamera\" cannot be found!");
      }
    }
    GameObject tauntBubbleGO = NGUITools.AddChild(TauntBubble.transform.parent.gameObject, TauntBubble);
    TauntBubble tauntBubbleScript = tauntBubbleGO.GetComponent<TauntBubble>();
    if (tauntBubbleScript != null)
    {
      tauntBubbleScript.Initialize(playerGO, message, popupCamera, CameraNGUI);
    }
    else
    {
      Debug.LogWarning("CPlayField::HandleDarturnTaunt -> TauntBubble prefab does not have a TauntBubble component!");
    }
  }

	public static void Quit()
	{
		// Reads the tier's Stealing flag before CleanUp runs.
		bool steal = TierData.GetLevelFromID( DataStore.Get<string>( "tier" ) ).Stealing;
		
		GameManager.Instance.CleanUp();
		// Builds a surrender result: 1 ^ LocalPlayer picks the opponent (0 becomes 1, 1 becomes
		// 0), with the preloaded player images, knockout counts and scored skill shots.
		EndBattleWindow.EndBattleInit init = new EndBattleWindow.EndBattleInit(
			ShooterData.GetShooterFromID( GameManager.Instance.Game.players[ GameManager.Instance.LocalPlayer ].shooterId ),
			User.Me.EquippedShooter,
			ShooterData.GetShooterFromID( GameManager.Instance.Game.players[ 1 ^ GameManager.Instance.LocalPlayer ].shooterId ),
			0, 0, false, "surrender", 
			steal,
			//shooter sprites are preloaded from the  Playfield
			new Texture[] {GameManager.Instance.Player1Img, GameManager.Instance.Player2Img},
			GameManager.Instance.LocalPlayer,
			GameManager.Instance.KnockOuts,
      GameManager.Instance.ScoredSkillShots.ToArray()
			);
		// The data is stored in DataStore under "endBattleInit" before the EndGame scene is
		// loaded.
		DataStore.Add( "endBattleInit", init );
		LevelTransitionManager.Instance.LoadScene( "EndGame", true );
	}
}
