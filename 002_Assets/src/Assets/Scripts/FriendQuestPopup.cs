/*
 * Runs a five-page friend invitation flow: pages 0 to 3 handle a notification prompt, and page 4
 * lists share options and the friend reward. Initialize builds share entries from a cached
 * share.json, fills in the reward and picks the opening page. ChangePage is the only method that
 * sets m_CurrentPage; it shows one page and sizes the background to it. Share entries call back
 * into OnShareActionStarted, and share completion runs m_OnFinished.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FriendQuestPopup : PopupBase
{
  private const string SHARE_FILE_PATH = "share.json";
  private const string IOS_SHARE_KEY = "ios";
  private const string ANDROID_SHARE_KEY = "android";

  [Header("Background")]
  [Space(5)]
  public UIStretch BackgroundStretch;

  public UILabel Title;

  [Header("Page 0")]
  [Space(5)]
  public UIWidget Page0Widget;
  public UIWidget Page0Sizer;

  [Header("Page 1")]
  [Space(5)]
  public UIWidget Page1Widget;
  public UIWidget Page1Sizer;

  [Header("Page 2")]
  [Space(5)]
  public UIWidget Page2Widget;
  public UIWidget Page2Sizer;

  [Header("Page 3")]
  [Space(5)]
  public UIWidget Page3Widget;
  public UIWidget Page3Sizer;

  [Header("Page 4")]
  [Space(5)]
  public UIWidget Page4Widget;
  public UIWidget Page4Sizer;
  public UILabel Page4RewardAmount;
  public UIGrid Page4ShareGrid;
  public FriendQuestShareEntry Page4ShareEntryPrefab;

  private uint m_CurrentPage = 0;
  private string m_ShareMessage;
  private string m_ShareLink;
  private bool m_NotifsEnabled = false;
  private Callback m_OnFinished = null;
  private readonly List<FriendQuestShareEntry> m_ShareEntries = new List<FriendQuestShareEntry>();

  private void OnApplicationPause(bool paused)
  {
    // Returning from pause while page 3 is showing acts like a page 3 press and starts the delayed
    // notification re-check.
    if (!paused && m_CurrentPage == 3U)
      OnPage3ButtonPressed();
  }

  public void Initialize(string shareMessage, string shareLink, bool firstBattle = false)
  {
    GetComponent<UIWidget>().SetAnchor(NGUITools.GetRoot(this._gameobject), -20, 0, 20, 0);

    m_ShareMessage = shareMessage;
    m_ShareLink = shareLink;

    PopulateShareOptions();

    // Shows RecruitFriendBonus when that bonus is enabled and AddFriendBonus otherwise, prefixed
    // with a plus sign.
    Page4RewardAmount.text = "+" + (ConfigData.EnableRecruitFriendBonus ? ConfigData.RecruitFriendBonus : ConfigData.AddFriendBonus);

    CheckNotifications();

    // firstBattle opens page 0. Otherwise, notifications on or Android open page 4. Otherwise the
    // first showing opens page 1 and stores notifDialog=1, so later showings open page 2. With the
    // flag as CheckNotifications leaves it, only firstBattle avoids page 4.
    uint page;
    if (firstBattle)
      page = 0U;
    else if (m_NotifsEnabled || Application.platform == RuntimePlatform.Android)
      page = 4U;
    else if (PlayerPrefs.GetInt("notifDialog") == 0)
    {
      page = 1U;
      PlayerPrefs.SetInt("notifDialog", 1);
      PlayerPrefs.Save();
    }
    else
      page = 2U;

    ChangePage(page);
  }

  public void Initialize(string shareMessage, string title, string shareLink, bool firstBattle = false, Callback onFinish = null)
  {
    Title.text = Localization.Get(title);
    // Setting the UILocalize key keeps the title tied to that key if the label is localized again.
    Title.GetComponent<UILocalize>().key = title;

    // Only this overload sets the finish callback; the three-argument Initialize alone leaves it
    // null.
    m_OnFinished = onFinish;

    Initialize(shareMessage, shareLink, firstBattle);
  }

  private void PopulateShareOptions()
  {
    string languageKey = Localization.Get("Flag");

    string deviceKey = string.Empty;

    switch (Application.platform)
    {
      case RuntimePlatform.Android:
        deviceKey = ANDROID_SHARE_KEY;
        break;

      case RuntimePlatform.IPhonePlayer:
        deviceKey = IOS_SHARE_KEY;
        break;
    }

    List<CShareTypeInfo> sharesFromData = new List<CShareTypeInfo>(4);

    string shareDataPath = AssetCacheManager.BaseDataCachePath + "/" + SHARE_FILE_PATH;
    if (File.Exists(shareDataPath))
    {
      string text = File.ReadAllText(shareDataPath);
      JSONObject rootObject = new JSONObject(text);
      if (rootObject != null && rootObject.IsObject)
      {
        // When the language from the Flag key or the platform key is missing, the lookup falls
        // back to a DEFAULT entry. Each failure is logged and leaves the list empty.
        if (!rootObject.HasField(languageKey))
          languageKey = "DEFAULT";

        if (rootObject.HasField(languageKey) && rootObject[languageKey].IsObject)
        {
          JSONObject typesObject = rootObject[languageKey];

          if (!typesObject.HasField(deviceKey))
            deviceKey = "DEFAULT";

          if (typesObject.HasField(deviceKey) && typesObject[deviceKey].IsArray)
          {
            List<JSONObject> types = typesObject[deviceKey].list;
            foreach (JSONObject type in types)
              sharesFromData.Add(new CShareTypeInfo(type));
          }
          else
            Debug.LogError("Share options not loaded because device key\"" + deviceKey + "\" was not found.");
        }
        else
          Debug.LogError("Share options not loaded because language key\"" + languageKey + "\" was not found.");
      }
      else
        Debug.LogError("Share options not loaded because file at \"" + shareDataPath + "\" could not be loaded.");
    }
    else
      Debug.LogError("Share options not loaded because file at \"" + shareDataPath + "\" did not exist.");

    // An empty list, from a load failure or an empty array, falls back to the SMS and copy-link
    // options.
    if (sharesFromData.Count == 0)
    {
      sharesFromData.Add(CShareTypeInfo.SMS);
      sharesFromData.Add(CShareTypeInfo.CopyLink);
    }

    foreach (CShareTypeInfo share in sharesFromData)
    {
      // Facebook client shares are left out when the device can't use them.
      if(share.Action.Equals(CShareTypeInfo.ActionType.Client_FB) && !UserPreferences.FBCapable){
        continue;
      }
      FriendQuestShareEntry newEntry = NGUITools.AddChild<FriendQuestShareEntry>(Page4ShareGrid.gameObject, Page4ShareEntryPrefab._gameobject);
      newEntry.Initialize(share, this);
      // Entries are named by their position in the loaded list, so skipped entries leave gaps; if
      // entry 1 is skipped, the names are 0, 2, 3.
      newEntry.name = sharesFromData.IndexOf(share).ToString();
      newEntry._gameobject.SetActive(true);
      m_ShareEntries.Add(newEntry);
    }

    Page4ShareGrid.repositionNow = true;

    if (m_ShareEntries.Count < 5)
      Page4ShareGrid.GetComponent<UIScrollView>().enabled = false;
  }

  private void CheckNotifications()
  {
    m_NotifsEnabled = true;
  }

  private void ChangePage(uint page)
  {
    m_CurrentPage = page;

    // Alpha makes one page visible; a page above 4 hides every page and leaves the background
    // container unchanged.
    Page0Widget.alpha = (page == 0  ? 1f : 0f);
    Page1Widget.alpha = (page == 1  ? 1f : 0f);
    Page2Widget.alpha = (page == 2  ? 1f : 0f);
    Page3Widget.alpha = (page == 3  ? 1f : 0f);
    Page4Widget.alpha = (page == 4  ? 1f : 0f);

    switch (page)
    {
      case 0:
        BackgroundStretch.container = Page0Sizer.cachedGameObject;
        break;
      case 1:
        BackgroundStretch.container = Page1Sizer.cachedGameObject;
        break;
      case 2:
        BackgroundStretch.container = Page2Sizer.cachedGameObject;
        break;
      case 3:
        BackgroundStretch.container = Page3Sizer.cachedGameObject;
        break;
      case 4:
        BackgroundStretch.container = Page4Sizer.cachedGameObject;
        break;
    }
  }

  /// <summary>
  /// Starts push handling, waits time seconds, then re-reads the flag and goes to page 4 if
  /// notifications are on or to page 2 if not. The first-request events are logged only when first
  /// is true, as from page 1.
  /// </summary>
  private IEnumerator WaitForNotifCheck(float time = 0.5f, bool first = false)
  {
    Singleton<PushManager>.Instance.Initialize();

    yield return new WaitForSeconds(time);

    CheckNotifications();

    if (m_NotifsEnabled)
    {
      if (first) 
        AnalyticsManager.LogEvent("FRIENDQUEST.FIRST_REQUEST_SUCCESS", null);

      ChangePage(4);
    } 
    else
    {
      if (first)
        AnalyticsManager.LogEvent("FRIENDQUEST.FIRST_REQUEST_FAIL", null);

      ChangePage(2);
    }      
  }

  public void OnSkipPressed()
  {
    // The event name carries the current page; skipping on page 2 logs
    // FRIENDQUEST.PAGE2_SKIP_PRESSED.
    AnalyticsManager.LogEvent("FRIENDQUEST.PAGE" + m_CurrentPage + "_SKIP_PRESSED", null);
    ChangePage(4);
  }

  public void OnPage0ButtonPressed()
  {
    AnalyticsManager.LogEvent("FRIENDQUEST.PAGE0_BUTTON_PRESSED", null);

    ChangePage((m_NotifsEnabled ? 4U : 1U));
  }

  public void OnPage1ButtonPressed()
  {
    AnalyticsManager.LogEvent("FRIENDQUEST.PAGE1_BUTTON_PRESSED", null);

    StartCoroutine(WaitForNotifCheck(1f, true));
  }

  public void OnPage2ButtonPressed()
  {
    AnalyticsManager.LogEvent("FRIENDQUEST.PAGE2_BUTTON_PRESSED", null);

    ChangePage(3);
  }

  public void OnPage3ButtonPressed()
  {
    AnalyticsManager.LogEvent("FRIENDQUEST.PAGE3_BUTTON_PRESSED", null);

    StartCoroutine(WaitForNotifCheck(1f, false));
  }

  public void OnPage4ButtonPressed()
  {
    AnalyticsManager.LogEvent("FRIENDQUEST.PAGE4_BUTTON_PRESSED", null);

    if (m_OnFinished != null)
      m_OnFinished();

    Close();
  }

  public void OnShareActionStarted(CShareTypeInfo share)
  {
    Debug.Log("Share activity \"" + share.NameKey + "\" started with action: " + share.Action);

    // Copy actions show a toast first and start the share from the toast's callback; other actions
    // share at once. Both paths call Close right away, so completion can arrive after it.
    if (share.AutoCopy || share.Action == CShareTypeInfo.ActionType.Client_Copy)
    {
      PopupManager.SpawnToast("linkCopyTitle", "linkCopyBody",
        new Callback(() => share.HandleShare(m_ShareMessage, m_ShareLink, result => OnShareActionCompleted(share, result))), 1.25f);
    }
    else
    {
      share.HandleShare(m_ShareMessage, m_ShareLink, result => OnShareActionCompleted(share, result));
    }

    Close();
  }

  public void OnShareActionCompleted(CShareTypeInfo share, bool result)
  {
    Debug.Log("Share activity \"" + share.NameKey + "\" completed with result: " + result);

    // A failed share shows a failure toast whose callback runs m_OnFinished; a successful share
    // runs m_OnFinished directly.
    if (!result)
    {
      PopupManager.SpawnToast("shareActivityFailTitle", "shareActivityFailBody",
        () => { if (m_OnFinished != null) m_OnFinished(); }, 3f);
    }
    else if (m_OnFinished != null)
      m_OnFinished();
  }
}
