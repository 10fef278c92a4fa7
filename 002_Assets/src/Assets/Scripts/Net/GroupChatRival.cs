/*
 * Drives the one-on-one rival chat screen. Start reads the group id from DataStore, fetches the
 * group and its users, and fills in the names, the win-loss record and the portraits. It then
 * opens the socket and, once connected, subscribes to the group and requests its message history.
 * History, live messages and this user's own sent messages all pass through SetupChats, which
 * keeps the bubbles ordered by timestamp. Status events tint the rival indicator, and socket
 * errors run up to three reconnect attempts behind a toast before the scene is popped.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class GroupChatRival : CBaseComponent
{
	private const float SOCKET_CONNECT_FAIL_TIME = 15f;
	/// <summary>
	/// RGBA hex strings for the rival status indicator, parsed each time a status event arrives.
	/// </summary>
	private const string RIVAL_ONLINE_COLOR = "33F134FF";
	private const string RIVAL_OFFLINE_COLOR = "A0A0A0FF";

	//	---------------------------------------------------------------------------------------------
	//	Public / private members
	//	---------------------------------------------------------------------------------------------
	public static GroupChatRival Instance { get; private set; }
	/// <summary>
	/// Assigned in Start once the group fetch succeeds; the chat and status handlers that read
	/// Group.GroupId are only subscribed after that point.
	/// </summary>
	public GroupData Group { get; private set; }

	public UILabel LocalNameLabel;
	public UILabel RivalNameLabel;
	public GameObject Title;
	public GameObject TranslationTitle;
	public UILabel StatsLabel;

	[Space(5f)]
	public UITexture LocalUserPortrait;
	public UITexture RivalUserPortrait;

	public UI2DSprite RivalStatusSprite;
	
	[Space(5f)]
	public GroupChatBubble LocalChatMessagePrefab;
	public GroupChatBubble RemoteChatMessagePrefab;
	public GroupChatBubble ServerChatMessagePrefab;
	public GroupChatBubble ResultsChatMessagePrefab;
	public UITable ChatGrid;
	public UIInput ChatInput;
	public UIButton ChatInputButton;
	
	[Space(5f)]
	public UIButton PlayButton;

	/// <summary>
	/// Bubbles keyed by message timestamp so Values iterate in chronological order; a colliding
	/// timestamp is bumped by one until free, so a key can differ from its message's actual time.
	/// </summary>
	private readonly SortedList<long, GroupChatBubble> m_ChatEntries = new SortedList<long, GroupChatBubble>();

	/// <summary>
	/// UTC moment the app last lost focus, compared when focus returns.
	/// </summary>
	DateTime m_SleepTime;

	//	Variables for automated socket reconnecting.
	int m_SocketReconnectCount;
	/// <summary>
	/// One toast shared across all reconnect attempts: created on the first counted error, then
	/// closed on success or bail-out.
	/// </summary>
	ToastPopup m_ReconnectPopup;
	/// <summary>
	/// Set while WaitThenClosePopup is pending, so a second close coroutine is not started.
	/// </summary>
	bool m_ClosingReconnect;

	//	---------------------------------------------------------------------------------------------
	//	Unity methods.
	//	---------------------------------------------------------------------------------------------
	void Awake()
	{
		Instance = this;
		// Subscribed here rather than after connecting, so errors during the initial connection
		// are handled too.
		SocketManager.SocketErrorEvent += HandleSocketError;
	}
	
	void Start()
	{
		// Clears rival info from an earlier visit; it is re-added only when both users are found
		// below.
		DataStore.Remove("rivalId");
		DataStore.Remove("rivalName");
		
		Title.SetActive     (Localization.language == "English");
		TranslationTitle.SetActive(Localization.language != "English");

		// Play stays disabled until the socket connects; send stays disabled until the user types
		// text.
		PlayButton.isEnabled = false;
		ChatInputButton.isEnabled = false;
		// Without a group id nothing can be loaded, so an error popup is shown and the scene is
		// popped.
		if (!DataStore.Has<string>("groupId"))
		{
			Debug.LogError("Entered GroupChatRival without a valid GroupID.");
			PopupManager.SpawnError("noValidGroupId", LevelTransitionManager.Instance.PopScene, 2f, "groupId == NULL");
			return;
		}

		GroupNet.GetGroup(DataStore.Get<string>("groupId"), (result) =>
		{
			if (result == null)
			{
				Debug.LogError("Bad result from GroupNet.GetGroup() -> " + DataStore.Get<string>("groupId"));
				PopupManager.SpawnError("noGroupData", LevelTransitionManager.Instance.PopScene,	2f, "result == NULL");
				return;
			}

			Group = result;

			GroupManager.ClearGroupNotifications(Group.GroupId);

			// Stores the fetched group's id and name in DataStore.
			DataStore.Add("groupId", Group.GroupId);
			DataStore.Add("groupName", Group.Name);

			var local = Group.Members.Find((match) => match.UserId == User.Me.Uid);
			// Shows this user's membership record as wins then losses, e.g. "3 - 1".
			StatsLabel.text = $"{local.Wins} - {local.Losses}";
			
			// The group id is split on '|' into the user ids to fetch.
			GroupManager.GetUsers(Group.GroupId.Split('|'), (users) =>
			{
				var localUser = users.Find((match) => match.UserID == User.Me.Uid);
				// The rival is the first fetched user whose id is not this user's.
				var rivalUser = users.Find((match) => match.UserID != User.Me.Uid);

				if (localUser == null || rivalUser == null)
				{
					Debug.LogError("GroupChatRival found no opponent in group.");
					var reason = localUser == null ? "localUser == NULL" : "rivalUser == NULL";
					PopupManager.SpawnError("noOppGroup", LevelTransitionManager.Instance.PopScene, 2f, reason);
					return;
				}

				// Stored for other scenes only after both users are confirmed; Start removed them
				// first, so a failed lookup leaves none behind.
				DataStore.Add("rivalId", rivalUser.UserID);
				DataStore.Add("rivalName", rivalUser.Name);
				
				LocalNameLabel.text = localUser.Name;
				RivalNameLabel.text = rivalUser.Name;

				//	Attempt to load my profile picture
				localUser.GetPicture(tex => LocalUserPortrait.mainTexture = tex);

				//	Attempt to load my opponent's profile picture
				rivalUser.GetPicture(tex => RivalUserPortrait.mainTexture = tex);
				
				//	-----------------------------------------------------------------------------
				//	Connect to the server
				//	-----------------------------------------------------------------------------
				if (SocketManager.Instance == null)
					new GameObject("SocketManager", typeof(SocketManager));

				// SocketManager.Instance is guaranteed to exist here by the creation just above.
				// Chat and status handlers are attached only after a successful connection; on
				// failure an error popup pops the scene.
				SocketManager.Instance.SetupSocket(
					(connected) =>
					{
						if (!connected)
						{
							Debug.LogError("Failed to connect to socket in GroupChatRival.");
							PopupManager.SpawnError("failedToConnectServer",
								LevelTransitionManager.Instance.PopScene, 2f, "connected == FALSE");
							return;
						}

						PlayButton.isEnabled = true;
						SocketManager.GroupChatRecievedEvent += HandleChatReceivedEvent;
						SocketManager.GroupChatHistoryRecievedEvent += HandleChatHistoryReceivedEvent;
						SocketManager.GroupUserStatusEvent += HandleUserStatusEvent;
						SocketManager.GroupUsersStatusEvent += HandleUsersStatusEvent;

						// Subscribe for live group traffic, then request past messages; the reply
						// arrives in HandleChatHistoryReceivedEvent.
						GroupNet.SubscribeToGroup(Group.GroupId);
						GroupNet.QueryMessageList(Group.GroupId);
			});
			});
		});
	}

	void OnDestroy()
	{
		// Detaches from the static SocketManager events so they stop calling into this destroyed
		// component; the history handler removes itself when it fires.
		SocketManager.SocketErrorEvent -= HandleSocketError;
		SocketManager.GroupChatRecievedEvent -= HandleChatReceivedEvent;
		SocketManager.GroupUserStatusEvent -= HandleUserStatusEvent;
		SocketManager.GroupUsersStatusEvent -= HandleUsersStatusEvent;
	}

	/// <summary>
	/// Losing focus records the time. Regaining it more than 30 seconds later reloads the
	/// GroupRival scene: 31 seconds away triggers a reload, 20 seconds does not.
	/// </summary>
	void OnApplicationFocus(bool focused)
	{
		if (focused)
		{
			//	Restart the scene if the player is returning after 30secs.
			if (m_SleepTime.AddSeconds(30d) < DateTime.UtcNow)
				LevelTransitionManager.Instance.LoadScene("GroupRival", false, true);
		}
		else
		{
			m_SleepTime = DateTime.UtcNow;
		}
	}


	//	---------------------------------------------------------------------------------------------
	//	Chat message logic
	//	---------------------------------------------------------------------------------------------
	public void SetupChats(List<ChatMessageBase> chats)
	{
		// Merges a batch of messages into the grid, reusing bubbles whose oid is already present,
		// then recomputes name and tail visibility across every entry.
		if (ChatGrid == null)
			return;
		
		var panel = ChatGrid.GetComponent<UIPanel>();
		if (panel)
		{
			// Local and remote bubble labels are capped at 80% of the panel width, rounded up. A
			// 500-wide panel gives 400; a 501-wide panel gives 400.8, which rounds to 401.
			var width = Mathf.CeilToInt(panel.width * 0.8f);
			LocalChatMessagePrefab.MessageLabel.maxWidth = width;
			RemoteChatMessagePrefab.MessageLabel.maxWidth = width;
		}

		foreach (var chat in chats)
		{
			GroupChatBubble chatMessage = null;
			
			//	Create a new chat message only if it hasn't been added before.
			if (!string.IsNullOrEmpty(chat.oid))
			{
				// Linear scan for an existing bubble with the same oid, so a repeated message
				// updates its bubble instead of duplicating it. Messages without an oid always get
				// a new bubble.
				for (var i = 0; i < m_ChatEntries.Count; ++i)
				{
					if (m_ChatEntries.Values[i].Message.oid == chat.oid)
					{
						chatMessage = m_ChatEntries.Values[i];
						break;
					}
				}
			}
			
			if (chatMessage == null)
			{
				GroupChatBubble chatGO = null;
				if (chat is ChatMessageResults)
				{
					chatGO = ResultsChatMessagePrefab;
				}
				else if (chat is ChatMessageSystem)
				{
					chatGO = ServerChatMessagePrefab;
				}
				else if (chat is ChatMessageData)
				{
					// Data messages sent by this user use the local bubble; messages from any
					// other user use the remote one.
					if (User.Me.Uid == (chat as ChatMessageData).UserId)
					{
						chatGO = LocalChatMessagePrefab;
					}
					else
					{
						chatGO = RemoteChatMessagePrefab;
					}
				}
				else
				{
					Debug.LogWarning($"Invalid chat message type of \"{chat.GetType()}\" in SetupChats().");
					continue;
				}
					
				if (chatGO == null)
				{
					Debug.LogError("Prefab was null for Chat: " + chat.Message);
					continue;
				}
				
				// Instantiates the chosen prefab as a child of the grid.
				var chatMessageGO = NGUITools.AddChild(ChatGrid.gameObject, chatGO._gameobject);
				if (chatMessageGO == null)
				{
					Debug.LogError("Prefab could not be instantiated for Chat: " + chat.Message);
					continue;
				}
				
				chatMessage = chatMessageGO.GetComponent<GroupChatBubble>();
			}
			else
			{
				//	If the message has been readded, remove the previous.
				m_ChatEntries.RemoveAt(m_ChatEntries.IndexOfValue(chatMessage));
			}

			//	Do whatever setup is needed for this message type.
			if (chatMessage != null)
			{
				// A reused bubble was removed from m_ChatEntries just above, so it is re-added
				// here under a key from its freshly initialized message time.
				chatMessage._gameobject.SetActive(true);
				chatMessage.Initialize(chat);
				// A collision bumps the key upward: three messages all at time T get keys T, T+1
				// and T+2, and keep their insertion order.
				var key = chatMessage.Message.Time.TimeStamp();
				while (m_ChatEntries.ContainsKey(key))
					++key;
				m_ChatEntries.Add(key, chatMessage);
			}
		}
		
		//	Now loop through each bubbly and determine:
		//	[1] Should the name be enabled?
		//	[2] Should the tail be enabled?
		for (var i = 0; i < m_ChatEntries.Count; ++i)
		{
			// Runs over all entries, not just new ones, because inserting a message can change its
			// neighbours' name and tail state.
			var curEntry = m_ChatEntries.Values[i];
			
			//	Only do this logic for actual user messages not system/game played messages.
			var curChatData = curEntry.Message as ChatMessageData;
			if (curChatData == null) continue;
			
			var curUserId = curChatData.UserId;

			// Non-data entries are skipped as the current entry but still count as neighbours.
			var prevEntry = (i == 0          ) ? null : m_ChatEntries.Values[i - 1];
			var nextEntry = (i + 1 >= m_ChatEntries.Count) ? null : m_ChatEntries.Values[i + 1];

			//	(i) Turn on this entry's name if there is no previous or if it was created by a different user.
			if (prevEntry == null || prevEntry.Message is ChatMessageSystem ||
				(prevEntry.Message as ChatMessageData).UserId != curUserId)
			{
				// For the sequence A, A, B: the first A shows its name with its tail off, the
				// second A hides its name with its tail on, and B shows both.
				curEntry.EnableNameLabel(true);
			}
			else
			{
				curEntry.EnableNameLabel(false);
			}

			//	(ii) Turn on this entry's tail if there is no next or if it was created by a different user.
			if (nextEntry == null || nextEntry.Message is ChatMessageSystem ||
				(nextEntry.Message as ChatMessageData).UserId != curUserId)
			{
				curEntry.EnableRecentBG(true);
			}
			else
			{
				curEntry.EnableRecentBG(false);
			}
		}
		
		//	Reposition the chat grid table. Delayed so we can have its transform assessed.
		ChatGrid.repositionNow = true;
	}

	//	NOTE: This is setup to support broadcast of other msgType like system messages.
	void HandleChatReceivedEvent(JSONObject json, string groupId)
	{
		// Only an object with a data field, a matching group and a known msgType reaches
		// SetupChats and plays the arrival sound.
		if (json == null || !json.IsObject)
		{
			Debug.LogWarning("Null Chat event recieved from SocketManager -> json = " + json);
			return;
		}

		if (groupId != Group.GroupId)
			return;

		if (!json.HasField("data"))
		{
			Debug.LogWarning("Invalid Chat event recieved from SocketManager -> json = " + json);
			return;
		}
		
		ChatMessageBase chat;
		// msgType selects the message class; a missing field yields INVALID and falls to the error
		// branch.
		switch (json.Get("msgType", "INVALID"))
		{
			case "simple":
				chat = new ChatMessageData(json);
				break;
			case "system":
				chat = new ChatMessageSystem(json);
				break;
			case "gamePlayed":
				chat = new ChatMessageResults(json);
				break;
			default:
				Debug.LogError("Invalid msgType in json: " + json);
				return;
		}

		//	Set up the new chat message in the grid.
		SetupChats(new List<ChatMessageBase> { chat });

		//	Play chat arrival sound when we receive a message.
		SoundManager.PlaySound(SoundManager.Sound.ChatMessage);
	}

	void HandleChatHistoryReceivedEvent(JSONObject json)
	{
		// Unsubscribes first, so only the first history reply is handled, even if it turns out
		// malformed.
		SocketManager.GroupChatHistoryRecievedEvent -= HandleChatHistoryReceivedEvent;
		if (json == null || !json.IsArray)
		{
			Debug.LogWarning("Null Chat History event recieved from SocketManager -> json = " + json);
			return;
		}

		//	Seed the chat grid with messages and create appropriate game objects.
		//	NOTE: This method is written so it can support multiple type of message derivations.
		var chats = new List<ChatMessageBase>(json.list.Count);
		// Entries with an unknown msgType are logged and skipped; the rest are handed to
		// SetupChats together.
		foreach (var message in json.list)
		{
			ChatMessageBase chat;
			switch (message.Get("msgType", "INVALID"))
			{
				case "simple":
					chat = new ChatMessageData(message);
					break;
				case "system":
					chat = new ChatMessageSystem(message);
					break;
				case "gamePlayed":
					chat = new ChatMessageResults(message);
					break;
				default:
					Debug.LogError("Invalid msgType in json: " + message);
					continue;
			}
			
			chats.Add(chat);
		}

		SetupChats(chats);
	}

	/// <summary>
	/// Events without a groupId field are accepted, and events about this user are ignored. A
	/// status of online, local or home marks the rival online; any other value, including a missing
	/// one, marks it offline.
	/// </summary>
	void HandleUserStatusEvent(JSONObject json)
	{
		//	Ignore events for other groups.
		if (json.HasField("groupId") && json.Get("groupId", string.Empty) != Group.GroupId)
			return;

		var member = json.Get("member", JSONObject.nullJO);
		if (!member.IsObject)
		{
			Debug.LogWarning("Recieved group status notification for null user.");
			return;
		}

		//	Validate json params.
		var memberId = member.Get("userId", string.Empty);
		if (string.IsNullOrEmpty(memberId) || memberId == User.Me.Uid)
			return;

		var status = member.Get("status", string.Empty);
		switch (status)
		{
			case "online":
			case "local" :
			case "home"  :
				RivalStatusSprite.color = RIVAL_ONLINE_COLOR.Parse(Color.green);
				break;
			default:
				RivalStatusSprite.color = RIVAL_OFFLINE_COLOR.Parse(Color.grey);
				break;
		}
	}

	void HandleUsersStatusEvent(JSONObject json)
	{
		//	Ignore events for other groups.
		if (json.HasField("groupId") && json.Get("groupId", string.Empty) != Group.GroupId)
			return;

		var members = json.Get("members", JSONObject.nullJO);
		if (!members.IsArray)
		{
			Debug.LogWarning("Recieved group status notification for null users.");
			return;
		}

		// Each non-local member overwrites the color, so when several are listed, the last one
		// decides.
		foreach (var member in members.list)
		{
			//	Validate json params.
			var memberId = member.Get("userId", string.Empty);
			if (string.IsNullOrEmpty(memberId) || memberId == User.Me.Uid)
				continue;
			
			var status = member.Get("status", string.Empty);
			switch (status)
			{
				case "online":
				case "local" :
				case "home"  :
					RivalStatusSprite.color = RIVAL_ONLINE_COLOR.Parse(Color.green);
					break;
				default:
					RivalStatusSprite.color = RIVAL_OFFLINE_COLOR.Parse(Color.grey);
					break;
			}
		}
	}

	/// <summary>
	/// Only the first member that isn't this user is checked. Online, home, playing and waiting
	/// count as online, a missing status defaults to offline, and a missing members field falls
	/// back to JSONObject.arr.
	/// </summary>
	void HandleUsersOnlineEvent(JSONObject json)
	{
		if (json == null)
			return;
		
		if (json.HasField("groupId") && json.Get("groupId", string.Empty) != Group.GroupId)
			return;

		var online = false;
		var users  = json.Get("members", JSONObject.arr);
		
		foreach (var user in users.list)
		{
			if (user.Get("userId", string.Empty) == User.Me.Uid) continue;

			var status = user.Get("status", "offline");
			online = status == "online" || status == "home" || status == "playing" || status == "waiting";
			break;
		}
		
		RivalStatusSprite.color = (online ? RIVAL_ONLINE_COLOR : RIVAL_OFFLINE_COLOR).Parse(Color.grey);
	}


	//	---------------------------------------------------------------------------------------------
	//	Socket Error and Reconnecting logic.
	//	---------------------------------------------------------------------------------------------
	void HandleSocketError(SocketManager.SocketErrorType errType)
	{
		//	NOTE: This is down here because below block of logic will log complete errors otherwise.
		if (m_SocketReconnectCount != 0 && errType == SocketManager.SocketErrorType.NotConnected)
		{
			// While a reconnect is under way, further NotConnected errors are logged and ignored
			// without counting toward the limit.
			Debug.LogWarning("< - - - - - Group Chat: Socket Error \"" + errType + "\".");
			return;
		}

		if (m_ReconnectPopup == null)
		{
			m_ReconnectPopup = PopupManager.SpawnToast("socketDisconnectedHeader", "socketReconnectingMessage");
			// The toast cannot be dismissed or closed by the user; only this code closes it.
			m_ReconnectPopup.CanDismiss = false;
			m_ReconnectPopup.CanClose = false;
		}
		
		// Attempts run while the count is 0, 1 or 2; with the increment at the end, the fourth
		// counted error bails.
		if (SocketManager.Instance != null && m_SocketReconnectCount < 3)
		{
			Debug.LogWarning("Group Chat: Socket Error \"" + errType + "\". Reconnecting...");
			SocketManager.Instance.SetupSocket((success) =>
			{
				if (success)
				{
					Debug.LogWarning("Group Chat: Socket Reconnected!");
					// Success resets the attempt count and switches the toast to a success message
					// that closes after a short delay.
					m_SocketReconnectCount = 0;
					
					if (m_ReconnectPopup != null)
					{
						m_ReconnectPopup.SetBody(Localization.Get("reconnectSuccess"));
						if (!m_ClosingReconnect)
						{
							m_ClosingReconnect = true;
							StartCoroutine(WaitThenClosePopup());
						}
					}
				}
			});
		}
		else
		{
			// Gives up: closes the socket and the toast, then shows an error whose action pops the
			// scene.
			Debug.LogError("Group Chat: Socket Error \"" + errType + "\". Bailing...");
			if (SocketManager.Instance != null)
			{
				SocketManager.Instance.CloseSocket();
			}
			
			if (m_ReconnectPopup != null)
			{
				m_ReconnectPopup.Close();
			}
			
			PopupManager.SpawnError("disconnected", LevelTransitionManager.Instance.PopScene, 10f, "reconnect == 3");
		}

		m_SocketReconnectCount++;
	}
	
	IEnumerator WaitThenClosePopup()
	{
		// Keeps the success message visible for 1.25 seconds, then clears the flag so a later
		// reconnect can schedule its own close.
		yield return new WaitForSeconds(1.25f);
		if (m_ReconnectPopup != null)
		{
			m_ReconnectPopup.Close();
		}
		m_ClosingReconnect = false;
	}

	//	---------------------------------------------------------------------------------------------
	//	Event handlers.
	//	---------------------------------------------------------------------------------------------
	public void OnPlayPressed()
	{
		DataStore.Add("gamemode", GameManager.GameMode.MULTI_TURN);
		// Disabled immediately so a second tap does not request the scene load again.
		PlayButton.isEnabled = false;
		LevelTransitionManager.Instance.LoadScene("Playfield");
	}
		
	public void OnBackPressed()
	{
		LevelTransitionManager.Instance.PopScene("GroupManager");
		SoundManager.PlaySound(SoundManager.Sound.BackButton);
	}
		
	public void OnChatInputUpdated()
	{
		var current = UIInput.current;
		// Enabled for any non-empty value; OnSendChatPressed still trims the text and ignores
		// whitespace-only input.
		ChatInputButton.isEnabled = !string.IsNullOrEmpty(current.value);
	}

	public void OnSendChatPressed()
	{
		var text = ChatInput.value.Trim();
		if (!string.IsNullOrEmpty(text))
		{
			// Input and button stay locked until the send callback runs.
			ChatInput.enabled = false;
			ChatInputButton.isEnabled = false;

			GroupNet.SendChat(Group.GroupId, text, (sent) =>
			{
				// Unity's overloaded equality makes this true once the component is destroyed,
				// e.g. when the scene was left before the reply arrived.
				if (this == null)
					return;

				//	If the chat was successfully sent, display it and clear the text.
				if (sent != null)
				{
					// The returned message goes through SetupChats like a received one; if it
					// later arrives by socket with the same oid, the existing bubble is reused.
					SetupChats(new List<ChatMessageBase> { sent });
					ChatInput.value = string.Empty;
				}
				else
				{
					// On failure the typed text stays in the input, so it can be sent again.
					PopupManager.SpawnError("failedSending", null, 2f, "sent == NULL");
				}

				ChatInput.enabled = true;
				ChatInputButton.isEnabled = true;
			});
		}
	}
}
