/*
 * Receives push notifications and socket challenge requests and turns them into deep links or
 * challenge prompts. After login, ConfigDataUpdated starts the push SDK with HandleNotification as
 * its handler, and the device id is registered with the game server once a user and session exist.
 * Notifications are queued and drained by one coroutine, which waits while a GachaScreen is open
 * and then routes each one through ProcessNotification to DeepLinker, HandleChallenge or
 * NetworkPopupFilter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PushManager : Singleton<PushManager>
{
	public struct QueueNotif
	{
		public string Message;
		public Dictionary<string, object> AdditionalData;
		public bool IsActive;

		public QueueNotif(string message, Dictionary<string, object> additionalData, bool isActive)
		{
			Message = message;
			AdditionalData = additionalData;
			IsActive = isActive;
		}
	}

	public bool isLoggedIn;

	private bool m_QueueCheckRunning;
	private readonly Queue<QueueNotif> m_NotifQueue = new Queue<QueueNotif>();

	private static string PushServerRegistrationUrl
	{
		get
		{
			return NetworkManager.GetHostUrl + "/subscriber/{0}";
		}
	}
	public bool m_NotificationsSubscribed { get; private set; }

	/// <summary>
	/// Any copy other than the singleton instance destroys its own game object.
	/// </summary>
	private void Awake()
	{
		if (Singleton<PushManager>.Instance != this)
			Destroy(_gameobject);
	}

	private void Start()
	{
		DontDestroyOnLoad(this);

		SocketManager.ChallengeRequestEvent += ChallengeRequestEvent;
		User.userLoggedInEvent += ConfigDataUpdated;
		// Marks the login subscription as done, so Initialize does not add it a second time.
		m_NotificationsSubscribed = true;
	}

	private IEnumerator OnApplicationFocus(bool focused)
	{
		yield return new WaitForEndOfFrame();
	}

	private void OnDestroy()
	{
		SocketManager.ChallengeRequestEvent -= ChallengeRequestEvent;
		User.userLoggedInEvent -= ConfigDataUpdated;
	}

	/// <summary>
	/// Sends the SDK's userId, not pushToken, as the token to the server.
	/// </summary>
	private void IdsAvailable(string userId, string pushToken)
	{
		Debug.Log("OneSignal registered: " + userId + " => " + pushToken);
		StartCoroutine(RegisterTokenWithServer(userId));
	}

	/// <summary>
	/// Polls every frame until User.Me exists and a session is stored, then posts the token and app
	/// id; the result is only logged.
	/// </summary>
	private IEnumerator RegisterTokenWithServer(string token)
	{
		while (User.Me == null || string.IsNullOrEmpty(UserPreferences.Session))
		{
			yield return null;
		}

		var args = new JSONObject();
		args.AddField("token", token);
		args.AddField("appId", ConfigData.OneSignalAppId);

		NetworkManager.WriteHTTP("user.pushRegister", args, (error, json) =>
		{
			if (error != null)
			{
				Debug.LogError(error);
			}
			else
			{
				Debug.Log(json);
			}
		}, null);
	}

	/// <summary>
	/// This is the SDK callback. Notifications without additional data are dropped; the others are
	/// queued rather than handled at once.
	/// </summary>
	private static void HandleNotification(string message, Dictionary<string, object> additionalData, bool isActive)
	{
		if (additionalData == null)
		{
			Debug.LogError("additionalData in PushManager.HandleNotification() is null!");
			return;
		}

		Debug.Log("Enqueueing - HandleNotification: " + message + ", " + additionalData.ToString(true) + " (active: " + isActive + ")");

		Instance.EnqueueNotif(new QueueNotif(message, additionalData, isActive));
	}
	
	private static void ProcessNotification(QueueNotif queueNotif)
	{
		if (queueNotif.AdditionalData == null)
		{
			Debug.LogError("additionalData in PushManager.HandleNotification() is null!");
			return;
		}

		Debug.Log("HandleNotification: " + queueNotif.Message + ", " + queueNotif.AdditionalData.ToString(true) + " (active: " + queueNotif.IsActive + ")");

		if (queueNotif.AdditionalData.ContainsKey("url"))
		{
			var url = (string) queueNotif.AdditionalData["url"];

			// An encoded slash means the whole link arrived escaped, so it is unescaped first.
			if (url.Contains("%2F"))
				url = Uri.UnescapeDataString(url);

			// After the scheme prefix is removed, the first path segment decides the handling; for
			// example, gp/abc/def gives gp.
			if (url.StartsWith("cyvavel://"))
				url = url.Remove(0, "cyvavel://".Length);
            
			var urlType = url.Split('/')[0];

			// Active gp links show a challenge instead of deep linking. Active up links also show
			// one, but only when no socket is connected; otherwise they are dropped. gi, ui and
			// any other type fall through to DeepLinker.
			if (queueNotif.IsActive)
			{
				switch (urlType)
				{
				case "gi": // Group Invitation
					Debug.LogWarning("How did we get here with a GROUP_INVITE link? " + url);
					break;
				case "gp": // Group Play
					HandleChallenge(queueNotif.Message, queueNotif.AdditionalData);
					return;
				case "ui": // User Invitation
					Debug.LogWarning("How did we get here with a USER_INVITE link? " + url);
					break;
				case "up": // User Play
					if (SocketManager.Instance == null || !SocketManager.Instance.IsConnected())
					{
                        //ATP...this invite to play 1v1 isn't confirmed w/a active chlg notification so I just create here.
                        HandleChallenge(queueNotif.Message, queueNotif.AdditionalData);
					}

					return;
				}
			}
			else
			{
				switch (urlType)
				{
				case "ui":
				case "gi":
					// A trailing /n is cut off, so ui/abc/n becomes ui/abc before deep linking.
					if (url.EndsWith("/n"))
					{
						url = url.Remove(url.Length - 2);
						Debug.LogWarning("Removing notification key from end of url? " + url);
					}
					else
					{
						Debug.Log("Not a notification. " + url);
					}

					break;
				}
			}

			DeepLinker.Instance.ReceiveData(url);

			return;
		}

		// Without a url, only active notifications are used: the message text is parsed as JSON,
		// and objects are passed to NetworkPopupFilter.
		if (queueNotif.IsActive)
		{
			var json = new JSONObject(queueNotif.Message);
			if (json == null || json.IsNull)
			{
				Debug.Log("Unhandled push message text: " + queueNotif.Message);
				return; // Can't handle this message.
			}

			if (json.IsObject)
			{
				NetworkPopupFilter.SkimNetworkResponse(json);
			}
		}
	}

	public void RemoteNotification(IDictionary dict)
	{
		foreach (var key in dict.Keys)
		{
			Debug.Log(key + " : " + dict[key]);
			if (key.ToString() == "event")
			{
			}
		}
	}

	/// <summary>
	/// A group id that contains a pipe is treated as no group. Example: group g1 and user u2 give
	/// gp/g1/u2, and otherwise up/u2. The sender's name is fetched first, and the challenge is
	/// shown in the response callback.
	/// </summary>
	private void ChallengeRequestEvent(string userID, string groupId)
	{
		if (string.IsNullOrEmpty(userID))
			return;
		
		Debug.Log("Socket challenge from " + userID);

		var deepLink = string.Empty;

		if (!string.IsNullOrEmpty(groupId) && !groupId.Contains("|"))
		{
			deepLink = "gp" + '/' + groupId + '/' + userID;
		}
		else
		{
			deepLink = "up" + '/' + userID;
		}

		NetworkManager.WriteHTTP("users.get?ids=" + userID, null, (exception, response) =>
		{
			// This placeholder of spaces is used when the response carries no users array.
			string senderName = "      ";
			if (response != null && response.HasField("users") && response["users"].IsArray)
			{
				senderName = response["users"].list[0].Get("name", string.Empty);
			}
			HandleChallenge(Localization.Get("challengeBody").Replace("[#USER#]", senderName), new Dictionary<string, object>
			{
				{"url", deepLink}
			});
		}, null);
	}

	private void ConfigDataUpdated()
	{
		if (!string.IsNullOrEmpty(ConfigData.OneSignalAppId))
		{
			Debug.Log("OneSignal initializing for appId: " + ConfigData.OneSignalAppId);
			OneSignal.Init(ConfigData.OneSignalAppId, "YOUR_GOOGLE_PROJECT_NUMBER", HandleNotification);
			OneSignal.GetIdsAvailable(IdsAvailable);
		}
		else
		{
			Debug.LogWarning("PushManager -> OneSignalAppId from ConfigData was NULL.");
		}
	}
	
	// This should be called after logging in
	public void Initialize()
	{
		ConfigDataUpdated();

		if (!m_NotificationsSubscribed)
		{
			User.userLoggedInEvent += ConfigDataUpdated;
			m_NotificationsSubscribed = true;
		}
	}
	
	/// <summary>
	/// Needs a message and a non-empty url. Outside a play field, a confirm popup offers accept,
	/// which deep links the url, or decline, which deep links it with /r appended; dismissing the
	/// popup also declines. Inside a play field, the choice is made at once from MatchupShown.
	/// </summary>
	private static void HandleChallenge(string message, Dictionary<string, object> additionalData)
	{
		if (string.IsNullOrEmpty(message))
		{
			Debug.LogWarning("PushManager -> Received challenge with no message.");
			return;
		}

		if (additionalData == null || !additionalData.ContainsKey("url"))
		{
			Debug.LogWarning("PushManager -> Received challenge with no data.");
			return;
		}
		
		string messageUrl = (string)additionalData["url"];
		if (string.IsNullOrEmpty(messageUrl))
		{
			Debug.LogWarning("PushManager -> Received message \"" + message + "\" but no valid URL was provided.");
			return;
		}
		Callback hitAccept = () =>
		{
			DeepLinker.Instance.ReceiveData(messageUrl);
		};
		Callback hitDecline = () =>
		{
			DeepLinker.Instance.ReceiveData(messageUrl + "/r");
		};

		if (CPlayField.Instance == null)
		{
			PopupManager.SpawnArceeMessageConfirm(Localization.Get("challengeTitle"), message,
				new KeyValuePair<string, Callback>(Localization.Get("challengeAcceptOption"), hitAccept),
				new KeyValuePair<string, Callback>(Localization.Get("challengeRejectOption"), hitDecline),
				hitDecline, true);
		}
		else
		{
			if (CPlayField.Instance.MatchupShown)
			{
				hitAccept();
			}
			else
			{
				hitDecline();
			}
		}
	}

	/// <summary>
	/// Only one drain coroutine runs at a time, and a notification queued while it waits is picked
	/// up by the same run.
	/// </summary>
	public void EnqueueNotif(QueueNotif notif)
	{
		m_NotifQueue.Enqueue(notif);
		if (!m_QueueCheckRunning)
		{
			StartCoroutine(RunCheckNotifQueue());
		}
	}

	/// <summary>
	/// Checks once a second while a GachaScreen exists, then processes every queued notification in
	/// order.
	/// </summary>
	private IEnumerator RunCheckNotifQueue()
	{
		m_QueueCheckRunning = true;

		while (SuppressNotif())
		{
			yield return new WaitForSeconds(1.0f);
		}

		while (m_NotifQueue.Count != 0)
		{
			ProcessNotification(m_NotifQueue.Dequeue());
		}

		m_QueueCheckRunning = false;
	}

	private static bool SuppressNotif()
	{
		if (FindObjectOfType<GachaScreen>() != null)
		{
			return true;
		}

		return false;
	}
}
