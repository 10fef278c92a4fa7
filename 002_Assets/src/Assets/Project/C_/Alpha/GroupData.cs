/*
 * Holds one group parsed from server JSON: its id, name, message, type, the current user's
 * notification preferences, a last-update time and its members with win and loss counts and
 * status. A member is kept only when the given ReducedUser list has a user with the same id, and
 * the kept members are ordered with GroupUser.CompareTo. The invite link and message are fetched
 * over HTTP on first request and cached in ShareURL and ShareMessage. Either way they reach the
 * caller through a callback, at once when already cached.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Random = UnityEngine.Random;

public class GroupData
{
	public enum GroupType
	{
		Standard,
		Rival
	}

	public enum StatusTypes
	{
		Offline,
		Online,
		Home,
		Waiting,
		Playing
	}

	/// <summary>
	/// One member's record; ordering compares win-to-loss ratios, with losses floored at 1 so a
	/// player without losses is ranked by wins alone.
	/// </summary>
	public class GroupUser : IComparable
	{
		public string UserId;
		public uint Wins;
		public uint Losses;
		public string Status;

		/// <summary>
		/// Reads id, wins, losses and status from a member JSON object, falling back to an empty
		/// string or zero for each missing field.
		/// </summary>
		public GroupUser(JSONObject json, ReducedUser user)
		{
			UserId = json.Get("userId", string.Empty);
			Wins = json.Get("wins", 0u);
			Losses = json.Get("losses", 0u);
			Status = json.Get("status", string.Empty);
		}

		/// <summary>
		/// Builds a member from user data alone, with zero wins and losses and an empty status.
		/// </summary>
		public GroupUser(ReducedUser user)
		{
			UserId = user.UserID;
			Wins = 0u;
			Losses = 0u;
			Status = string.Empty;
		}

		/// <summary>
		/// Applies a partial update: fields absent from the JSON keep their values, and a JSON
		/// naming a different userId is rejected with a warning before anything changes.
		/// </summary>
		public void Update(JSONObject json)
		{
			if (json.HasField("userId") && json.Get("userId", string.Empty) != UserId)
			{
				Debug.LogWarning("Tried to update GroupUser with a different UserId!");
				return;
			}

			if (json.HasField("wins"))
			{
				Wins = json.Get("wins", 0u);
			}
			if (json.HasField("losses"))
			{
				Losses = json.Get("losses", 0u);
			}
			if (json.HasField("status"))
			{
				Status = json.Get("status", string.Empty);
			}
		}

		/// <summary>
		/// Ratios are wins / max(losses, 1). For example, 6 wins and 3 losses give 2.0, while 3
		/// wins and 0 losses give 3.0, so the first compares as -1 against the second. The cast
		/// throws InvalidCastException when other is not a GroupUser.
		/// </summary>
		public int CompareTo(object other)
		{
			GroupUser otherUser = (GroupUser)other;
			float left = (float)Wins / Mathf.Max((float)Losses, 1f);
			float right = (float)otherUser.Wins / Mathf.Max((float)otherUser.Losses, 1f);

			if (left < right)
			{
				return -1;
			}
			else if (left > right)
			{
				return 1;
			}
			else
			{
				return 0;
			}
		}
	}

	public string GroupId;
	public string Name;
	public string Message;
	public DateTime LastUpdate;
	public GroupType Type = GroupType.Standard;
	/// <summary>
	/// Readonly reference, so the constructor refills the list in place rather than replacing it.
	/// </summary>
	public readonly List<GroupUser> Members = new List<GroupUser>();
	/// <summary>
	/// Current user's chat and battle notification settings; both stay true when the group JSON
	/// holds no prefs for that user.
	/// </summary>
	public bool ChatNotifs = true;
	public bool BattleNotifs = true;
	public string ShareMessage;
	public string ShareURL;

	public GroupData(JSONObject json, List<ReducedUser> users)
	{
		JSONObject membersJson = json.Get("members", JSONObject.arr);

		GroupId = json.Get("oid", string.Empty);
		Name = json.Get("name", string.Empty);
		Message = json.Get("message", string.Empty).RemoveEscapeSequences(false);
		Type = json.GetEnum<GroupType>("groupType", GroupType.Standard);

		// Finds the current user's own member entry to read its prefs object; with no entry, an
		// empty object makes the "True" defaults apply.
		JSONObject userSettings = membersJson.list.Find(match => match.Get("userId", string.Empty) == User.Me.Uid);
		userSettings = userSettings == null ? JSONObject.obj : userSettings.Get("prefs", JSONObject.obj);
		// bool.TryParse writes false when parsing fails, so an unparseable value turns the
		// notification off instead of keeping the true default.
		bool.TryParse(userSettings.Get("chat", "True"), out ChatNotifs);
		bool.TryParse(userSettings.Get("battle", "True"), out BattleNotifs);

		// Takes the first field present among lastUpdate, modifiedAt and createdAt, read as
		// milliseconds since the epoch; with none present, the current UTC time is used.
		if (json.HasField("lastUpdate"))
		{
			LastUpdate = DateTimeExtensions.Epoch().AddMilliseconds(json.Get("lastUpdate", 0L));
		}
		else if (json.HasField("modifiedAt"))
		{
			LastUpdate = DateTimeExtensions.Epoch().AddMilliseconds(json.Get("modifiedAt", 0L));
		}
		else if (json.HasField("createdAt"))
		{
			LastUpdate = DateTimeExtensions.Epoch().AddMilliseconds(json.Get("createdAt", 0L));
		}
		else
		{
			LastUpdate = DateTime.UtcNow;
		}

		Members.Clear();
		foreach (JSONObject memberJson in membersJson.list)
		{
			if (memberJson == null || memberJson.IsNull)
			{
				Debug.LogWarning("User json was null.");
				continue;
			}
			ReducedUser user = users.Find(user2 => user2.UserID == memberJson.Get("userId", string.Empty));
			if (user == null)
			{
				Debug.LogWarning(string.Concat("User \"", memberJson.Get("userId", string.Empty), "\" not found in users list."));
				continue;
			}
			Members.Add(new GroupUser(memberJson, user));
		}

		// Orders the kept members by CompareTo's win ratio.
		Members.QSort((left, right) => left.CompareTo(right), 0, int.MaxValue);
	}

	/// <summary>
	/// Passes a cached link straight to linkCB; otherwise asks the server, caches the link only on
	/// success and passes null on an error or a reply without groupLink.
	/// </summary>
	public void GetInviteLink(Callback<string> linkCB)
	{
		if (string.IsNullOrEmpty(ShareURL))
		{
			JSONObject requestJson = new JSONObject();
			requestJson.AddField("groupId", GroupId);

			NetworkManager.WriteHTTP(
				"group.getLink",
				requestJson,
				(exception, json) =>
				{
					if (exception == null && json != null && json.HasField("groupLink"))
					{
						ShareURL = json.Get("groupLink", string.Empty);
						linkCB(ShareURL);
					}
					else
					{
						linkCB(null);
					}
				},
				"GET");
		}
		else
		{
			linkCB(ShareURL);
		}
	}

	/// <summary>
	/// Refetches when either the message or the link is empty, so a reply lacking link leaves
	/// ShareURL empty and the next call asks again; a failure passes null for both.
	/// </summary>
	public void GetInviteMessage(Callback<string, string> messageCB)
	{
		if (string.IsNullOrEmpty(ShareMessage) || string.IsNullOrEmpty(ShareURL))
		{
			JSONObject requestJson = new JSONObject();
			requestJson.AddField("groupId", GroupId);

			NetworkManager.WriteHTTP(
				"group.getMessage",
				requestJson,
				(exception, json) =>
				{
					if (exception == null && json != null && json.HasField("message"))
					{
						ShareMessage = json.Get("message", string.Empty);
						ShareURL = json.Get("link", string.Empty);
						messageCB(ShareMessage, ShareURL);
					}
					else
					{
						messageCB(null, null);
					}
				},
				"GET");
		}
		else
		{
			messageCB(ShareMessage, ShareURL);
		}
	}

	/// <summary>
	/// Linear search of Members by id; false also for ids dropped during parsing.
	/// </summary>
	public bool HasMember(string userId)
	{
		return Members.Find(match => match.UserId == userId) != null;
	}
}
