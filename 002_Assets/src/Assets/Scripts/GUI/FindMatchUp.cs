/*
 * Drives the pre-battle matchup screen: it shows both players' portraits and 3D shooter models,
 * runs a portrait spinner until the opponent is known, and then reports when the matchup is
 * finished. `Show` prepares the tier visuals and the render texture, and `ShowFirstPlayer` loads
 * the local player. Once the local model has loaded, `UpdatePortraitSpinner` starts the scrolling
 * strip. `ShowSecondPlayer` fetches the opponent's portrait and model. `Update` spins the strip
 * until the opponent portrait arrives, lands on it, and starts `MarkMatchupAsFinished` once
 * portrait, model and match flags are all set. Callers such as `BotGame` poll `MatchupFinished`
 * before starting play.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MatchupPanel : CBaseComponent
{
    /// <summary>
    /// Number of dot states cycled by the status label: 0 to 3 trailing dots.
    /// </summary>
    private const int MAX_DOTS = 4;
    /// <summary>
    /// Seconds between repeats of the matching sound; `m_SoundTimer` counts against it.
    /// </summary>
    private const float SOUND_LENGTH = 4f;
    /// <summary>
    /// Strip slot that `OverwriteStrip` replaces with the opponent portrait; `Update`'s stop
    /// threshold also uses 5 slots.
    /// </summary>
    private const int REPLACE_INDEX = 5;
    
    public GameObject BackButton;
    public UI2DSprite PlanetTitle;
    public UILabel StatusLabel;

    public GameObject ModelsArea;
    public Vector3 ModelScale = new Vector3(1, 1, 1);
    public Camera RenderCamera;
    public UITexture TargetTexture;

    public UILabel Player1Name;
    public UITexture Player1Portrait;
    public Transform Player1ModelRoot;
    public TweenPosition Player1ModelTween;
    public UILabel Player1ShooterName;
    public UILabel Player1SpecialName;
    public UIPlayTween Player1ShooterInfoTween;
    public UILabel Player1PremiumLabel;
    public UILabel Player1CaptureLabel;

    public UILabel Player2Name;
    public UITexture Player2Portrait;
    public Transform Player2ModelRoot;
    public TweenPosition Player2ModelTween;
    public UILabel Player2ShooterName;
    public UILabel Player2SpecialName;
    public UIPlayTween Player2ShooterInfoTween;
    public UILabel Player2PremiumLabel;
    public UILabel Player2CaptureLabel;

    public UILabel PrizeLabel;
    
    public GameObject Globe;
    
    [Space(10)]
    public GameObject RecordingToggle;
    
    public GameObject WaitingPanel;
    public UILabel WaitingStatusLabel;
    
    public GameObject DarblePrize;
    public GameObject CubePrize;
    
    public UILabel LoadingOpponentLabel;

    public float PortraitFlashSpeed = 1;
    public Texture2D[] DefaultPortraits = new Texture2D[2];

    /// <summary>
    /// Set only by `MarkMatchupAsFinished`; `BotGame` polls it once per second before starting the
    /// bot match.
    /// </summary>
    public bool MatchupFinished { get; private set; }

    /// <summary>
    /// Holds the `Time.time` at which the panel was shown (also reset in `Hide`); `BotGame`
    /// subtracts it to report `matchTime`.
    /// </summary>
    [HideInInspector] public float m_TimeSinceEntered {get; private set;}
    
    private int mDotCount;
    private string mStatusText = string.Empty;
    private OpenShooterController m_Player1Model;
    private OpenShooterController m_Player2Model;
    private Texture2D m_Player2Portrait;
    private string m_Player2Oid;

    /// <summary>
    /// Starts at `SOUND_LENGTH`, so the first `Update` plays the matching sound at once.
    /// </summary>
    private float m_SoundTimer = SOUND_LENGTH;

    private bool m_Updating;
    private List<Texture2D> m_Portraits;
    private bool m_Matched;
    private bool m_PortraitAdded;
    private Texture2D m_Strip;
    private bool m_WaitingForFinish;
    private bool m_PortraitReady;
    private bool m_ModelReady;
    private TierData m_Tier;
    /// <summary>
    /// Seconds `Update` waits, while the spinner is not running, for portrait, model and match to
    /// be ready before leaving for the Lobby.
    /// </summary>
    private float m_OpponentWaitFailsafe = 60f;

    public bool IsMatched()
    {
        return m_Matched;
    }
    
    /// <summary>
    /// Sets up the panel for the current tier from `DataStore` and starts the dot animation. When a
    /// non-bot user was challenged by name, it also starts the waiting countdown.
    /// </summary>
    public void Show(string challengedUsername, bool bot)
    {

        // Setup Tier
        m_Tier = TierData.GetLevelFromID(DataStore.Get<string>("tier"));
        
        // Globe
        if (Globe != null)
        {
            var rotator = Globe.GetComponent<MatchupGlobeRotator>();
            if (rotator != null)
            {
                rotator.InitializeGlobe(m_Tier.GlobeTexture, m_Tier.GlobeTint, m_Tier.GlobeEmission);
            }
        }

        // Prize Donut
        if (m_Tier.Reward.ContainsKey(RewardType.premium))
        {
            DarblePrize.SetActive(false);
            CubePrize.SetActive(true);
        }
        
        // Status Label
        mStatusText = Localization.Get("matchupFinding");
        
        // Tier Banner
        AssetCacheManager.DownloadAndCacheImage(m_Tier.TitleImgURL, (Texture2D tex) =>
        {
            if (tex == null)
            {
                Debug.LogError("Null tex for" + m_Tier.TitleImgURL);
                return;
            }
            // Pivot is set to the texture centre, e.g. 512x128 gives pivot (256, 64).
            PlanetTitle.sprite2D = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(tex.width / 2f, tex.height / 2f));
        });
        
        StatusLabel.text = mStatusText;
        
        // Prize Amount
        RewardType type;
        // A `Nil` reward type means the tier has no known prize, so "???" is shown instead of an
        // amount.
        uint reward;
        m_Tier.GetReward(out type, out reward);
        if (type == RewardType.Nil)
        {
            PrizeLabel.text = "???";
        }
        else
        {
            PrizeLabel.text = BattleSelectItem.ShortenNumber(reward);
        }

        // Moves the model area onto the RenderCamera layer so only that camera draws it into the
        // texture shown by `TargetTexture`.
        NGUITools.SetLayer(ModelsArea, LayerMask.NameToLayer("RenderCamera"));
        // A render texture is made only when none exists; `Hide` destroys it and clears the
        // reference, so a later `Show` makes a new one.
        if (RenderCamera.targetTexture == null)
        {
            RenderCamera.targetTexture = new RenderTexture(Screen.width, Screen.height, 8);
        }
        TargetTexture.mainTexture = RenderCamera.targetTexture;
        MatchupFinished = false;
        m_TimeSinceEntered = Time.time;
        _gameobject.SetActive(true);
        StartCoroutine(UpdateFindingMatchLabel());

        if (challengedUsername != null && !bot)
        {
            StartCoroutine(ShowWaiting(challengedUsername));
        }
    }

    /// <summary>
    /// Tears down the panel: it destroys both loaded models and the render texture, then the
    /// panel's own GameObject. Disabling the object first also stops its coroutines.
    /// </summary>
    public void Hide()
    {
        // Unity's overloaded equality reports a destroyed component as null, so this catches calls
        // made after the object was destroyed.
        if (this == null)
        {
            Debug.LogError("MatchupPanel tried hiding, but it's null!");
            return;
        }
        
        m_TimeSinceEntered = Time.time;
        
        gameObject.SetActive(false);

        if (m_Player1Model != null)
        {
            Object.Destroy(m_Player1Model._gameobject);
        }

        if (m_Player2Model != null)
        {
            Object.Destroy(m_Player2Model._gameobject);
        }

        if (RenderCamera != null && RenderCamera.targetTexture != null)
        {
            Object.Destroy(RenderCamera.targetTexture);
            RenderCamera.targetTexture = null;
        }

        TargetTexture.mainTexture = null;
        Object.Destroy(gameObject);
    }

    /// <summary>
    /// Timeline: 0.5 s, then the waiting panel tweens in; 0.5 s later the label shows the name;
    /// after 60 s it fades out. After 1.5 s it shows the offline text, and 5 s later the user can
    /// go back or keep waiting. The sequence stops if the panel is deactivated first.
    /// </summary>
    private IEnumerator ShowWaiting(string challengedUsername)
    {
        yield return new WaitForSeconds(0.5f);
        if (WaitingPanel != null)
        {
            WaitingPanel.GetComponent<TweenAlpha>().PlayForward();
            WaitingPanel.GetComponent<TweenHeight>().PlayForward();
        }
        yield return new WaitForSeconds(0.5f);
        if (WaitingStatusLabel != null)
        {
            WaitingStatusLabel.text = Localization.Get("matchupWaiting") + "\n" + challengedUsername;
            WaitingStatusLabel.GetComponent<TweenAlpha>().PlayForward();
            WaitingStatusLabel.cachedGameObject.SetActive(true);
        }

        yield return new WaitForSeconds(60f);
        

        if (WaitingStatusLabel != null)
        {
            WaitingStatusLabel.GetComponent<TweenAlpha>().PlayReverse();
        }
        yield return new WaitForSeconds(1.5f);
        if (WaitingStatusLabel != null)
        {
            WaitingStatusLabel.text = challengedUsername + "\n" + Localization.Get("matchupOffline");
            WaitingStatusLabel.GetComponent<TweenAlpha>().PlayForward();
        }
        yield return new WaitForSeconds(5f);

        // The "wait" option has a null callback, so choosing it only closes the popup.
        PopupManager.SpawnArceeConfirm(
            "matchupFailedUnavailable",
            new KeyValuePair<string, Callback>(
                "matchupFailedGoBack",
                () =>
                {
                    // Analytics
                    AnalyticsManager.LogEvent("CHALLENGE.FAIL", new Dictionary<string, object>()
                    {
                        {"reason", "offline"},
                    });
                    
                    Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true, null);
                }
            ),
            new KeyValuePair<string, Callback>(
                "matchupFailedWait",
                null
            )
        );
    }

    /// <summary>
    /// Requests a bot from the server and stores its JSON under "botData" for `BotGame` to read. A
    /// failed or empty response only logs and returns, so no match starts.
    /// </summary>
    private void SetupBotGame()
    {
        DarbotNet.GetBot((exception, response) =>
        {
            if (exception != null || response == null)
            {
                Debug.LogError("GarnoRio::Initialize() -> DarbotNet.GetBot response is NULL!");
                return;
            }

            var data = response.Get("bot", JSONObject.nullJO);
            if (data == null)
            {
                Debug.LogError("GarnoRio::Initialize() -> DarbotNet.GetBot bot is NULL!");
                return;
            }
            
            
            DataStore.Add("botData", data);
            
            // Show Opponent Matchup Info
            CPlayField.Instance.showMatchUp(data.Get("name", string.Empty), true);
            
            // Run on `GameManager` rather than on this panel, so the coroutine is not tied to this
            // panel's GameObject.
            GameManager.Instance.StartCoroutine(BotGame());
        });
    }
    
    /// <summary>
    /// Builds a two-player game from the local user and the stored bot data, shows the bot as the
    /// second player, and waits until the matchup animation reports finished. Only then does it set
    /// bot mode and enter the bot start state.
    /// </summary>
    private IEnumerator BotGame()
    {
        // kill socket
        SocketManager.Instance.CloseSocket(false, false);
        
        // Create Game Struct
        Data.Game game = new Data.Game();
        
        // Setup Play A (Player)
        var playerA = new Data.Player();
        playerA.id         = User.Me.Uid;
        playerA.name       = User.Me.Name;
        playerA.shooterId  = User.Me.EquippedShooter.ShooterID;
        playerA.status     = "OK";
        playerA.pict       = User.Me.PictURL;
        
        // Setup Play B (Bot)
        var botData = DataStore.Get<JSONObject>("botData");
        var playerB = new Data.Player();
        playerB.id         = botData.GetField("oid").str;
        playerB.name       = botData.GetField("name").str;
        playerB.shooterId  = botData.GetField("shooter").str;
        playerB.status     = "OK";
        playerB.pict       = botData.GetField("pict").str;
        
        // Add Players
        game.players       = new List<Data.Player>{ playerA, playerB };
        
        // Set the GameManagers game
        GameManager.Instance.Game = game;
        
        // Show Player B (the challenged user)
        CPlayField.Instance.Matchup.ShowSecondPlayer(playerB, true);

        // while show is not finished then wait
        while (!CPlayField.Instance.Matchup.MatchupFinished)
        {
            // Polls the matchup panel reached through `CPlayField`, not through `this`.
            yield return new WaitForSeconds(1f);
        }
        
        AnalyticsManager.LogEvent("HP.BOTPLAY");
        AnalyticsManager.LogEvent("BATTLE.PLAY",
                new Dictionary<string, object>
                {
                    { "tier",           DataStore.Get<string>("tier", "low") },
                    { "playfield",      DataStore.Get<string>("level", "none") },
                    { "matchType",      "bot" },
                    { "localShooter",   playerA.shooterId },
                    { "remoteShooter",  playerB.shooterId },
                    { "matchTime",      Time.time-CPlayField.Instance.Matchup.m_TimeSinceEntered },
                }
        );
        
        // Set Game Mode to BOT
        GameManager.Instance.Mode = GameManager.GameMode.BOT;
            
        // Start Gamae
        GameManager.Instance.ChangeState(new BotStartGameState());
        
        // Destroy GarnoRio
        CPlayField.Instance.DestroyGarnoRio();
    }

    /// <summary>
    /// Fills the local player's side: name, portrait, shooter labels and model. The spinner for the
    /// opponent side starts only after this model has loaded.
    /// </summary>
    public void ShowFirstPlayer(Data.Player player)
    {
        if (player == null)
        {
            Debug.LogError("MatchupPanel::ShowFirstPlayer -> player parameter is null!");
            return;
        }

        var data = ShooterData.GetShooterFromID(player.shooterId);
        if (data == null)
        {
            Debug.LogError("MatchupPanel::ShowFirstPlayer -> Cannot load shooter data of: " + player.shooterId);
            PopupManager.SpawnError("unrecoverableError", onFinish: null, autoDismiss: 2, errorCode: "data == NULL");
            return;
        }

        if (Player1Portrait != null)
        {
            // Portrait stays hidden until a texture is assigned below.
            Player1Portrait.alpha = 0;
        }

        if (Player1Name != null)
        {
            Player1Name.text = User.Me.Name;
        }

        Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup(
            string.Empty,
            0.5f);

        // A device-backend portrait is preferred when the user has no Facebook id and it is not
        // the default social image; otherwise the player's picture URL is downloaded.
        if (DeviceBackendManager.IsInitialized && string.IsNullOrEmpty(User.Me.FacebookId) && DeviceBackendManager.Portrait != null && !User.IsDefaultSocialImage(DeviceBackendManager.Portrait))
        {
            Player1Portrait.mainTexture = GameManager.Instance.Player1Img = DeviceBackendManager.Portrait;
            Player1Portrait.alpha = 1;
        }
        else if (!string.IsNullOrEmpty(player.pict))
        {
            AssetCacheManager.DownloadAndCacheImage(
            player.pict,
            (pict) =>
            {
                if (pict != null)
                {
                    // The download may finish after the panel or the manager is gone, so both are
                    // checked before use.
                    if (GameManager.Instance && Player1Portrait)
                    {
                        Player1Portrait.mainTexture = GameManager.Instance.Player1Img = pict;
                        Player1Portrait.alpha = 1;
                    }
                }
                else
                {
                    Debug.LogError("Error downloading portrait for Player 1 from URL: " + player.pict);
                }
            });
        }
        
        ShooterLoader.LoadShooterAsync(
            data,
            (model) =>
            {
                // Cleanup in progress means the scene is being torn down; the model is ignored and
                // the loading popup is not closed.
                if(GameManager.Instance == null || GameManager.Instance.CleaningUp)
                {
                    return;
                }
                
                if(Singleton<LevelTransitionManager>.Instance)
                {
                    Singleton<LevelTransitionManager>.Instance.CloseLoad();
                }
                
                if (model != null)
                {
                    m_Player1Model = model.GetComponent<OpenShooterController>();
                    if (m_Player1Model != null)
                    {
                        var modelTransform = m_Player1Model.GetCachedComponent<Transform>();
                        modelTransform.parent = Player1ModelRoot;
                        modelTransform.localScale = ModelScale;
                        var offset = Vector3.zero;
                        var stagingInfo = m_Player1Model.GetComponent<ShooterStagingInfo>();
                        if (stagingInfo != null)
                        {
                            // A per-shooter staging offset lets each model sit correctly in the
                            // matchup view.
                            offset = stagingInfo.MatchMakingOffset;
                        }
                        modelTransform.localPosition = offset;
                        modelTransform.localRotation = Quaternion.identity;
                    }

                    if (data.IsFace && Player1Portrait)
                    {
                        // Face shooters take the portrait texture as it is at this moment, which
                        // may still be unset if the download is pending.
                        ShooterLoader.ApplySpecialTexture(model, Player1Portrait.mainTexture);
                    }
                    
                    if (Player1ModelRoot != null)
                    {
                        NGUITools.SetLayer(Player1ModelRoot.gameObject, LayerMask.NameToLayer("ModelRender"));
                    }

                    if (Player1ModelTween != null)
                    {
                        Player1ModelTween.ResetToBeginning();
                        Player1ModelTween.PlayForward();
                    }
                    
                    // Starts the opponent portrait spinner only after the local model is in place.
                    UpdatePortraitSpinner();
                }
                else
                {
                    Debug.LogError("MatchupPanel::ShowFirstPlayer -> Cannot load player model!");
                    PopupManager.SpawnError("unrecoverableError", onFinish: null, autoDismiss: 2, errorCode: "model = NULL");
                }
            }, null, 0.5f);

        Player1ShooterName.text = data.Name.ToUpper();
        // An out-of-range special index shows "N/A" instead of indexing past the list.
        Player1SpecialName.text = (data.SpecialIndex < Special.SpecialList.Count) ? Special.SpecialList[data.SpecialIndex].Name : "N/A";

        // Premium and capture badges appear only for a premium shooter in a tier where stealing is
        // on.
        Player1PremiumLabel.gameObject.SetActive(data.Premium && m_Tier.Stealing);
        Player1CaptureLabel.gameObject.SetActive(data.Premium && m_Tier.Stealing);
        
        Player1ShooterInfoTween.Play(true);
    }

    /// <summary>
    /// Fills the opponent's side. The name stays hidden and the portrait is only downloaded here;
    /// `Update` reveals both once the spinner lands on the opponent.
    /// </summary>
    public void ShowSecondPlayer(Data.Player player, bool isBot)
    {
        var data = ShooterData.GetShooterFromID(player.shooterId);
        if (data == null)
        {
            Debug.LogError("MatchupPanel::ShowSecondPlayer -> Cannot load shooter data of: " + player.shooterId);
            PopupManager.SpawnError("unrecoverableError", onFinish: null, autoDismiss: 2, errorCode: "data == NULL");
            return;
        }

        BackButton.SetActive(false);

        var str1 = player.name.Split(new char[] { '@', ' ' });

        Player2Name.text = UsernameRestricter.RestrictName(str1[0]);
        Player2Name.gameObject.SetActive(false);

        // Kept so `Update` can reject every other pending challenge except this opponent's.
        m_Player2Oid = player.id;

        Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup(
            string.Empty,
            0.5f);

        if (!string.IsNullOrEmpty(player.pict))
        {
            AssetCacheManager.DownloadAndCacheImage(
                player.pict,
                (pict) =>
                {
                    if (pict != null)
                    {
                        if (GameManager.Instance)
                        {
                            // Stored in `m_Player2Portrait`; `Update` waits for this before
                            // inserting the portrait into the spinner.
                            GameManager.Instance.Player2Img = m_Player2Portrait = pict;
                        }
                    }
                    else
                    {
                        Debug.LogError("Error downloading portrait for Player 2 from URL: " + player.pict);
                    }
                }
            );
        }

        ShooterLoader.LoadShooterAsync(
            data,
            (model) =>
            {
                if (GameManager.Instance == null || GameManager.Instance.CleaningUp)
                {
                    return;
                }

                Singleton<LevelTransitionManager>.Instance.CloseLoad();
                
                if (model != null)
                {
                    m_Player2Model = model.GetComponent<OpenShooterController>();
                    if (m_Player2Model != null)
                    {
                        var modelTransform = m_Player2Model.GetCachedComponent<Transform>();
                        modelTransform.parent = Player2ModelRoot;
                        modelTransform.localScale = ModelScale;
                        var offset = Vector3.zero;
                        var stagingInfo = m_Player2Model.GetComponent<ShooterStagingInfo>();
                        if (stagingInfo != null)
                        {
                            offset = stagingInfo.MatchMakingOffset;
                            // X is mirrored so the opponent stands on the opposite side from
                            // player 1.
                            offset.x *= -1;
                        }
                        modelTransform.localPosition = offset;
                        modelTransform.localRotation = Quaternion.identity;
                    }

                    if (data.IsFace)
                    {
                        ShooterLoader.ApplySpecialTexture(model, GameManager.Instance.Player2Img);
                    }
                    
                    // One of the three flags `Update` needs before starting
                    // `MarkMatchupAsFinished`.
                    m_ModelReady = true;

                    if (Player2ModelRoot != null)
                    {
                        NGUITools.SetLayer(Player2ModelRoot.gameObject, LayerMask.NameToLayer("ModelRender"));
                    }
                }
                else
                {
                    Debug.LogError("MatchupPanel::ShowSecondPlayer -> Cannot load player model!");
                    PopupManager.SpawnError("unrecoverableError", onFinish: null, autoDismiss: 2, errorCode: "model == NULL");
                }
            }, null, 0.5f);

        Player2ShooterName.text = data.Name.ToUpper();
        Player2SpecialName.text = (data.SpecialIndex < Special.SpecialList.Count) ? Special.SpecialList[data.SpecialIndex].Name : "N/A";

        // Premium shooters in stealing tiers get the premium text with its icon. Bots in stealing
        // tiers get the drone text without the icon. All others hide both badges.
        if (data.Premium && m_Tier.Stealing)
        {
            Player2PremiumLabel.gameObject.SetActive(true);
            Player2PremiumLabel.text = Localization.Get("premiumShooter");
            Player2PremiumLabel.GetComponentInChildren<UI2DSprite>().gameObject.SetActive(true);
            Player2CaptureLabel.gameObject.SetActive(true);
        }
        else if (isBot && m_Tier.Stealing)
        {
            Player2PremiumLabel.gameObject.SetActive(true);
            Player2PremiumLabel.text = Localization.Get("droneShooter");
            Player2PremiumLabel.GetComponentInChildren<UI2DSprite>().gameObject.SetActive(false);
            Player2CaptureLabel.gameObject.SetActive(true);
        }
        else
        {
            Player2PremiumLabel.gameObject.SetActive(false);
            Player2CaptureLabel.gameObject.SetActive(false);
        }

        StatusLabel.gameObject.SetActive(false);
    }

    /// <summary>
    /// A "home" tier returns to the previous playfield scene and logs a cancelled challenge; any
    /// other tier goes to the lobby.
    /// </summary>
    public void OnBackPressed()
    {
        AnalyticsManager.LogEvent("MATCHUP.BACK");
        if (DataStore.Get<string>("tier", null) == "home")
        {
            // Analytics
            AnalyticsManager.LogEvent("CHALLENGE.FAIL", new Dictionary<string, object>()
            {
                {"reason", "cancel"},
            });
            
            Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true, null);
        }
        else
        {
            LevelSelect.GoToLobby();
        }
    }

    public void OnRecordToggled()
    {

    }

    /// <summary>
    /// Runs while the status label is active. Each 0.5 s it appends `mDotCount` dots, e.g.
    /// "Finding" with count 2 becomes "Finding..", and the count cycles 0, 1, 2, 3, 0.
    /// `ShowSecondPlayer` hides the label, which ends the loop.
    /// </summary>
    private IEnumerator UpdateFindingMatchLabel()
    {
        while (StatusLabel.gameObject.activeInHierarchy)
        {
            StatusLabel.text = mStatusText.PadRight(mStatusText.Length + mDotCount, '.');
            yield return new WaitForSeconds(0.5f);
            mDotCount = ++mDotCount % MAX_DOTS;
        }
    }

    /// <summary>
    /// The flag is set first so `Update` does not start this coroutine again. After 2 s it waits
    /// while `m_SoundTimer` is non-negative, i.e. until `Update` has played the match-found sound
    /// and set the timer to `float.MinValue`.
    /// </summary>
    private IEnumerator MarkMatchupAsFinished()
    {
        m_WaitingForFinish = true;
        yield return new WaitForSeconds(2f);
        while (m_SoundTimer >= 0f)
            yield return null;

        MatchupFinished = true;
    }

    /// <summary>
    /// Builds a vertical strip texture of friend portraits, from Facebook and device friends, and
    /// shows one portrait-sized window of it in the opponent slot. Setting `m_Updating` then lets
    /// `Update` scroll it.
    /// </summary>
    private void UpdatePortraitSpinner()
    {
        m_Portraits = new List<Texture2D>();
        if (UserPreferences.FBCapable && FacebookManager.IsLoggedIn && FacebookManager.Friends != null)
        {
            foreach (var friend in FacebookManager.Friends)
            {
                if (friend.Portrait != null)
                {
                    m_Portraits.Add((Texture2D)friend.Portrait);
                }
            }
        }

        if (DeviceBackendManager.IsInitialized && DeviceBackendManager.Friends != null)
        {
            foreach (var friend in DeviceBackendManager.Friends)
            {
                if (friend.image != null && !User.IsDefaultSocialImage(friend.image))
                {
                    m_Portraits.Add(friend.image);
                }
            }
        }

        // Fewer than 10 friend portraits adds the default portraits so the strip still has
        // content.
        if (m_Portraits.Count < 10)
        {
            m_Portraits.AddRange(DefaultPortraits);
        }
        
        m_Portraits.UnSort();
        // Strip size comes from the first portrait. For example, 10 portraits of height 128 give a
        // 1280-pixel-tall strip.
        int stripLength = m_Portraits[0].height * m_Portraits.Count;
        m_Strip = new Texture2D(m_Portraits[0].width, stripLength);

        for (int i = 0; i < m_Portraits.Count; i++)
        {
            int width = m_Portraits[i].width;
            int height = m_Portraits[i].height;

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    m_Strip.SetPixel(x + (i * width), y + (i * height), m_Portraits[i].GetPixel(x, y));
                }
            }
        }
        
        m_Strip.Apply();
        Player2Portrait.mainTexture = m_Strip;
        // The window height is 1/count of the strip, e.g. 0.1 for 10 portraits, so one portrait is
        // visible at a time.
        Player2Portrait.uvRect = new Rect(0, 0, 1, 1f / (float)m_Portraits.Count);
        m_Updating = true;
    }

    /// <summary>
    /// Per frame, this scrolls the spinner, swaps in the opponent portrait and lands on it. After
    /// that it waits for portrait, model and match flags, or for the failsafe to run out. It also
    /// times the matching and match-found sounds.
    /// </summary>
    private void Update()
    {
        if (m_Updating)
        {
            var flipped = false;
            var passTime = false;
            var uv = Player2Portrait.uvRect;
            // Scrolls half the strip per second, so a full loop takes 2 s before wrapping to 0.
            uv.y += 0.5f * Time.deltaTime;
            if (uv.y >= 1)
            {
                flipped = true;
                uv.y = 0;
            }
            
            // With 11 portraits after insertion, the threshold is 0.05 + 5/11 ≈ 0.505, just past
            // where slot 5 begins (5/11 ≈ 0.455).
            if (m_PortraitAdded && uv.y >= 0.05f + (5f / m_Portraits.Count))
            {
                passTime = true;
            }
            
            Player2Portrait.uvRect = uv;

            if (m_Player2Portrait != null)
            {
                // The opponent portrait is inserted only on a wrap, so the strip changes while the
                // view is back at its start.
                if (!m_PortraitAdded && flipped)
                {
                    m_PortraitAdded = true;
                    m_Portraits.Add(m_Player2Portrait);
                    
                    // overwrite m_Strip
                    OverwriteStrip();
                }
                else if (passTime)
                {
                    m_Updating = false;
                    Player2ModelTween.PlayForward();
                    
                    Player2ShooterInfoTween.Play(true);
                    
                    Player2Portrait.mainTexture = m_Player2Portrait;
                    Player2Portrait.uvRect = new Rect(0, 0, 1, 1);
                    Player2Name.gameObject.SetActive(true);
                    m_PortraitReady = true;
                    
                    // Rejects every other recorded challenge before clearing the list, leaving
                    // only the matched opponent.
                    var ids = User.LastChallengedUserId;
                    for (int i = 0; i < ids.Count; i++)
                    {
                        if (ids[i] != m_Player2Oid)
                        {
                            DarturnNet.ChallengeReject(ids[i], null);
                        }
                    }
                    User.LastChallengedUserId.Clear();
                    m_Matched = true;
                    
                    // A portrait can land before the model finishes loading; the label covers that
                    // gap until `m_ModelReady` is set.
                    if(!m_ModelReady)
                    {
                        LoadingOpponentLabel.gameObject.SetActive(true);
                    }
                }
            }
        }
        else if (!m_WaitingForFinish)
        {
            if (m_PortraitReady && m_ModelReady && m_Matched)
            {
                LoadingOpponentLabel.gameObject.SetActive(false);
                StartCoroutine(MarkMatchupAsFinished());
            }
            else
            {
                m_OpponentWaitFailsafe -= Time.deltaTime;
                
                if(m_OpponentWaitFailsafe < 0)
                {
                    Singleton<LevelTransitionManager>.Instance.PopScene("Lobby");
                    PopupManager.SpawnError("matchupError", onFinish: null, autoDismiss: 2, errorCode: "model == NULL");
                    
                    Debug.LogError("Matchup error: Shooter model was null");
                    // Disabling the component stops further `Update` calls, so the Lobby
                    // transition and error popup fire only once.
                    this.enabled = false;
                    return;
                }
            }
        }
        
        m_SoundTimer += Time.deltaTime;
        if (m_SoundTimer >= SOUND_LENGTH)
        {
            // While unmatched, the matching sound repeats every 4 s; subtracting keeps any
            // leftover time. Once matched, the next due time plays match-found once, and
            // `float.MinValue` never climbs back to 4.
            if (!m_Matched)
            {
                SoundManager.PlaySound(SoundManager.Sound.Matching, autoStopPrevious:false);
                m_SoundTimer -= SOUND_LENGTH;
            }
            else
            {
                SoundManager.PlaySound(SoundManager.Sound.MatchFound, autoStopPrevious:false);
                m_SoundTimer = float.MinValue;
            }
        }
    }

    /// <summary>
    /// Scales the opponent portrait and writes it into the strip at `REPLACE_INDEX`, then uploads
    /// the changed pixels with `Apply`.
    /// </summary>
    private void OverwriteStrip()
    {
        m_Player2Portrait = ScaleTexture(m_Player2Portrait, m_Portraits[0].width, m_Portraits[1].height);
        
        int width = m_Player2Portrait.width;
        int height = m_Player2Portrait.height;

        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                m_Strip.SetPixel(x + (REPLACE_INDEX * width), y + (REPLACE_INDEX * height), m_Player2Portrait.GetPixel(x, y));
            }
        }
        m_Strip.Apply();
    }
    
    /// <summary>
    /// Resamples bilinearly into a new texture without mipmaps. Each target pixel samples at
    /// j/width and i/height, e.g. column 64 of 128 samples u = 0.5.
    /// </summary>
    private Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight) 
    {
        Texture2D result = new Texture2D (targetWidth, targetHeight, source.format, false);
 
        for (int i = 0; i < result.height; ++i) 
        {
            for (int j = 0; j < result.width; ++j) 
            {
                Color newColor = source.GetPixelBilinear ((float)j / (float)result.width, (float)i / (float)result.height);
                result.SetPixel (j, i, newColor);
            }
        }
        result.Apply ();
        return result;
    }
}
