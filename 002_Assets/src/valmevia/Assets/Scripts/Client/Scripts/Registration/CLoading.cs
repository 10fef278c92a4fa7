using UnityEngine;

using System.Collections;

public sealed class CLoading : CBaseComponent
{
	public string SceneUnregistered = string.Empty;
	public string SceneRegistered = string.Empty;

	private bool FBInitialized; 
	private bool m_InDefault;
	private bool m_ServicesReady;
	private bool m_AssetReady;

	public void Awake()
	{
		Application.targetFrameRate = 60;
	}

	public void Start()
	{
		#if UNITY_IOS || UNITY_ANDROID
		SoundManager.StopMusic();
		#endif
        
		LevelTransitionManager.WaitForAssets = true;
		CoroutineSlave.Begin(LevelTransitionManager.Instance.ShowLoadingPopup(Localization.Get("loading"), 0f, null, false), null);

		m_ServicesReady = false;
		m_AssetReady = false;
		StartCoroutine(InitialServicesFallback());
		InitializeServices(delegate()
		{
			if(!m_ServicesReady)
			{
				m_ServicesReady = true;
				ReadNetworkConfig(delegate()
				{
					if(!m_AssetReady)
					{
						m_AssetReady = true;
						StartCoroutine(InitialRegFallback());
						AttemptLogin();
					}
				});
			}
		});
	}

	private void ReadNetworkConfig(Callback onFinish)
	{
		NetworkManager.SetBuildMode(UserPreferences.BuildMode, delegate()
		{
			HostLoadedResult(onFinish);
		}, true, true);
	}

	private void HostLoadedResult(Callback onFinish)
	{
		SecurePrefs.Load();
		
		UserPreferences.BuildMode = NetworkManager.BuildMode;
		
		User.SetUserLanguage();
		
		CGlobals.showStartupFade = false;
		LevelTransitionManager.WaitForAssets = false;

		if (!string.IsNullOrEmpty(AssetCacheManager.BaseAssetURL))
		{
			if (onFinish != null)
				onFinish();
		}
		else
		{
			LevelTransitionManager.Instance.CloseLoad(true);
			CGlobals.HandleUnrecoverableError();
		}
	}
	
	private void InitializeServices(Callback cb)
	{
		LevelTransitionManager.Instance.SetLoadLabel("fetchService");
		int count = 1;
		

		Callback finishedCB = delegate()
		{
			count++;
			if(count == 3)
				cb();
		};

		AnalyticsManager.Initialize();
		LogManager.Initialize();
		CyvavelStoreManager.Initialize();

		DeviceBackendManager.Initialize(delegate(bool result) 
		{
			finishedCB();
		});

		StartCoroutine(User.isFBCapable(delegate(bool isCapable) 
		{
			if(!FBInitialized && isCapable)
			{
				FBInitialized = true;
				FacebookManager.Initialize(finishedCB);
			}
			else
				finishedCB();
		}));
	}

	private void AttemptLogin()
	{
        LevelTransitionManager.Instance.SetLoadLabel("attemptLogin");
        if(UserPreferences.FBCapable && !string.IsNullOrEmpty(UserPreferences.FacebookId))
        {
            User.facebookConnect(LoginHandler,delegate(NetworkException failed)
			{
				if (!string.IsNullOrEmpty(DeviceBackendManager.Id) && DeviceBackendManager.IsInitialized && CVersion.isValidServerVersion())
				{
					ProcessGCLogin();
				}
				else
				{
					DefaultLogin();
				}
			}, false, null);
        }
        else if (!string.IsNullOrEmpty(DeviceBackendManager.Id) && DeviceBackendManager.IsInitialized && CVersion.isValidServerVersion())
		{
			ProcessGCLogin();
		}
		else
		{
			DefaultLogin();
		}
	}
    
	IEnumerator InitialRegFallback()
	{
		int attempts = 1;

		while ((attempts < Constants.TIMEOUT_ATTEMPTS) && !m_InDefault)	
		{
			yield return new WaitForSeconds(Constants.TIMEOUT);
			
			LevelTransitionManager.Instance.SetLoadLabel("loginLonger");
			attempts++;
		}
		
		Debug.Log("Login Timed out");
		DefaultLogin();
	}
	
	IEnumerator InitialServicesFallback()
	{
		int attempts = 1;

		while ((attempts < Constants.TIMEOUT_ATTEMPTS) && !m_ServicesReady)
		{
			yield return new WaitForSeconds(Constants.TIMEOUT);
			
			LevelTransitionManager.Instance.SetLoadLabel("serviceLonger");
			attempts++;
		}

		if (!m_ServicesReady)
		{
			Debug.Log("Services Timed out");
			m_ServicesReady = true;
			ReadNetworkConfig(delegate()
			{
				if (!m_AssetReady)
				{
					m_AssetReady = true;
					StartCoroutine(InitialRegFallback());
					AttemptLogin();
				}
			});
		}
	}

