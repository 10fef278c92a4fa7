/*
 * Popup with a title, an optional body and an optional cancel button. Initialize fills the labels,
 * sets the auto-dismiss time and anchors the widget to the UI root. The title goes to TitleLabel
 * for English and to SecondaryTitleLabel for other languages.
 */
using UnityEngine;

public class ToastPopup : PopupBase
{
	[Space(5f)]
	public UIWidget BackgroundAlpha;

	[Space(5f)]
	public UIButton CancelButton;

	[Space(10f)]
	public UILabel TitleLabel;

	public UILabel SecondaryTitleLabel;

	public UILabel BodyLabel;

	public void Initialize(string title, string body = null, Callback onFinish = null, float autoDismiss = 0f)
	{
		SetTitle(title);
		SetBody(body);
		AutoDismiss = autoDismiss;
		// A positive autoDismiss lets PopupManager dismiss the popup and closes it that many
		// seconds after entry. Exactly 0 shows the cancel button instead, and a negative value
		// gives neither.
		mCanDismiss = autoDismiss > 0f;
		Initialize(true, onFinish);
		SetCancelButton(Mathf.Approximately(autoDismiss, 0f));
		UIWidget widget = GetComponent<UIWidget>();
		if (widget)
		{
			widget.SetAnchor(NGUITools.GetRoot(_gameobject), -20, 0, 20, 0);
		}
	}

	public void SetTitle(string text)
	{
		// English with no TitleLabel falls through to the secondary label. Another language with
		// no SecondaryTitleLabel only logs a warning and leaves the labels unchanged.
		if (TitleLabel && Localization.language == "English")
		{
			if (SecondaryTitleLabel)
			{
				SecondaryTitleLabel.gameObject.SetActive(false);
			}
			TitleLabel.gameObject.SetActive(true);
			UILocalize localize = TitleLabel.GetComponent<UILocalize>();
			if (localize)
			{
				// Setting the UILocalize key keeps the label on this text if the language changes
				// later.
				localize.key = text;
			}
			TitleLabel.text = Localization.Get(text);
		}
		else if (SecondaryTitleLabel)
		{
			if (TitleLabel)
			{
				TitleLabel.gameObject.SetActive(false);
			}
			SecondaryTitleLabel.gameObject.SetActive(true);
			UILocalize localize = SecondaryTitleLabel.GetComponent<UILocalize>();
			if (localize)
			{
				localize.key = text;
			}
			SecondaryTitleLabel.text = Localization.Get(text);
		}
		else
		{
			Debug.LogWarning(text + " Missing Secondary Title Label for Localization");
		}
	}

	public void SetBody(string text)
	{
		if (BodyLabel)
		{
			UILocalize localize = BodyLabel.GetComponent<UILocalize>();
			if (localize)
			{
				localize.key = text;
			}
			BodyLabel.text = Localization.Get(text);
			// A null or empty body flattens the label to zero height rather than deactivating it.
			BodyLabel.cachedTransform.localScale = new Vector3(1f, string.IsNullOrEmpty(text) ? 0f : 1f, 1f);
		}
	}

	public void SetCancelButton(bool canCancel)
	{
		if (CancelButton)
		{
			CancelButton.gameObject.SetActive(canCancel);
		}
	}

	public void SetBackgroundAlpha(bool enabled)
	{
		if (BackgroundAlpha)
		{
			BackgroundAlpha.cachedGameObject.SetActive(enabled);
		}
	}

	public void PressCancel()
	{
		Close();
	}
}
