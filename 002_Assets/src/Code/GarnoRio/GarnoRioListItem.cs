using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One row of the opponent list. Initialize fills it in and shows it, UpdateType restyles it when
/// the opponent's state changes, and ButtonClicked acts on it.
/// </summary>
public class GarnoRioListItem : MonoBehaviour
{
    public enum BattleType
    {
        OnlineLocal,
        OnlineGlobal,
        Playing,
        Bot,
        Offline
    }

    public UITexture PlayerPortrait;        // Image component for the opponent's picture
    public UILabel NameLabel;               // Text component that displays the opponent's name
    public UILabel LevelLabel;              // Text component that displays the opponent's level
    public UILabel ButtonLabel;             // Text component that displays the button's label
    public UILabel LocalLabel;              // Text component that displays the match status (playing, online, etc.)
    public UILabel StatusLabel;             // Text component that displays the player's currently connectivity status (online, offline, etc.)
    public UIButton ChallengeButton;        // UIButton that handles play button clicks
    public UI2DSprite StatusSprite;         // Sprite that handles the status icon color
    public GameObject PlayButton;           // Integration button that causes a challenge to be issued or a match to begin
    [Space(10), Header("Bot Timer")]
    public GameObject TimeButton;           // The label for when the player's wait period is over
    public UILabel TimeLabel;               // The label that contains the countdown for when the player can play the bot game

    public string UserID { get; protected set; }
    public double LastSeen { get; protected set; }
    public BattleType ItemBattleType { get; protected set; }

    // The ordering of the list, when this panel was added to the list
    private int m_Order;
    // The playerName used when the matchup popup is shown
    private string m_PlayerName;
    // The time remaining before the player can battle a bot
    private double m_MillisecondsRemaining;

    private readonly Color32 OFFLINE_COLOR          = Color.black;
    private readonly Color32 ONLINE_COLOR           = new Color32(45, 255, 8, 255);
    private readonly Color32 PLAYING_COLOR          = Color.yellow;
    private readonly Color32 PLAYING_LABEL_COLOR    = new Color32(150, 150, 150, 255);
    private readonly Color32 AVAILABLE_LABEL_COLOR  = Color.white;


    /// <summary>
    /// timeRemaining is in milliseconds. A value of zero or less leaves the play button showing and
    /// starts no countdown.
    /// </summary>
    public void Initialize(BattleType battleType, string userID, string playerName, uint playerLevel, string playerPortrait, double lastSeen, int order, double timeRemaining)
    {
        // Setup the UserID and Name labels
        UserID              = userID;
        NameLabel.text      = playerName;
        LevelLabel.text     = Localization.Get("level") + " " + playerLevel;

        m_Order             = order;
        m_PlayerName        = playerName;
        LastSeen            = lastSeen;

        UpdateType(battleType, order);

        // Download the texture for the player, placing it on display when finished
        AssetCacheManager.DownloadAndCacheImage(playerPortrait,
            (Texture2D pic) =>
            {
                // The download may finish after this item is destroyed. Unity then compares the
                // destroyed PlayerPortrait as null, so the texture is dropped.
                if (pic != null && PlayerPortrait != null)
                {
                    PlayerPortrait.mainTexture = pic;
                }
            });

        // Show the object
        gameObject.SetActive(true);

        // If the player has a bot waiting for them, start the conuntdown
        if (timeRemaining > 0d)
        {
            StartCountdown(timeRemaining);
        }
    }

