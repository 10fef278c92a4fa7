/*
 * Edits a group's chat and battle notification settings through paired on and off toggles.
 * Initialize copies the flags from the shared GroupChat group into the toggles and picks the
 * header by language. Each toggle handler updates the local flag and sends the setting to the
 * server only when it changed.
 */
using UnityEngine;

public class GroupSettingsWindow : CBaseComponent
{
  public static string CHAT_NOTIF_KEY = "chat";
  public static string BATTLE_NOTIF_KEY = "battle";

  public UIToggle ChatNotifOnToggle;
  public UIToggle ChatNotifOffToggle;

  public UIToggle BattleNotifOnToggle;
  public UIToggle BattleNotifOffToggle;

  public GameObject EnglishHeader;
  public GameObject TranslationHeader;

  public bool Active
  {
    get { return Mathf.Approximately( this.GetCachedComponent<UIPanel>().alpha, 1.0f ); }
    set { this.GetCachedComponent<UIPanel>().alpha = value ? 1.0f : 0.0f; }
  }

  public void OnClosePressed()
  {
    Active = false;
  }

  public void OnChatNotifToggled()
  {
    // UIToggle.current is the toggle raising this event. The comparison skips the request when the
    // flag already matches, and no completion callback is passed.
    bool chatNotifs = UIToggle.current.value;
    if( GroupChat.Instance.Group.ChatNotifs != chatNotifs )
    {
      GroupChat.Instance.Group.ChatNotifs = chatNotifs;
      GroupNet.UpdateSettingForGroup( GroupChat.Instance.Group.GroupId, CHAT_NOTIF_KEY, chatNotifs, null );
    }
  }

  public void OnBattleNotifToggled()
  {
    bool battleNotifs = UIToggle.current.value;
    if( GroupChat.Instance.Group.BattleNotifs != battleNotifs )
    {
      GroupChat.Instance.Group.BattleNotifs = battleNotifs;
      GroupNet.UpdateSettingForGroup( GroupChat.Instance.Group.GroupId, BATTLE_NOTIF_KEY, battleNotifs, null );
    }
  }

  public void Initialize()
  {
    ChatNotifOnToggle.value = GroupChat.Instance.Group.ChatNotifs;
    ChatNotifOffToggle.value = !ChatNotifOnToggle.value;

    BattleNotifOnToggle.value = GroupChat.Instance.Group.BattleNotifs;
    BattleNotifOffToggle.value = !BattleNotifOnToggle.value;

    // setup for language header
    if( Localization.language != "English" )
    {
      EnglishHeader.SetActive( false );
      TranslationHeader.SetActive( true );
    }
    else
    {
      EnglishHeader.SetActive( true );
      TranslationHeader.SetActive( false );
    }

    ChatNotifOffToggle.enabled = ChatNotifOnToggle.enabled = BattleNotifOnToggle.enabled = BattleNotifOffToggle.enabled = true;
  }
}
