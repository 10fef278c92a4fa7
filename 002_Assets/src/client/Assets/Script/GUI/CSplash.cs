/*
 * Runs the splash screen's startup sequence and its manual controls. Awake disables the buttons,
 * starts the device-backend and Facebook services, and then chooses a host, either a previously
 * saved custom server after confirmation or the stored build mode. It then loads that host's
 * configuration, applies preferences and language, and attempts auto-login. Timeout coroutines
 * push the sequence forward when services or login stall, while the static flags m_ServicesReady,
 * m_AssetReady and m_InDefault keep each stage from running twice when the normal and timeout
 * paths both fire. Every login path ends by loading SceneRegistered or SceneUnregistered, or by
 * re-enabling the buttons so the user can retry.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UnityEngine;

public sealed class CSplash : MonoBehaviour
{
    [Space (10)]
    public UILabel BuildLabel;

    public UILabel HostLabel;
    public UIPopupList HostList;
    public UIButton SkipButton;
    public GameObject LanguageSelect;
    public UIToggle AutoLoginToggle;
    public UIButton ClearRegButton;

    [Space (10)]
    public UIInput CustomServerInput;
    public UIButton CustomServerInputButton;

	[Space (10)]
	public GameObject ProxyWindow;
	public UIToggle ProxyEnableToggle;
    
    public UIInput ProxyHostInput;
    public UIInput ProxyPortInput;

    /// <summary>
    /// Threshold compared against m_StopLoadTime in LoginCallback: below it, a full AttemptLogin
    /// runs; otherwise only the auto-login check runs.
    /// </summary>
    private const float m_HoldTime = 0.6f;
    private float m_StopLoadTime;

    /// <summary>
    /// These flags are static, so they outlive the component; Awake resets them each time the
    /// splash starts.
    /// </summary>
    private static bool m_ServicesReady, m_AssetReady;
    private IEnumerator m_ServiceCo, m_RegCo, m_SkipRegCo;
    /// <summary>
    /// True once DefaultLogin has begun. It stops the login timeout loops, blocks re-entry, and is
    /// cleared again when the email check fails so that a retry is possible.
    /// </summary>
    private static bool m_InDefault = false;

    public string SceneUnregistered = string.Empty;
    public string SceneRegistered = string.Empty;

    /// <summary>
    /// Shows the text field only in CUSTOM mode, and shows the connect button only when a custom
    /// address has already been saved.
    /// </summary>
    private void UpdateCustomServerInput()
    {
        CustomServerInput.gameObject.SetActive(NetworkManager.BuildMode == "CUSTOM");
        CustomServerInputButton.gameObject.SetActive(!string.IsNullOrEmpty(PlayerPrefs.GetString("customServerIP")));
    }

    public void Awake ()
    {
        Application.targetFrameRate = 60;

        Singleton<LogManager>.Instance.SetupLogFormat();

        HostList.enabled = false;

        SoundManager.StopMusic();

        BuildLabel.text = "Version -> " + CVersion.GetBundleVersion();
        UpdateHostLabel();
        UpdateHostList();

        UpdateCustomServerInput();
        SkipButton.isEnabled = false;
        ClearRegButton.isEnabled = false;
        // The buttons stay disabled until HostLoadedResult re-enables them after a host has
        // loaded.
        SetInteractionsEnabled(false);
        m_ServicesReady = false;
        m_AssetReady = false;
        m_InDefault = false;

        m_ServiceCo = InitialServicesFallback();
        m_RegCo = InitialRegFallback();
        m_SkipRegCo = SkipRegFallback();

        // Runs alongside InitializeServices; whichever finishes first sets m_ServicesReady and
        // continues, and the other path then does nothing.
        StartCoroutine(InitialServicesFallback());

        InitializeServices(()=>
        {
            if(!m_ServicesReady)
            {
                m_ServicesReady = true;
                initLoader((readNetwork)=>
                {
                    // A false value means the saved-custom-server path has already called
                    // SetBuildMode itself, so the config read and auto-login are skipped for it.
                    if(readNetwork)
                    {
                        ReadNetworkConfig(() => 
                        {
                            if(!m_AssetReady)
                            {
                                m_AssetReady = true;
                                // The login timeout watcher runs only when an automatic login is
                                // actually about to happen.
                                if(UserPreferences.AutoLogin && !Application.isEditor && !string.IsNullOrEmpty(UserPreferences.Email))
                                {
                                    StartCoroutine(InitialRegFallback());
                                }
                                AttemptAutoLogin();
                            }
                        });
                    }
                });
            }
        });
    }

    /// <summary>
    /// Fills the proxy fields from preferences, then reports through readNetwork whether the caller
    /// should still load the network config. If a saved custom server exists, confirming it
    /// connects directly and reports false, while declining forgets it and reports true. Otherwise
    /// a loading popup, and optionally a fade, comes before reporting true.
    /// </summary>
    private void initLoader(Callback<bool> readNetwork)
    {
        if(ProxyWindow != null)
        {
            ProxyHostInput.value = UserPreferences.ProxyHost;
            ProxyPortInput.value = UserPreferences.ProxyPort;
            ProxyEnableToggle.value = UserPreferences.ProxyEnable;
        }

        if(UserPreferences.BuildMode == "CUSTOM" && !string.IsNullOrEmpty(PlayerPrefs.GetString("customServerIP")))
        {
            string prevCustom = PlayerPrefs.GetString("customServerIP");
            
            CustomServerInput.value = prevCustom;
            UserPreferences.AutoLogin = false;

            PopupManager.SpawnConfirm("Connect to saved server\n"+prevCustom+"?",
                new KeyValuePair<string, Callback>(null, new Callback(() => 
            {
                NetworkManager.HostData customHost = new NetworkManager.HostData{ Https = false, Port = null};
                // Splits the saved text at the colon. For example, "devbox:8080" gives URL
                // "devbox" and port 8080, "devbox" leaves the port null, and "devbox:abc" fails
                // the parse and also leaves the port null.
                customHost.URL = prevCustom.Split(':')[0];
                uint customPort = 0;
                if(prevCustom.Contains(":") && uint.TryParse(prevCustom.Split(':')[1], out customPort))
                {
                    customHost.Port = customPort;
                }

                SetInteractionsEnabled(false);

                NetworkManager.SetBuildMode("CUSTOM", customHost, () => 
                {
                    HostLoadedResult(null);
                });
                readNetwork(false);
            })),
            new KeyValuePair<string, Callback>(null, new Callback(() => 
            {
                UserPreferences.BuildMode = string.Empty;
                PlayerPrefs.DeleteKey("customServerIP");
                readNetwork(true);
            })));
        }       
        else
        {
            // Set while the loading popup is up; HostLoadedResult resets it.
            LevelTransitionManager.WaitForAssets = true;

            CoroutineSlave.Begin(Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup (null, 0f, null), null);

            if(CGlobals.showStartupFade)
            {
                Singleton<LevelTransitionManager>.Instance.ShowFade(()=>
                {
                    readNetwork(true);
                }, 1f);
            }
            else
            {
                readNetwork(true);
            }
        }
    }

    private void ReadNetworkConfig(Callback onFinish)
    {
        SetInteractionsEnabled(false);

        NetworkManager.SetBuildMode(UserPreferences.BuildMode, () => 
        {
            HostLoadedResult(onFinish);
        });
    }

    /// <summary>
    /// Runs after SetBuildMode completes. It loads the secure preferences, stores whichever build
    /// mode NetworkManager settled on, applies the language, refreshes the host UI and re-enables
    /// the buttons. It then closes the loading popup and continues to onFinish only when an asset
    /// base URL is known.
    /// </summary>
    private void HostLoadedResult(Callback onFinish)
    {
        SecurePrefs.Load();

        UserPreferences.BuildMode = NetworkManager.BuildMode;
        SetUserLanguage();
        
        UpdateHostLabel();
        UpdateCustomServerInput();
        HostList.value = NetworkManager.BuildMode;
        HostList.enabled = true;
        
        AutoLoginToggle.value = UserPreferences.AutoLogin;
        AutoLoginToggle.enabled = true;

        SetInteractionsEnabled(true);

        Singleton<LevelTransitionManager>.Instance.CloseLoad();
        LevelTransitionManager.WaitForAssets = false;

        if(CGlobals.showStartupFade)
        {
            StartCoroutine(Singleton<LevelTransitionManager>.Instance.EndFade());
            // Cleared so that the startup fade happens only on the first pass.
            CGlobals.showStartupFade = false;
        }

        if(!string.IsNullOrEmpty(AssetCacheManager.BaseAssetURL))
        {
            if(onFinish != null)
            {
                onFinish();
            }
        }
        else
        {
            // Without an asset base URL the startup cannot go on, so the global error handler
            // takes over and onFinish is not called.
            CGlobals.HandleUnrecoverableError(null);
        }
    }

    /// <summary>
    /// A stored language wins; otherwise the system language is used and saved if it is supported.
    /// The UI culture is then set to the culture whose name equals the localized "Flag" string, and
    /// stays unchanged when there is no match. Any exception is only logged.
    /// </summary>
    private void SetUserLanguage()
    {
        System.Environment.SetEnvironmentVariable("MONO_REFLECTION_SERIALIZER", "yes");

        if (!string.IsNullOrEmpty(UserPreferences.Lang))
        {
            Localization.language = UserPreferences.Lang;
        }
        else if (Constants.SUPPORTED_LANGUAGES.ContainsValue(Application.systemLanguage.ToString()))
        {
            Localization.language = Application.systemLanguage.ToString();
            UserPreferences.Lang = Application.systemLanguage.ToString();
        }

        try
        {
            string flag = Localization.Get("Flag");

            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

            foreach (CultureInfo culture in cultures)
            {
                if (culture.Name == flag)
                {
                    Thread.CurrentThread.CurrentUICulture = culture;
                    break;
                }
            }
        }
        catch(System.Exception ex)
        {
            Debug.LogException(ex);
        }

    }

    private void InitializeServices(Callback cb)
    {
        Singleton<LevelTransitionManager>.Instance.SetLoadLabel("fetchService");

        // The counter starts at 1 and each of the two services increments it, so cb fires on
        // reaching 3, once both the device backend and Facebook (or the not-capable branch) have
        // reported, in either order.
        int count = 1;
        Callback finishedCB = () =>
        {
            count++;
            if(count == 3)
            {
                cb();
            }
        };

        AnalyticsManager.Initialize();
        LogManager.Initialize();
        CyvavelStoreManager.Initialize(null);

        DeviceBackendManager.Initialize((result)=>
        {
            finishedCB();
        });

        StartCoroutine(User.isFBCapable(isCapable=>
        {
            if(isCapable)
            {
                FacebookManager.Initialize(finishedCB);
            }
            else
            {
                finishedCB();
            }
        }));
    }

    /// <summary>
    /// Waits up to TIMEOUT_ATTEMPTS minus one intervals of TIMEOUT seconds, updating the loading
    /// label each time; with 3 attempts that is two waits. It stops early once DefaultLogin has
    /// begun, and in that case the later DefaultLogin call is a no-op.
    /// </summary>
    private IEnumerator InitialRegFallback()
    {
        int attempts = 1;
        while((attempts < Constants.TIMEOUT_ATTEMPTS) && !m_InDefault)
        {
            yield return new WaitForSeconds(Constants.TIMEOUT);
            Singleton<LevelTransitionManager>.Instance.SetLoadLabel("loginLonger");
            ++attempts;
        }
        Debug.Log("Login Timed out");

        if(UserPreferences.AutoLogin && !Application.isEditor && !string.IsNullOrEmpty(UserPreferences.Email))
        {
            DefaultLogin();
        }
    }

    /// <summary>
    /// Same wait as InitialRegFallback, but it always calls DefaultLogin at the end, because a skip
    /// press is an explicit request to log in.
    /// </summary>
    private IEnumerator SkipRegFallback()
    {
        int attempts = 1;
        while((attempts < Constants.TIMEOUT_ATTEMPTS) && !m_InDefault)
        {
            yield return new WaitForSeconds(Constants.TIMEOUT);
            Singleton<LevelTransitionManager>.Instance.SetLoadLabel("loginLonger");
            ++attempts;
        }
        Debug.Log("Login Timed out");

        DefaultLogin();
    }

    /// <summary>
    /// If services are still not ready after the waits, marks them ready and goes straight to
    /// ReadNetworkConfig, skipping initLoader, so neither the proxy fields nor the
    /// saved-custom-server prompt are handled on this path.
    /// </summary>
    private IEnumerator InitialServicesFallback()
    {
        int attempts = 1;
        while((attempts < Constants.TIMEOUT_ATTEMPTS) && !m_ServicesReady)
        {
            yield return new WaitForSeconds(Constants.TIMEOUT);
            Singleton<LevelTransitionManager>.Instance.SetLoadLabel("serviceLonger");
            ++attempts;
        }
        if(!m_ServicesReady)
        {
            Debug.Log("Services Timed out");
            m_ServicesReady = true;
            ReadNetworkConfig(() => 
            {
                if(!m_AssetReady)
                {
                    m_AssetReady = true;
                    if(UserPreferences.AutoLogin && !Application.isEditor && !string.IsNullOrEmpty(UserPreferences.Email))
                    {
                        StartCoroutine(InitialRegFallback());
                    }
                    AttemptAutoLogin();
                }
            });
        }
    }

    private void UpdateHostLabel()
    {
        HostLabel.text = NetworkManager.BuildMode + " -> " + NetworkManager.GetHostUrl;
    }

    /// <summary>
    /// Tries Facebook first when it is capable and an id is stored. On failure, or without
    /// Facebook, it uses ProcessGCLogin when the device backend is initialized with an id and the
    /// server version is valid. Because ProcessGCLogin only calls DefaultLogin, every non-Facebook
    /// path ends in DefaultLogin.
    /// </summary>
    private void AttemptLogin()
    {
        SetInteractionsEnabled(false);

        if(UserPreferences.FBCapable && !string.IsNullOrEmpty(UserPreferences.FacebookId))
        {
            User.facebookConnect(LoginHandler, (failed)=>
            {
                if(!string.IsNullOrEmpty(DeviceBackendManager.Id) 
                    && DeviceBackendManager.IsInitialized
                    && CVersion.isValidServerVersion())
                {
                    ProcessGCLogin();
                }
                else
                {
                    DefaultLogin();
                }
            });
        }
        else if(!string.IsNullOrEmpty(DeviceBackendManager.Id) 
            && DeviceBackendManager.IsInitialized
            && CVersion.isValidServerVersion())
        {
            ProcessGCLogin();
        }
        else
        {
            DefaultLogin();
        }
    }

    /// <summary>
    /// Logs in automatically only when auto-login is on, the app is outside the editor and an email
    /// is stored; otherwise it just hands control back to the buttons.
    /// </summary>
    private void AttemptAutoLogin()
    {
        if(UserPreferences.AutoLogin && !Application.isEditor && !string.IsNullOrEmpty(UserPreferences.Email))
        {
            AttemptLogin();
        }
        else
        {
            SetInteractionsEnabled(true);
        }
    }

    /// <summary>
    /// Lists every configured host, with CUSTOM added as the last entry.
    /// </summary>
    private void UpdateHostList()
    {
        foreach(string host in NetworkManager.Hosts.Keys)
        {
            HostList.AddItem(host);
        }

        HostList.AddItem("CUSTOM");
    }

    /// <summary>
    /// Has no effect unless the active level is named "Splash".
    /// </summary>
    private void SetInteractionsEnabled(bool enable)
    {
        if(Application.loadedLevelName == "Splash")
        {
            SkipButton.isEnabled = enable;
            ClearRegButton.isEnabled = enable;
            HostList.enabled = enable;
        }
    }

    /// <summary>
    /// On success, starts logged-in services and loads the asset lists, then holds WaitForAssets
    /// true until the SceneRegistered load calls back.
    /// </summary>
    private void LoginHandler(User user)
    {
        SetInteractionsEnabled(true);

        User.initLoggedInServices();
        Singleton<PushManager>.Instance.isLoggedIn = true;

        AssetCacheManager.LoadAssetLists();

        LevelTransitionManager.WaitForAssets = true;
        Singleton<LevelTransitionManager>.Instance.LoadScene(SceneRegistered, true, false, ()=>
        {
            LevelTransitionManager.WaitForAssets = false;
        });
    }

    /// <summary>
    /// Any login failure sends the user to the unregistered scene.
    /// </summary>
    private void LoginFailedHandler(NetworkException exception)
    {
        SetInteractionsEnabled(true);

        Singleton<LevelTransitionManager>.Instance.LoadScene(SceneUnregistered, false);
    }

    private void LoginCallback()
    {
        if(m_StopLoadTime < m_HoldTime)
        {
            AttemptLogin();
        }
        else
        {
            AttemptAutoLogin();
        }
    }

    public void OnAutoLoginToggled()
    {
        UserPreferences.AutoLogin = UIToggle.current.value;
    }

    /// <summary>
    /// Starts a timeout watcher next to the login attempt, so DefaultLogin still runs if the
    /// attempt hangs and no default login has begun.
    /// </summary>
    public void OnSkipPressed()
    {
        StartCoroutine(SkipRegFallback());
        AttemptLogin();
    }

    /// <summary>
    /// Re-selecting the current host is ignored. Choosing CUSTOM only switches the mode and shows
    /// the address field, and a connection waits for OnCustomServerSubmitted. Any other host
    /// reloads its config and then always runs a full AttemptLogin, whatever the auto-login
    /// setting.
    /// </summary>
    public void OnHostChanged()
    {
        if(UIPopupList.current.value == NetworkManager.BuildMode)
        {
            return;
        }

        if(UIPopupList.current.value == "CUSTOM")
        {
            UserPreferences.BuildMode = "CUSTOM";
            NetworkManager.SetBuildMode("CUSTOM", default(NetworkManager.HostData), null, false, false);
            UpdateCustomServerInput();
        }
        else
        {
            CoroutineSlave.Begin(Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup (null, 0f, null), null);
            SetInteractionsEnabled(false);

            NetworkManager.SetBuildMode(UIPopupList.current.value, ()=> 
            {
                HostLoadedResult(()=>
                {
                    AttemptLogin();
                });
            });

            UpdateCustomServerInput();
        }
    }

    /// <summary>
    /// Wipes all PlayerPrefs, which includes the saved custom server address, along with user
    /// preferences and every cache. The buttons come back only when ClearCache reports completion.
    /// </summary>
    public void OnClearRegPressed()
    {
        SetInteractionsEnabled(false);

        CoroutineSlave.Begin(Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup (null, 0f, null), null);

        PlayerPrefs.DeleteAll();
        UserPreferences.Clear();
        AutoLoginToggle.value = false;

		ProxyEnableToggle.value = false;
		
        AssetCacheManager.ClearTemp();
        AssetCacheManager.ClearSaves();
        AssetCacheManager.ClearDataCache();

        AssetCacheManager.ClearCache(true, ()=>
        {
            SetInteractionsEnabled(true);
        });
    }

	public void CloseLangSelect()
    {
		LanguageSelect.SetActive(false);
	}
	
	public void onEditProxyClick(){
		ProxyWindow.SetActive(true);
	} 
	
	/// <summary>
	/// Discards any edits by restoring the fields from the saved preferences, turning missing
	/// values into empty text.
	/// </summary>
	public void onCancelProxyClick(){
		ProxyWindow.SetActive(false);

        if(!string.IsNullOrEmpty(UserPreferences.ProxyHost))
        {
            ProxyHostInput.value = UserPreferences.ProxyHost;
        }
        else
        {
            ProxyHostInput.value = string.Empty;
        }

        if(!string.IsNullOrEmpty(UserPreferences.ProxyPort))
        {
            ProxyPortInput.value = UserPreferences.ProxyPort;
        }
        else
        {
            ProxyPortInput.value = string.Empty;
        }

        Debug.Log(UserPreferences.ProxyHost);
	}
	 
	public void onSaveProxyClick(string host, string port){
		UserPreferences.ProxyHost = host;
		UserPreferences.ProxyPort = port;
		ProxyWindow.SetActive(false);

        if(UserPreferences.ProxyEnable)
        {
            if(!string.IsNullOrEmpty(UserPreferences.ProxyHost) && !string.IsNullOrEmpty(UserPreferences.ProxyPort))
            {
                NetworkManager.StartProxy("http://"+UserPreferences.ProxyHost+":"+UserPreferences.ProxyPort);
            }
        }
        else
        {
            NetworkManager.EndProxy();
        }
	}

	/// <summary>
	/// Uses the same start and stop rules as onSaveProxyClick, with the stored host and port.
	/// </summary>
	public void onEnableProxyClick(bool val){
		UserPreferences.ProxyEnable = val;

        if(UserPreferences.ProxyEnable)
        {
            if(!string.IsNullOrEmpty(UserPreferences.ProxyHost) && !string.IsNullOrEmpty(UserPreferences.ProxyPort))
            {
                NetworkManager.StartProxy("http://"+UserPreferences.ProxyHost+":"+UserPreferences.ProxyPort);
            }
        }
        else
        {
            NetworkManager.EndProxy();
        }
	}

    public void OnCustomServerChanged()
    {
        string customIP = UIInput.current.value;
        CustomServerInputButton.gameObject.SetActive(!string.IsNullOrEmpty(customIP));
    }

    /// <summary>
    /// Saves the address so the next launch offers it through initLoader, then parses it as
    /// initLoader does. It connects in CUSTOM mode and reloads the host UI without starting a
    /// login.
    /// </summary>
    public void OnCustomServerSubmitted()
    {
        string customIP = CustomServerInput.value;
        if(string.IsNullOrEmpty(customIP))
        {
            Debug.LogError("No CUSTOM server IP set.");
        }

        PlayerPrefs.SetString("customServerIP", customIP);
        PlayerPrefs.Save();

        NetworkManager.HostData customHost = new NetworkManager.HostData{ Https = false, Port = null};
        customHost.URL = customIP.Split(':')[0];
        uint customPort = 0;
        if(customIP.Contains(":") && uint.TryParse(customIP.Split(':')[1], out customPort))
        {
            customHost.Port = customPort;
        }

        SetInteractionsEnabled(false);
        NetworkManager.SetBuildMode("CUSTOM", customHost, () => 
        {
            HostLoadedResult(null);
        });
    }

    void ProcessGCLogin()
    {
        DefaultLogin();
    }

    /// <summary>
    /// Runs once until m_InDefault is cleared. A stored email goes through the email check; a guest
    /// id with a password logs in as a guest. A guest id without a password, or no identity at all,
    /// clears preferences and opens the unregistered scene.
    /// </summary>
    void DefaultLogin()
    {
        if(!m_InDefault)
        {
            m_InDefault = true;
            if(!string.IsNullOrEmpty(UserPreferences.Email))
            {
                ProcessEmailLogin();
            }
            else if(!string.IsNullOrEmpty(UserPreferences.Oid))
            {
                if(!string.IsNullOrEmpty(UserPreferences.Password))
                {
                    User.GuestLogin(UserPreferences.Oid, UserPreferences.Password, LoginHandler, LoginFailedHandler);
                }
                else
                {
                    UserPreferences.Clear();
                    Singleton<LevelTransitionManager>.Instance.LoadScene(SceneUnregistered, false);
                }
            }
            else
            {
                UserPreferences.Clear();
                Singleton<LevelTransitionManager>.Instance.LoadScene(SceneUnregistered, false);
            }
        }
    }

    /// <summary>
    /// First asks whether the email is available. If it is, no account exists, so preferences are
    /// cleared and the unregistered scene opens. Otherwise a second check runs: success true also
    /// means unregistered, and success false tries password login, then Facebook, then falls back
    /// to unregistered. A reply without "success", a null reply or a first-check error closes the
    /// loading popup, clears m_InDefault and re-enables the buttons.
    /// </summary>
    void ProcessEmailLogin()
    {
        RegNet.CheckEmail (UserPreferences.Email, (error, result) => 
        { 
            Debug.Log("RegNet.CheckEmail -> " + error + ", " + result);
            if (error == null) 
            {
                if (result.Get ("emailAvailable", false)) 
                {
                    UserPreferences.Clear();
                    Singleton<LevelTransitionManager>.Instance.LoadScene(SceneUnregistered, false, false, null, false);

                } 
                else 
                {
                    RegNet.EmailAvailable (UserPreferences.Email, (ex, json) => 
                    {
                        if (json != null) 
                        {
                            if (json.HasField ("success")) 
                            {
                                if (json.Get ("success", true)) 
                                {
                                    UserPreferences.Clear();
                                    Singleton<LevelTransitionManager>.Instance.LoadScene(SceneUnregistered, false, false, null, false);
                                } 
                                else 
                                {
                                    if (!string.IsNullOrEmpty (UserPreferences.Password)) 
                                    {
                                        User.Login (UserPreferences.Email, UserPreferences.Password, LoginHandler, LoginFailedHandler);
                                    } 
                                    else if (!string.IsNullOrEmpty (UserPreferences.FacebookId)) 
                                    {
                                        CoroutineSlave.Begin (Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup(string.Empty, 0.5f, null, false), null);
                                        if(UserPreferences.FBCapable)
                                        {
                                            User.facebookConnect(LoginHandler, LoginFailedHandler);
                                        }
                                        else
                                        {
                                            // Without Facebook capability, the failure handler
                                            // runs directly, which leads to the unregistered
                                            // scene.
                                            LoginFailedHandler(new NetworkException("notCapable", Localization.Get("fbNotAvailable")));
                                        }
                                    } 
                                    else 
                                    {
                                        Singleton<LevelTransitionManager>.Instance.LoadScene(SceneUnregistered, false, false, null, false);
                                    }
                                }
                            } 
                            else 
                            {
                                Singleton<LevelTransitionManager>.Instance.CloseLoad();
                                PopupManager.SpawnToast("invalidEmailAddress", null, null, 1.25f);
                                m_InDefault = false;
                                SetInteractionsEnabled(true);
                            }
                        } 
                        else 
                        {
                            Singleton<LevelTransitionManager>.Instance.CloseLoad();
                            m_InDefault = false;
                            SetInteractionsEnabled(true); 
                        }
                    });
                }
            }
            else
            {
                Singleton<LevelTransitionManager>.Instance.CloseLoad();
                m_InDefault = false;
                SetInteractionsEnabled(true);
            }
        }); 
    }
}