	private void DefaultLogin()
	{
		if(!m_InDefault)
		{
			m_InDefault = true;

			if (!string.IsNullOrEmpty(UserPreferences.Email))
			{
				ProcessEmailLogin();
			}
			else if (!string.IsNullOrEmpty(UserPreferences.Oid))
			{
				if (!string.IsNullOrEmpty(UserPreferences.Password))
					User.GuestLogin(UserPreferences.Oid, UserPreferences.Password, LoginHandler, LoginFailedHandler);
				else
				{
					UserPreferences.Clear();
					LevelTransitionManager.Instance.LoadScene(SceneUnregistered, false, false, null, false, true, true, true);
				}
			}
			else
			{
				UserPreferences.Clear();
				LevelTransitionManager.Instance.LoadScene(SceneUnregistered, false, false, null, false, true, true, true);
			}
		}
	}
    
	private void ProcessGCLogin()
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
								User.GuestLogin(UserPreferences.Oid, UserPreferences.Password, LoginHandler, LoginFailedHandler);
							}
							else
							{
								DefaultLogin();
							}
						});
					}
					else
					{
						RegNet.RegisterGC(DeviceBackendManager.Id, DeviceBackendManager.Username, "TEMP", delegate(NetworkException exception, JSONObject json)
						{
							if (exception == null)
							{
								UserPreferences.Password = json.Get("password", string.Empty);
								User.GCLogin(DeviceBackendManager.Id, LoginHandler, LoginFailedHandler);
							}
							else
							{
								UserPreferences.Clear();
								LevelTransitionManager.Instance.LoadScene(SceneUnregistered, false, false, null, false, true, true, true);
							}
						});
					}
				}
				else
				{
					if ((result.Get("oid", string.Empty) == UserPreferences.Oid) || string.IsNullOrEmpty(UserPreferences.Oid))
					{
						User.GCLogin(DeviceBackendManager.Id, LoginHandler, LoginFailedHandler);
					}
					else
					{
						User.GuestLogin(UserPreferences.Oid, UserPreferences.Password, LoginHandler, LoginFailedHandler);
					}
				}
			}
			else
			{
				DefaultLogin();
			}
		});
	}

	private void ProcessEmailLogin()
	{
        RegNet.CheckEmail(UserPreferences.Email, delegate(NetworkException error, JSONObject result)
        {
			if (error == null)
			{
				if (result.Get("emailAvailable", false))
				{
					UserPreferences.Clear();
					LevelTransitionManager.Instance.LoadScene(SceneUnregistered, false, false, null, false, true, true, true);
				}
				else
				{
					RegNet.EmailAvailable(UserPreferences.Email, delegate(NetworkException ex, JSONObject json)
                    {
                        if(json != null)
                        {
							if(json.HasField("success"))
							{
	                            if(json.Get("success", true))
	                            {
									UserPreferences.Clear();
									LevelTransitionManager.Instance.LoadScene(SceneUnregistered, false, false, null, true, true, false, true);
                       			}
                    			else
								{
									if(!string.IsNullOrEmpty(UserPreferences.Password))
									{
										User.Login(UserPreferences.Email, UserPreferences.Password, LoginHandler, LoginFailedHandler);
									}
									else if(!string.IsNullOrEmpty(UserPreferences.FacebookId))
									{
										if(UserPreferences.FBCapable)
										{
											User.facebookConnect(LoginHandler, LoginFailedHandler, false, null);
										}
										else
										{
											LoginFailedHandler(new NetworkException("notCapable", Localization.Get("fbNotAvailable")));
										}
									}
									else
									{
										LevelTransitionManager.Instance.LoadScene(SceneUnregistered, false, false, null, true, true, false, true);
									}
								}
							}
							else
							{
								LevelTransitionManager.Instance.CloseLoad(true);
								PopupManager.SpawnError("unrecoverableError", null, 2f, "success == NULL");
							}
						}
						else
						{
							LevelTransitionManager.Instance.CloseLoad(true);
							LoginFailedHandler(ex);
						}
					});
				}
			}
			else
			{
				LoginFailedHandler(error);
			}
		});
	}
	
	private void LoginHandler(User user)
	{
		LevelTransitionManager.Instance.SetLoadLabel("loginSuccess");
		User.initLoggedInServices();
		PushManager.Instance.isLoggedIn = true;
		LevelTransitionManager.Instance.LoadScene(SceneRegistered, true, false, null, true, true, false, true);
	}
	
	private void LoginFailedHandler(NetworkException exception)
	{
		UserPreferences.Clear();
		LevelTransitionManager.Instance.LoadScene(SceneUnregistered, false, false, null, true, true, false, true);
	}
}
