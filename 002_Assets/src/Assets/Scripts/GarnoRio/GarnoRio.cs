/*
 * Shows a list of other users in an NGUI grid: bots, rivals and nearby local players, each with a
 * live status. Rows come from HTTP replies, a bot request and socket events, and all of them pass
 * through LoadUsers. LoadUsers creates a row for an unknown user ID or updates the type of an
 * existing row, and m_UserEntries is the lookup that every handler shares. The grid is normally
 * left unsorted; a sort is applied on demand by setting sorting to Custom, calling Reposition,
 * then setting it back to None. Awake subscribes to socket events outside tutorial step 1, and
 * OnDestroy unsubscribes and logs the user counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The two step numbers match TUTORIAL_STEP_1 and TUTORIAL_STEP_3, which are the only cases handled
/// in OnStartTutorial and OnStepCompleted.
/// </summary>
[TutorialStep(1)]
[TutorialStep(3)]
public class GarnoRio : TutorialStepComponent
{
	private const uint TUTORIAL_STEP_1 = 1;
	private const uint TUTORIAL_STEP_3 = 3;

	/// <summary>
	/// Payload of StatusGetEvent; in SocketManager_StatusGetEvent, Playing takes precedence over
	/// Online.
	/// </summary>
	public struct UserStatus
	{
		public string UserID;
		public bool Online;
		public bool Playing;
	}

	public UIGrid ListGrid;
	public GameObject ListItemPrefab;
	public UIButton RefreshButton;

	[Space(10)]
	public UIWidget InviteAreaRoot;
	public UIToggle LocalOnToggle;
	public UIToggle LocalOffToggle;

	public UIButton PlayFriendsButton;
	public UIButton CopyLinkButton;

	[Header("Invite")]
	public GameObject InviteFriends;
	public UILabel InviteBonusLabel;

    /// <summary>
    /// Holds one row per user ID, found by a linear search in GetGarnoRioListItem; this class only
    /// ever adds to it.
    /// </summary>
    private readonly List<GarnoRioListItem> m_UserEntries  = new List<GarnoRioListItem>();
	/// <summary>
	/// Set by GetChallengers and read later by WaitAndSub once the socket connects, so it holds the
	/// latest rivals reply.
	/// </summary>
	private string[] m_ChallengerIDs;
	/// <summary>
	/// Blocks overlapping refreshes; it is set before the location request in RefreshClicked and
	/// cleared at the end of RefreshUsers.
	/// </summary>
	private bool m_Refreshing;
	/// <summary>
	/// These three counters grow only when LoadUsers creates a row, grouped by the row's type at
	/// creation; RefreshUsers resets them.
	/// </summary>
	private uint m_NumLocal;
	private uint m_NumBots;
	private uint m_NumRivals;

	/// <summary>
	/// Both hold Time.time values used to compute the analytics durations for HP.EXIT and
	/// HP.REFRESH.
	/// </summary>
	private float m_TimeInScene;
	private float m_TimeSinceLastRefresh;

    private CHeaderBar m_HeaderBar;

	/// <summary>
	/// The first sort runs when whichever of the StatusGet and QueueLocal replies arrives second,
	/// so each handler checks the other's flag before setting its own.
	/// </summary>
	private bool m_InitStatusGet;
	private bool m_InitQueueLocal;

    private bool m_WaitNotifPerm = false;

    private void Awake()
    {
        // Tutorial step 1 skips every socket subscription, so only bots can show up, and the
        // invite section is hidden.
        if (CurrentStep != TUTORIAL_STEP_1)
        {
			SocketManager.QueueLocalUsersEvent += SocketManager_QueueLocalUsersEvent;
            SocketManager.PresenceConnectedEvent += SocketManager_PresenceConnectedEvent;
            SocketManager.PresenceDisconnectedEvent += SocketManager_PresenceDisconnectedEvent;
            SocketManager.UserConnectedEvent += SocketManager_UserConnectedEvent;
            // A user disconnect reuses the presence handler, which marks the row Offline.
            SocketManager.UserDisconnectedEvent += SocketManager_PresenceDisconnectedEvent;
            SocketManager.UserStatusEvent += SocketManager_UserStatusEvent;
			SocketManager.StatusGetEvent += SocketManager_StatusGetEvent;

			LocalOnToggle.value = UserPreferences.LocalEnabled;
            LocalOffToggle.value = !UserPreferences.LocalEnabled;
        }
        else
        {
			LocalOnToggle.value = false;
            InviteFriends.SetActive(false);
        }

        // Subscribed in every step, unlike the socket events above.
        GameManager.PausedEvent += HandlePausedEvent;
    }

	// Use this for initialization
	private void Start()
    {
        // The header bar is optional. In step 1 its buttons are disabled so the player stays on
        // this screen; otherwise its back press is routed to OnHPBackButtonPressed.
        m_HeaderBar = FindObjectOfType<CHeaderBar>();
        if (m_HeaderBar != null)
        {
            if (CurrentStep == TUTORIAL_STEP_1)
                m_HeaderBar.EnableDisableButtons(false);
            else
            {
                UIEventTrigger triggerComponent = m_HeaderBar.BackButton.GetComponent<UIEventTrigger>();

                if (triggerComponent != null)
                {
                    EventDelegate.Set(triggerComponent.onPress, OnHPBackButtonPressed);
                }
            }
        }

        m_TimeSinceLastRefresh = m_TimeInScene = Time.time;

		LocalOffToggle.enabled = LocalOnToggle.enabled = true;

		// The comparer is used only while sorting is Custom, which this class sets just for the
		// length of one Reposition.
		ListGrid.onCustomSort = SortUsers;

		// The label shows the recruit bonus when that is enabled, and the add-friend bonus
		// otherwise.
		uint localBonus = ConfigData.EnableRecruitFriendBonus ? ConfigData.RecruitFriendBonus : ConfigData.AddFriendBonus;

		InviteBonusLabel.text = localBonus + " " + Localization.Get("newFriendBonusInfo");
    }

	private void OnDestroy()
	{
		SocketManager.QueueLocalUsersEvent -= SocketManager_QueueLocalUsersEvent;
        SocketManager.PresenceConnectedEvent -= SocketManager_PresenceConnectedEvent;
        SocketManager.PresenceDisconnectedEvent -= SocketManager_PresenceDisconnectedEvent;
        SocketManager.UserConnectedEvent -= SocketManager_UserConnectedEvent;
        SocketManager.UserDisconnectedEvent -= SocketManager_PresenceDisconnectedEvent;
        SocketManager.UserStatusEvent -= SocketManager_UserStatusEvent;
		SocketManager.StatusGetEvent -= SocketManager_StatusGetEvent;

		GameManager.PausedEvent -= HandlePausedEvent;

		AnalyticsManager.LogEvent("HP.USERS", new Dictionary<string, object>
		{
			{ "bots", m_NumBots },
			{ "rivals", m_NumRivals },
			{ "local", m_NumLocal }
		});
	}

	/// <summary>
	/// RefreshUsers passes false, which skips the location queue, the reminder prompt, the tutorial
	/// start and the bot fetch, leaving only the rivals request and the reward popups.
	/// </summary>
	public void Initialize(bool getBot = true)
    {
		if (getBot)
		{
			// The location lookup is asynchronous. On failure the dialog is shown and local play
			// is switched off, both in the preference and in the toggle.
			if (CurrentStep != TUTORIAL_STEP_1 && UserPreferences.LocalEnabled)
			{
				LocationService.Instance.TryGetLocation((success) =>
				{
					if (LocationService.ServiceState == LocationService.State.Success)
						DarturnNet.QueueAdd(LocationService.Latitude, LocationService.Longitude);
					else
					{
						string bodyStr = Localization.Get("gpsDisabled");
						if (!string.IsNullOrEmpty(bodyStr))
							bodyStr = bodyStr.Replace("[COMMA]", ",");

						PopupManager.SpawnDialog("gpsDisabledHeader", bodyStr, new KeyValuePair<string, Callback>("okayCaps", null), null, false, 0, 52);

						UserPreferences.LocalEnabled = false;
						LocalOffToggle.value = true;
					}
				});
			}

			// A frequency of 0 turns the reminder off. Example with a frequency of 3 while local
			// is off: the stored value goes 0→1→2→3, and on the fourth call it is already 3, so
			// the tip opens and the counter resets to 0. Turning local on resets the counter.
			if (ConfigData.LocalPromptFrequency != 0)
			{
				int promptCounter = PlayerPrefs.GetInt("localPromptTimer", 0);
				if (UserPreferences.LocalEnabled)
					promptCounter = 0;
				else
				{
					if (promptCounter >= ConfigData.LocalPromptFrequency)
					{
						promptCounter = 0;
						TutorialUITip tip = TutorialUITip.Open("remindLocalPlay");
						tip.AddArrow(LocalOnToggle.transform, TutorialUITip.ArrowDirection.Down, new Vector2(LocalOnToggle.GetComponent<UIWidget>().width / 2, 75f));
					}
					else
						promptCounter++;
				}

				PlayerPrefs.SetInt("localPromptTimer", promptCounter);
				PlayerPrefs.Save();
			}

			StartTutorial();

			// Bots are loaded as Bot rows only when the reply is non-empty.
			DarbotNet.GetBotSetTimes(botsList =>
			{
				if(botsList.Count > 0)
					LoadUsers(botsList.ToArray(), GarnoRioListItem.BattleType.Bot);
			});
		}
	
		// Rivals are not requested during tutorial step 1.
		if (CurrentStep != TUTORIAL_STEP_1)
			GetChallengers();

        // One bonus popup is shown per pending reward. The loop ends only once
        // PendingFriendRewards is empty, so RemovePendingFriendReward must take off the entry that
        // was peeked.
        while (CGlobals.PendingFriendRewards.Count > 0)
        {
            string friendBonus = Localization.Get("friendBonusMessage");
            friendBonus = friendBonus.Replace("[CYVAVEL]", CGlobals.PendingFriendRewards.Peek().ToString());

            PopupManager.SpawnBonusPopup(Localization.Get("friendBonusTitle"), friendBonus, Convert.ToUInt32(CGlobals.PendingFriendRewards.Peek()), new KeyValuePair<string, Callback>(Localization.Get("okay"), () =>
            {
            }));

            CGlobals.RemovePendingFriendReward();
        }
	}

    public void OnHPBackButtonPressed()
    {
        // Back is ignored during step 1. Otherwise the time spent here is logged, and the scene is
        // popped directly if there is no header bar.
        if (CurrentStep == TUTORIAL_STEP_1)
            return;

		AnalyticsManager.LogEvent("HP.EXIT", new Dictionary<string, object>
		{
			{ "duration", Time.time - m_TimeInScene }
		});

		if (m_HeaderBar)
            m_HeaderBar.OnBackPressed();
        else
			LevelTransitionManager.Instance.PopScene();
    }

    public void OnPlayLocalToggled()
    {
		// Acts only when the toggle differs from the stored preference, so setting the toggles in
		// code to match the preference does nothing here.
		bool localValue = UIToggle.current.value;

		if (UserPreferences.LocalEnabled != localValue)
		{
            if (localValue)
            {
                // Turning local on waits for a location fix under a loading popup. The preference
                // is stored only if CPlayField.Instance exists at callback time.
                StartCoroutine(LevelTransitionManager.Instance.ShowLoadingPopup(Localization.Get("checkingGPS"), 0.5f));
                LocationService.Instance.TryGetLocation((success) => 
                {
					LevelTransitionManager.Instance.CloseLoad(false);
                    if (LocationService.ServiceState == LocationService.State.Success)
                    {
						DarturnNet.QueueAdd(LocationService.Latitude, LocationService.Longitude);
						if (CPlayField.Instance != null)
                        {
							UserPreferences.LocalEnabled = true;
    						LocalOnToggle.value = true;
                        }
                    }
					else
                    {
                        string bodyStr = Localization.Get("gpsDisabled");
                        if(!string.IsNullOrEmpty(bodyStr))
                            bodyStr = bodyStr.Replace("[COMMA]", ",");

                        PopupManager.SpawnDialog("gpsDisabledHeader", bodyStr, new KeyValuePair<string, Callback>("okayCaps", null), null, false, 0, 52);

                        if (CPlayField.Instance != null)
                        {
                            UserPreferences.LocalEnabled = false;
                            LocalOffToggle.value = true;
                        }
                    }
                });
            }
            else
            {
    			// Turning local off takes effect at once and leaves the queue.
    			UserPreferences.LocalEnabled = false;
    			LocalOffToggle.value = true;
                DarturnNet.QueueRemove();
            }
		}
    }

	public void OnPlayFriendsPressed()
	{
		ShowPlayFriendsDialog();
	}

	private void ShowPlayFriendsDialog()
	{
		ShowPlayFriendsDialog("playFriendsCaps");
	}

	private void ShowPlayFriendsDialog(string dialogTitle)
	{
		// The dialog is shown on the first press only. Its callback re-enters this method, and by
		// then the flag is 1, so that second pass logs HP.INVITE instead.
		if(PlayerPrefs.GetInt("playFriendsPressed", 0) == 0)
		{
            PopupManager.SpawnDialog(dialogTitle, "playFriendsDialog",
				new KeyValuePair<string, Callback>(null, null),
				() =>
				{
					ShowPlayFriendsDialog(dialogTitle);
				}, false, 0, 52);

			PlayerPrefs.SetInt("playFriendsPressed", 1);
		}
		else
			AnalyticsManager.LogEvent("HP.INVITE");
	}

	public void OnCopyLinkPressed()
	{
		AnalyticsManager.LogEvent("HP.COPYLINK");
		GetInviteLink((string inviteLink, string challengeLink) =>
		{
			// Both links are required; a missing JSON field arrives as an empty string and counts
			// as a failure.
			if (string.IsNullOrEmpty(inviteLink) || string.IsNullOrEmpty(challengeLink))
			{
				PopupManager.SpawnError(Localization.Get("errorChallengeLink"), autoDismiss: 2f, errorCode: "inviteLink == NULL");
				return;
			}

			// Only the challenge link is copied, to both the Unity buffer and the native
			// pasteboard.
			GUIUtility.systemCopyBuffer = challengeLink;
			UniPasteBoard.SetClipBoardString(challengeLink);

			PopupManager.SpawnToast(Localization.Get("linkCopyTitle"), Localization.Get("linkCopyBody"), autoDismiss: 1.25f);
		});
	}

    public void RefreshClicked()
    {
        // A refresh only runs when local play is enabled. Otherwise a click just logs and restarts
        // the refresh timer.
        if (m_Refreshing)
            return;

		AnalyticsManager.LogEvent("HP.REFRESH", new Dictionary<string, object>
		{
			{ "duration", Time.time - m_TimeSinceLastRefresh }
		});

        m_TimeSinceLastRefresh = Time.time;

		if (UserPreferences.LocalEnabled)
        {
			m_Refreshing = true;
			StartCoroutine(LevelTransitionManager.Instance.ShowLoadingPopup(Localization.Get("checkingLocation"), 0.5f));

            // RefreshUsers runs after the location attempt whether or not it succeeded.
            LocationService.Instance.TryGetLocation((success) =>
            {
                RefreshUsers();
				LevelTransitionManager.Instance.CloseLoad(false);
            });
        }
    }

    private void GetInviteLink(Callback<string, string> linkCB)
    {
        // A network error or missing JSON reports (null, null) to the caller.
        NetworkManager.WriteHTTP("user.inviteLink", null, (exception, json) =>
		{
			if (exception == null && json != null)
				linkCB(json.Get("landingLink", string.Empty), json.Get("challengeLink", string.Empty));
			else
				linkCB(null, null);
		});
    }

    private void SocketManager_QueueLocalUsersEvent(string[] userIDs)
    {
        // Loads the nearby users as OnlineLocal rows and asks for their statuses, which come back
        // through SocketManager_StatusGetEvent.
        if(userIDs != null && userIDs.Length > 0)
        {
			GetUserInfo(userIDs, (users) =>
			{
				DarturnNet.StatusGet(userIDs);

                LoadUsers(users, GarnoRioListItem.BattleType.OnlineLocal);
                
                //Initialize sorting manually.
				if (m_InitStatusGet && !m_InitQueueLocal && ListGrid != null)
				{
					ListGrid.sorting = UIGrid.Sorting.Custom;
					ListGrid.Reposition();
					ListGrid.sorting = UIGrid.Sorting.None;
				}

				m_InitQueueLocal = true;
			});
        }
        else
        {
			// An empty reply still counts as the first QueueLocal reply for the first-sort check.
			if (m_InitStatusGet && !m_InitQueueLocal)
			{
				Debug.LogWarning("Sorted with QueueLocal!");

				if (ListGrid != null)
				{
					ListGrid.sorting = UIGrid.Sorting.Custom;
					ListGrid.Reposition();
					ListGrid.sorting = UIGrid.Sorting.None;
				}
			}

			m_InitQueueLocal = true;
		}
    }

    private void SocketManager_PresenceConnectedEvent(string userID)
	{
        GetUserInfo(new string[1] { userID }, users =>
        {
            LoadUsers(users, GarnoRioListItem.BattleType.OnlineLocal);
        }, null);
    }

    private void SocketManager_UserConnectedEvent(string userID)
	{
        GetUserInfo(new string[1] { userID }, users =>
        {
            LoadUsers(users, GarnoRioListItem.BattleType.Playing);
        }, null);
	}

    /// <summary>
    /// "local" and "online" may create rows, while "global"/"offline" and "waiting"/"playing" only
    /// update rows that already exist.
    /// </summary>
    private void SocketManager_UserStatusEvent(string userID, string status)
    {
        if (status == "local")
        {
            GetUserInfo(new string[1] {userID}, users =>
            {
                LoadUsers(users, GarnoRioListItem.BattleType.OnlineLocal);
            }, null);
        }
        else if (status == "online")
        {
            GetUserInfo(new string[1] { userID }, users =>
            {
                LoadUsers(users, GarnoRioListItem.BattleType.OnlineGlobal);
            }, null);
        }
        else if (status == "home")
        {
            //Darbot's state.
        }
        else if (status == "global" || status == "offline")
        {
            GarnoRioListItem garnoRioListItem = GetGarnoRioListItem(userID);
            if (garnoRioListItem != null)
                garnoRioListItem.UpdateType(GarnoRioListItem.BattleType.Offline);
        }
        else if (status == "waiting" || status == "playing")
        {
            GarnoRioListItem garnoRioListItem = GetGarnoRioListItem(userID);
            if (garnoRioListItem != null)
                garnoRioListItem.UpdateType(GarnoRioListItem.BattleType.Playing);
        }
    }

    private void SocketManager_PresenceDisconnectedEvent(string userID)
	{
        GarnoRioListItem garnoRioListItem = GetGarnoRioListItem(userID);
        if (garnoRioListItem != null)
            garnoRioListItem.UpdateType(GarnoRioListItem.BattleType.Offline);
	}

    private void GetUserInfo(string[] userIDs, Callback<ReducedUser[]> callback, Callback<NetworkException> errorCallback = null)
    {
        // Wraps GroupManager.GetUsers and turns its list into the array that LoadUsers expects.
        GroupManager.GetUsers(userIDs, (users) =>
        {
            if (callback != null)
                callback(users.ToArray());
        });
    }

    /// <summary>
    /// battleTypes must be at least as long as users. Each user is loaded alone, so each one gets
    /// index 0.
    /// </summary>
    private void LoadUsers(ReducedUser[] users, GarnoRioListItem.BattleType[] battleTypes)
    {
        for (int i = 0; i < users.Length; i++)
        {
            LoadUsers(new ReducedUser[1] { users[i] }, battleTypes[i], true);
        }
    }

	/// <summary>
	/// Unknown users get a new row; known users are updated only when updateStatus is true.
	/// GetChallengers passes false so an Offline default does not overwrite a live status.
	/// userIndex is the position within this batch.
	/// </summary>
	private void LoadUsers(ReducedUser[] users, GarnoRioListItem.BattleType battleType, bool updateStatus = true)
    {
        int userIndex = 0;
		bool triggerGridReposition = false;

        foreach (ReducedUser user in users)
        {
            GarnoRioListItem garnoRioListItem = GetGarnoRioListItem(user.UserID);

            if(garnoRioListItem == null)
            {
                if (ListGrid != null && ListItemPrefab != null)
                {
					triggerGridReposition = true;
                    GameObject newListItemGO = NGUITools.AddChild(ListGrid.gameObject, ListItemPrefab);
                    // A new row goes to the top of the grid and stays there until the next sort.
                    newListItemGO.transform.SetAsFirstSibling();
                    garnoRioListItem = newListItemGO.GetComponent<GarnoRioListItem>();
                    garnoRioListItem.Initialize(battleType, user.UserID, user.Name, user.Level, user.PictUrl, user.LastSeen, userIndex, user.TimeRemaining);
					m_UserEntries.Add(garnoRioListItem);

					switch (battleType)
					{
						case GarnoRioListItem.BattleType.Bot:
							m_NumBots++;
							break;
						case GarnoRioListItem.BattleType.OnlineLocal:
						case GarnoRioListItem.BattleType.Playing:
							m_NumLocal++;
							break;
						case GarnoRioListItem.BattleType.OnlineGlobal:
						case GarnoRioListItem.BattleType.Offline:
							m_NumRivals++;
							break;
						default:
							break;
					}
                }
            }
            else if(updateStatus)
				garnoRioListItem.UpdateType(battleType, userIndex);

            userIndex++;
        }

		// Repositions only when a row was added. A sorting value of Custom set beforehand resets
		// the scroll view first, and sorting is always left at None afterwards.
		if (ListGrid != null && triggerGridReposition)
		{
			if (ListGrid.sorting == UIGrid.Sorting.Custom)
			{
				UIScrollView scrollView = ListGrid.GetComponent<UIScrollView>();
				if (scrollView)
					scrollView.ResetPosition();
			}

			ListGrid.Reposition();
			ListGrid.sorting = UIGrid.Sorting.None;
		}
    }

    private GarnoRioListItem GetGarnoRioListItem(string userID)
    {
        return m_UserEntries.Find(match => match.UserID == userID);
    }

    private void GetChallengers()
    {
        NetworkManager.WriteHTTP("user.rivals", null, (exception, response) =>
        {
            if (exception != null || response == null)
                return;

			// A missing "users" field gives an empty list, so nothing is loaded.
			List<JSONObject> userList = response.Get("users", JSONObject.arr).list;

            ReducedUser[] challengerList = new ReducedUser[userList.Count];
			m_ChallengerIDs = new string[challengerList.Length];

            for (int i = 0; i < userList.Count; i++)
            {
                challengerList[i] = new ReducedUser(userList[i]);
				m_ChallengerIDs[i] = challengerList[i].UserID;
            }

            foreach (ReducedUser rivalData in challengerList)
                Debug.Log(rivalData.Name + ":" + rivalData.LastSeen);

			if (challengerList.Length > 0)
            {
				LoadUsers(challengerList, GarnoRioListItem.BattleType.Offline, false);
				// Status subscription waits in WaitAndSub until the socket is connected.
				StartCoroutine(WaitAndSub());
            }
        });
    }

    private void RefreshUsers()
    {
		// Logs the counts gathered since the last reset, unless all three are zero.
		if (m_NumBots + m_NumRivals + m_NumLocal > 0)
		{
            AnalyticsManager.LogEvent("HP.USERS", new Dictionary<string, object>
			{
				{ "bots", m_NumBots },
				{ "rivals", m_NumRivals },
				{ "local", m_NumLocal }
			});
		}

		// Uses the last known coordinates, even when the location attempt in RefreshClicked
		// failed.
		DarturnNet.QueueLocalUsers(LocationService.Latitude, LocationService.Longitude);

        m_NumBots = m_NumRivals = m_NumLocal = 0;

        // Sorts the rows already on screen before Initialize(false) asks for the rivals again.
        if (ListGrid != null)
        {
            ListGrid.sorting = UIGrid.Sorting.Custom;
            ListGrid.Reposition();
            ListGrid.sorting = UIGrid.Sorting.None;
        }

        Initialize(false);

		m_Refreshing = false;
	}

	private void SocketManager_StatusGetEvent(UserStatus[] statuses)
    {
		if (statuses != null)
		{
			// For non-bot rows, Playing wins, then Online gives OnlineGlobal and anything else
			// Offline. Bot rows change only when Playing is set, so an offline bot keeps its type.
			foreach (UserStatus status in statuses)
            {
                GarnoRioListItem garnoRioListItem = GetGarnoRioListItem(status.UserID);

                if (garnoRioListItem != null)
                {
					//For rivals, handle them separately.
                    if (garnoRioListItem.ItemBattleType != GarnoRioListItem.BattleType.Bot)
                    {
						//Handle playing status.
						if (status.Playing)
							garnoRioListItem.UpdateType(GarnoRioListItem.BattleType.Playing);
						//Handle online/offline status.
						else
						{
                            GarnoRioListItem.BattleType setBT = status.Online ? GarnoRioListItem.BattleType.OnlineGlobal : GarnoRioListItem.BattleType.Offline;
							garnoRioListItem.UpdateType(setBT);
						}
					}
                    //Handle Bot's status.
					else if (status.Playing)
						garnoRioListItem.UpdateType(GarnoRioListItem.BattleType.Playing);
                }
			}
		}

		//Initialize sorting manually.
		if (m_InitQueueLocal && !m_InitStatusGet && ListGrid != null)
		{
            ListGrid.sorting = UIGrid.Sorting.Custom;
            ListGrid.Reposition();
            ListGrid.sorting = UIGrid.Sorting.None;
		}

		m_InitStatusGet = true;
	}

	private IEnumerator WaitAndSub()
	{
		// Checks once per frame until a connected socket instance exists.
		while (SocketManager.Instance == null || !SocketManager.Instance.IsConnected())
			yield return null;

		DarturnNet.StatusSubscribe(m_ChallengerIDs);
		DarturnNet.StatusGet(m_ChallengerIDs);
	}

    private void HandlePausedEvent(bool paused, long msPaused)
    {
        // Only resuming matters. Example: 30000 ms paused falls between 10000 and 60000, so a
        // refresh runs; above 60000 the scene reloads; otherwise only the scroll position resets.
        if (paused)
            return;
        
        if (msPaused > 60000)
            LevelTransitionManager.Instance.LoadScene(Application.loadedLevelName, false, true, null, true, true, true, true);
        else if (msPaused > 10000)
            RefreshClicked();
        else
        {
            UIScrollView scrollView = ListGrid.GetComponent<UIScrollView>();
            if (scrollView)
                scrollView.ResetPosition();
        }
    }

    private void OnApplicationFocus(bool focused)
    {
        if (focused)
        {
            
        }
    }

    private IEnumerator WaitForNotifResult()
    {
        yield return new WaitForSeconds(0.1f);
    }

    /// <summary>
    /// Null transforms or rows without the component come first. Rows are then ordered by ascending
    /// BattleType value, and within one type a larger LastSeen comes first; for example, LastSeen
    /// 500 sorts before 200.
    /// </summary>
    private int SortUsers(Transform user1trans, Transform user2trans)
    {
        if (user1trans == null)
        {
            if (user2trans == null)
                return 0;
            return -1;
        }
        else if (user2trans == null)
            return 1;

        GarnoRioListItem homeItem1 = user1trans.GetComponent<GarnoRioListItem>();
        GarnoRioListItem homeItem2 = user2trans.GetComponent<GarnoRioListItem>();

        if (homeItem1 == null)
        {
            if (homeItem2 == null)
                return 0;
            return -1;
        }
        else if (homeItem2 == null)
            return 1;

        if (homeItem1.ItemBattleType < homeItem2.ItemBattleType)
            return -1;
        else if (homeItem1.ItemBattleType > homeItem2.ItemBattleType)
            return 1;

        if (homeItem1.LastSeen < homeItem2.LastSeen)
            return 1; 
        else if (homeItem1.LastSeen > homeItem2.LastSeen)
            return -1;

        return 0;
    }

    protected override void OnStartTutorial(uint step)
    {
		switch (step)
		{
			case TUTORIAL_STEP_1:
				// Step 1 dims the invite area, turns off its colliders so it cannot be tapped, and
				// disables refresh.
				InviteAreaRoot.alpha = 0.5f;

				foreach (Collider collider in InviteAreaRoot.GetComponentsInChildren<Collider>())
					collider.enabled = false;

				RefreshButton.isEnabled = false;
				break;
			case TUTORIAL_STEP_3:
				AnalyticsManager.LogEvent("TUTORIAL.PLAY_FRIENDS_DIALOG");

				// tip is declared before Open so the callback can use it after Open returns. That
				// callback adds the arrow and a second message whose own callback completes the
				// step.
				TutorialUITip tip = null;
				tip = TutorialUITip.Open(Localization.Get("congratsFirstBattle"), () =>
						{
							tip.AddArrow(PlayFriendsButton.transform, TutorialUITip.ArrowDirection.Down, new Vector2(0f, 75f));
							tip.ShowNewMessage(Localization.Get("tutorialChallengeBody"), true, () =>
							{
								CompleteStep();
							});
						}, false);
				break;
		}
    }

    protected override void OnStepCompleted(uint step)
    {
		switch (step)
		{
			case TUTORIAL_STEP_1:
				// m_UserEntries must hold at least one row here. Index 0 is the earliest row
				// added, not necessarily the top row of the grid.
				m_UserEntries[0].ButtonClicked();
				break;
			case TUTORIAL_STEP_3:
				break;
		}
    }

	private void TutorialBotInitialized()
    {
        // Completes the step and logs it when the first row's play button is clicked, then shows a
        // hand hint after about a second.
        EventDelegate.Set(m_UserEntries[0].PlayButton.GetComponent<UIButton>().onClick, () =>
        {
            CompleteStep();
            AnalyticsManager.LogEvent("TUTORIAL.PLAY_OPTICO", new Dictionary<string, object>
            {
				{ "step", CurrentStep }
			});
        });
        StartCoroutine(TutorialCountdownToFinger(1f));
    }

    private IEnumerator TutorialCountdownToFinger(float timer)
    {
        // Waits in 0.1 s steps, about ten for a timer of 1, and stops without the hint if the
        // tutorial step has ended.
        while (timer > 0f)
        {
            if (!CurrentStep.HasValue)
                yield break;
            timer -= 0.1f;
            yield return new WaitForSeconds(0.1f);
        }
        UIButton targetButton = m_UserEntries[0].PlayButton.GetComponent<UIButton>();
        TipHandPress.Spawn(targetButton.transform, new Vector2(-30f, -25f));
    }
}
