/*
 * Runs the nearby-players screen. After a location fix it derives a group id from the coordinates,
 * connects the socket and joins the local queue. It then shows each reported nearby user as a
 * GroupMemberEntry row in a grid. Later socket presence and status events add, restyle or remove
 * rows, always finding them by UserId in m_MemberEntries, which mirrors the grid's children.
 * Handlers are attached in Awake and detached in OnDestroy, except the local-users handler, which
 * is attached just before each queue request and detaches itself on its first reply; repeated
 * socket errors lead to reconnect attempts and finally to leaving the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class GroupLocal : CBaseComponent 
{
	/// <summary>
	/// Set in Awake to the most recently awakened instance.
	/// </summary>
	public static GroupLocal Instance
	{
		get; private set;
	}

	public UILabel GroupNameLabel;
	public UILabel GroupNameTranslationLabel;
	[Space(5)]
	public GroupMemberEntry MemberEntryPrefab;
	public UIGrid MemberGrid;
	public UIButton RefreshButton;
	public UILabel RefreshLabel;

	private const float SOCKET_CONNECT_FAIL_TIME = 15.0f;

	/// <summary>
	/// One entry per displayed user; every handler finds rows here by UserId, so an entry must be
	/// removed from this list whenever its object is destroyed.
	/// </summary>
	private readonly List<GroupMemberEntry> m_MemberEntries = new List<GroupMemberEntry>();
	/// <summary>
	/// Moment focus was last lost, read when focus returns.
	/// </summary>
	private DateTime m_SleepTime;
	/// <summary>
	/// Counts socket errors since the last successful reconnect and drives the retry and bail-out
	/// choice in HandleSocketError.
	/// </summary>
	private int m_SocketReconnectCount;
	private ToastPopup m_ReconnectPopup;
	/// <summary>
	/// Ids whose user-info request from HandleUserStatusEvent is still outstanding, so a second
	/// status event cannot start a duplicate request.
	/// </summary>
	private readonly List<string> m_PendingUserIds = new List<string>(5);
	/// <summary>
	/// True from a refresh press until its location or socket step finishes; keeps the refresh
	/// button disabled meanwhile.
	/// </summary>
	private bool m_Refreshing;
	/// <summary>
	/// Prevents more than one delayed popup close from running at a time.
	/// </summary>
	private bool m_ClosingReconnect;

	private void Awake()
	{
		Instance = this;

		// Only the English locale shows the plain name label; every other language uses the
		// translation label.
		if (Localization.language != "English")
		{
			GroupNameLabel.gameObject.SetActive(false);
			GroupNameTranslationLabel.gameObject.SetActive(true);
		}
		else
		{
			GroupNameLabel.gameObject.SetActive(true);
			GroupNameTranslationLabel.gameObject.SetActive(false);
		}

		// Presence and user connected events share one handler, as do the two disconnected events.
		SocketManager.SocketErrorEvent += HandleSocketError;
		SocketManager.PresenceConnectedEvent += HandleUserConnectedEvent;
		SocketManager.PresenceDisconnectedEvent += HandleUserDisconnectedEvent;
		SocketManager.UserConnectedEvent += HandleUserConnectedEvent;
		SocketManager.UserDisconnectedEvent += HandleUserDisconnectedEvent;
		SocketManager.UserStatusEvent += HandleUserStatusEvent;
		SocketManager.StatusGetEvent += HandleUserStatusGetEvent;
		SocketManager.GroupUserStatusEvent += HandleGroupUserStatusEvent;
		SocketManager.GroupUsersStatusEvent += HandleGroupUsersStatusEvent;
	}

	private void Start()
	{
		// Leaves the screen at once when local play is turned off in preferences.
		if (!UserPreferences.LocalEnabled)
		{
			Debug.LogError("GPS not enabled!");
			Singleton<LevelTransitionManager>.Instance.PopScene();
			return;
		}

		// Clears any rival id and name held in the DataStore.
		DataStore.Remove("rivalId");
		DataStore.Remove("rivalName");

		GroupNameTranslationLabel.text = Localization.Get("groupLocal");
		GroupNameLabel.text = Localization.Get("groupLocal");

		Singleton<LocationService>.Instance.TryGetLocation(success =>
		{
			if (!success)
			{
				Debug.LogError("GPS get failed!");
				PopupManager.SpawnError("gpsNotFound", () => Singleton<LevelTransitionManager>.Instance.PopScene(), 2.0f, "success == FALSE");
				return;
			}

			// The id joins latitude and longitude, each multiplied by 1000 and rounded. For
			// example, 51.5074 and -0.1278 give "51507*-128", so positions that round to the same
			// thousandths of a degree share one id.
			Debug.Log("Local group id = " + Mathf.RoundToInt(LocationService.Latitude * 1000.0f) + "*" + Mathf.RoundToInt(LocationService.Longitude * 1000.0f));
			DataStore.Add("groupId", Mathf.RoundToInt(LocationService.Latitude * 1000.0f).ToString() + "*" + Mathf.RoundToInt(LocationService.Longitude * 1000.0f).ToString());

			// Creates a SocketManager object when none exists; the SetupSocket call right after
			// reads SocketManager.Instance.
			if (SocketManager.Instance == null)
			{
				new GameObject("SocketManager", typeof(SocketManager));
			}

			SocketManager.Instance.SetupSocket(connected =>
			{
				if (!connected)
				{
					Debug.LogError("Failed to connect to socket in GroupLocal.");
					PopupManager.SpawnError("failedToConnectServer", () => Singleton<LevelTransitionManager>.Instance.PopScene(), 2.0f, "connected == FALSE");
					return;
				}

				// The handler is attached before the requests go out, so the local-users reply
				// cannot arrive unhandled.
				SocketManager.QueueLocalUsersEvent += HandleQueueLocalUsersEvent;
				DarturnNet.QueueAdd(LocationService.Latitude, LocationService.Longitude);
				DarturnNet.QueueLocalUsers(LocationService.Latitude, LocationService.Longitude);
			});
		});
	}

	private void OnDestroy()
	{
		SocketManager.SocketErrorEvent -= HandleSocketError;
		SocketManager.PresenceConnectedEvent -= HandleUserConnectedEvent;
		SocketManager.PresenceDisconnectedEvent -= HandleUserDisconnectedEvent;
		SocketManager.UserConnectedEvent -= HandleUserConnectedEvent;
		SocketManager.UserDisconnectedEvent -= HandleUserDisconnectedEvent;
		SocketManager.UserStatusEvent -= HandleUserStatusEvent;
		SocketManager.StatusGetEvent -= HandleUserStatusGetEvent;
		SocketManager.GroupUserStatusEvent -= HandleGroupUserStatusEvent;
		SocketManager.GroupUsersStatusEvent -= HandleGroupUsersStatusEvent;
		// Also detaches the local-users handler in case its reply never came, then leaves the
		// queue.
		SocketManager.QueueLocalUsersEvent -= HandleQueueLocalUsersEvent;
		DarturnNet.QueueRemove();
	}

	/// <summary>
	/// Losing focus stamps m_SleepTime; regaining it more than 30 seconds later reloads the scene,
	/// so the list is rebuilt from scratch.
	/// </summary>
	private void OnApplicationFocus(bool focused)
	{
		if (focused)
		{
			if (m_SleepTime.AddSeconds(30.0) < DateTime.UtcNow)
			{
				Singleton<LevelTransitionManager>.Instance.LoadScene("GroupLocal", false, true);
			}
		}
		else
		{
			m_SleepTime = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// Merges members into the grid: the current user is skipped, existing rows are re-initialized
	/// and unknown ids get a new row; rows whose ids are missing from members are kept.
	/// </summary>
	public void SetupMembers(List<GroupData.GroupUser> members)
	{
		foreach (GroupData.GroupUser member in members)
		{
			if (member.UserId == User.Me.Uid)
			{
				continue;
			}
			GroupMemberEntry entry = m_MemberEntries.Find(match => match.Member.UserId == member.UserId);
			if (entry == null)
			{
				entry = NGUITools.AddChild(MemberGrid.gameObject, MemberEntryPrefab._gameobject).GetComponent<GroupMemberEntry>();
				entry._gameobject.SetActive(true);
				m_MemberEntries.Add(entry);
			}
			entry.Initialize(member);
		}
		MemberGrid.repositionNow = true;
	}

	/// <summary>
	/// Does nothing for null, empty or unknown ids.
	/// </summary>
	public void UpdateUserStatus(string userId, string status)
	{
		if (string.IsNullOrEmpty(userId))
		{
			return;
		}

		GroupMemberEntry entry = m_MemberEntries.Find(match => match.Member.UserId == userId);
		if (entry != null)
		{
			entry.UpdateStatus(status);
			MemberGrid.repositionNow = true;
		}
	}

	/// <summary>
	/// On the first error (count 0) it shows a persistent reconnect toast, starts attempt one and
	/// sets the count to 1. While the count is nonzero, NotConnected errors are only logged and not
	/// counted. Other errors at counts 1 and 2 start attempts two and three. The error at count 3
	/// closes the socket and toast and shows a 10-second error that pops the scene. A successful
	/// attempt resets the count to 0.
	/// </summary>
	private void HandleSocketError(SocketManager.SocketErrorType errType)
	{
		if (m_SocketReconnectCount != 0 && errType == SocketManager.SocketErrorType.NotConnected)
		{
			Debug.LogWarning("< - - - - - Group Local: Socket Error \"" + errType + "\".");
			return;
		}

		if (m_ReconnectPopup == null)
		{
			m_ReconnectPopup = PopupManager.SpawnToast("socketDisconnectedHeader", "socketReconnectingMessage", null, -1f);
			// The user can neither dismiss nor close the toast; only this class closes it.
			m_ReconnectPopup.CanDismiss = false;
			m_ReconnectPopup.CanClose = false;
		}

		if (SocketManager.Instance != null && m_SocketReconnectCount < 3)
		{
			Debug.LogWarning("Group Local: Socket Error \"" + errType + "\". Reconnecting...");
			// A failed attempt does nothing here; further retries come only from later error
			// events.
			SocketManager.Instance.SetupSocket(success =>
			{
				if (success)
				{
					Debug.LogWarning("Group Local: Socket Reconnected!");

					m_SocketReconnectCount = 0;

					if (m_ReconnectPopup != null)
					{
						m_ReconnectPopup.SetBody(Localization.Get("reconnectSuccess"));
						// Keeps several quick reconnects from stacking close coroutines.
						if (!m_ClosingReconnect)
						{
							m_ClosingReconnect = true;
							StartCoroutine(WaitThenClosePopup());
						}
					}
				}
			});
		}
		else if (m_SocketReconnectCount == 3)
		{
			Debug.LogError("Group Local: Socket Error \"" + errType + "\". Bailing...");

			if (SocketManager.Instance != null)
			{
				SocketManager.Instance.CloseSocket(true, false);
			}

			if (m_ReconnectPopup != null)
			{
				m_ReconnectPopup.Close();
			}

			PopupManager.SpawnError("disconnected", () => Singleton<LevelTransitionManager>.Instance.PopScene(), 10f, "reconnect == 3");
		}

		++m_SocketReconnectCount;
	}

	/// <summary>
	/// Leaves the success text visible for 1.25 seconds, then closes the toast and allows the next
	/// close to be scheduled.
	/// </summary>
	private IEnumerator WaitThenClosePopup()
	{
		yield return new WaitForSeconds(1.25f);

		if (m_ReconnectPopup != null)
		{
			m_ReconnectPopup.Close();
		}

		m_ClosingReconnect = false;
	}

	/// <summary>
	/// Detaches itself first, so each subscription handles exactly one reply; a null or empty id
	/// list leaves the grid unchanged.
	/// </summary>
	private void HandleQueueLocalUsersEvent(string[] userIDs)
	{
		SocketManager.QueueLocalUsersEvent -= HandleQueueLocalUsersEvent;

		if (userIDs == null || userIDs.Length == 0)
		{
			return;
		}

		// Every returned user is shown as online; SetupMembers drops the current user.
		GroupManager.GetUsers(
			userIDs,
			reducedUsers =>
			{
				var group = new List<GroupData.GroupUser>(reducedUsers.Count);
				foreach (ReducedUser user in reducedUsers)
				{
					var member = new GroupData.GroupUser(user);
					member.Status = "online";
					group.Add(member);
				}
				SetupMembers(group);
			});
	}

	/// <summary>
	/// Ids that already have a row are ignored; an unknown one is looked up and given a new online
	/// row when the server returns data for it.
	/// </summary>
	private void HandleUserConnectedEvent(string userID)
	{
		if (string.IsNullOrEmpty(userID))
		{
			return;
		}

		GroupMemberEntry entry = m_MemberEntries.Find(match => match.Member.UserId == userID);
		if (entry != null)
		{
			return;
		}

		GroupNet.GetUsersInfo(
			new List<string>()
			{
				userID
			},
			delegate(List<ReducedUser> userDatas)
			{
				if (userDatas.Count == 0)
				{
					return;
				}

				entry = NGUITools.AddChild(MemberGrid.gameObject, MemberEntryPrefab._gameobject).GetComponent<GroupMemberEntry>();
				entry.Initialize(new GroupData.GroupUser(userDatas[0]));
				entry.UpdateStatus("online");
				entry._gameobject.SetActive(true);
				m_MemberEntries.Add(entry);

				MemberGrid.repositionNow = true;
			});
	}

	/// <summary>
	/// Removes and destroys the user's row; unknown ids are ignored.
	/// </summary>
	private void HandleUserDisconnectedEvent(string userID)
	{
		if (string.IsNullOrEmpty(userID))
		{
			return;
		}

		GroupMemberEntry entry = m_MemberEntries.Find(match => match.Member.UserId == userID);

		if (entry != null)
		{
			m_MemberEntries.Remove(entry);
			Destroy(entry._gameobject);

			MemberGrid.repositionNow = true;
		}
	}

	/// <summary>
	/// For a shown user, "offline" and "global" remove the row, "waiting" and "playing" display it
	/// as offline, and any other status as online. An unshown user gets a row only for "local",
	/// "online" or "home", after its info is fetched.
	/// </summary>
	private void HandleUserStatusEvent(string userID, string status)
	{
		if (string.IsNullOrEmpty(userID))
		{
			return;
		}

		// Don't update any if a response hasn't be recieved yet.
		if (m_PendingUserIds.Contains(userID))
		{
			return;
		}

		GroupMemberEntry entry = m_MemberEntries.Find(match => match.Member.UserId == userID);

		if (entry != null)
		{
			if (status == "offline" || status == "global")
			{
				Debug.Log("Destroy object: " + entry.name);
				m_MemberEntries.Remove(entry);
				Destroy(entry._gameobject);
			}
			else if (status == "waiting" || status == "playing")
			{
				Debug.Log("Set offline: " + entry.name);
				entry.UpdateStatus("offline");
			}
			else
			{
				Debug.Log("Set online: " + entry.name);
				entry.UpdateStatus("online");
			}

			MemberGrid.repositionNow = true;
		}
		else if (status == "local" || status == "online" || status == "home")
		{
			// Marked pending before the request, so status events for this id are dropped until
			// the reply arrives; the mark is cleared on any reply, even an empty one.
			m_PendingUserIds.Add(userID);

			GroupNet.GetUsersInfo(
				new List<string>()
				{
					userID
				},
				delegate(List<ReducedUser> userDatas)
				{
					m_PendingUserIds.Remove(userID);

					if (userDatas.Count == 0)
					{
						return;
					}

					Debug.Log("Creating entry for " + userDatas[0].Name);

					entry = NGUITools.AddChild(MemberGrid.gameObject, MemberEntryPrefab._gameobject).GetComponent<GroupMemberEntry>();
					entry.Initialize(new GroupData.GroupUser(userDatas[0]));
					entry.UpdateStatus("online");
					entry._gameobject.SetActive(true);
					m_MemberEntries.Add(entry);

					MemberGrid.repositionNow = true;
				});
		}
	}

	/// <summary>
	/// Online is checked before Playing, and a user who is neither is removed; statuses for ids
	/// without a row are skipped, so this handler never adds rows.
	/// </summary>
	private void HandleUserStatusGetEvent(GarnoRio.UserStatus[] statuses)
	{
		foreach (GarnoRio.UserStatus status in statuses)
		{
			GroupMemberEntry entry = m_MemberEntries.Find(match => match.Member.UserId == status.UserID);
			if (entry == null)
			{
				continue;
			}

			if (status.Online)
			{
				entry.UpdateStatus("online");
			}
			else if (status.Playing)
			{
				entry.UpdateStatus("offline");
			}
			else
			{
				m_MemberEntries.Remove(entry);
				Destroy(entry._gameobject);
			}
		}

		MemberGrid.repositionNow = true;
	}

	/// <summary>
	/// Accepts messages without a groupId or with groupId "local". An existing row is updated in
	/// place; an unknown user is added only when the message says "online", with wins, losses and
	/// status taken from the message.
	/// </summary>
	private void HandleGroupUserStatusEvent(JSONObject json)
	{
		if (json.HasField("groupId") && json.Get("groupId", string.Empty) != "local")
		{
			return;
		}

		JSONObject userJson = json.Get("member", JSONObject.nullJO);
		if (userJson.IsObject == false)
		{
			Debug.LogWarning("Recieved group status notification for null user.");
			return;
		}

		string userId = userJson.Get("userId", string.Empty);
		if (string.IsNullOrEmpty(userId))
		{
			return;
		}

		GroupMemberEntry memberEntry = m_MemberEntries.Find(match => match.Member.UserId == userId);
		if (memberEntry != null)
		{
			// Update merges only the fields present; Initialize with the same member redraws the
			// row from the merged values.
			memberEntry.Member.Update(userJson);
			memberEntry.Initialize(memberEntry.Member);
		}
		else if (userJson.Get("status", string.Empty) == "online")
		{
			GroupManager.GetUser(userId,
				user =>
				{
					memberEntry = NGUITools.AddChild<GroupMemberEntry>(MemberGrid.gameObject, MemberEntryPrefab._gameobject);
					memberEntry.Initialize(new GroupData.GroupUser(userJson, user));
					memberEntry.UpdateStatus("online");
					memberEntry._gameobject.SetActive(true);
					m_MemberEntries.Add(memberEntry);

					MemberGrid.repositionNow = true;
				});
		}
	}

	/// <summary>
	/// Applies the rules of HandleGroupUserStatusEvent to each element of members; elements without
	/// a userId are skipped.
	/// </summary>
	private void HandleGroupUsersStatusEvent(JSONObject json)
	{
		if (json.HasField("groupId") && json.Get("groupId", string.Empty) != "local")
		{
			return;
		}

		JSONObject usersJson = json.Get("members", JSONObject.nullJO);
		if (usersJson.IsArray == false)
		{
			Debug.LogWarning("Recieved group status notification for null users.");
			return;
		}

		foreach (JSONObject userJson in usersJson.list)
		{
			GroupMemberEntry memberEntry;

			string userId = userJson.Get("userId", string.Empty);
			if (string.IsNullOrEmpty(userId))
			{
				continue;
			}

			memberEntry = m_MemberEntries.Find(match => match.Member.UserId == userId);

			if (memberEntry != null)
			{
				memberEntry.Member.Update(userJson);
				memberEntry.Initialize(memberEntry.Member);
			}
			else if (userJson.Get("status", string.Empty) == "online")
			{
				GroupManager.GetUser(userId,
					user =>
					{
						memberEntry = NGUITools.AddChild<GroupMemberEntry>(MemberGrid.gameObject, MemberEntryPrefab._gameobject);
						memberEntry.Initialize(new GroupData.GroupUser(userJson, user));
						memberEntry.UpdateStatus("online");
						memberEntry._gameobject.SetActive(true);
						m_MemberEntries.Add(memberEntry);

						MemberGrid.repositionNow = true;
					});
			}
		}
	}

	#region UI Callbacks

	/// <summary>
	/// Keeps the button off for at least 3 seconds, and after that until the refresh's location or
	/// socket step has finished.
	/// </summary>
	private IEnumerator WaitThenReenableButton()
	{
		yield return new WaitForSeconds(3f);

		while (m_Refreshing)
		{
			yield return null;
		}

		RefreshButton.isEnabled = true;
		RefreshLabel.color = Color.white;
	}

	public void OnBackPressed()
	{
		// Returns to the GroupManager scene.
		Singleton<LevelTransitionManager>.Instance.PopScene("GroupManager", true, true);
		SoundManager.PlaySound(SoundManager.Sound.BackButton);
	}

	/// <summary>
	/// Clears all rows and repeats the Start sequence behind a loading popup, using a fresh
	/// location fix.
	/// </summary>
	public void OnRefreshPressed()
	{
		m_Refreshing = true;
		RefreshButton.isEnabled = false;
		RefreshLabel.color = new Color32(150, 150, 150, 255);

		// Rows are destroyed up front, so the grid is rebuilt from the new local-users reply and
		// later events.
		m_MemberEntries.ForEach(entry => Destroy(entry.gameObject));
		m_MemberEntries.Clear();

		StartCoroutine(Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup(string.Empty, 0f, null, false));
		Singleton<LocationService>.Instance.TryGetLocation(success =>
		{
			if (!success)
			{
				Debug.LogError("GPS get failed!");
				PopupManager.SpawnError("gpsNotFound", () => Singleton<LevelTransitionManager>.Instance.PopScene(), 2.0f, "success == FALSE");
				// Closes the loading popup and clears m_Refreshing so the button can come back.
				Singleton<LevelTransitionManager>.Instance.CloseLoad(false);
				m_Refreshing = false;
				return;
			}

			Debug.Log("Local group id = " + Mathf.RoundToInt(LocationService.Latitude * 1000.0f) + "*" + Mathf.RoundToInt(LocationService.Longitude * 1000.0f));
			DataStore.Add("groupId", Mathf.RoundToInt(LocationService.Latitude * 1000.0f).ToString() + "*" + Mathf.RoundToInt(LocationService.Longitude * 1000.0f).ToString());

			SocketManager.Instance.SetupSocket(connected =>
			{
				m_Refreshing = false;
				Singleton<LevelTransitionManager>.Instance.CloseLoad(false);

				if (!connected)
				{
					Debug.LogError("Failed to connect to socket in GroupLocal.");
					PopupManager.SpawnError("failedToConnectServer", () => Singleton<LevelTransitionManager>.Instance.PopScene(), 2.0f, "connected == FALSE");
					return;
				}

				// Leaves the queue before joining again at the new coordinates; the handler is
				// reattached before the requests, as in Start.
				DarturnNet.QueueRemove();

				SocketManager.QueueLocalUsersEvent += HandleQueueLocalUsersEvent;
				DarturnNet.QueueAdd(LocationService.Latitude, LocationService.Longitude);
				DarturnNet.QueueLocalUsers(LocationService.Latitude, LocationService.Longitude);
			});
		});

		StartCoroutine(WaitThenReenableButton());
	}

	#endregion // UI Callbacks
}
