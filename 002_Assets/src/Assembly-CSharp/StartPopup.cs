/*
 * Popup built from the fields SpawnStartPopup reads from JSON. Initialize stores the type, title,
 * text, image and action, makes the toast closable with a cancel button, and downloads the image
 * into ImageSprite. PressButton runs the action that matches the type and then closes.
 */
using UnityEngine;

public class StartPopup : ToastPopup
{
	public UIButton Button;
	public UI2DSprite ImageSprite;

	private string m_PopupType;

	private string m_Title;

	private string m_Text;

	private string m_Image;

	private string m_ActionInfo;

	public void Initialize(string popupType, string title, string text, string image, string actionInfo)
	{
		m_PopupType = popupType;
		m_Title = title;
		m_Text = text;
		m_Image = image;
		m_ActionInfo = actionInfo;
		// No autoDismiss is passed, so the toast stays up until closed; Initialize(true) then lets
		// a background click close it too.
		Initialize(m_Title, m_Text, null);
		Initialize(true);
		SetCancelButton(true);
		AssetCacheManager.DownloadAndCacheImage(m_Image, delegate(Texture2D tex)
		{
			// A null download leaves whatever sprite the prefab already had.
			if (tex == null)
			{
				Debug.LogWarning("StartPopup::Initialize -> tex downloaded for image is null!");
			}
			else
			{
				ImageSprite.sprite2D = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2((float)tex.width / 2f, (float)tex.height / 2f));
			}
		}, null);
	}

	public void PressButton()
	{
		// An unknown type runs no action, but the popup still closes.
		switch (m_PopupType)
		{
		case "link":
			LinkAction();
			break;
		case "store":
			StoreAction();
			break;
		case "buy":
			BuyAction();
			break;
		}
		Close();
	}

	private void LinkAction()
	{
		User.Me.GetInviteLink(delegate(string lnk)
		{
			if (string.IsNullOrEmpty(lnk))
			{
				PopupManager.SpawnError(Localization.Get("errorChallengeLink"), null, 2f, "inviteLink == NULL");
			}
			else
			{
				// The link is copied through both Unity's system buffer and UniPasteBoard before
				// the toast confirms it.
				GUIUtility.systemCopyBuffer = lnk;
				UniPasteBoard.SetClipBoardString(lnk);
				PopupManager.SpawnToast(Localization.Get("linkCopyTitle"), Localization.Get("linkCopyBody"));
			}
		});
	}

	private void StoreAction()
	{
		// An unrecognized actionInfo adds no targetShop, yet the Buy scene still loads.
		switch (m_ActionInfo)
		{
		case "cubez":
			DataStore.Add("targetShop", "Cubes");
			break;
		case "cyvavel":
			DataStore.Add("targetShop", "Cyvavel");
			break;
		case "shooters":
			DataStore.Add("targetShop", "Shooters");
			break;
		case "taunts":
			DataStore.Add("targetShop", "Taunts");
			break;
		}
		Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
	}

	private void BuyAction()
	{
	}
}
