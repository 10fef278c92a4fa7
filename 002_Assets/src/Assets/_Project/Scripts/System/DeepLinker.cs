/*
 * Turns incoming deep-link strings into group invites and challenges. ReceiveData unescapes the
 * link and strips its query string and scheme. ProcessMessagetype then splits on '/' and starts
 * one handler coroutine chosen by the two-letter type code. Each handler waits until the user and
 * an equipped shooter are loaded, uses a group the user already has or asks GroupNet for it, and
 * fills DataStore keys before popping a scene or answering through DarturnNet. No scene change or
 * challenge acceptance happens while TutorialStep is below 4.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class DeepLinker : Singleton<DeepLinker>
{
	public const string CYVAVEL_SCHEME = "cyvavel://";

	public const string USER_INVITE = "ui";
	public const string USER_CHALLENGE = "up";
	public const string GROUP_INVITE = "gi";
	public const string GROUP_CHALLENGE = "gp";

	void Start()
	{
		DontDestroyOnLoad(gameObject);
	}
	
	public void ReceiveData(string message)
	{
		string original = message;
		if (message.Contains("%2F"))
		{
			message = Uri.UnescapeDataString(message);
		}
		if (message.Contains("?") || message.Contains("&"))
		{
			message = message.Split(new char[] { '?', '&' })[0];
		}
		if (message.StartsWith(CYVAVEL_SCHEME, StringComparison.InvariantCultureIgnoreCase))
		{
			message = message.Remove(0, CYVAVEL_SCHEME.Length);
		}

		Debug.Log("DeepLinker.ReceiveData() ->\nRaw: " + original + "\nTrimmed: " + message);

		ProcessMessagetype(message);
	}

	/// <summary>
	/// Reads fields by position, not by name: the value after '=' in the first comma part is the
	/// type, and the second part counts as success only if its value is exactly "true". Example:
	/// "type=sms,completed=false" logs INVITE.FAILED with type sms. Fewer than two parts, or a part
	/// without '=', throws an index exception.
	/// </summary>
	public void handleInviteCallback(string response)
	{
		string[] args = response.Split(','); //get args array
		string[] type_split = args[0].Split('=');
		string type = type_split[1];
		string[] complete_split = args[1].Split('=');
		string completed = complete_split[1];
		if (completed == "true")
		{
			AnalyticsManager.LogEvent("INVITE.SUCCESS", new Dictionary<string, object>() {
				{ "type", type }
			});
		}
		else
		{
			AnalyticsManager.LogEvent("INVITE.FAILED", new Dictionary<string, object>() {
				{ "type", type }
			});
		}
	}

	void ProcessMessagetype (string message)
	{
		string[] parts = message.Split('/');
		// At least a type and an id are required; a bare "ui" is only logged.
		if (parts.Length > 1)
		{
			// Only links that arrive within ten seconds of startup are kept as inviteUrl. An
			// unknown type removes it again.
			if (Time.realtimeSinceStartup < 10)
			{
				DataStore.Add("inviteUrl", message);
			}
			switch (parts[0])
			{
				case USER_INVITE:
					Debug.Log("Processing USER_INVITE");
					// An optional third segment carries a flag: "n" marks an invite as
					// notification-only, and "r" marks a challenge as rejected. A group challenge
					// carries the group, the user and then the flag, as in "gp/g1/u2/r".
					StartCoroutine(HandleUserInvite(parts[1], parts.Length > 2 && parts[2] == "n"));
					break;
				case USER_CHALLENGE:
					Debug.Log("Processing USER_CHALLENGE");
					StartCoroutine(HandleUserChallenge(parts[1], parts.Length > 2 && parts[2] == "r"));
					break;
				case GROUP_INVITE:
					Debug.Log("Processing GROUP_INVITE");
					StartCoroutine(HandleGroupInvite(parts[1], parts.Length > 2 && parts[2] == "n"));
					break;
				case GROUP_CHALLENGE:
					Debug.Log("Processing GROUP_CHALLENGE");
					StartCoroutine(HandleGroupChallenge(parts[1], parts.Length > 2 ? parts[2] : null, parts.Length > 3 && parts[3] == "r"));
					break;
				default:
					Debug.LogWarning("Unhandled messageType of " + parts[0]);
					DataStore.Remove("inviteUrl");
					break;
			}
		}
		else
		{
			Debug.LogError("DeepLinker.RecieveData() -> Too few parts: " + parts.Length);
		}
	}
	
	
	/// <summary>
	/// Polls every half second with no timeout, then waits one more second before handlers
	/// continue.
	/// </summary>
	IEnumerator WaitToGetIntoApp()
	{
		while (User.Me == null)
		{
			yield return new WaitForSeconds(0.5f);
		}
		while (User.Me.EquippedShooter == null)
		{
			yield return new WaitForSeconds(0.5f);
		}
		yield return new WaitForSeconds(1f);
	}

	IEnumerator HandleUserInvite(string userId, bool notification = false)
	{
		if (string.IsNullOrEmpty(userId))
		{
			Debug.LogWarning("DeepLinker.HandleUserInvite() -> No UserId provided.");
			yield break;
		}
		yield return StartCoroutine(WaitToGetIntoApp());

		if (userId == User.Me.Uid)
		{
			Debug.LogWarning("DeepLinker.HandleUserInvite() -> User clicked their own link!");
			yield break;
		}
		// A rival group id is the two uids sorted and joined with '|', so both users derive the
		// same id. For example, "u9" and "u1" give "u1|u9".
		var sortedUsers = new List<string>() { userId, User.Me.Uid };
		sortedUsers.Sort();
		var groupId = string.Join("|", sortedUsers.ToArray());

		// Does nothing while a playfield exists. Otherwise it tears down the shooter preview,
		// stores tier, groupId and gamemode, and opens GroupRival.
		Callback goToGroup = () =>
		{
			if (CPlayField.Instance != null)
			{
				return;
			}
			if (OpenShooterRender.HasInstance)
			{
				OpenShooterRender.DestroyStaticInstance(true);
			}
			var tierData = TierData.GetHomeTier();
			DataStore.Add("tier", tierData.ItemId);
			DataStore.Add("groupId", groupId);
			DataStore.Add("gamemode", GameManager.GameMode.MULTI_TURN);
			Singleton<LevelTransitionManager>.Instance.PopScene("GroupRival", true, true, true, true);
		};

		// A notification-only link just tells GroupManager about the group and stops.
		if (User.Me.Groups.Contains(groupId))
		{
			GroupManager.GroupNotificationReceived(groupId);
			if (notification)
			{
				yield break;
			}
			if (User.Me.TutorialStep < 4)
			{
				yield break;
			}
			goToGroup();
		}
		else
		{
			
			// The server result replaces groupId. The captured variable is what goToGroup reads,
			// so the popup's button opens the server's group.
			GroupNet.GetRivalGroup(userId, (groupData) =>
			{
				if (groupData == null)
				{
					Debug.LogError("Failed to join rival group with " + userId);
					return;
				}
				groupId = groupData.GroupId;
				GroupManager.GroupNotificationReceived(groupId);
				if (!User.Me.Groups.Contains(groupId))
					User.Me.Groups.Add(groupId);
				if (notification)
				{
					return;
				}
				if (CPlayField.Instance != null)
				{
					return;
				}
				if (User.Me.TutorialStep < 4)
				{
					return;
				}
				PopupManager.SpawnConfirm("groupInviteMessage", new KeyValuePair<string, Callback>("groupToGroup", goToGroup), new KeyValuePair<string, Callback>("okay", null));
			});
		}
	}
	
	IEnumerator HandleUserChallenge(string userId, bool rejected = false)
	{
		if (string.IsNullOrEmpty(userId))
		{
			Debug.LogWarning("DeepLinker.HandleGroupChallenge() -> No UserId provided.");
			yield break;
		}
		yield return StartCoroutine(WaitToGetIntoApp());

		if (userId == User.Me.Uid)
		{
			Debug.LogWarning("DeepLinker.HandleGroupChallenge() -> User clicked their own link!");
			yield break;
		}
		// A rejection rebuilds the rival id locally and rejects without looking up the group or
		// checking the tutorial.
		if (rejected)
		{
			var sortedUsers = new List<string>() { userId, User.Me.Uid };
			sortedUsers.Sort();
			var groupId = string.Join("|", sortedUsers.ToArray());
			DarturnNet.ChallengeReject(userId, groupId);
		}
		else
		{
			GroupNet.GetRivalGroup(userId, (rivalGroup) =>
			{
				if (rivalGroup == null)
				{
					Debug.LogError("Rival Group could not be found or created!");
					return;
				}
				Callback finishLink = () =>
				{
					DataStore.Add("linked_match", true);
					DataStore.Add("rivalId", userId);
					DataStore.Add("groupId", rivalGroup.GroupId);
					DataStore.Add("groupName", rivalGroup.Name);
					var tierData = TierData.GetHomeTier();
					DataStore.Add("tier", tierData.ItemId);
					DataStore.Add("level", CRandomizer.GetRandom(tierData.Fields));
					DataStore.Add("gamemode", GameManager.GameMode.MULTI_TURN);
				};
				AnalyticsManager.LogEvent("CHALLENGE.RECEIVE");
				if (!User.Me.Groups.Contains(rivalGroup.GroupId))
					User.Me.Groups.Add(rivalGroup.GroupId);
				if (User.Me.TutorialStep < 4)
				{
					return;
				}
				// Three outcomes. With no playfield, the match keys are stored and PlayField
				// opens. If the matchup screen is showing and this user was the one last
				// challenged, the challenge is accepted in place. Otherwise it is rejected.
				if (CPlayField.Instance == null)
				{
					finishLink();
					Singleton<LevelTransitionManager>.Instance.PopScene("PlayField", true, true, true, true);
				}
				else if(CPlayField.Instance.MatchupShown && User.LastChallengedUserId.Contains(userId))
				{
					finishLink();
					DarturnNet.ChallengeAccept(userId, rivalGroup.GroupId);
				}
				else
				{
					DarturnNet.ChallengeReject(userId, rivalGroup.GroupId);
				}
			});
		}
	}
	
	IEnumerator HandleGroupInvite(string groupId, bool notification = false)
	{
		if (string.IsNullOrEmpty(groupId))
		{
			Debug.LogWarning("DeepLinker.HandleGroupInvite() -> No GroupId provided.");
			yield break;
		}
		yield return StartCoroutine(WaitToGetIntoApp());

		// An id containing '|' is a rival group, and it must contain this user's uid.
		if (groupId.Contains("|") && !groupId.Contains(User.Me.Uid))
		{
			Debug.LogError("GROUP INVITE RECIEVED BY USER \"" + User.Me.Uid + "\" WHO IS NOT IN RIVAL GROUP \"" + groupId + "\"");
			yield break;
		}
		
		Callback goToGroup = () => 
		{
			if (CPlayField.Instance != null)
			{
				return;
			}
			if (OpenShooterRender.HasInstance)
			{
				OpenShooterRender.DestroyStaticInstance(true);
			}
			var tierData = TierData.GetHomeTier();
			DataStore.Add("tier", tierData.ItemId);
			DataStore.Add("groupId", groupId);
			DataStore.Add("gamemode", GameManager.GameMode.MULTI_TURN);
			// Opens whichever scene GroupManager.PlayfieldBackScene names.
			Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true);
		};
		if (User.Me.Groups.Contains(groupId))
		{
			GroupManager.GroupNotificationReceived(groupId);
			if (notification)
			{
				yield break;
			}
			if (User.Me.TutorialStep < 4)
			{
				yield break;
			}
			goToGroup();
		}
		else
		{
			GroupNet.JoinGroup(groupId, groupData =>
			{
				if (groupData == null)
				{
					Debug.LogError ("Failed to join group: " + groupId);
					return;
				}
				// Notifies with the requested id but records the id returned by the server.
				GroupManager.GroupNotificationReceived(groupId);
				if (!User.Me.Groups.Contains(groupData.GroupId))
					User.Me.Groups.Add(groupData.GroupId);
				if (notification)
				{
					return;
				}
				if (CPlayField.Instance != null)
				{
					return;
				}
				if (User.Me.TutorialStep < 4)
				{
					return;
				}
				PopupManager.SpawnConfirm("groupInviteMessage", new KeyValuePair<string, Callback>("groupToGroup", goToGroup), new KeyValuePair<string, Callback>("okay", null));
			});
		}
	}
	
	IEnumerator HandleGroupChallenge(string groupId, string userId, bool rejected = false)
	{
		if (string.IsNullOrEmpty(groupId))
		{
			Debug.LogWarning("DeepLinker.HandleGroupChallenge() -> No GroupId provided.");
			yield break;
		}
		if (string.IsNullOrEmpty(userId))
		{
			Debug.LogWarning("DeepLinker.HandleGroupChallenge() -> No UserId provided.");
			yield break;
		}
		yield return StartCoroutine(WaitToGetIntoApp());

		if (groupId.Contains("|") && !groupId.Contains(User.Me.Uid))
		{
			Debug.LogError("GROUP CHALLENGE RECIEVED BY USER \"" + User.Me.Uid + "\" WHO IS NOT IN RIVAL GROUP \"" + groupId + "\"");
			yield break;
		}

		// The challenger must also belong to the rival group.
		if (groupId.Contains("|") && !groupId.Contains(userId))
		{
			Debug.LogError("GROUP CHALLENGE RECIEVED FROM USER \"" + userId + "\" WHO IS NOT IN RIVAL GROUP \"" + groupId + "\"");
			yield break;
		}
		// Stores the match keys shared by the three branches of handle.
		var domatch = new Callback(() =>
		{
			DataStore.Add("linked_match", true);
			DataStore.Add("rivalId", userId);
			DataStore.Add("groupId", groupId);
			var tierData = TierData.GetHomeTier();
			DataStore.Add("tier", tierData.ItemId);
			DataStore.Add("level", CRandomizer.GetRandom(tierData.Fields));
			DataStore.Add("gamemode", GameManager.GameMode.MULTI_TURN);
		});
		var handle = new Callback (() => 
		{
			// A user's own challenge link opens the group with the match keys set, except
			// linked_match.
			if (userId == User.Me.Uid)
			{
				Debug.LogWarning ("DeepLinker.HandleGroupChallenge() -> User clicked their own link.");
				domatch();
				DataStore.Remove("linked_match");
				Singleton<LevelTransitionManager>.Instance.PopScene(GroupManager.PlayfieldBackScene, true, true, true, true);
			}
			else if (CPlayField.Instance == null)
			{
				domatch ();
				Singleton<LevelTransitionManager>.Instance.PopScene ("PlayField", true, true, true, true);
			} 
			else if (CPlayField.Instance.MatchupShown && User.LastChallengedUserId.Contains (userId)) 
			{
				domatch ();
				DarturnNet.ChallengeAccept (userId, groupId);
			} 
			else 
			{
				DarturnNet.ChallengeReject (userId, groupId);
			}
		});
		AnalyticsManager.LogEvent("CHALLENGE.RECEIVE");
		if (rejected)
		{
			DarturnNet.ChallengeReject(userId, groupId);
		}
		else if(User.Me.Groups.Contains(groupId) || groupId.Contains('*'))
		{
			if (User.Me.TutorialStep < 4)
			{
				yield break;
			}
			handle();
		}
		else
		{
			// Joins the group first, then runs the same handle logic once membership is recorded.
			GroupNet.JoinGroup(groupId, groupData =>
			{
				if (groupData == null)
				{
					Debug.LogError ("Failed to join group: " + groupId);
					return;
				}
				if (!User.Me.Groups.Contains(groupData.GroupId))
					User.Me.Groups.Add(groupData.GroupId);
				if (User.Me.TutorialStep < 4)
				{
					return;
				}
				handle();
			});
		}
	}
}
