/*
 * Invite popup that sends an install message by email, SMS or Facebook, or starts a match against
 * anyone instead. EmailSet, SMSSet and FBSet switch m_Protocol and the input prompt, and
 * InvitePressed reads m_Protocol to pick the channel before closing. Both ways of closing chain
 * extra work after the caller's onFinish callback.
 */
using UnityEngine;

public class MatchTimeoutPopup : PopupBase
{
	private enum Protocol
	{
		SMS = 0,
		Email = 1,
		Facebook = 2
	}

	public UIInput input;

	public UILabel label;

	private Protocol m_Protocol;

	/// <summary>
	/// With mCanDismiss and canClose both false, neither PopupManager.DismissPopup nor a background
	/// OnClick can close it, so only the buttons do.
	/// </summary>
	public void Initialize(Callback onFinish)
	{
		mCanDismiss = false;
		Initialize(false, onFinish);
		EmailSet();
	}

	/// <summary>
	/// The caller's onFinish runs first, and PopScene follows once DestroyPopup fires.
	/// </summary>
	public override void Close(bool immediate = false)
	{
		Callback prevonfinish = mOnFinish;
		mOnFinish = delegate
		{
			if (prevonfinish != null)
			{
				prevonfinish();
			}
			Singleton<LevelTransitionManager>.Instance.PopScene();
		};
		base.Close(immediate);
	}

	/// <summary>
	/// base.Close() reaches the virtual Close(bool), so the override above wraps this delegate once
	/// more: rival data is removed and PlayField loads, then PopScene runs.
	/// </summary>
	public void BattleAnyoneClicked()
	{
		Callback prevonfinish = mOnFinish;
		mOnFinish = delegate
		{
			if (prevonfinish != null)
			{
				prevonfinish();
			}
			DataStore.Remove("rivalId");
			DataStore.Remove("rivalName");
			Singleton<LevelTransitionManager>.Instance.LoadScene("PlayField", false, true, null, true, true, true, true);
		};
		base.Close();
	}

	public void EmailSet()
	{
		input.gameObject.SetActive(true);
		m_Protocol = Protocol.Email;
		label.text = "Enter Email";
		input.defaultText = "Enter Email";
	}

	public void SMSSet()
	{
		input.gameObject.SetActive(true);
		m_Protocol = Protocol.SMS;
		label.text = "Enter Phone Number";
		input.defaultText = "Enter Phone Number";
	}

	public void FBSet()
	{
		input.gameObject.SetActive(false);
		m_Protocol = Protocol.Facebook;
	}

	public void OnInputChanged()
	{
	}

	/// <summary>
	/// Spaces are percent-encoded because the text goes straight into a URL. Close runs right after
	/// the switch, so when a Facebook login is still pending, the popup is already gone by the time
	/// the request is sent.
	/// </summary>
	public void InvitePressed()
	{
		string value = input.value;
		string subject = "Install%20Cyvavel";
		string installText = "Cyvavel%20Link%20Goes%20Here";
		switch (m_Protocol)
		{
		case Protocol.Email:
			Application.OpenURL("mailto:" + value + "?subject=" + subject + "&body=" + installText);
			break;
		case Protocol.SMS:
			Application.OpenURL("sms:" + value + "?body=" + installText);
			break;
		case Protocol.Facebook:
			if (UserPreferences.FBCapable)
			{
				if (FacebookManager.IsLoggedIn)
				{
					FacebookManager.SendAppRequest(installText, string.Empty, subject);
				}
				else
				{
					User.facebookConnect(delegate
					{
						FacebookManager.SendAppRequest(installText, string.Empty, subject);
					}, delegate(NetworkException ex)
					{
						string code = ex.Code;
						PopupManager.SpawnError("cantRegisterFB", null, 2f, code);
					});
				}
			}
			else
			{
				PopupManager.SpawnError("fbNotAvailable", null, 2f, "notCapable");
			}
			break;
		}
		Close();
	}
}
