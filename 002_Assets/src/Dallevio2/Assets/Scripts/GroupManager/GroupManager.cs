/*
 * Runs the group list screen. One UITable holds standard and rival group rows, bot rows and a
 * local-play row, built from asynchronous GroupNet and DarbotNet replies that are ignored if the
 * screen has already been destroyed. Static state outlives the screen: per-group unread counts,
 * fed by GroupNotificationReceived and read when rows are built, and a ReducedUser cache used by
 * GetUser and GetUsers. Awake publishes Instance and sets up the location toggles, and Start
 * clears group and rival keys from DataStore before requesting groups and bots. Tutorial step 1
 * limits the screen to a single ready bot, which is played when the step completes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[TutorialStep(1)]
[TutorialStep(3)]
public class GroupManager : TutorialStepComponent
{
    /// <summary>
    /// Set in Awake to the live screen. Static code checks it for null before pushing badge
    /// updates.
    /// </summary>
    public static GroupManager Instance { get; private set; }

    public const string DialogPref = "notifDialog";

    public UILabel TierNameLabel;
    public UILabel TierTranslationNameLabel;

    [Space(5f)]
    public UIEventTrigger NewFriendButton;
    public UIEventTrigger NewGroupButton;

    [Space(5f)]
    public GroupEntry EntryPrefab;
    public GroupEntryRival RivalPrefab;
    public BotEntry BotPrefab;
    public UITable EntryGrid;
    private readonly List<GroupEntry> m_GroupEntries = new List<GroupEntry>();
    private readonly List<BotEntry> m_BotEntries = new List<BotEntry>();

    [Space(5f)]
    public UIToggle LocationOnToggle;
    public UIToggle LocationOffToggle;

    [Space(5f)]
    public GroupEntryLocal LocalEntry;

    private DateTime m_SleepTime;
    private bool m_WaitNotifPerm;

    /// <summary>
    /// Picks the scene to return to from Playfield. The choice depends on the equipped shooter and
    /// on the group and tier keys left in DataStore by the screen that started the match.
    /// </summary>
    public static string PlayfieldBackScene
    {
        get
        {
            if (User.Me.EquippedShooter == null) // if no shooter, jump to lobby //
            {
                Debug.Log("No shooter equipped, so return to [7070CC]Lobby[-].");
                return "Lobby";
            }

            string groupId = DataStore.Get<string>("groupId", null);
            string tier = DataStore.Get<string>("tier", null);

            if (!string.IsNullOrEmpty(groupId))
            {
                // A "|" in the id sends the player back to GroupRival instead of GroupChat.
                if (groupId.Contains("|"))
                {
                    Debug.Log("groupId \"" + groupId + "\" contains a bar, so return to [7070CC]GroupRival[-].");
                    return "GroupRival";
                }
                Debug.Log("groupId \"" + groupId + "\" contains no special character, so return to [7070CC]GroupChat[-].");
                return "GroupChat";
            }

            if (tier == "home")
            {
                Debug.Log("groupId is empty and tier is \"" + tier + "\", so return to [7070CC]GroupManager[-].");
                return "GroupManager";
            }

            Debug.Log("No groupId or tier, so return to [7070CC]Lobby[-].");
            return "Lobby";
        }
    }

    /// <summary>
    /// Unread counts keyed by group id. They are static, so counts received while this screen is
    /// closed are shown when it next builds its rows.
    /// </summary>
    private static readonly Dictionary<string, uint> ms_GroupNotifications = new Dictionary<string, uint>();

    public static void GroupNotificationReceived(string groupId)
    {
        // No count is kept for the group whose chat is currently open. That group is recognised by
        // the stored groupId together with a live GroupChat or GroupChatRival instance.
        if (DataStore.Get<string>("groupId", null) == groupId)
        {
            if (GroupChat.Instance != null
             || GroupChatRival.Instance != null)
                return;
        }

        if (!ms_GroupNotifications.ContainsKey(groupId))
        {
            ms_GroupNotifications.Add(groupId, 0);
        }
        ms_GroupNotifications[groupId]++;

        if (Instance != null)
        {
            Instance.UpdateGroupNotifications(groupId);
        }
    }

    public static void ClearGroupNotifications(string groupId)
    {
        // The key stays, with a zero count, and GetGroupNotifications returns 0 either way.
        if (ms_GroupNotifications.ContainsKey(groupId))
        {
            ms_GroupNotifications[groupId] = 0;
        }
    }

    public static uint GetGroupNotifications(string groupId)
    {
        if (ms_GroupNotifications.ContainsKey(groupId))
        {
            return ms_GroupNotifications[groupId];
        }

        return 0;
    }

    [Space(10f)]
    public UIPanel QuestsPanel;

    private void Awake()
    {
        Instance = this;

        // Any language other than English shows the translated tier label instead.
        if (Localization.language != "English")
        {
            TierNameLabel.gameObject.SetActive(false);
            TierTranslationNameLabel.gameObject.SetActive(true);
        }
        else
        {
            TierNameLabel.gameObject.SetActive(true);
            TierTranslationNameLabel.gameObject.SetActive(false);
        }

        // Outside tutorial step 1, the toggles mirror the saved preference. In step 1, the local
        // row is hidden and the On toggle cleared without touching the preference.
        if (CurrentStep != 1)
        {
            LocationOnToggle.value = UserPreferences.LocalEnabled;
            LocationOffToggle.value = !UserPreferences.LocalEnabled;

            if (UserPreferences.LocalEnabled)
            {
                Singleton<LocationService>.Instance.TryGetLocation((bool success) =>
                {
                    // Unity's overloaded null check on this detects that the screen was destroyed
                    // before the reply came back. The same guard appears in the later callbacks.
                    if (this == null)
                        return; // Early exit //

                    if (success)
                    {
                        LocalEntry._gameobject.SetActive(true);
                    }
                    else
                    {
                        LocalEntry._gameobject.SetActive(false);
                        // A failed lookup unchecks On but leaves the saved preference unchanged.
                        LocationOnToggle.value = false;
                    }

                    EntryGrid.repositionNow = true;
                });
            }
            else
            {
                // location play is off, so hide the local entry //
                LocalEntry._gameobject.SetActive(false);
                EntryGrid.repositionNow = true;
            }
        }
        else
        {
            LocalEntry._gameobject.SetActive(false);
            LocationOnToggle.value = false;
        }
    }

    private void Start()
    {
        // Only the first word of the tier name is shown, so "Gold League" would become "Gold".
        TierData level = TierData.GetLevelFromID(DataStore.Get<string>("tier"));
        TierTranslationNameLabel.text = level.Name.Split(' ')[0];
        TierNameLabel.text = level.Name.Split(' ')[0];

        // DataStore Cleanup
        DataStore.Remove("groupId");
        // With these cleared, PlayfieldBackScene falls through to the tier check. A bot match
        // started here therefore returns to GroupManager when a shooter is equipped and tier is
        // home.
        DataStore.Remove("groupName");
        DataStore.Remove("rivalId");
        DataStore.Remove("rivalName");

        LocationOnToggle.enabled = LocationOffToggle.enabled = true;

        // Groups are not loaded in tutorial step 1 or when the user belongs to none. The reply is
        // split by type into standard and rival rows.
        if (CurrentStep != 1 && User.Me.Groups.Count > 0)
        {
            GroupNet.GetGroups(User.Me.Groups, (List<GroupData> allGroups) =>
            {
                if (this == null)
                    return; // Early exit //

                // Parse through groups into seperate lists //
                SetupGroups(allGroups.FindAll(match => match.Type == GroupData.GroupType.Standard));
                SetupRivalGroups(allGroups.FindAll(match => match.Type == GroupData.GroupType.Rival));
            });
        }
        StartTutorial();

        // Bots are requested in every step; SetupBots itself branches on the tutorial step.
        DarbotNet.GetBotSetTimes(SetupBots);
    }

    // Reload the screen when resuming after a while.
    private void OnApplicationFocus(bool focused)
    {
        if (focused)
        {
            // After more than 30 seconds away, the scene is reloaded to fetch everything again,
            // unless a notification permission prompt is pending. Shorter absences are handled per
            // bot inside BotEntry.
            if (!m_WaitNotifPerm 
             && m_SleepTime.AddSeconds(30) < DateTime.UtcNow)
                Singleton<LevelTransitionManager>.Instance.LoadScene("GroupManager", false, true);
        }
        else
        {
            m_SleepTime = DateTime.UtcNow;
        }
    }

    public void SetupBots(List<ReducedUser> bots)
    {
        Debug.Log("SetupBots -> " + bots.Count + " bots added.");

        if (bots.Count == 0)
            return;

        // An empty list leaves the screen unchanged, in the tutorial as well.
        if (CurrentStep == 1)
        {
            // Tutorial step 1 prefers the bot identified as optico, by id or name, and only if it
            // is ready.
            var bot = bots.Find((ReducedUser match) => (match.UserID == "optico" || match.Name == "optico") && match.TimeRemaining <= 0);
            if (bot == null)
            {
                // otherwise find any freebot //
                bot = bots.Find((ReducedUser match) => match.TimeRemaining <= 0);
                if (bot == null)
                {
                    // delay tutorial.
                    PopupManager.SpawnArceeConfirm("noBotsForTut1", new KeyValuePair<string, Callback>("waitCaps", () =>
                        {
                            // stay put, try again later on return //
                            Singleton<LevelTransitionManager>.Instance.PopScene();
                        }), new KeyValuePair<string, Callback>("skipCaps", () =>
                        {
                            Singleton<LevelTransitionManager>.Instance.LoadScene(Application.loadedLevelName, true, false, null, true, true, true, true);
                            CompleteStep();
                        }));
                    return;
                }
            }

            // Only this one bot row is created in step 1, so it becomes m_BotEntries[0], the row
            // OnStepCompleted plays.
            BotEntry entry = NGUITools.AddChild(EntryGrid.gameObject, BotPrefab._gameobject).GetComponent<BotEntry>();
            entry._gameobject.SetActive(true);
            entry.Initialize(bot);

            m_BotEntries.Add(entry);
        }
        else
        {
            foreach (ReducedUser bot in bots)
            {
                if (string.IsNullOrEmpty(bot.UserID))
                    continue;

                // Existing rows are matched by UserID and initialized again, so repeated calls
                // update rows instead of adding duplicates. Bots without an id are skipped.
                BotEntry entry = m_BotEntries.Find(match => match.Data.UserID == bot.UserID);
                if (entry == null)
                {
                    entry = NGUITools.AddChild(EntryGrid.gameObject, BotPrefab._gameobject).GetComponent<BotEntry>();
                    entry._gameobject.SetActive(true);
                    m_BotEntries.Add(entry);
                }
                entry.Initialize(bot);
            }
        }

        // Any change to rows asks the table to lay out its children again.
        EntryGrid.repositionNow = true;
    }

    public void SetupGroups(List<GroupData> groups)
    {
        Debug.Log("SetupGroups -> " + groups.Count + " groups added.");

        foreach (GroupData group in groups)
        {
            if (string.IsNullOrEmpty(group.GroupId))
                continue;

            // Rows are reused by GroupId and refreshed with the stored unread count. New ids get a
            // new row from EntryPrefab.
            GroupEntry entry = m_GroupEntries.Find(match => match.Data.GroupId == group.GroupId);
            if (entry == null)
            {
                entry = NGUITools.AddChild(EntryGrid.gameObject, EntryPrefab._gameobject).GetComponent<GroupEntry>();
                entry._gameobject.SetActive(true);
                m_GroupEntries.Add(entry);
            }
            entry.Initialize(group, GetGroupNotifications(group.GroupId));
        }

        EntryGrid.repositionNow = true;
    }

    public void SetupRivalGroups(List<GroupData> groups)
    {
        Debug.Log("SetupRivalGroups -> " + groups.Count + " groups added.");

        foreach (GroupData group in groups)
        {
            if (string.IsNullOrEmpty(group.GroupId))
                continue;

            // Rival rows live in the same list as standard ones, so lookups and badge updates by
            // id cover both. The match is cast to the rival type so it can be reused.
            GroupEntryRival grp = (GroupEntryRival)m_GroupEntries.Find(match => match.Data.GroupId == group.GroupId);
            if (grp == null)
            {
                grp = NGUITools.AddChild(EntryGrid.gameObject, RivalPrefab._gameobject).GetComponent<GroupEntryRival>();
                grp._gameobject.SetActive(true);
                m_GroupEntries.Add(grp);
            }
            grp.Initialize(group, GetGroupNotifications(group.GroupId));
        }

        EntryGrid.repositionNow = true;
    }

    public void DeleteGroup(GroupEntry group)
    {
        if (group == null)
        {
            return;
        }

        // The group name is put into the localized message. Declining does nothing.
        PopupManager.SpawnArceeConfirm(Localization.Get("deleteGroupMessage").Replace("[GROUPNAME]", group.Data.Name),
            new KeyValuePair<string, Callback>(Localization.Get("yesCaps"), () =>
            {
                // The row is destroyed at once, without waiting for the leave request, which is
                // sent with no callback.
                Destroy(group._gameobject);
                EntryGrid.repositionNow = true;
                GroupNet.LeaveGroup(group.Data.GroupId, null);
            }),
            new KeyValuePair<string, Callback>(Localization.Get("noCaps"), null));
    }

    public void UpdateGroupNotifications(string groupId)
    {
        if (string.IsNullOrEmpty(groupId))
        {
            return;
        }

        // Rows not built yet ignore the update. The count stays in the static table and is applied
        // when SetupGroups builds them.
        GroupEntry entry = m_GroupEntries.Find(match => match.Data.GroupId == groupId);
        if (entry == null)
        {
            return;
        }

        entry.SetNotificationCount(GetGroupNotifications(groupId));
    }

    public static void GetUser(string userID, Callback<ReducedUser> callback)
    {
        // A linear search of the static cache. A hit is answered synchronously, before any request
        // is made.
        foreach (ReducedUser user in Users)
        {
            if (user.UserID == userID)
            {
                if (callback != null)
                {
                    callback(user);
                }
                return;
            }
        }

        NetworkManager.WriteHTTP("users.get?ids=" + userID, null, (NetworkException exception, JSONObject response) =>
        {
            if (exception != null || response == null)
            {
                if (callback != null)
                {
                    // A failed request answers the callback with null.
                    callback(null);
                }
                return;
            }

            // Only the first user in the reply is used and cached.
            List<JSONObject> users = response.GetField("users").list;
            ReducedUser u = new ReducedUser(users[0]);
            Users.Add(u);

            if (callback != null)
            {
                callback(u);
            }
        });
    }

    public static void GetUsers(string[] userIDs, Callback<List<ReducedUser>> callback)
    {
        // Splits the ids into cached users and ids to fetch. For ids a, b, c with only b cached,
        // one request asks for a,c, and the callback gets b first and then a and c, not the input
        // order.
        List<ReducedUser> users = new List<ReducedUser>();
        List<string> notFound = new List<string>();

        foreach (string userID in userIDs)
        {
            bool found = false;
            foreach (ReducedUser u in Users)
            {
                if (u.UserID == userID)
                {
                    users.Add(u);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                notFound.Add(userID);
            }
        }

        if (notFound.Count == 0)
        {
            if (callback != null)
            {
                callback(users);
            }
        }
        else
        {
            NetworkManager.WriteHTTP("users.get?ids=" + string.Join(",", notFound.ToArray()), null, (NetworkException exception, JSONObject response) =>
            {
                if (exception != null || response == null)
                {
                    // On failure, the callback still runs, with only the cached users.
                    if (callback != null)
                    {
                        callback(users);
                    }
                    return;
                }
                var arrUsers = response.GetField("users").list;
                for (int i = 0, len = arrUsers.Count; i < len; i++)
                {
                    ReducedUser u = new ReducedUser(arrUsers[i]);
                    // Every user returned is added to the cache, even if it was not asked for.
                    Users.Add(u);

                    users.Add(u);
                }

                if (callback != null)
                {
                    callback(users);
                }
            });
        }
    }

    public static void FlushUserCache()
    {
        Users.Clear();
    }

    /// <summary>
    /// Shared across screens and kept until FlushUserCache. GetUser and GetUsers only ever add to
    /// it.
    /// </summary>
    private static List<ReducedUser> Users = new List<ReducedUser>();

    public void OnBackPressed()
    {
        Singleton<LevelTransitionManager>.Instance.PopScene("Lobby");
        SoundManager.PlaySound(SoundManager.Sound.BackButton);
    }

    public void OnNewGroupPressed()
    {
        // On success, the new group is stored in DataStore the same way a row's Play button does,
        // before its chat is opened.
        GroupNet.CreateGroup((GroupData group) =>
        {
            if (this == null)
                return; // Early exit //

            if (group != null)
            {
                DataStore.Add("groupId", group.GroupId);
                DataStore.Add("groupName", group.Name);

                Singleton<LevelTransitionManager>.Instance.LoadScene("GroupChat",
                                                                      addToHistory: true,
                                                                      replayOverride: false,
                                                                      callback: null,
                                                                      closeLoad: true,
                                                                      showFade: true,
                                                                      showLoad: true,
                                                                      closeFade: true);
            }
            else
            {
                PopupManager.SpawnError(Localization.Get("errorCreateGroup"), (Callback)null, 2f, "group == NULL");
            }
        });
    }

    public void OnPlayLocalToggled()
    {
        // Acts only when the toggle's new value differs from the saved preference.
        bool value = UIToggle.current.value;
        if (UserPreferences.LocalEnabled != value)
        {
            if (value)
            {
                // A loading popup covers the location lookup and is closed inside the callback.
                StartCoroutine(Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup(Localization.Get("checkingGPS"), 0.5f, null));

                Singleton<LocationService>.Instance.TryGetLocation((bool success) =>
                {
                    if (this == null)
                        return; // Early exit //

                    Singleton<LevelTransitionManager>.Instance.CloseLoad();

                    // The outcome is read from LocationService.ServiceState, not from the
                    // callback's success flag.
                    if (LocationService.ServiceState == LocationService.State.Success)
                    {
                        UserPreferences.LocalEnabled = true;
                        LocationOnToggle.value = true;
                        LocalEntry._gameobject.SetActive(true);

                        EntryGrid.repositionNow = true;
                    }
                    else // Service is currently disabled.
                    {
                        string message = Localization.Get("gpsDisabled");
                        if (!string.IsNullOrEmpty(message))
                        {
                            // The localized text stores commas as a [COMMA] token, which is turned
                            // back into commas here.
                            message = message.Replace("[COMMA]", ",");
                        }

                        PopupManager.SpawnDialog("gpsDisabledHeader", message, new KeyValuePair<string, Callback>("okayCaps", null), null, false, 0, 52);

                        // Failure saves the preference as off and switches the toggles to Off.
                        UserPreferences.LocalEnabled = false;
                        LocationOffToggle.value = true;
                        LocalEntry._gameobject.SetActive(false);

                        EntryGrid.repositionNow = true;
                    }
                });
            }
            else
            {
                // Turning the toggle off needs no location check: the preference is saved and the
                // local row hidden straight away.
                UserPreferences.LocalEnabled = false;
                LocationOffToggle.value = true;
                LocalEntry._gameobject.SetActive(false);

                EntryGrid.repositionNow = true;
            }
        }
    }

    public void OpenSharePopup()
    {
        User.Me.GetInviteMessage((string msg, string lnk) =>
        {
            // Opens the share popup in its non-tutorial mode. Tutorial step 3 opens the same popup
            // with true.
            PopupManager.CreatePopup<FriendQuestPopup>().Initialize(msg, lnk, false);
        });
    }

    protected override void OnStartTutorial(uint step)
    {
        switch (step)
        {
            case 1:
                {
                    // Step 1 dims and disables the new friend and new group buttons and the
                    // location toggles, restricts the header bar and hides the quests panel.
                    CHeaderBar header = FindObjectOfType<CHeaderBar>();
                    if (header != null)
                        header.EnableDisableButtons(false, true);
                    NewFriendButton.GetComponent<UIWidget>().alpha = 0.5f;
                    NewFriendButton.GetComponent<Collider>().enabled = false;
                    NewGroupButton.GetComponent<UIWidget>().alpha = 0.5f;
                    NewGroupButton.GetComponent<Collider>().enabled = false;

                    LocationOnToggle.GetComponent<Collider>().enabled = false;
                    LocationOffToggle.GetComponent<Collider>().enabled = false;
                    LocationOnToggle.transform.parent.GetComponent<UIWidget>().alpha = 0.5f;

                    QuestsPanel.alpha = 0;

                    break;
                }

            case 3:
                {
                    // Step 3 opens the share popup in tutorial mode and completes the step at
                    // once, without waiting for the popup to close.
                    AnalyticsManager.LogEvent("TUTORIAL.PLAY_FRIENDS_DIALOG");

                    User.Me.GetInviteMessage((string msg, string lnk) =>
                    {
                        PopupManager.CreatePopup<FriendQuestPopup>().Initialize(msg, lnk, true);
                    });
                    CompleteStep();
                    break;
                }
        }
    }

    protected override void OnStepCompleted(uint step)
    {
        switch (step)
        {
            case 1:
                // Completing step 1 starts a match against the first bot row.
                // BotEntry.OnPlayPressed still returns early if that bot is resting.
                if (m_BotEntries.Count != 0)
                {
                    m_BotEntries[0].OnPlayPressed();
                }
                break;

            case 3:
                break;
        }
    }
}