    // Requires setting the order to determine the way the items appear when an update occurs. Order controls which sibling this object is.
    public void UpdateType(BattleType battleType, int order = -1)
    {
        // -1 means keep the previous order, so -1 itself can never be stored through this call.
        if (order == -1)
        {
            order = m_Order;
        }

        ItemBattleType = battleType;

        switch (ItemBattleType)
        {
            case BattleType.OnlineLocal:
                // The leading digit follows the enum position. For example, an Offline item at
                // order 7 is named "4 Offline Player:7".
                name                    = "0 Online Local Player:" + order;
                ButtonLabel.text        = Localization.Get("playNow");
                ButtonLabel.color       = AVAILABLE_LABEL_COLOR;
                LocalLabel.enabled      = true;
                LocalLabel.text         = Localization.Get("local");
                StatusLabel.text        = Localization.Get("online");
                StatusSprite.color      = ONLINE_COLOR;
                ChallengeButton.isEnabled = true;
                break;
            case BattleType.OnlineGlobal:
                name                    = "1 Online Global Player:" + order;
                ButtonLabel.text        = Localization.Get("playNow");
                ButtonLabel.color       = AVAILABLE_LABEL_COLOR;
                LocalLabel.enabled      = false;
                LocalLabel.text         = Localization.Get("local");
                StatusLabel.text        = Localization.Get("online");
                StatusSprite.color      = ONLINE_COLOR;
                ChallengeButton.isEnabled = true;
                break;
            case BattleType.Playing:
                name                    = "2 Playing Online Player:" + order;
                ButtonLabel.text        = Localization.Get("playing");
                ButtonLabel.color       = PLAYING_LABEL_COLOR;
                LocalLabel.enabled      = true;
                LocalLabel.text         = Localization.Get("playingStatus");
                StatusLabel.text        = Localization.Get("playing");
                StatusSprite.color      = PLAYING_COLOR;
                ChallengeButton.isEnabled = false;
                break;
            case BattleType.Bot:
                name                    = "3 Bot Player:" + order;
                ButtonLabel.text        = Localization.Get("playNow");
                ButtonLabel.color       = AVAILABLE_LABEL_COLOR;
                LocalLabel.enabled      = false;
                LocalLabel.text         = Localization.Get("local");
                StatusLabel.text        = Localization.Get("online");
                StatusSprite.color      = ONLINE_COLOR;
                ChallengeButton.isEnabled = true;
                break;
            case BattleType.Offline:
                name                    = "4 Offline Player:" + order;
                ButtonLabel.text        = Localization.Get("homeChallengeUser");
                ButtonLabel.color       = AVAILABLE_LABEL_COLOR;
                LocalLabel.enabled      = false;
                LocalLabel.text         = Localization.Get("local");
                StatusLabel.text        = Localization.Get("offline");
                StatusSprite.color      = OFFLINE_COLOR;
                ChallengeButton.isEnabled = true;
                break;
        }

        // Set the current item order
        m_Order = order;
    }

    // Either starts a game with a bot or sends a challenge.
    public void ButtonClicked()
    {
        bool isBot = false;
        if (ItemBattleType == BattleType.Bot)
        {
            isBot = true;
        }

        // The matchup popup uses the name saved in Initialize. It is shown before the bot game or
        // challenge starts.
        CPlayField.Instance.HideGarnoRio();
        CPlayField.Instance.showMatchUp(m_PlayerName, isBot);

        switch (ItemBattleType)
        {
            case BattleType.Bot:
                BotGame();
                break;
            case BattleType.OnlineLocal:
            case BattleType.OnlineGlobal:
            case BattleType.Playing:
            case BattleType.Offline:
                SendRequest();
                break;
        }
    }

    /// <summary>
    /// Outside the Editor this does nothing. In the Editor it skips the wait and starts the bot
    /// game at once.
    /// </summary>
    public void TimeButtonClicked()
    {
        // If this only triggers in the Editor, that's okay, since humans are unable to click buttons that fast.
        if (Application.isEditor == true)
        {
            CPlayField.Instance.HideGarnoRio();
            CPlayField.Instance.showMatchUp(m_PlayerName, true);
            
            BotGame();
        }
    }

    private void BotGame()
    {
        // The coroutine runs on GameManager because Unity stops coroutines when their owner is
        // deactivated or destroyed, and RunBotGame destroys this list at its end.
        GameManager.Instance.StartCoroutine(RunBotGame());
    }

