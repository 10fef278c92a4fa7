/*
 * One share option in a friend quest popup: Initialize shows the option's name and fills the icon
 * when its callback delivers the texture, and OnPress hands the stored option back to the popup.
 */
using UnityEngine;

public class FriendQuestShareEntry : CBaseComponent
{
    public UILabel NameLabel;
    public UITexture IconTexture;

    private FriendQuestPopup m_Popup;

    public CShareTypeInfo ShareAction { get; private set; }

    public void Initialize(CShareTypeInfo share, FriendQuestPopup popup)
    {
        ShareAction = share;
        m_Popup = popup;

        NameLabel.text = share.Name;
        share.GetIcon((Texture2D tex) =>
        {
            IconTexture.mainTexture = tex;
        });
    }

    public void OnPress()
    {
        m_Popup.OnShareActionStarted(ShareAction);
    }
}
