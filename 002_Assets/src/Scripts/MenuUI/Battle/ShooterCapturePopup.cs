/*
 * Confirm/cancel popup. Initialize stores two optional callbacks and picks the title object by
 * language. Each button closes the popup first and then runs its callback if one was set.
 */
using UnityEngine;

public class ShooterCapturePopup : PopupBase
{
	protected Callback onConfirmPressed;
	protected Callback onCancelPressed;
	public GameObject Title;
	public GameObject SecondaryTitle;
	
	public void Initialize (Callback cancelcb = null, Callback confirmcb = null)
	{
		base.Initialize (false, null);		
		SetTitle();
		onCancelPressed = cancelcb;
		onConfirmPressed = confirmcb;
	}

	public void SetTitle()
	{
		// English shows Title if assigned. Otherwise SecondaryTitle is shown if present, and with
		// neither only a warning is logged.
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

	public void OnConfirmPressed()
	{
		// Close is called before the callback, so anything the callback opens appears after this
		// popup's Close call.
		Close ();

		if (this.onConfirmPressed != null)
			this.onConfirmPressed ();
	}
	
	public void OnCancelPressed()
	{
		Close ();
		
		if (this.onCancelPressed != null)
			this.onCancelPressed ();
	}
}