    private IEnumerator RunBotGame()
    {
        //disconnect from the server
        SocketManager.Instance.CloseSocket(false, false);

        Data.Game game = new Data.Game();

        Data.Player playerA = new Data.Player()
        {
            id = User.Me.Uid,
            name = User.Me.Name,
            shooterId = User.Me.EquippedShooter.ShooterID,
            status = "OK",
            pict = User.Me.PictURL
        };

        // UserID must match the "oid" of an entry in the stored "botData" list, because playerB is
        // built from that entry.
        JSONObject botData = null;
        List<JSONObject> botList = DataStore.Get<List<JSONObject>>("botData");
        foreach (JSONObject bot in botList)
        {
            if (bot.GetField("oid").str == UserID)
            {
                botData = bot;
                break;
            }
        }

        Data.Player playerB = new Data.Player()
        {
            id = botData.GetField("oid").str,
            name = botData.GetField("name").str,
            shooterId = botData.GetField("shooter").str,
            status = "OK",
            pict = botData.GetField("pict").str
        };

        game.players = new List<Data.Player>() { playerA, playerB };

        GameManager.Instance.Game = game;

        CPlayField.Instance.Matchup.ShowSecondPlayer(playerB, true);

        // The matchup is polled once a second, so the game can start up to a second after the
        // matchup finishes.
        while (CPlayField.Instance.Matchup.MatchupFinished == false)
        {
            yield return new WaitForSeconds(1f);
        }

        AnalyticsManager.LogEvent("HP.BOTPLAY");
        AnalyticsManager.LogEvent("BATTLE.PLAY", new Dictionary<string, object>
        {
            { "tier", DataStore.Get<string>("tier", "low") },
            { "playfield", DataStore.Get<string>("level", "none") },
            { "matchType", "bot" },
            { "localShooter", playerA.shooterId },
            { "remoteShooter", playerB.shooterId },
            { "matchTime", Time.time - CPlayField.Instance.Matchup.m_TimeSinceEntered }
        });

        // Stores the whole "oid" JSON field, not its string.
        DataStore.Add("botId", botData.GetField("oid"));
        GameManager.Instance.Mode = GameManager.GameMode.BOT;
        // The list is destroyed only after the game state has changed.
        GameManager.Instance.ChangeState(new BotStartGameState());

        CPlayField.Instance.DestroyGarnoRio();
    }

    private void SendRequest()
    {
        AnalyticsManager.LogEvent("HP.CHALLENGE");
        // Recorded before the request is sent.
        DataStore.Add("lastChallenged", UserID);
        DarturnNet.ChallengeRequest(UserID, false, null);

        CPlayField.Instance.DestroyGarnoRio();

        return;
    }

    /// <summary>
    /// The label shows only the hours within a day, so days are dropped. For example, 90,061,000 ms
    /// (1 day 1 h 1 m 1 s) shows as "01h:01m:01s".
    /// </summary>
    private void StartCountdown(double ms)
    {
        m_MillisecondsRemaining = ms;

        try
        {
            TimeSpan span = TimeSpan.FromMilliseconds(m_MillisecondsRemaining);
            TimeLabel.text = string.Format("{0:D2}h:{1:D2}m:{2:D2}s", span.Hours, span.Minutes, span.Seconds);
        }
        catch (Exception ex)
        {
            Debug.LogError("Exception " + ex.GetType() + " caught trying to convert MS to TimeSpan. ex = " + ex.Message);
            TimeLabel.text = ms / 1000 + "s";
        }

        // The timer replaces the play button until Countdown ends.
        PlayButton.SetActive(false);
        TimeButton.SetActive(true);

        StartCoroutine(Countdown());
    }

    // This function handles changing the TimeLabel's text every second until the remaining milliseconds reaches 1.
    private IEnumerator Countdown()
    {
        while (true)
        {
            yield return new WaitForSeconds(1f);

            // If time is remaining, decrement the counter and update the time string.
            if (m_MillisecondsRemaining > 1000d)
            {
                m_MillisecondsRemaining -= 1000d;

                TimeSpan span = TimeSpan.FromMilliseconds(m_MillisecondsRemaining);
                TimeLabel.text = string.Format("{0:D2}h:{1:D2}m:{2:D2}s", span.Hours, span.Minutes, span.Seconds);

            }
            // Otherwise show the Bot battle start button and exit the function.
            else
            {
                PlayButton.SetActive(true);
                TimeButton.SetActive(false);

                break;
            }
        }

        yield break;
    }
}
