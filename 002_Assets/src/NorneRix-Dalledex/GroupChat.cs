/*
 * Runs a group chat screen. Start reads groupId from DataStore and fetches the group, then builds
 * the member list. It then opens the socket, subscribes to chat, history, status and member
 * events, and requests the message list. Incoming JSON becomes typed ChatMessageBase objects,
 * which SetupChats turns into bubbles kept in a list sorted by timestamp, reusing a bubble whose
 * oid matches. Member events refresh existing GroupMemberEntry rows or fetch the user and add a
 * row. Socket errors show a toast that cannot be dismissed and retry the connection a limited
 * number of times before closing the socket and leaving the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GroupChat : CBaseComponent
{
	/// <summary>
	/// Set only inside the GetGroup callback; the socket handlers that read it are subscribed after
	/// this assignment.
	/// </summary>
	public GroupData Group { get; private set; }

	private void Awake()
	{
		// A single static slot, so the most recent Awake overwrites any earlier instance.
		GroupChat.Instance = this;
		this.GroupNameLabel.gameObject.SetActive(false);
		this.GroupNameTranslationLabel.gameObject.SetActive(true);
		// Subscribed before the group loads, so connection errors are handled from the start.
		SocketManager.SocketErrorEvent += this.HandleSocketError;
	}

	private void Start()
	{
		// Removes the rivalId and rivalName keys, such as the ones FriendCell writes before a
		// battle.
		DataStore.Remove("rivalId");
		DataStore.Remove("rivalName");
		// Add-members stays off until the socket connects; send stays off until OnChatInputUpdated
		// sees text.
		this.AddMembersButton.isEnabled = false;
		this.ChatInputButton.isEnabled = false;
		if (!DataStore.Has<string>("groupId"))
		{
			Debug.LogError("Entered GroupChat without a valid GroupID.");
			PopupManager.SpawnError(Localization.Get("noValidGroupId"), new Callback(Singleton<LevelTransitionManager>.Instance.PopScene), 2f, "groupId == NULL");
			return;
		}
		GroupNet.GetGroup(DataStore.Get<string>("groupId"), delegate(GroupData result)
		{
			if (result == null)
			{
				Debug.LogError("Bad result from GroupNet.GetGroup() -> " + DataStore.Get<string>("groupId"));
				PopupManager.SpawnError(Localization.Get("noGroupData"), new Callback(Singleton<LevelTransitionManager>.Instance.PopScene), 2f, "result == NULL");
				return;
			}
			this.Group = result;
			// Re-stores the id and name from the server's result.
			DataStore.Add("groupId", this.Group.GroupId);
			DataStore.Add("groupName", this.Group.Name);
			GroupManager.ClearGroupNotifications(this.Group.GroupId);
			this.GroupNameLabel.text = this.Group.Name;
			this.GroupNameTranslationLabel.text = this.Group.Name;
			// The panel grows 110 per member minus 55, within 275..495: one member gives 55,
			// clamped to 275; five members give 495; six give 605, clamped to 495.
			this.MemberWidget.height = Mathf.Clamp(this.Group.Members.Count * 110 - 55, 275, 495);
			this.SetupMembers(this.Group.Members);
			this.SettingsWindow.Initialize();
			// The next call dereferences SocketManager.Instance, so a host object with the
			// component is created when none exists.
			if (SocketManager.Instance == null)
			{
				new GameObject("SocketManager", new Type[]
				{
					typeof(SocketManager)
				});
			}
			SocketManager.Instance.SetupSocket(delegate(bool connected)
			{
				if (!connected)
				{
					Debug.LogError("Failed to connect to socket in GroupChat.");
					PopupManager.SpawnError(Localization.Get("failedToConnectServer"), new Callback(Singleton<LevelTransitionManager>.Instance.PopScene), 2f, "connected == FALSE");
					return;
				}
				this.AddMembersButton.isEnabled = true;
				// Chat handlers are attached only after a successful connect, when Group is
				// already set.
				SocketManager.GroupChatRecievedEvent += this.HandleChatReceivedEvent;
				SocketManager.GroupChatHistoryRecievedEvent += this.HandleChatHistoryReceivedEvent;
				SocketManager.GroupUserStatusEvent += this.HandleUserStatusEvent;
				SocketManager.GroupUsersStatusEvent += this.HandleUsersStatusEvent;
				SocketManager.GroupMemberUpdateEvent += this.HandleMemberUpdateEvent;
				GroupNet.SubscribeToGroup(this.Group.GroupId);
				GroupNet.QueryMessageList(this.Group.GroupId);
				// A group that has only one member opens the add-members window right away.
				if (this.Group.Members.Count <= 1)
				{
					this.OnAddMembersPressed();
				}
			}, null);
		});
	}

	private void OnDestroy()
	{
		SocketManager.SocketErrorEvent -= this.HandleSocketError;
		SocketManager.GroupChatRecievedEvent -= this.HandleChatReceivedEvent;
		SocketManager.GroupUserStatusEvent -= this.HandleUserStatusEvent;
		SocketManager.GroupUsersStatusEvent -= this.HandleUsersStatusEvent;
		SocketManager.GroupMemberUpdateEvent -= this.HandleMemberUpdateEvent;
		DarturnNet.QueueRemove();
	}

	private void OnApplicationFocus(bool focused)
	{
		if (focused)
		{
			// Regaining focus more than 30 seconds after losing it reloads the GroupChat scene.
			// m_SleepTime starts at default(DateTime), so a focus gain before any loss also passes
			// this check.
			if (this.m_SleepTime.AddSeconds(30.0) < DateTime.UtcNow)
			{
				Singleton<LevelTransitionManager>.Instance.LoadScene("GroupChat", false, true, null, true, true, true, true);
			}
		}
		else
		{
			this.m_SleepTime = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// Merges the given chats into m_ChatEntries, then makes a second pass over the whole sorted
	/// list to set the name-label and background flags on each user message.
	/// </summary>
	public void SetupChats(List<ChatMessageBase> chats)
	{
		if (this.ChatGrid == null)
		{
			return;
		}
		UIPanel panel = this.ChatGrid.GetComponent<UIPanel>();
		if (panel)
		{
			// Uses 80% of the panel width, e.g. 640 gives 512. It is written on the prefabs, so it
			// applies to bubbles instantiated after this point.
			int maxWidth = Mathf.CeilToInt(panel.width * 0.8f);
			this.LocalChatMessagePrefab.MessageLabel.maxWidth = maxWidth;
			this.RemoteChatMessagePrefab.MessageLabel.maxWidth = maxWidth;
		}
		foreach (ChatMessageBase chat in chats)
		{
			if (chat != null)
			{
				GroupChatBubble bubble = null;
				if (!string.IsNullOrEmpty(chat.oid))
				{
					// A linear scan for an existing bubble with the same oid; a message with an
					// empty oid is always treated as new.
					for (int j = 0; j < this.m_ChatEntries.Count; j++)
					{
						if (this.m_ChatEntries.Values[j].Message.oid == chat.oid)
						{
							bubble = this.m_ChatEntries.Values[j];
							break;
						}
					}
				}
				if (bubble == null)
				{
					GroupChatBubble prefab = null;
					if (chat is ChatMessageResults)
					{
						prefab = this.ResultsChatMessagePrefab;
					}
					else if (chat is ChatMessageSystem)
					{
						prefab = this.ServerChatMessagePrefab;
					}
					else if (chat is ChatMessageData)
					{
						// Local or remote styling is chosen by comparing the sender's UserId with
						// User.Me.Uid.
						if (User.Me.Uid == (chat as ChatMessageData).UserId)
						{
							prefab = this.LocalChatMessagePrefab;
						}
						else
						{
							prefab = this.RemoteChatMessagePrefab;
						}
					}
					else
					{
						Debug.LogWarning("Invalid chat message type of \"" + chat.GetType() + "\" in SetupChats().");
					}
					if (prefab == null)
					{
						Debug.LogError("Prefab was null for Chat: " + chat.Message);
					}
					else
					{
						GameObject gameObject = NGUITools.AddChild(this.ChatGrid.gameObject, prefab._gameobject);
						if (gameObject == null)
						{
							Debug.LogError("Prefab could not be instantiated for Chat: " + chat.Message);
						}
						else
						{
							bubble = gameObject.GetComponent<GroupChatBubble>();
						}
					}
				}
				else
				{
					// The reused bubble is taken out of the list so it can be re-added under the
					// key of the new message's timestamp.
					this.m_ChatEntries.RemoveAt(this.m_ChatEntries.IndexOfValue(bubble));
				}
				if (bubble != null)
				{
					bubble._gameobject.SetActive(true);
					bubble.Initialize(chat);
					// Equal timestamps are moved to the next free key: two messages at 1000 end up
					// as 1000 and 1001, and both are kept in arrival order.
					long key = bubble.Message.Time.TimeStamp();
					while (this.m_ChatEntries.ContainsKey(key))
					{
						key++;
					}
					this.m_ChatEntries.Add(key, bubble);
				}
			}
		}
		// The name label shows when the previous bubble is missing, a system message, or from
		// another sender; the recent background shows on the last bubble of a run. For A, A, B:
		// the first A gets the name only, the second A the background only, and B both.
		for (int i = 0; i < this.m_ChatEntries.Count; i++)
		{
			GroupChatBubble entry = this.m_ChatEntries.Values[i];
			ChatMessageData data = entry.Message as ChatMessageData;
			if (data != null)
			{
				string userId = data.UserId;
				GroupChatBubble previous = (i != 0) ? this.m_ChatEntries.Values[i - 1] : null;
				GroupChatBubble next = (i + 1 >= this.m_ChatEntries.Count) ? null : this.m_ChatEntries.Values[i + 1];
				if (previous == null || previous.Message is ChatMessageSystem || (previous.Message as ChatMessageData).UserId != userId)
				{
					entry.EnableNameLabel(true);
				}
				else
				{
					entry.EnableNameLabel(false);
				}
				if (next == null || next.Message is ChatMessageSystem || (next.Message as ChatMessageData).UserId != userId)
				{
					entry.EnableRecentBG(true);
				}
				else
				{
					entry.EnableRecentBG(false);
				}
			}
		}
		// Makes the table lay out its children again, including newly added bubbles.
		this.ChatGrid.repositionNow = true;
	}

	/// <summary>
	/// Rows are matched by UserId and reused, or else instantiated and tracked. This method never
	/// removes rows.
	/// </summary>
	public void SetupMembers(List<GroupData.GroupUser> members)
	{
		foreach (GroupData.GroupUser member in members)
		{
			GroupMemberEntry entry;
			if ((entry = this.m_MemberEntries.Find((GroupMemberEntry match) => match.Member.UserId == member.UserId)) == null)
			{
				entry = NGUITools.AddChild(this.MemberGrid.gameObject, this.MemberEntryPrefab._gameobject).GetComponent<GroupMemberEntry>();
				this.m_MemberEntries.Add(entry);
			}
			entry._gameobject.SetActive(true);
			entry.Initialize(member);
		}
		this.MemberGrid.repositionNow = true;
	}

	private void HandleChatReceivedEvent(JSONObject json, string groupId)
	{
		// Drops malformed events, events for other groups, and events that lack a "data" field.
		if (json == null || !json.IsObject)
		{
			Debug.LogWarning("Null Chat event recieved from SocketManager -> json = " + json);
			return;
		}
		if (groupId != this.Group.GroupId)
		{
			return;
		}
		if (!json.HasField("data"))
		{
			Debug.LogWarning("Invalid Chat event recieved from SocketManager -> json = " + json);
			return;
		}
		// "simple" maps to ChatMessageData, "system" to ChatMessageSystem and "gamePlayed" to
		// ChatMessageResults; any other type is logged and dropped.
		string msgType = json.Get("msgType", "INVALID");
		ChatMessageBase obj;
		if (msgType == "simple")
		{
			obj = new ChatMessageData(json);
		}
		else if (msgType == "system")
		{
			obj = new ChatMessageSystem(json);
		}
		else
		{
			if (!(msgType == "gamePlayed"))
			{
				Debug.LogError("Invalid msgType in json: " + json);
				return;
			}
			obj = new ChatMessageResults(json);
		}
		this.SetupChats(new List<ChatMessageBase>
		{
			obj
		});
		SoundManager.PlaySound(SoundManager.Sound.ChatMessage, 1f, false);
	}

	private void HandleChatHistoryReceivedEvent(JSONObject json)
	{
		// Unsubscribes itself first, so only the first history event after connecting is
		// processed.
		SocketManager.GroupChatHistoryRecievedEvent -= this.HandleChatHistoryReceivedEvent;
		if (json == null || !json.IsArray)
		{
			Debug.LogWarning("Null Chat History event recieved from SocketManager -> json = " + json);
			return;
		}
		List<ChatMessageBase> list = new List<ChatMessageBase>(json.list.Count);
		foreach (JSONObject entryJson in json.list)
		{
			string msgType = entryJson.Get("msgType", "INVALID");
			ChatMessageBase item;
			if (msgType == "simple")
			{
				item = new ChatMessageData(entryJson);
			}
			else if (msgType == "system")
			{
				item = new ChatMessageSystem(entryJson);
			}
			else
			{
				if (!(msgType == "gamePlayed"))
				{
					// An unknown type skips only that entry; the rest of the batch is still shown.
					Debug.LogError("Invalid msgType in json: " + entryJson);
					continue;
				}
				item = new ChatMessageResults(entryJson);
			}
			list.Add(item);
		}
		this.SetupChats(list);
	}

	private void HandleUserLeftEvent(JSONObject json)
	{
		if (json == null || !json.IsObject)
		{
			Debug.LogWarning("Null User Left event recieved from SocketManager -> json = " + json);
			return;
		}
		// An event without a groupId is accepted as belonging to this group.
		if (json.HasField("groupId") && json.Get("groupId", string.Empty) != this.Group.GroupId)
		{
			return;
		}
		if (!json.HasField("userId"))
		{
			Debug.LogWarning("Invalid User Left event recieved from SocketManager -> json = " + json);
			return;
		}
		string userId = json.Get("userId", string.Empty);
		// Removes the user from the group data, the tracked rows and the scene, then repositions
		// the grid at once.
		GroupMemberEntry groupMemberEntry = this.m_MemberEntries.Find((GroupMemberEntry match) => match.Member.UserId == userId);
		if (groupMemberEntry == null)
		{
			return;
		}
		this.Group.Members.RemoveAll((GroupData.GroupUser match) => match.UserId == userId);
		this.m_MemberEntries.Remove(groupMemberEntry);
		UnityEngine.Object.Destroy(groupMemberEntry._gameobject);
		this.MemberGrid.Reposition();
	}

	private void HandleUserStatusEvent(JSONObject json)
	{
		if (json.HasField("groupId") && json.Get("groupId", string.Empty) != this.Group.GroupId)
		{
			return;
		}
		JSONObject userJson = json.Get("member", JSONObject.nullJO);
		if (!userJson.IsObject)
		{
			Debug.LogWarning("Recieved group status notification for null user.");
			return;
		}
		string userId = userJson.Get("userId", string.Empty);
		if (string.IsNullOrEmpty(userId))
		{
			return;
		}
		GroupMemberEntry member = this.m_MemberEntries.Find((GroupMemberEntry match) => match.Member.UserId == userId);
		// Unity's object truth test also counts a destroyed entry as missing.
		if (member)
		{
			// An existing row is updated in place from the event JSON and then redrawn.
			member.Member.Update(userJson);
			member.Initialize(member.Member);
			return;
		}
		// An unknown user is fetched first, and the row is created and added inside the callback.
		GroupManager.GetUser(userId, delegate(ReducedUser user)
		{
			member = NGUITools.AddChild<GroupMemberEntry>(this.MemberGrid.gameObject, this.MemberEntryPrefab._gameobject);
			member.Initialize(new GroupData.GroupUser(userJson, user));
			this.m_MemberEntries.Add(member);
			this.MemberGrid.repositionNow = true;
		});
	}

	private void HandleUsersStatusEvent(JSONObject json)
	{
		if (json.HasField("groupId") && json.Get("groupId", string.Empty) != this.Group.GroupId)
		{
			return;
		}
		JSONObject membersJson = json.Get("members", JSONObject.nullJO);
		if (!membersJson.IsArray)
		{
			Debug.LogWarning("Recieved group status notification for null users.");
			return;
		}
		// Handles each entry in the batch like a single status event; entries with no userId are
		// skipped.
		foreach (JSONObject userJson in membersJson.list)
		{
			string userId = userJson.Get("userId", string.Empty);
			if (string.IsNullOrEmpty(userId))
			{
				continue;
			}
			GroupMemberEntry member = this.m_MemberEntries.Find((GroupMemberEntry match) => match.Member.UserId == userId);
			if (member)
			{
				member.Member.Update(userJson);
				member.Initialize(member.Member);
			}
			else
			{
				GroupManager.GetUser(userId, delegate(ReducedUser user)
				{
					member = NGUITools.AddChild<GroupMemberEntry>(this.MemberGrid.gameObject, this.MemberEntryPrefab._gameobject);
					member.Initialize(new GroupData.GroupUser(userJson, user));
					this.m_MemberEntries.Add(member);
					this.MemberGrid.repositionNow = true;
				});
			}
		}
	}

	private void HandleMemberUpdateEvent(JSONObject json)
	{
		if (json.HasField("groupId") && json.Get("groupId", string.Empty) != this.Group.GroupId)
		{
			return;
		}
		// Existing rows are updated in place; users without a row are fetched and gathered in
		// newUsers for SetupMembers.
		JSONObject membersJson = json.Get("members", JSONObject.arr);
		if (!membersJson.IsArray)
		{
			Debug.LogWarning("Recieved group update notification for no users.");
			return;
		}
		List<GroupData.GroupUser> newUsers = new List<GroupData.GroupUser>();
		foreach (JSONObject updatedUserJson in membersJson.list)
		{
			string userId = updatedUserJson.Get("userId", string.Empty);
			if (string.IsNullOrEmpty(userId))
			{
				continue;
			}
			GroupMemberEntry entry = this.m_MemberEntries.Find((GroupMemberEntry match) => match.Member.UserId == userId);
			if (entry)
			{
				entry.Member.Update(updatedUserJson);
				entry.Initialize(entry.Member);
			}
			else
			{
				GroupManager.GetUser(userId, delegate(ReducedUser user)
				{
					newUsers.Add(new GroupData.GroupUser(updatedUserJson, user));
				});
			}
		}
		if (newUsers.Count == 0)
		{
			this.MemberGrid.repositionNow = true;
			return;
		}
		this.SetupMembers(newUsers);
	}

	private void HandleSocketError(SocketManager.SocketErrorType errType)
	{
		// Once a reconnect has been tried, later NotConnected errors are only logged and do not
		// raise the count.
		if (this.m_SocketReconnectCount != 0 && errType == SocketManager.SocketErrorType.NotConnected)
		{
			Debug.LogWarning("< - - - - - Group Chat: Socket Error \"" + errType + "\".");
			return;
		}
		if (this.m_ReconnectPopup == null)
		{
			// The toast has a duration of -1 and cannot be dismissed or closed by the user; only
			// this class closes it.
			this.m_ReconnectPopup = PopupManager.SpawnToast("socketDisconnectedHeader", "socketReconnectingMessage", null, -1f);
			this.m_ReconnectPopup.CanDismiss = false;
			this.m_ReconnectPopup.CanClose = false;
		}
		// With the count at 0, 1 or 2, a retry is made; a successful retry resets the count to 0.
		// With the count at 3, the socket is closed and the scene is popped.
		if (SocketManager.Instance != null && this.m_SocketReconnectCount < 3)
		{
			Debug.LogWarning("Group Chat: Socket Error \"" + errType + "\". Reconnecting...");
			SocketManager.Instance.SetupSocket(delegate(bool success)
			{
				if (success)
				{
					Debug.LogWarning("Group Chat: Socket Reconnected!");
					this.m_SocketReconnectCount = 0;
					if (this.m_ReconnectPopup != null)
					{
						this.m_ReconnectPopup.SetBody(Localization.Get("reconnectSuccess"));
						// m_ClosingReconnect stops a second close coroutine from starting while
						// one is still waiting.
						if (!this.m_ClosingReconnect)
						{
							this.m_ClosingReconnect = true;
							base.StartCoroutine(this.WaitThenClosePopup());
						}
					}
				}
			}, null);
		}
		else
		{
			Debug.LogError("Group Chat: Socket Error \"" + errType + "\". Bailing...");
			if (SocketManager.Instance != null)
			{
				SocketManager.Instance.CloseSocket(true, false);
			}
			if (this.m_ReconnectPopup != null)
			{
				this.m_ReconnectPopup.Close();
			}
			PopupManager.SpawnError("disconnected", new Callback(Singleton<LevelTransitionManager>.Instance.PopScene), 10f, "isConnected == FALSE");
		}
		// Counts every handled error, whether it led to a retry or a bail-out.
		this.m_SocketReconnectCount++;
	}

	/// <summary>
	/// Keeps the success text visible for 1.25 seconds, closes the toast, and clears the flag so a
	/// later reconnect can schedule another close.
	/// </summary>
	private IEnumerator WaitThenClosePopup()
	{
		yield return new WaitForSeconds(1.25f);
		if (this.m_ReconnectPopup != null)
		{
			this.m_ReconnectPopup.Close();
		}
		this.m_ClosingReconnect = false;
		yield break;
	}

	public void OnSettingsPressed()
	{
		this.SettingsWindow.Active = true;
	}

	public void OnAddMembersPressed()
	{
		this.AddMemberWindow.Active = true;
	}

	public void OnBackPressed()
	{
		Singleton<LevelTransitionManager>.Instance.PopScene("GroupManager", true, true, true, true, null);
		SoundManager.PlaySound(SoundManager.Sound.BackButton, 1f, false);
	}

	public void OnInvitePressed()
	{
		AnalyticsManager.LogEvent("GROUP.INVITE", null);
		this.Group.GetInviteMessage(delegate(string msg, string lnk)
		{
			PopupManager.CreatePopup<FriendQuestPopup>().Initialize(msg, lnk, false);
		});
	}

	public void OnChatInputUpdated()
	{
		UIInput current = UIInput.current;
		// Any non-empty text enables send, including whitespace only, which OnSendChatPressed then
		// trims to empty and ignores.
		this.ChatInputButton.isEnabled = !string.IsNullOrEmpty(current.value);
	}

	public void OnSendChatPressed()
	{
		string message = this.ChatInput.value.Trim();
		if (!string.IsNullOrEmpty(message))
		{
			// Input and button stay disabled while the socket is set up and the send is in
			// progress, which blocks a second send.
			this.ChatInput.enabled = false;
			this.ChatInputButton.isEnabled = false;
			SocketManager.Instance.SetupSocket(delegate(bool connected)
			{
				if (connected)
				{
					GroupNet.SendChat(this.Group.GroupId, message, delegate(ChatMessageData sent)
					{
						// Unity's null check catches a screen destroyed while the send was
						// pending, and the callback then leaves the UI alone.
						if (this == null)
						{
							return;
						}
						if (sent != null)
						{
							this.SetupChats(new List<ChatMessageBase>
							{
								sent
							});
							// The input is cleared only on success, so after a failure the text is
							// still there to resend.
							this.ChatInput.value = string.Empty;
						}
						else
						{
							PopupManager.SpawnError(Localization.Get("failedSending"), null, 2f, "sent == NULL");
						}
						this.ChatInput.enabled = true;
						this.ChatInputButton.isEnabled = true;
					});
					return;
				}
				// A failed connect re-enables the input without showing an error popup.
				this.ChatInput.enabled = true;
				this.ChatInputButton.isEnabled = true;
			}, null);
		}
	}

	public static GroupChat Instance { get; private set; }

	public GroupSettingsWindow SettingsWindow;

	public GroupMemberAddWindow AddMemberWindow;

	private const float SOCKET_CONNECT_FAIL_TIME = 15f;

	[Space(5f)]
	public UILabel GroupNameLabel;

	public UILabel GroupNameTranslationLabel;

	[Space(5f)]
	public GroupChatBubble LocalChatMessagePrefab;

	public GroupChatBubble RemoteChatMessagePrefab;

	public GroupChatBubble ServerChatMessagePrefab;

	public GroupChatBubble ResultsChatMessagePrefab;

	public UITable ChatGrid;

	public UIInput ChatInput;

	public UIButton ChatInputButton;

	[Space(5f)]
	public UIWidget MemberWidget;

	public GroupMemberEntry MemberEntryPrefab;

	public UIGrid MemberGrid;

	[Space(5f)]
	public UIEventTrigger SettingsButton;

	public UIButton AddMembersButton;

	/// <summary>
	/// One row per member UserId; the lookups by UserId in this class rely on that.
	/// </summary>
	private readonly List<GroupMemberEntry> m_MemberEntries = new List<GroupMemberEntry>();

	/// <summary>
	/// Keyed by message timestamp plus tie offset; ascending key order is the order the neighbor
	/// pass in SetupChats walks.
	/// </summary>
	private readonly SortedList<long, GroupChatBubble> m_ChatEntries = new SortedList<long, GroupChatBubble>();

	/// <summary>
	/// Stores the UTC time when the app last lost focus.
	/// </summary>
	private DateTime m_SleepTime = default(DateTime);

	/// <summary>
	/// Consecutive socket errors since the last successful reconnect.
	/// </summary>
	private int m_SocketReconnectCount;

	/// <summary>
	/// The reconnect toast, created once and reused across errors.
	/// </summary>
	private ToastPopup m_ReconnectPopup;

	private bool m_ClosingReconnect;
}
