/*
 * Recovery popup that attaches an email address or a Facebook login to the current user and
 * reports the outcome through the Callback<bool> given to Initialize. The email path asks
 * RegNet.CheckEmail whether the address is free and then calls RegNet.addEmail. Any failure on
 * that path clears the input, closes the popup, spawns an error popup and re-enables the buttons.
 * setButtonsEnabled turns off Next and Facebook while a request is pending. The Facebook path is
 * hidden when the device can't use Facebook or is already logged in.
 */
using UnityEngine;

public class RecoveryPopup : PopupBase {
	public UIInput EmailInput;
	public UIButton NextButton;
    public UIButton FBButton;
    public GameObject FBButtonObject;
    public GameObject OrTextObject;
	public GameObject Title;
	public GameObject SecondaryTitle;
	private Callback<bool> m_OnFinished;
    private string m_email = string.Empty;

    public void Initialize(Callback<bool> cb)
    {

        this.Initialize(false, null);		
        SetTitle();
        m_OnFinished = cb;
        // The Facebook button and the "or" text are hidden when Facebook is unavailable or the
        // user is already logged in, which leaves only the email route.
        if (UserPreferences.FBCapable)
        {
            if (FacebookManager.IsLoggedIn)
            {
                FBButtonObject.SetActive(false);
                OrTextObject.SetActive(false);
            }
        }
        else
        {
            FBButtonObject.SetActive(false);
            OrTextObject.SetActive(false);
        }
	}

	public void SetTitle()
	{
		// English shows Title only when Title is assigned. Otherwise SecondaryTitle is shown if
		// present. If neither applies, only a warning is logged and both objects keep their state.
		if(this.Title && Localization.language == "English")
		{
			if(this.SecondaryTitle)
			{
				this.SecondaryTitle.gameObject.SetActive(false);
			}
			this.Title.gameObject.gameObject.SetActive(true);
		}
		else if(this.SecondaryTitle)
		{
			if(this.Title)
			{
				this.Title.gameObject.SetActive(false);
			}
			this.SecondaryTitle.gameObject.SetActive(true);
		}
		else
		{
			Debug.LogWarning(" Missing Secondary Title Label for Recovery Popup Localization");
		}
	}

    public void OnEmailChange()
    {
        m_email = EmailInput.value.TrimEnd('\n', '\r', '\t');
        m_email = m_email.ToLower();
    }
	public void OnEmailSubmit()
	{
        setButtonsEnabled(false);
        // Recomputed from the field on submit, so the address sent matches the current text even
        // if OnEmailChange never fired.
        m_email = EmailInput.value.TrimEnd('\n', '\r', '\t');
        m_email = m_email.ToLower();
		// If the version check fails, the popup just closes: m_OnFinished is not called and the
		// buttons are left disabled.
		if(CVersion.isValidServerVersion())
		{
			RegNet.CheckEmail(m_email, delegate(NetworkException error, JSONObject result)		
				{
					if(error == null)
					{
                        // Get with a false default treats a missing emailAvailable key the same as
                        // an address already in use.
                        if (!result.Get("emailAvailable", false))
                        {
                            m_email = string.Empty;
                            EmailInput.value = string.Empty;
                            Close();
                            string err = "emailAvailable == FALSE";
                            PopupManager.SpawnError("addEmailError", null, 2, err);
                            setButtonsEnabled(true);
                        }
                        else
                        {
                            RegNet.addEmail(User.Me.Uid, m_email, delegate(NetworkException exception, JSONObject json)
				                {
					                if(exception == null)
					                {
						                // The saved email is taken from the server reply, and
						                // becomes empty if the reply has no email key.
						                UserPreferences.Email = json.Get("email", string.Empty);
                                        m_email = string.Empty;
                                        EmailInput.value = string.Empty;
                                        // m_OnFinished is invoked without a null check, so this
                                        // path needs Initialize to have received a callback.
                                        m_OnFinished(true);
                                        Close();
					                }else
					                {
                                        m_email = string.Empty;
                                        EmailInput.value = string.Empty;
                                        Close();
                                        string err = exception.Code;
                                        PopupManager.SpawnError("addEmailError", null, 2, err);
                                        setButtonsEnabled(true);
					                }
				                });
                        }
					}
					else
					{
						m_email = string.Empty;
						EmailInput.value = string.Empty;
						Close();
						PopupManager.SpawnError("invalidEmailAddress", null, 2, error.Code);
						setButtonsEnabled(true);
					}
				});
		}
		else
		{
            Close();
		}
	}

    void setButtonsEnabled(bool state)
    {
        NextButton.isEnabled = state;
        if (UserPreferences.FBCapable)
        {
            FBButton.isEnabled = state;
        }
        else
        {
            // On a device without Facebook support the button is hidden rather than toggled, so
            // enabling the buttons again never shows it.
            FBButton.gameObject.SetActive(false);
        }
    }

	public void OnFacebookPressed()
	{
        if (UserPreferences.FBCapable)
        {
            setButtonsEnabled(false);
            Debug.Log(">FB--->Attemtpting to Login/Link");
            User.facebookConnect(delegate(User user)
            {
                Debug.Log(">FB--->Login/Link Successful");
                UserPreferences.FacebookId = FacebookManager.UserID;
                // Reports true if an email is known from any of three sources (the Facebook
                // profile, the saved preferences or the user record), and false otherwise.
                if (!string.IsNullOrEmpty(FacebookManager.Profile.Email) || !string.IsNullOrEmpty(UserPreferences.Email) || !string.IsNullOrEmpty(User.Me.Email))
                {
                    m_OnFinished(true);
                }
                else
                {
                    m_OnFinished(false);
                }
                Close();
            }, delegate(NetworkException ex)
            {
                Debug.LogError(">FB--->Unable to Login/Link");

                string err = ex.Code;
                PopupManager.SpawnError("unableToLogin", null, 2, err);
                setButtonsEnabled(true);
            }, true, null);
        }
        else
        {
            // Here m_OnFinished(false) and Close run from the error popup's callback, not
            // immediately.
            PopupManager.SpawnError("fbNotAvailable", delegate()
            {
                m_OnFinished(false);
                Close();
            }, 2, "notCapable");
        }
	}
    public void OnClosePressed()
    {
        Close();
    }
}
