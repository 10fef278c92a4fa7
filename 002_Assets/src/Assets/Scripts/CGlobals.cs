/*
 * A persistent Unity singleton that holds game-wide static state and relays device input and
 * platform callbacks to the rest of the game. Awake subscribes to network and language events, and
 * OnDestroy removes the same handlers. Start reads a config file asynchronously and locks the
 * screen to portrait. Each frame, Update raises the back and menu events, moves a displayed level
 * and progress pair toward the user's real values, and re-applies portrait orientation. Static
 * helpers reset the game or show retry dialogs after errors, turn Android push bundles into
 * dictionaries, and format currency and number strings.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

[Prefab("Prefabs/-Globals")]
/// <summary>
/// CGlobals
/// Holds global game state, input events, error handling
/// and formatting helpers.
/// </summary>
public class CGlobals : Singleton<CGlobals> {

    /// <summary>
    /// Raised from Update when Escape is pressed, at most once per second.
    /// </summary>
    public delegate void BackButtonPressed();
    public static event BackButtonPressed backButtonPressedEvent;

    public delegate void MenuButtonPressed();
    public static event MenuButtonPressed menuButtonPressedEvent;

    /// <summary>
    /// When true, OnApplicationFocus checks the data version after the app has been away for five
    /// minutes or more.
    /// </summary>
    public static bool TrackAssetVersion = false;
    private const float LoadingPopupDelay = 0.5f;

    /// <summary>
    /// Fraction of the displayed level, from 0 up to 1. Update adds 0.007 to it each frame until it
    /// catches up with the user's real progress.
    /// </summary>
    [SerializeField]
    private static float m_levelProgress = 0.0f;
    public static float levelProgress
    {
        get
        {
            return m_levelProgress; 
        }
        set
        {
            m_levelProgress = value; 
        }
    }

    /// <summary>
    /// Displayed level, shared by all callers because it is static. Zero means not yet seeded, and
    /// Update then copies the user's real level into it.
    /// </summary>
    private static int m_currentLevel = 0;
    public string pushExtra = string.Empty;
    public bool sessionStart = true;

    /// <summary>
    /// Gets or sets the current level.
    /// </summary>
    /// <value>The current level.</value>
    public static int currentLevel
    {
        get
        {
            return m_currentLevel; 
        }
        set
        {
            m_currentLevel = value;
        }
    }

    private static bool m_showStartupFade = true;
    public static bool showStartupFade
    {
        get { return m_showStartupFade; }
        set { m_showStartupFade = value; }
    }

    /// <summary>
    /// The time before which back button presses are ignored. In seconds.
    /// </summary>
    private static float m_BackPressedTime = 0.0f;

    /// <summary>
    /// DontDestroyOnLoad keeps this object and its event subscriptions alive across scene loads.
    /// The config is read asynchronously, so its settings keep their defaults until the file has
    /// loaded.
    /// </summary>
    protected void Start()
    {
        ReadConfigFile();
        DontDestroyOnLoad(this);

        // Reset Device Orientation
        Screen.orientation = ScreenOrientation.Portrait;
        Screen.autorotateToLandscapeLeft = false;
        Screen.autorotateToLandscapeRight = false;
        Screen.autorotateToPortrait = true;
        Screen.autorotateToPortraitUpsideDown = false;
    }

    protected void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // The timestamp is only advanced when a handler actually runs. Example: a press at
            // 10.0 s fires and blocks until 11.0 s, so a press at 10.5 s is ignored and one at
            // 11.0 s fires.
            if (backButtonPressedEvent != null && Time.time >= m_BackPressedTime)
            {
                backButtonPressedEvent.Invoke();
                m_BackPressedTime = Time.time + 1.0f;
            }
        }

        // Unlike the back button, the menu event has no rate limit and fires on every key-down.
        if (Input.GetKeyDown(KeyCode.Menu))
        {
            if (menuButtonPressedEvent != null)
            {
                menuButtonPressedEvent.Invoke();
            }
        }

        // Level progress bar logic
		if( User.Me != null && Application.loadedLevelName != "Playfield" && !Singleton<LevelTransitionManager>.Instance.IsFading)
        {
            // Runs only when a user exists, the scene is not Playfield and no transition fade is
            // running. Seeding from zero stops the bar from animating up from level 0.
            if (m_currentLevel == 0)
            {
                m_currentLevel = (int)User.Me.Level;
            }

            // The step is per frame, so filling a whole level takes 143 frames (1 / 0.007 rounded
            // up), about 2.4 s at 60 fps.
            float increment = 0.007f;

            // Both values put the level and its fraction into one number. For example, level 5
            // with 0.3 progress gives 5.3.
            float displayed = m_currentLevel + m_levelProgress;
            float target = (float)User.Me.Level + User.Me.LevelProgress;

            // Level Up
            if (User.Me.Level != m_currentLevel)
            {
                // While the levels differ, the bar fills to 1.0, moves the displayed level one
                // step toward the real level, then restarts at 0. Displayed 3 with real 5 fills
                // twice before progress animation starts. When the real level is lower, the bar
                // still fills before it decrements.
                m_levelProgress += increment;

                // Level up
                if (m_levelProgress >= 1.0f)
                {
                    if (User.Me.Level > m_currentLevel)
                    { m_currentLevel++; }
                    else
                    { m_currentLevel--; }

                    m_levelProgress = 0.0f;
                }
            }
            // Level Progress
            else if (target > displayed)
            {
                // The levels are equal in this branch, so reaching 1.0 only resets the fraction.
                // The increment comes after the check, so the display can pass the target by up to
                // 0.007. For example, 5.296 toward 5.3 ends at 5.303.
                if (m_levelProgress >= 1.0f)
                {
                    if (User.Me.Level > m_currentLevel)
                    { m_currentLevel++; }

                    m_levelProgress = 0.0f;
                }
                m_levelProgress += increment;
            }
        }

        // Reset Device Orientation
        if (Screen.orientation != ScreenOrientation.Portrait)
        {
            // Orientation is re-checked every frame, and a warning is logged for each correction.
            Debug.LogWarning("Forcing rotation back to Portrait");
            Screen.orientation = ScreenOrientation.Portrait;
        }
    }

    public static bool loggingStart
    {
        get
        {
            return m_loggingStart;
        }
        set
        {
            m_loggingStart = value;
        }
    }
    public static bool m_loggingStart = true; 

    /// <summary>
    /// Both handlers are removed in OnDestroy. Without that, the static events would keep calling
    /// into a destroyed instance.
    /// </summary>
    protected void Awake()
    {
        NetworkManager.buildModeChangedEvent += NetworkHostChanged;
        Localization.languageChangedEvent    += LanguageChanged;
        Input.multiTouchEnabled = false;
    }

    /// <summary>
    /// FIFO queue of friend reward values. Add puts a value at the back and Remove takes the oldest
    /// from the front.
    /// </summary>
    private static Queue<int> m_pendingFriendReward = new Queue<int>();

    /// <summary>
    /// Gets the pending friend rewards.
    /// </summary>
    /// <value>The pending friend rewards.</value>
    public static Queue<int> PendingFriendRewards
    {
        get
        {
            return m_pendingFriendReward;
        }
    }

    /// <summary>
    /// Add the prending friend reward.
    /// </summary>
    /// <param name="value">Value.</param>
    public static void AddPrendingFriendReward(int value)
    {
        m_pendingFriendReward.Enqueue(value);
    }

    /// <summary>
    /// Removes the pending friend reward.
    /// </summary>
    public static void RemovePendingFriendReward()
    {
        // Queue.Dequeue throws InvalidOperationException when the queue is empty.
        m_pendingFriendReward.Dequeue();
    }

    private void LanguageChanged()
    {
        if (User.Me != null)
        {
            // Clears the user's cached share message and URL whenever the language changes.
            User.Me.ShareMessage = User.Me.ShareURL = null;
        }
    }

    protected void OnDestroy()
    {
      NetworkManager.buildModeChangedEvent -= NetworkHostChanged;
      Localization.languageChangedEvent    -= LanguageChanged;
    }

    public delegate void SocialEventTriggered(bool success);
    public static event SocialEventTriggered socialEventTriggeredEvent;

    /// <summary>
    /// Parses a social response and raises the social event
    /// with the parsed result.
    /// </summary>
    public void SocialResponse(string response)
    {
        // bool.TryParse accepts only "true" or "false", in any letter case and with surrounding
        // whitespace. Input such as "1" logs an error and raises no event.
        bool success = false;
        if (bool.TryParse(response, out success))
        {
            if (socialEventTriggeredEvent != null)
            {
                socialEventTriggeredEvent(success);
            }
        }
        else
        {
            Debug.LogError("Received un-parsable boolean response: " + response);
        }
    }

    /// <summary>
    /// Restarts the game.
    /// </summary>
    public static void RestartGame()
    {
        // Destroys every active GameObject except those with a Camera and the object named below,
        // including this object. Destroy takes effect at the end of the frame, so the cleanup
        // calls that follow still run.
        GameObject[] gos = FindObjectsOfType<GameObject>();

        for (int i = 0; i < gos.Length; ++i)
        {
            if (gos[i].GetComponent<Camera>() == null && gos[i].name != "UnityFacebookSDKPlugin")
            {
                Destroy(gos[i]);
            }
        }

        AssetCacheManager.RefreshAssetHost();

        // Clears all the hard coded hash tables
        DataStore.Clear();
        AdvertisementBannerManager.ClearCachedAds();

        CBuyMore.CancelShopPurchases();
        PopupManager.SuppressPopups(false);
		Singleton<LevelTransitionManager>.Instance.ClearHistory();

        User.Logout();

        if (UserPreferences.FBCapable)
        {
            FacebookManager.Logout();
        }

        // Loads the Intro scene only after caches, purchases, popups, transition history and
        // logins have been cleared.
        Application.LoadLevel("Intro");
    }

    /// <summary>
    /// Clears transition history only if that manager is already awake, then empties and
    /// unsuppresses popups. After a 1 s delay it shows an error dialog. Retry reloads the config:
    /// success restarts the game, and failure calls this method again, so the dialog repeats until
    /// the config loads.
    /// </summary>
    public static void HandleUnrecoverableError(NetworkException exception = null)
    {
        Debug.LogError("Handle Unrecoverable Error");

        if (Singleton<LevelTransitionManager>.IsAwake)
        {
            Singleton<LevelTransitionManager>.Instance.ClearHistory();
        }

        Singleton<PopupManager>.Instance.ClearQueue();
		PopupManager.SuppressPopups(false);

        CoroutineSlave.Delay(() =>
        {
            PopupManager.SpawnDialog("error", "unrecoverableError", new KeyValuePair<string, Callback>("Retry", () =>
            {
                ConfigData.LoadConfig(b =>
                {
                    if (b)
                    {
                        RestartGame();
                    }
                    else
                    {
                        HandleUnrecoverableError();
                    }
                });
            }));
        }, 1.0f);
    }

    /// <summary>
    /// Follows the same cleanup as HandleUnrecoverableError and also closes a connected socket. The
    /// disk-full popup's callback calls this method again with the same message.
    /// </summary>
    public static void HandleDiskFull(string msg)
    {
        Debug.LogError("Handle Disk Full");

        if (Singleton<LevelTransitionManager>.IsAwake)
        {
            Singleton<LevelTransitionManager>.Instance.ClearHistory();
        }

        Singleton<PopupManager>.Instance.ClearQueue();
        PopupManager.SuppressPopups(false);

        if (SocketManager.Instance != null && SocketManager.Instance.IsConnected())
        {
            SocketManager.Instance.CloseSocket(false);
        }

        CoroutineSlave.Delay(() =>
        {
            PopupManager.SpawnDiskFullError(msg, false, () => HandleDiskFull(msg));
        }, 1.0f);
    }

    private void NetworkHostChanged()
    {
        // Deprecated in favor of making decisions at the network level instead of CGlobals level.
    }

    /// <summary>
    /// Formats the json push message.
    /// </summary>
    /// <param name="bundle">Bundle.</param>
    public void formatAndroidPushMessage(string bundle)
    {
        // A null or empty bundle does nothing. Otherwise the text runs from the first "data"
        // through the first "}", then the text between the first "{" and that "}" is split on
        // commas and each piece on its first colon. Example: …"data":{"type":"gift","id":"7"}…
        // gives type=gift and id=7.
        if (string.IsNullOrEmpty(bundle) == false)
        {
            // Android clumps all payloads into a big message, so we need
            // to parse out the piece we need.
            int startIndexData = bundle.IndexOf("data", 0);
            string formattedPayload = bundle.Substring(startIndexData, bundle.IndexOf("}", 0) + 1 - startIndexData);

            // Remove the curly braces.
            int strtIndex = formattedPayload.IndexOf("{", 0) + 1;
            string cleanPayload = formattedPayload.Substring(strtIndex, formattedPayload.IndexOf("}", 0) - strtIndex);

            // Split all the key value pairs.
            string[] keyValuePairs = cleanPayload.Split(new char[] {',' });

            // Create our dictionary and add the key value pairs.
            Dictionary<string, string> payload = new Dictionary<string, string>();
            foreach (string pairs in keyValuePairs)
            {
                // Seperate each pair.
                string[] kv = pairs.Split(new char[] { ':' }, 2);
                // Pieces without a colon, such as an empty one after a trailing comma, are
                // skipped.
                if (kv.Length < 2)
                {
                    continue;
                }
                bool startedQuote = false;
                bool endedQuote = false;

                // Clean the quotes from the key.
                if (kv.Length > 0)
                {
                    // Make sure that the key or value didn't have a colon.
                    if (kv[0].Length > 0)
                    {
                        // The leading and trailing quotes are checked separately, so "abc loses
                        // only its first character.
                        if (kv[0][0] == '"')
                        {
                            startedQuote = true;
                        }

                        if (kv[0][kv[0].Length - 1] == '"')
                        {
                            endedQuote = true;
                        }
                    }

                    // Clean the quote's off the front and back.
                    if (startedQuote)
                    {
                        kv[0] = kv[0].Substring(1);
                    }
                    if (endedQuote)
                    {
                        kv[0] = kv[0].Substring(0, kv[0].Length - 1);
                    }


                    // reset the value for the next check.
                    startedQuote = false;
                    endedQuote = false;

                    // Make sure that the key or value didn't have a colon.
                    if (kv[1].Length > 0)
                    {
                        if (kv[1][0] == '"')
                        {
                            startedQuote = true;
                        }

                        if (kv[1][kv[1].Length - 1] == '"')
                        {
                            endedQuote = true;
                        }
                    }

                    // Clean the quote's off the front and back.
                    if (startedQuote)
                    {
                        kv[1] = kv[1].Substring(1);
                    }
                    if (endedQuote)
                    {
                        kv[1] = kv[1].Substring(0, kv[1].Length - 1);
                    }
                }

                // Dictionary.Add throws ArgumentException if the bundle repeats a key.
                payload.Add(kv[0],kv[1]);
                Debug.Log(kv[0] + " " + kv[1]);
            }

            // Passes the finished key/value dictionary to PushManager for handling.
            Singleton<PushManager>.Instance.RemoteNotification(payload);
        }
    }

		public void vClearData()
		{
			// Deletes every entry in SecurePrefs.
			SecurePrefs.DeleteAll();
		}

    private void OnApplicationFocus(bool focusStatus)
    {
        if (focusStatus == true)
        {
            // When focus is lost, the current timestamp is saved. When focus returns, that
            // timestamp is read as milliseconds after Epoch(). The saved value is never cleared,
            // so each return is measured from the most recent loss.
            string lostFocusTime = PlayerPrefs.GetString("lostFocusTime", null);

            if (!String.IsNullOrEmpty(lostFocusTime))
            {
                long iTime = 0;
                if (long.TryParse(lostFocusTime, out iTime))
                {
                    DateTime time = DateTimeExtensions.Epoch().AddMilliseconds(iTime);
                    // Example: focus returns six minutes after it was lost with TrackAssetVersion
                    // true, so the data version is checked. After four minutes nothing happens.
                    if (((DateTime.UtcNow - time).TotalMinutes >= 5) && TrackAssetVersion)
                    {
                        ConfigData.CheckDataVersion();
                    }
                }
            }
        }
        else
        {
            PlayerPrefs.SetString("lostFocusTime", DateTimeExtensions.TimeStamp().ToString());
        }
    }

    protected override void OnApplicationQuit()
    {
        // Runs the base singleton teardown first, then shuts down the popup system and the store
        // callbacks.
        base.OnApplicationQuit();
        PopupBase.OnApplicationQuit();
        CyvavelStoreManager.TearDownCallbacks();
    }

    public void updateLevelData()
    {
        if (User.Me != null)
        {
            // Copies the real level and progress straight into the displayed values, so Update has
            // nothing to animate.
            m_currentLevel = (int)User.Me.Level;
            m_levelProgress = User.Me.LevelProgress;
        }
    }

    #region FORMATTER
    /// <summary>
    /// To Sting
    /// Formats the currency string.
    /// </summary>
    /// <returns>The currency string in your local currency format.</returns>
    /// <param name="str">Str.</param>
    public static string FormatCurrencyString(string str)
    {
        try
        {
            // str is trimmed before parsing, so a failure returns the trimmed text, not the
            // original. A null input throws inside the try and returns null. Parsing and output
            // both use the current culture. For example, "$4.99" under en-US gives "$4.99".
            str = str.TrimStart(new char[] { '$', '¢' }).TrimEnd(new char[]{'$', '¢'});
            float value = float.Parse(str);

            string dString = value.ToString("C2", CultureInfo.CurrentCulture);
            return dString;
        }
        catch
        {
            Debug.LogWarning( "Could not Parse " + str);
            return str;
        }
    }

    /// <summary>
    /// To Sting
    /// Formats the currency string.
    /// </summary>
    /// <returns>The currency string in your local currency format.</returns>
    /// <param name="str">Str.</param>
    public static string FormatCurrencyString(float str)
    {
        string dString = str.ToString("C2", CultureInfo.CurrentCulture);
        return dString;
    }

    /// <summary>
    /// To Sting
    /// Formats the currency from number.
    /// </summary>
    /// <returns>The number.</returns>
    /// <param name="str">String Format Esh.</param>
    public static string FormatNumberString(string str)
    {
        // Keeps only numeric characters and '.', so signs and separators are dropped. "$1,234.5"
        // becomes "1234.5" and then "1,234.50", and "-5" becomes "5.00". Input with no digits
        // makes float.Parse throw, and nothing here catches it.
        string formattedstring = string.Empty;
        foreach (var c in str)
            if (Char.IsNumber(c) || c == '.' )
                formattedstring = formattedstring + c;

        string value = String.Format("{0:#,###0.00}", float.Parse(formattedstring));
        return value;
    }

    /// <summary>
    /// To Sting
    /// Formats the currency number.
    /// </summary>
    /// <returns>The currency number.</returns>
    /// <param name="str">Float Value</param>
    public static string FormatNumberString(float str)
    {
        // The "0.00" part always gives two decimals, and zero prints as "0.00". For example,
        // 1234.5 gives "1,234.50".
        string value = String.Format("{0:#,###0.00}", str);
        return value;
    }

    /// <summary>
    /// To Float
    /// Formats the currency string.
    /// </summary>
    /// <returns>The currency string in your local currency format.</returns>
    /// <param name="str">Str.</param>
    public static float FormatCurrencyFloat(string str)
    {
        try
        {
            // Currency symbols are not accepted here, so "$4.99" fails and returns 0. A valid
            // number is printed in the current culture and parsed back in the same culture.
            float value = float.Parse(str);

            string dString = value.ToString(CultureInfo.CurrentCulture);
            return float.Parse(dString);
        }
        catch
        {
            Debug.LogWarning("Could not Parse " + str);
            return 0;
        }
    }

    /// <summary>
    /// To Float
    /// Formats the currency string.
    /// </summary>
    /// <returns>The currency string in your local currency format.</returns>
    /// <param name="str">Str.</param>
    public static float FormatCurrencyFloat(float str)
    {
        string dString = str.ToString(CultureInfo.CurrentCulture);
        return float.Parse(dString);
    }

    /// <summary>
    /// To Float
    /// Formats the currency float.
    /// </summary>
    /// <returns>The currency float Value</returns>
    /// <param name="str">String Format Esh.</param>
    public static float FormatNumberFloat(string str)
    {
        string formattedstring = string.Empty;
        foreach (var c in str)
            if (Char.IsNumber(c) || c == '.' )
                formattedstring = formattedstring + c;

        // The effect is rounding to two decimals. "$1,234.567" is filtered to 1234.567, formatted
        // as "1,234.57", and parsed back as 1234.57, which the default parse allows with its
        // thousands separator. Empty filtered input throws.
        float value = float.Parse(String.Format("{0:#,###0.00}", float.Parse(formattedstring)));
        return value;
    }

    /// <summary>
    /// To Float
    /// Formats the currency float.
    /// </summary>
    /// <returns>The currency float.</returns>
    /// <param name="str">Float value..</param>
    public static float FormatNumberFloat(float str)
    {
        float value = float.Parse(String.Format("{0:#,###0.00}", str));
        return value;
    }
    #endregion

    #region GLOBAL VARIABLES
    /// <summary>
    /// Set from the config file. Both flags stay false if the file fails to load or does not
    /// mention them.
    /// </summary>
    public static bool ShowLocalizeWarnings = false;
    public static bool RemoveUnlocalizedKeys = false;
    #endregion

    #region CONFIG FILE
    /// <summary>
    /// On Android the file is read from inside the app archive with a jar:file URL, and on other
    /// platforms from the data folder. The lines are split on both '\n' and '\r', so CRLF endings
    /// give empty lines, which are skipped.
    /// </summary>
    private void ReadConfigFile()
    {
        Callback<string[]> readConfigLines = lines =>
        {
            foreach (var line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                // Spaces split keys as well. "showLocalizeWarning=true" gives
                // ["showLocalizeWarning","true"], but "showLocalizeWarning = true" puts "" in
                // components[1], which sets false. Unknown keys are ignored.
                string[] components = line.Split(new char[] { ' ', '=' });

                switch(components[0])
                {
                    case "showLocalizeWarning":
                        // Only the exact text "true" enables the flag. Any other value disables
                        // it.
                        if (components[1] == "true")
                        {
                            ShowLocalizeWarnings = true;
                        }
                        else
                        {
                            ShowLocalizeWarnings = false; 
                        }
                    break;

                    case "removeUnlocalizedKeys":
                        if (components[1] == "true")
                        {
                            RemoveUnlocalizedKeys = true;
                        }
                        else
                        {
                            RemoveUnlocalizedKeys = false; 
                        }
                    break;

                    case "surveyUrl":
                        // Keeps only the text before the first space or '=' after the key.
                        SurveyURL = components[1];
                        break;
                }
            }
        };

        string url = null;

        if (Application.platform == RuntimePlatform.Android)
        {
            url = "jar:file://" + Application.dataPath + "!/assets/Cyvavel/StaticAssets/config.cfg";
        }
        else
        {
            url = "file://" + Application.dataPath + "/Cyvavel/StaticAssets/config.cfg";
        }

        WWW www = new WWW(url);
        
        CoroutineSlave.Wait(www, result =>
        {
            // A null result leaves every setting at its default and logs the WWW error.
            if (result == null)
            {
                Debug.LogWarning("Couldn't Load Config.cfg! Error = " + www.error);
                return;
            }

            char[] delimeter = { '\n', '\r' };
            readConfigLines(www.text.Split(delimeter));
        });
    }
    #endregion

    /// <summary>
    /// Default survey address, replaced when the config file has a surveyUrl line.
    /// </summary>
    public static string SurveyURL = "http://beta-survey.example";
}
