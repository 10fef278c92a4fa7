using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class CRegistrationEmail : CBaseComponent
{
	// MEMBERS	
	const int NameCharLimit = 16;
	
	// VIEW
	public UIButton BackButton;
	public UIButton SubmitUserNameButton;
	public UIButton FacebookButton;
	public UIButton GPButton;
	public UIButton GCButton;
	public UIButton SubmitPasswordButton;
	
	[Space(5f)]
	public OpenShooterRender ShooterRender;
	
	[Space(5f)]
	public UIPanel EmailPanel;
	public UIPanel PasswordPanel;
	
	[Space(5f)]
	public UIInput UserNameInput;
	public UIInput PasswordInput;
	
	[Space(5f)]
	public UILabel WelcomeLabel;
	
	[Space(5f)]
	public UIButton SendPasswordButton;
	public Sprite PasswordSentSprite;
	public UIWidget PasswordSentLabel;
	
	[Space(10f)]
	public UIWidget DebugButton;
	public DebugMenu DebugMenu;
	
	public GameObject EmailTitle;
	public GameObject EmailSecondayTitle;
	public GameObject PWTitle;
	public GameObject PWSecondaryTitle;
	
	// DATA
	string m_strUserName = string.Empty;
	string m_strPassword = string.Empty;
	bool processingExternalLogin = false;
	bool m_HasNotTimedOut=false;

	IEnumerator m_RegCo;
	
	BoxCollider m_UserNameInputCollider;
	BoxCollider m_PassInputCollider;

	public void Start()
	{
		GPButton.gameObject.SetActive(true);
		GCButton.gameObject.SetActive(false);
		
		if(!UserPreferences.FBCapable)
		{
			this.FacebookButton.gameObject.SetActive(false);
		}
		
		if(!string.IsNullOrEmpty(UserPreferences.Name))
		{
			UserNameInput.value = m_strUserName = UserPreferences.Name;	
		}
		
		if(!string.IsNullOrEmpty(UserPreferences.Password))
		{
			PasswordInput.value = m_strPassword = UserPreferences.Password;
		}
		
		m_UserNameInputCollider = UserNameInput.GetComponent<BoxCollider>();
		m_PassInputCollider = PasswordInput.GetComponent<BoxCollider>();
		
		ShooterRender.DestroyPrevious = true;
		
		if(ShooterData.GetShooterFromID(ConfigData.LoginShooter) != null)
		{
			ShooterRender.ShooterItemID = ConfigData.LoginShooter;
			ShooterRender.Initialize(
				delegate(){
					LevelTransitionManager.Instance.CloseLoad(true);
				});
		}
		else
		{
			LevelTransitionManager.Instance.CloseLoad(false);
			Debug.LogWarning("Couldn't Load Shooter");
			PopupManager.SpawnError("unrecoverableError", delegate() {				
				LevelTransitionManager.Instance.LoadScene("Loading", false, false);
			}, 2.0f, "shooter == NULL");
		}
		
		ChangePanel(true);
	}
	
	public void Awake()
	{
		this.setTitle(this.EmailTitle, this.EmailSecondayTitle);
		this.setTitle(this.PWTitle, this.PWSecondaryTitle);
		CGlobals.backButtonPressedEvent += OnBackPressed;
	}
	
	void OnDestroy()
	{
		CGlobals.backButtonPressedEvent -= OnBackPressed;
	}
	
	void OnApplicationPause(bool pauseStatus)
	{
		if(!pauseStatus && !processingExternalLogin)
		{
			LevelTransitionManager.Instance.LoadScene("Registration", false, true);
		}
	}
	
	public void setTitle(GameObject englishTitle,GameObject secondaryTitle){
		if (englishTitle && Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH]){
			if (secondaryTitle)
				secondaryTitle.SetActive(false);
			englishTitle.SetActive(true);
		} else if (secondaryTitle){
			if (englishTitle)
				englishTitle.SetActive(false);
			secondaryTitle.SetActive(true);
		}
	}
	
	// OnChange _________________________________________________
	
	public void OnEmailInputChanged()
	{
		m_strUserName = UserNameInput.value.TrimEnd(new char[]{'\n','\r','\t'});
		
		SubmitUserNameButton.isEnabled = (m_strUserName.Length > 0);
	}
	
	public void OnPasswordInputChanged()
	{
		if(PasswordInput.value.Length == 1)
		{
			PasswordInput.value = PasswordInput.value.ToLower(); 
		}
		
		m_strPassword = PasswordInput.value;
		
		SubmitPasswordButton.isEnabled = (m_strPassword.Length > 5);
	}
	
	// ON SUBMIT _________________________________________________
	
	public void OnSubmitUserName()
	{
		if(SubmitUserNameButton.isEnabled)
		{
			m_HasNotTimedOut=false;
			StartCoroutine(InitialRegFallback());
		
			GPButton.isEnabled = false;
			GCButton.isEnabled = false;
			FacebookButton.isEnabled = false;
			SubmitUserNameButton.isEnabled = false;
			m_UserNameInputCollider.enabled = false;
			
			if(!CTools.IsEmail(m_strUserName) && CVersion.isValidServerVersion())
			{
				m_strUserName = UserNameInput.value.TrimEnd(new char[]{'\n','\r','\t'});
				RegNet.RegisterGuest(m_strUserName, delegate(NetworkException exception, JSONObject json) {
					if(exception == null && json != null)
					{
						if(!json.Get("success", false))
						{
							string code = json.Get("code", "unrecoverableError");
							PopupManager.SpawnError(code, delegate() {				
								ChangePanel(true);
							}, 2.0f, "success == FALSE");
						}
						else
						{
							AnalyticsManager.LogEvent("LOGIN.NEW_GUEST");
							m_strPassword = json.GetField("password").str;
							
							JSONObject user = json.Get("user", new JSONObject());
							if(user != null)
							{
								var oid = user.Get("oid",string.Empty);
								if(!string.IsNullOrEmpty(oid))
								{
									User.GuestLogin(oid, m_strPassword, LoginHandler, LoginFailedHandler);
									
								}
								else
								{
									PopupManager.SpawnError("unrecoverableError", delegate() {				
										ChangePanel(true);
									}, 2.0f, "oid == NULL");
								}
							}
							else
							{
								PopupManager.SpawnError("unrecoverableError", delegate() {				
									ChangePanel(true);
								}, 2.0f, "user == NULL");
							}
						}
					}
					else
					{
						string code = exception.Code;
						PopupManager.SpawnError("unrecoverableError", delegate() {				
							ChangePanel(true);
						}, 2.0f, code);
					}
				});
			}
			else
			{
				m_strUserName = UserNameInput.value.TrimEnd(new char[]{'\n','\r','\t'});
				m_strUserName = m_strUserName.ToLower();
				
				if(CRegexUtility.fIsValidEmail(m_strUserName))
				{
					RegNet.EmailAvailable(m_strUserName, delegate(NetworkException exception, JSONObject json) {				
						if(exception == null && json != null)
						{
							if(json.GetField("success") != null)
							{
								if(json.GetField("success").b)
								{
									AnalyticsManager.LogEvent("LOGIN.NEW_EMAIL");
									m_strPassword = json.GetField("password").str;
									User.Login(m_strUserName, m_strPassword, LoginHandler, LoginFailedHandler);
								}
								else
								{
									UserPreferences.Email = m_strUserName;
									ChangePanel(false);
								}
							}
							else
							{
								PopupManager.SpawnError("unrecoverableError", delegate() {				
									ChangePanel(true);
								}, 2.0f, "success == NULL");
							}
						}
						else
						{
							string code = exception.Code;
							PopupManager.SpawnError("unrecoverableError", delegate() {				
								ChangePanel(true);
							}, 2.0f, code);
						}
					});
				}
				else
				{
					PopupManager.SpawnError("invalidEmailAddress", delegate() {				
						ChangePanel(true);
					}, 2.0f, "isValidEmail == FALSE");
				}
			}
		}
	}
	
	public void OnSubmitPassword()
	{
		if(SubmitPasswordButton.isEnabled)
		{
			m_HasNotTimedOut=false;
			StartCoroutine(InitialRegFallback());
			
			BackButton.isEnabled = false;
			SubmitPasswordButton.isEnabled = false;
			m_PassInputCollider.enabled = false;
			
			m_strPassword = PasswordInput.value.TrimEnd(new char[]{'\n','\r','\t'});
			m_strPassword = m_strPassword.ToLower();
			
			PasswordSentLabel.cachedGameObject.SetActive(false);
			SendPasswordButton.gameObject.SetActive(false);
			
			User.Login(m_strUserName, m_strPassword, LoginHandler, LoginFailedHandler);
		}
	}
	
	public void OnBackPressed()
	{
		if(BackButton.isEnabled && !PopupManager.IsAwake)
		{
			ChangePanel(true);
		}
	}
	
	// HANDLERS _________________________________________________
	void LoginHandler(User user)
	{
		
		m_HasNotTimedOut=true;
		if(!string.IsNullOrEmpty(m_strPassword))
		{
			UserPreferences.Password = m_strPassword;
		}
		
		CGlobals.Instance.updateLevelData();
		LevelTransitionManager.Instance.CloseLoad(false);
		
		setShooterToOpenedState( delegate() {			
			
			StartCoroutine(waitForTime(2.0f, delegate(){

				
				User.initLoggedInServices();
				AssetCacheManager.LoadAssetLists();
				
				LevelTransitionManager.Instance.LoadSceneAfterFade("Lobby", true, false, false,
					delegate() {
						LevelTransitionManager.WaitForAssets = true;
					}, 
					delegate() {
						LevelTransitionManager.WaitForAssets = false;
						PushManager.Instance.isLoggedIn = true;
					});
			}));
	});
		
	}
	
	void LoginFailedHandler(NetworkException exception)
	{
		m_HasNotTimedOut=true;
		
		PasswordInput.value = m_strPassword = UserPreferences.Password = string.Empty;
		
		this.m_UserNameInputCollider.enabled = true;
		this.SubmitUserNameButton.isEnabled = true;
		this.FacebookButton.isEnabled = true;
		this.GPButton.isEnabled = true;
		this.GCButton.isEnabled = true;
		this.processingExternalLogin = false;
		
		string error = exception.Message;
		
		if(string.IsNullOrEmpty(error))
		{
			error = "passwordErrorFallback";
		}
		
		if(CTools.IsEmail(m_strUserName))
		{
			ChangePanel(false);
		}
		
		LevelTransitionManager.Instance.CloseLoad(false);
		PopupManager.SpawnError(error, null, 4.0f, exception.Code);
		
		AnalyticsManager.LogEvent("LOGIN.ERROR", new System.Collections.Generic.Dictionary<string, object>()
		{
			{ "message", error }
         });
	
	}
	
	void FbConnectFailedHandler(NetworkException exception)
	{
		this.processingExternalLogin = false;
		ChangePanel(true);
		LevelTransitionManager.Instance.CloseLoad(false);
	}
	
	// SHOOTER FUNCTIONS ____
	public void setShooterToClosedState()
	{
		ShooterRender.GetOpenModel.transform.eulerAngles = new Vector3(ShooterRender.OpenShooterParent.rotation.eulerAngles.x, ShooterRender.OpenShooterParent.rotation.eulerAngles.y+40f, ShooterRender.OpenShooterParent.rotation.eulerAngles.z);
		ShooterRender.GetOpenModel.transform.Rotate(new Vector3(0,180,0));
	}
	
	public void facebookLogin()
	{
		this.m_HasNotTimedOut=false;
		StartCoroutine(InitialRegFallback());
		
		m_UserNameInputCollider.enabled = false;
		SubmitUserNameButton.isEnabled = false;
		FacebookButton.isEnabled = false;
		GPButton.isEnabled = false;
		GCButton.isEnabled = false;
		processingExternalLogin = true;
		
		CoroutineSlave.Begin(LevelTransitionManager.Instance.ShowLoadingPopup(string.Empty, 0.5f, null, false), null);
		
		if(UserPreferences.FBCapable)
		{
			User.facebookConnect(LoginHandler, LoginFailedHandler, false, FbConnectFailedHandler);
		}
		else
		{
			LoginFailedHandler(new NetworkException("notCapable", Localization.Get("fbNotAvailable")));
		}
	}

	IEnumerator InitialRegFallback()
	{
		int attempts=(int)Constants.TIMEOUT_ATTEMPTS;
		for(int i=1; i<attempts && !m_HasNotTimedOut;++i)
		{
			yield return new WaitForSeconds(Constants.TIMEOUT);			
			LevelTransitionManager.Instance.SetLoadLabel("loginLonger");
		}
		if(!m_HasNotTimedOut)
		{
			if(CTools.IsEmail(m_strUserName))
			{
				ChangePanel(false);
			}
			Debug.Log("Login Timed out");
			PasswordInput.value = m_strPassword = UserPreferences.Password = string.Empty;
			
			this.m_UserNameInputCollider.enabled = true;
			this.SubmitUserNameButton.isEnabled = true;
			this.FacebookButton.isEnabled = true;
			this.GPButton.isEnabled = true;
			this.GCButton.isEnabled = true;
			
			m_HasNotTimedOut = true;
			LevelTransitionManager.Instance.CloseLoad(false);
			PopupManager.SpawnError(Localization.Get("loginTimedout"), null, 4.0f, "hasNotTimedOut == FALSE");
		}
	}
	
	
	public void OnGCLogin()
	{
		if(CVersion.isValidServerVersion())
		{
			
			this. processingExternalLogin = true;
			
			this.m_UserNameInputCollider.enabled = false;
			this.SubmitUserNameButton.isEnabled = false;
			this.FacebookButton.isEnabled = false;
			this.GPButton.isEnabled = false;
			this.GCButton.isEnabled = false;
			this.m_HasNotTimedOut=false;
			StartCoroutine(InitialRegFallback());
			
			CoroutineSlave.Begin(LevelTransitionManager.Instance.ShowLoadingPopup(string.Empty, 0.5f, null, false), null);
			
			Callback<string> failedCB = delegate(string reason) {
				
				processingExternalLogin = false;
				
				PasswordInput.value = m_strPassword = UserPreferences.Password = string.Empty;
				
				this.m_UserNameInputCollider.enabled = true;
				this.SubmitUserNameButton.isEnabled = true;
				this.FacebookButton.isEnabled = true;
				this.GPButton.isEnabled = true;
				this.GCButton.isEnabled = true;
				this.m_HasNotTimedOut = true;
				LevelTransitionManager.Instance.CloseLoad(false);
				PopupManager.SpawnError(reason, null, 4.0f, null);
			};
			
			if(!DeviceBackendManager.IsInitialized)
			{
				DeviceBackendManager.Initialize(delegate(bool result) {
					if(result)
					{
						ProcessGCLogin(failedCB);	
					}
					else
					{
						failedCB(Localization.Get("gcAuthError"));
					}
				});
			}
			else
			{
				ProcessGCLogin(failedCB);
			}
		}
	}
	
	void ProcessGCLogin(Callback<string> failHandler)
	{
		processingExternalLogin = false;
		RegNet.CheckGC(DeviceBackendManager.Id, delegate(NetworkException error, JSONObject result) {
			if(error == null)
			{	
				if(result.Get("available", false))
				{
					if(!string.IsNullOrEmpty(UserPreferences.Oid))
					{
						RegNet.addGamecenterId(DeviceBackendManager.Id, UserPreferences.Oid, "TEMP", delegate(NetworkException except, JSONObject response) {
							
							if(except == null)
							{
								User.GuestLogin(UserPreferences.Oid, UserPreferences.Password, LoginHandler, LoginFailedHandler);
							}
							else
							{
								failHandler(Localization.Get("gcAddExistError"));
							}
						});
					}
					else
					{
						RegNet.RegisterGC(DeviceBackendManager.Id, DeviceBackendManager.Username, "TEMP", delegate(NetworkException exception, JSONObject json) {	
							if(exception == null)
							{
								UserPreferences.Password = json.Get("password",string.Empty);
								User.GCLogin(DeviceBackendManager.Id, LoginHandler, LoginFailedHandler);
							}
							else
							{
								failHandler(Localization.Get("gcRegError"));
							}
						});
					} 
				}
				else if(result.Get("oid", string.Empty) == UserPreferences.Oid || string.IsNullOrEmpty(UserPreferences.Oid))
				{
					User.GCLogin(DeviceBackendManager.Id, LoginHandler, LoginFailedHandler);
				}
				else
				{
					failHandler(Localization.Get("gcExistError"));
				}
			}
			else
			{
				failHandler(Localization.Get("gcVerifyError"));
			}
		});
	}
	
	public void setShooterToOpenedState(Callback cb)
	{	
		OpenShooterController reg = ShooterRender.GetModelController;
		
		reg.PlayReverseTransform(cb);	
	}

	public void changeToOpen()
	{	
		if (ShooterRender.GetOpenModel != null)
		{
			ShooterRender.GetModelController.PlayReverseTransform();
		}
		
	}
	
	public void changeToClosed()
	{
		if (ShooterRender.GetOpenModel != null)
		{
			ShooterRender.GetModelController.PlayIdle();
		}
	}
	
	// AUX FUNCTIONS _________________________________________________
	public static IEnumerator waitForTime(float sec, Callback val)
	{
		yield return new WaitForSeconds(sec);
	
		while(PopupManager.IsAwake)
		{
			yield return null;
		}
		
		val();
	}
	
	public void OnDebugPanelPressed()
	{
		if(DebugMenu != null)
		{
			DebugMenu.Tweener.PlayForward();
		}
	}
	
	public void ToggleDebugButton()
	{
		#if DEVELOPMENT_BUILD || UNITY_EDITOR
		if(DebugButton != null && DebugMenu != null)
		{
			DebugButton.cachedGameObject.SetActive(!DebugButton.cachedGameObject.activeInHierarchy);
		}
		#endif
	}
	
	public void OnDebugLogout()
	{
		SoundManager.StopMusic();
		
		CoroutineSlave.Begin(LevelTransitionManager.Instance.ShowLoadingPopup(null, 0f, null, true), null);
		LevelTransitionManager.Instance.ShowFade(delegate() {
			DataStore.Clear();
			UserPreferences.Clear();
			LevelTransitionManager.Instance.ClearHistory();
			AdvertisementBannerManager.ClearCachedAds();
			
			if(UserPreferences.FBCapable)
			{
				FacebookManager.Logout();
			}
			
			AssetCacheManager.ClearSaves();
			AssetCacheManager.ClearTemp();
			
			LevelTransitionManager.Instance.LoadScene("Splash", false, false);
		},1f);
	}
	
	public void OnSendPasswordPressed()
	{
		SendPasswordButton.gameObject.SetActive(false);
		PasswordSentLabel.cachedGameObject.SetActive(true);
	 
		JSONObject emailJson = JSONObject.obj;
		emailJson.AddField("email", this.m_strUserName);
		
		NetworkManager.WriteHTTP("reg.emailPassword", emailJson, delegate(NetworkException ex, JSONObject response) {
			if(ex != null)
			{
			}
			else
			{
				if(response == null)
				{
					Debug.LogError("CRegistrationEmail::OnSendPasswordPressed -> NULL response on reg.emailPassword");
					PopupManager.SpawnError("unrecoverableError", null, 2.0f, "response == NULL");
				}
			}
		});
		
		var passwordSentBody = Localization.Get("pwSentBody").Replace("[#EMAIL#]", m_strUserName);
		PopupManager.SpawnImageDialog("pwsent", passwordSentBody, this.PasswordSentSprite, new KeyValuePair<string, Callback>("okay", null), null, true);
	}
	
	void ChangePanel(bool email)
	{
		if(email)
		{
			m_UserNameInputCollider.enabled = true;
			SubmitUserNameButton.isEnabled = (m_strUserName.Length > 0);
			FacebookButton.isEnabled = true;
			GPButton.isEnabled = true;
			GCButton.isEnabled = true;
			m_HasNotTimedOut=true;
			UserNameInput.value = m_strUserName;
		}
		else
		{
			m_HasNotTimedOut=true;
			m_PassInputCollider.enabled = true;
			SubmitPasswordButton.isEnabled = (m_strPassword.Length > 5);
			BackButton.isEnabled = true;
			SendPasswordButton.gameObject.SetActive(true);
			PasswordSentLabel.cachedGameObject.SetActive(false);
			WelcomeLabel.text = m_strUserName;
			PasswordInput.value = m_strPassword;
		}
		
		EmailPanel.alpha = (email ? 1f : 0f);
		PasswordPanel.alpha = (email ? 0f : 1f);
	}
}
