/*
 * Shows a popup with a localized title; Initialize sets the title, then runs the shared PopupBase
 * setup.
 */
using UnityEngine;

public class LoadPopup : PopupBase
{
	public UILabel TitleLabel;

	public virtual void Initialize(string title, bool canClose, Callback onFinish = null)
	{
		SetTitle(title);
		Initialize(canClose, onFinish);
	}

	public void SetTitle(string text)
	{
		TitleLabel.text = Localization.Get(text);
	}
}
