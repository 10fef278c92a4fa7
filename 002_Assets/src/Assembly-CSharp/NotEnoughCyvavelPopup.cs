/*
 * Dialog with an invite banner: Initialize fills in the bonus amount, and pressing the banner
 * closes the dialog and opens a FriendQuestPopup.
 */
using System;
using System.Collections.Generic;

public class NotEnoughCyvavelPopup : DialogPopup
{
	public UILabel InviteBonusLabel;

	public void Initialize(string title, string body, KeyValuePair<string, Callback> button1, Callback onFinish = null, bool canClose = false, int buttonwidthincrease = 0)
	{
		Initialize(title, body, button1, onFinish, canClose, buttonwidthincrease, 52);
		// Uses the recruit bonus when it is enabled, else the add-friend bonus; for example, 50
		// replaces "[AMOUNT]" before the text is upper-cased.
		uint bonus = ConfigData.EnableRecruitFriendBonus ? ConfigData.RecruitFriendBonus : ConfigData.AddFriendBonus;
		InviteBonusLabel.text = Localization.Get("inviteBonusText").Replace("[AMOUNT]", bonus.ToString()).ToUpperInvariant();
	}

	public void OnInviteBannerPressed()
	{
		Close();
		User.Me.GetInviteMessage(delegate(string msg, string lnk)
		{
			PopupManager.CreatePopup<FriendQuestPopup>().Initialize(msg, lnk, false);
		});
	}
}
