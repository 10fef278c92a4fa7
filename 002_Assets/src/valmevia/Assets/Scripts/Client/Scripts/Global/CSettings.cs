/*
 * Drives a settings screen. Awake and Start match the widgets to the stored sound, language and
 * account state, and the button handlers change that state and then redraw the matching widgets.
 * The music and sound toggles flip SoundManager first, then read its muted flag back to choose the
 * label, icon and button tint. The language popup fades a TweenAlpha in and out, and closing it
 * reloads the flag, the title choice and the header font size. Device backend login runs a chain
 * of RegNet calls while InitialRegFallback polls the shared m_HasNotTimedOut flag to give up after
 * a set number of waits.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
public sealed class CSettings : CBaseComponent
{
	[Header("Information")]
	public UIWidget InfoContainer;
	public UI2DSprite CountryFlag;
	public TweenAlpha langPop;
	public UILabel engTitle;
	public GameObject otherLangTitle;
	public UILabel BuyHeaderLabel;

	[Header("Language")]
	public UILabel buildLabel;

	[Header("Facebook/Email")]
	public UIButton FacebookButton;
	public UILabel FacebookLabel;
	public UILocalize FacebookLocalize;
	public UIButton GCButton;
	public UIButton GPButton;
	public UILabel GCLoggedInLabel;
	public UILabel GPLoggedInLabel;

	[Header("Music/Sound")]
	public UILabel MusicLabel;
	public GameObject MusicOn;
	public GameObject MusicOff;
	public UIButton MusicButton;
	public UILabel SoundLabel;
	public GameObject SoundOn;
	public GameObject SoundOff;
	public UIButton SoundButton;

    public static bool ShowServerInfo = false;
    
	/// <summary>
	/// Button tints: white for an active toggle, grey (150 of 255 per colour channel, fully opaque)
	/// for a muted one. Only defaultColor is changed, on each state change.
	/// </summary>
	private readonly Color32 m_EnabledColor = (Color32)Color.white;
	private readonly Color32 m_DisabledColor = new Color32(150,150,150,255);
    
	/// <summary>
	/// Shared by OnGCLogin, its callbacks and InitialRegFallback. It is false while a login is in
	/// flight and set true on success, failure or timeout, which ends the polling loop at its next
	/// check.
	/// </summary>
	private bool m_HasNotTimedOut;
    
	// Use this for initialization
	private void Start()
	{
		// Produces text of the form "Version -> <bundle version> (<build mode>)".
		buildLabel.text = "Version -> " + CVersion.GetBundleVersion() + " (" + NetworkManager.BuildMode + ")";
        
		// Only the muted look is applied here, so the unmuted look is whatever the scene was built
		// with.
		if (SoundManager.MusicMuted)
		{
			MusicLabel.text = Localization.Get("musicOff"); 
			MusicOn.SetActive(false);
			MusicOff.SetActive(true);
			MusicButton.defaultColor = m_DisabledColor;
		}
        
		if (SoundManager.SoundMuted)
		{
			SoundLabel.text = Localization.Get("soundOff");
			SoundOn.SetActive(false);
			SoundOff.SetActive(true);
			SoundButton.defaultColor = m_DisabledColor;
		}

		// An empty preference counts as English, so a user with no saved language sees the English
		// title.
		if (UserPreferences.Lang == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH] ||
		    string.IsNullOrEmpty(UserPreferences.Lang))
		{
			engTitle.enabled = true;
			otherLangTitle.SetActive(false);
		}
		else
		{
			engTitle.enabled = false;
			otherLangTitle.SetActive(true);
		}

		// One button serves both login and logout. EventDelegate.Set replaces the existing click
		// handler rather than adding one, so only one action is wired at a time. The UILocalize
		// key is updated alongside the text so a later relocalization keeps the right word.
		if (UserPreferences.FBCapable)
		{
			if (FacebookManager.IsLoggedIn)
			{
				EventDelegate.Set(FacebookButton.onClick, OnFBLogoutPressed);
				FacebookLocalize.key = "logout";
				FacebookLabel.text = Localization.Get("logout");
			}
			else
			{
				EventDelegate.Set(FacebookButton.onClick, OnFBLoginPressed);
				FacebookLocalize.key = "loginFacebook";
				FacebookLabel.text = Localization.Get("loginFacebook");
			}
		}
		else
		{
			FacebookButton.gameObject.SetActive(false);
		}

		// If a Google Play id is stored but the backend is not initialized, neither branch runs
		// and both widgets keep their scene state. The logged-in path shows the label's parent,
		// while the other path hides the label object itself.
		if (!string.IsNullOrEmpty(User.Me.GooglePlayId))
		{
			if (DeviceBackendManager.IsInitialized)
			{
				GPButton.gameObject.SetActive(false);
				
				GPLoggedInLabel.cachedTransform.parent.gameObject.SetActive(true);
				GPLoggedInLabel.text = DeviceBackendManager.Username;
			}
		}
		else
		{
			GPButton.gameObject.SetActive(true);
			GPLoggedInLabel.cachedGameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Awake runs before Start, so the asynchronous flag request starts before the rest of the
	/// screen is set up.
	/// </summary>
	void Awake()
	{
		GetFlag();
	}

	/// <summary>
	/// Maps the current language to a shooter and loads its closed sprite into CountryFlag through
	/// a callback. A missing mapping, an unknown shooter or a null sprite each logs an error and
	/// leaves the old flag in place.
	/// </summary>
	private void GetFlag()
	{
		if (Constants.LANGUAGE_SHOOTERS.ContainsKey(UserPreferences.Lang))
		{
			ShooterData data = ShooterData.GetShooterFromID(Constants.LANGUAGE_SHOOTERS[UserPreferences.Lang]);

			if (data != null)
			{
				data.GetClosedSprite(delegate(Sprite sprite)
				{
					if (sprite == null)
					{
						Debug.LogError("closed sprite returned from: " + data.ItemId + " is null!");
						return;
					}

					CountryFlag.sprite2D = sprite;
				});
			}
			else
			{
				Debug.LogError("Could not find shooter with ID: " + Constants.LANGUAGE_SHOOTERS[UserPreferences.Lang]);
			}
		}
		else
		{
			Debug.LogError("Could not find language: " + UserPreferences.Lang + " in language shooter list!");
		}
	}

	/// <summary>
	/// Reads Localization.language rather than the stored preference. English gets font size 30 and
	/// every other language gets 40.
	/// </summary>
	public void UpdateLabelSizes()
	{
		if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
		{
			BuyHeaderLabel.fontSize = 30;
		}
		else
		{
			BuyHeaderLabel.fontSize = 40;
		}
	}

	/// <summary>
	/// The toggle happens first and the new muted flag is read afterwards, so the UI follows
	/// SoundManager's actual state instead of assuming the toggle flipped.
	/// </summary>
	public void OnVolumePressed()
	{
		SoundManager.ToggleMusicVolume();

		if (!SoundManager.MusicMuted)
		{
			MusicLabel.text = Localization.Get("musicOn");
			MusicOn.SetActive(true);
			MusicOff.SetActive(false);
			MusicButton.defaultColor = m_EnabledColor;
		}
		else
		{
			MusicLabel.text = Localization.Get("musicOff"); 
			MusicOn.SetActive(false);
			MusicOff.SetActive(true);
			MusicButton.defaultColor = m_DisabledColor;
		}
	}

	public void OnEffectsPressed()
	{
		SoundManager.ToggleSoundVolume();

		if (!SoundManager.SoundMuted)
		{
			SoundLabel.text = Localization.Get("soundOn");
			SoundOn.SetActive(true);
			SoundOff.SetActive(false);
			SoundButton.defaultColor = m_EnabledColor;
			// The click sound plays only on the unmute path, after the toggle, so that it can be
			// heard.
			SoundManager.PlaySound(SoundManager.Sound.ButtonClick, 1f, false);
		}
		else
		{
			SoundLabel.text = Localization.Get("soundOff");
			SoundOn.SetActive(false);
			SoundOff.SetActive(true);
			SoundButton.defaultColor = m_DisabledColor;
		}
	}

	public void OnPoliciesPressed()
	{
		Application.OpenURL("https://legal.example/info/PrivacyPolicy.html"); 
	}

	public void OnTermsPressed()
	{
		Application.OpenURL("https://legal.example/info/TermsofService.html"); 
	}

	public void OnCreditsPressed()
	{
		LevelTransitionManager.Instance.LoadScene("Credits", true, false, null, true, true, true, true); 
	}

	public void SendSupportEmail()
	{
		SupportEmail.OpenSupportEmail(string.Empty);
	}

	/// <summary>
	/// Fades the popup from 0 to 1 alpha. Clearing the finished callback removes the hide callback
	/// left by a previous close, which would otherwise deactivate the popup as soon as this fade-in
	/// ends.
	/// </summary>
	public void vOnLangPressed()
	{
		langPop._gameobject.SetActive(true);
		langPop.from = 0;
		langPop.to = 1;
		langPop.SetOnFinished((EventDelegate.Callback)null);
		langPop.PlayForward();
	}


	public void vCloseLangSelectPopup()
	{
		// Setting the target to the current alpha makes the reverse run from wherever the fade
		// stands down to 0. A close in mid-fade therefore never jumps to full opacity first.
		langPop.to = langPop.value;
		langPop.SetOnFinished(
			delegate {
				langPop._gameobject.SetActive(false);
			}
		);
		langPop.PlayReverse();

		// The flag, title and font size are refreshed on close because the language items change
		// the preference while the popup is open.
		GetFlag();

		if (UserPreferences.Lang == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
		{
            engTitle.enabled = true;
            otherLangTitle.SetActive(false);
		}
		else
		{
			engTitle.enabled = false;
			otherLangTitle.SetActive(true);
		}

		UpdateLabelSizes();
    }

	/// <summary>
	/// After confirmation, this shows a loading popup and waits for a 1-second fade. It then wipes
	/// the data store, preferences, cached ads, scene history and cached assets, logs out the user
	/// and Facebook, and loads Registration. The decline button has a null callback, so declining
	/// triggers nothing here.
	/// </summary>
	public void OnLogoutPressed()
	{
		PopupManager.SpawnArceeConfirm("logoutConfirm", new KeyValuePair<string, Callback>(null, delegate
		{
			CoroutineSlave.Begin(LevelTransitionManager.Instance.ShowLoadingPopup(null, 0f, null, true), null);

			LevelTransitionManager.Instance.ShowFade(delegate
			{
				DataStore.Clear();
				UserPreferences.Clear();
				AdvertisementBannerManager.ClearCachedAds();
				LevelTransitionManager.Instance.ClearHistory();
				User.Logout();

				if (UserPreferences.FBCapable)
				{
					FacebookManager.Logout();
				}

				AssetCacheManager.ClearSaves();
				AssetCacheManager.ClearTemp();

				LevelTransitionManager.Instance.LoadScene("Registration", false, false, null, true, true, true, true);
			}, 1f);
		}), new KeyValuePair<string, Callback>(null, null));
	}

	/// <summary>
	/// Undoes a successful login: once confirmed, it clears the stored Facebook id and rewires the
	/// button back to login.
	/// </summary>
	public void OnFBLogoutPressed()
	{
		if (UserPreferences.FBCapable)
		{
			PopupManager.SpawnArceeConfirm(Localization.Get("logoutFBConfirm"), new KeyValuePair<string, Callback>(null, delegate
			{
				UserPreferences.FacebookId = string.Empty;
				FacebookManager.Logout();

				EventDelegate.Set(FacebookButton.onClick, OnFBLoginPressed);
				FacebookLocalize.key = "loginFacebook";
				FacebookLabel.text = Localization.Get("loginFacebook");
			}), new KeyValuePair<string, Callback>(null, null));
		}
	}

	/// <summary>
	/// facebookConnect logs in or links the account. On success the FacebookManager user id is
	/// saved and the button switches to logout. On failure the exception's message and code go to
	/// an error popup shown for 2 seconds.
	/// </summary>
	public void OnFBLoginPressed()
	{
		if (UserPreferences.FBCapable)
		{
			User.facebookConnect(delegate
			{
				Debug.Log(">FB--->Login/Link Successful");
				UserPreferences.FacebookId = FacebookManager.UserID;

				EventDelegate.Set(FacebookButton.onClick, OnFBLogoutPressed);
				FacebookLocalize.key = "logout";
				FacebookLabel.text = Localization.Get("logout");
			}, delegate(NetworkException ex)
			{
				Debug.LogError(">FB--->Unable to Login/Link");
				
				string code = ex.Code;
				PopupManager.SpawnError(ex.Message, null, 2f, code);
			}, true, null);
		}
		else
		{
			PopupManager.SpawnError("fbNotAvailable", null, 2f, "notCapable");
		}
	}

	/// <summary>
	/// Does nothing unless the server version is valid. It disables all three login buttons, clears
	/// the shared flag and starts the timeout poller before any network work, so the callbacks and
	/// the poller both act on m_HasNotTimedOut. failedCB undoes all of this and shows the reason
	/// for 4 seconds.
	/// </summary>
	public void OnGCLogin()
	{
		if (CVersion.isValidServerVersion())
		{
			FacebookButton.isEnabled = false;
			GCButton.isEnabled = false;
			GPButton.isEnabled = false;
			m_HasNotTimedOut = false;
			StartCoroutine(InitialRegFallback());
			CoroutineSlave.Begin(LevelTransitionManager.Instance.ShowLoadingPopup(string.Empty, 0.5f, null, false), null);
			Callback<string> failedCB = delegate(string reason)
			{
				FacebookButton.isEnabled = true;
				GCButton.isEnabled = true;
				GPButton.isEnabled = true;
				m_HasNotTimedOut = true;
				LevelTransitionManager.Instance.CloseLoad(false);
				PopupManager.SpawnError(reason, null, 4f, null);
			};
			// The backend is initialized only on first use. An initialization failure is reported
			// as gcAuthError without any server call.
			if (!DeviceBackendManager.IsInitialized)
				DeviceBackendManager.Initialize(delegate(bool result) {
					if (result)
					{
						ProcessGCLogin(failedCB);
					}
					else
					{
						failedCB(Localization.Get("gcAuthError"));
					}
				});
			else
				ProcessGCLogin(failedCB);
		}
	}

    /// <summary>
    /// First asks the server whether the device id is free. If it is free and an Oid is stored, the
    /// id is linked to that guest account and the user logs in as the guest. If it is free and no
    /// Oid is stored, a new account is registered, its password stored, and the user logs in by
    /// device id. Each failure calls failHandler with its own localization key.
    /// </summary>
    private void ProcessGCLogin(Callback<string> failHandler)
    {
        RegNet.CheckGC(DeviceBackendManager.Id, delegate(NetworkException error, JSONObject result)
        {
            if (error == null)
            {
                if (result.Get("available", false))
                {
                    if (!string.IsNullOrEmpty(UserPreferences.Oid))
                    {
                        RegNet.addGamecenterId(DeviceBackendManager.Id, UserPreferences.Oid, "TEMP", delegate(NetworkException except, JSONObject response)
                        {
                            if (except == null)
                            {
                                User.GuestLogin(UserPreferences.Oid, UserPreferences.Password, delegate(User user)
                                {
                                    GCButton.gameObject.SetActive(false);

                                    GCLoggedInLabel.cachedTransform.parent.gameObject.SetActive(true);
                                    GCLoggedInLabel.text = DeviceBackendManager.Username;
                                    FacebookButton.isEnabled = true;
                                    m_HasNotTimedOut = true;
                                    LevelTransitionManager.Instance.CloseLoad(false);
                                }, delegate(NetworkException excetion)
                                {
                                    failHandler(Localization.Get("gcAuthError"));
                                });
                            }
                            else
                            {
                                failHandler(Localization.Get("gcAddExistError"));
                            }
                        });
                    }
                    else
                    {
                        RegNet.RegisterGC(DeviceBackendManager.Id, DeviceBackendManager.Username, "TEMP", delegate(NetworkException exception, JSONObject json)
                        {
                            if (exception == null)
                            {
                                // If the response has no password field, an empty string is
                                // stored.
                                UserPreferences.Password = json.Get("password", string.Empty);
                                User.GCLogin(DeviceBackendManager.Id, delegate(User user)
                                {
                                    GCButton.gameObject.SetActive(false);

                                    GCLoggedInLabel.cachedTransform.parent.gameObject.SetActive(true);
                                    GCLoggedInLabel.text = DeviceBackendManager.Username;
                                    FacebookButton.isEnabled = true;
                                    m_HasNotTimedOut = true;
                                    LevelTransitionManager.Instance.CloseLoad(false);
                                }, delegate(NetworkException excetion)
                                {
                                    failHandler(Localization.Get("gcAuthError"));
                                });
                            }
                            else
                            {
                                failHandler(Localization.Get("gcRegError"));
                            }
                        });
                    }
                }
                else
                {
                    // Example: the server reports oid A for the taken id. With stored Oid A, or no
                    // stored Oid, device login proceeds. With stored Oid B, it is refused with
                    // gcExistError.
                    if ((result.Get("oid", string.Empty) == UserPreferences.Oid) ||
                        string.IsNullOrEmpty(UserPreferences.Oid))
                    {
                        User.GCLogin(DeviceBackendManager.Id, delegate (User user)
                        {
                            GCButton.gameObject.SetActive(false);
                            GCLoggedInLabel.cachedTransform.parent.gameObject.SetActive(true);
                            GCLoggedInLabel.text = DeviceBackendManager.Username;
                            FacebookButton.isEnabled = true;
                            m_HasNotTimedOut = true;
                            LevelTransitionManager.Instance.CloseLoad(false);
                        }, delegate(NetworkException excetion) {
                            failHandler(Localization.Get("gcAuthError"));
                        });
                    }
                    else
                    {
                        failHandler(Localization.Get("gcExistError"));
                    }
                }
            }
            else
            {
                failHandler(Localization.Get("gcVerifyError"));
            }
        });
    }

    /// <summary>
    /// Counting starts at 1, so the loop waits Constants.TIMEOUT seconds per pass for at most
    /// TIMEOUT_ATTEMPTS − 1 passes. With 4 attempts that gives 3 waits, unless the flag turns true
    /// first. If TIMEOUT_ATTEMPTS is 1 or less, there is no wait and the timeout branch runs at
    /// once.
    /// </summary>
    IEnumerator InitialRegFallback()
    {
        int attempts = 1;

        while ((attempts < Constants.TIMEOUT_ATTEMPTS) && !m_HasNotTimedOut)
        {
            yield return new WaitForSeconds(Constants.TIMEOUT);
            LevelTransitionManager.Instance.SetLoadLabel("loginLonger");
            attempts++;
        }

        // Still false means no callback finished the login. The Facebook and GC buttons are
        // re-enabled, the flag is set, the loader closes, and loginTimedout shows for 4 seconds.
        if (m_HasNotTimedOut == false)
        {
            Debug.Log("Login Timed out");
            FacebookButton.isEnabled = true;
            GCButton.isEnabled = true;
            m_HasNotTimedOut = true;
            LevelTransitionManager.Instance.CloseLoad(false);
            PopupManager.SpawnError(Localization.Get("loginTimedout"), null, 4f, "hasNotTimedOut == FALSE");
        }
    }
}
