/*
 * Wraps the group and chat requests sent to the server. Fetching, creating, renaming, joining and
 * leaving groups and adding members go over HTTP through NetworkManager.WriteHTTP, while
 * subscribing, sending chat and listing messages are written to the SocketManager socket. Most
 * HTTP handlers share one path: on an exception they log and pass null; otherwise they read the
 * "group" object, collect its unique member userIds, resolve them through GroupManager.GetUsers,
 * and only then build GroupData for onComplete. Group IDs containing "|" are treated as reserved
 * and refused unless they contain the current user's Uid; rename and add-members refuse every such
 * ID. Create, join and getRival add the group ID to User.Me.Groups, and LeaveGroup removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GroupNet
{
    #region Group
    /// <summary>
    /// Get a list of groups
    /// </summary>
    /// <param name="groupIds">list of groupIds to fetch</param>
    /// <param name="onComplete">list of group and their last message (if any)</param>
    public static void GetGroups(List<string> groupIds, Callback<List<GroupData>> onComplete)
    {
        // A null or empty list sends no request and hands back an empty list at once, so callers
        // still get their callback.
        if (groupIds == null || groupIds.Count == 0)
        {
            if (onComplete != null)
            {
                onComplete(new List<GroupData>());
            }
            return;
        }

        JSONObject json = new JSONObject();
        json.AddField("groupIds", JSONObject.arr);
        foreach (string groupId in groupIds)
        {
            json["groupIds"].Add(groupId);
        }

        // The handler tests results rather than ex. When results is null, it logs ex and returns
        // an empty list.
        NetworkManager.WriteHTTP("group.getAll", json, (ex, results) =>
        {
            List<GroupData> groups = new List<GroupData>();
            if (results != null)
            {
                JSONObject groupList = results.Get("group", JSONObject.arr);
                // Member IDs from every group are merged without duplicates, so GetUsers is asked
                // once per user. For example, groups with members [a,b] and [b,c] give [a,b,c]. A
                // member without a userId contributes the empty string, at most once.
                List<string> userIDs = new List<string> ();
                groupList.list.ForEach(delegate(JSONObject groupData) {
                    groupData.Get("members", JSONObject.arr).list.ForEach(delegate(JSONObject member) {
                        var userId = member.Get("userId", String.Empty);
                        if (!userIDs.Contains(userId)) {
                            userIDs.Add (userId);
                        }
                    });
                });

                // The groups are built only inside this callback. The result therefore arrives
                // after the user lookup finishes, and each GroupData can attach its members' user
                // data.
                GroupManager.GetUsers(userIDs.ToArray(), (List<ReducedUser> users) => {
                    JSONObject lastMessages = results.Get("lastMessages", JSONObject.obj);
                    foreach (JSONObject groupData in groupList.list)
                    {
                        GroupData group = new GroupData (groupData, users);
                        // Reserved IDs are filtered out after fetching. An ID like "x|y" is
                        // skipped unless User.Me.Uid occurs somewhere in it, so the returned list
                        // can be shorter than groupList.
                        if (group.GroupId.Contains ("|") && !group.GroupId.Contains (User.Me.Uid)) {
                            continue;
                        }
                        // lastMessages is keyed by group ID. Groups without an entry, or with a
                        // non-object entry, keep their default Message and LastUpdate.
                        if (lastMessages != null && lastMessages.HasField(group.GroupId))
                        {
                            JSONObject message = lastMessages[group.GroupId];
                            if (message.IsObject)
                            {
                                group.Message = message.Get("data", String.Empty).RemoveEscapeSequences ();
                                if (message.HasField("ts"))
                                {
                                    // "ts" is read as milliseconds added to
                                    // DateTimeExtensions.Epoch(). When the field is absent,
                                    // LastUpdate is left untouched rather than set to the epoch.
                                    group.LastUpdate = DateTimeExtensions.Epoch().AddMilliseconds(message.Get ("ts", (long)0));
                                }
                            }
                        }

                        groups.Add(group);
                    }

                    if (onComplete != null)
                    {
                        onComplete(groups);
                    }
                });
            }
            else
            {
                Debug.LogError("Error fetching groups: " + ex);
                if (onComplete != null)
                {
                    onComplete(groups);
                }
            }

        }, null, new List<int>() { 400, 401, 402, 500 });
    }

    /// <summary>
    /// Fetches one group by ID. The reserved-ID guard returns null without any request, using the
    /// same rule as GetGroups, so "x|y" is refused unless it contains the current Uid.
    /// </summary>
    public static void GetGroup(string groupId, Callback<GroupData> onComplete)
    {
        // Make sure we aren't getting a reserved group Id
        if (groupId.Contains ("|") && !groupId.Contains (User.Me.Uid)) {
            if (onComplete != null) {
                onComplete (null);
            }
            return;
        }

        JSONObject json = new JSONObject();
        json.AddField("groupId", groupId);

        NetworkManager.WriteHTTP("group.get", json, (ex, results) => {
            if (ex != null) {
                Debug.LogError ("group.get failed with " + ex.Message);
                if (onComplete != null) {
                    onComplete (null);
                }
                return;
            }
            // Once ex is null, the response is parsed immediately. Members are de-duplicated
            // before the user lookup, as in GetGroups.
            JSONObject groupJSON = results.Get ("group", JSONObject.obj);
            List<string> userIDs = new List<string>();
            groupJSON.Get ("members", JSONObject.arr).list.ForEach (delegate(JSONObject member) {
                var userId = member.Get ("userId", String.Empty);
                if (!userIDs.Contains (userId)) {
                    userIDs.Add (userId);
                }
            });
            GroupManager.GetUsers(userIDs.ToArray(), (List<ReducedUser> users) => {
                GroupData group = null;
                if (results != null)
                {
                    group = new GroupData (groupJSON, users);
                }
                else
                {
                    Debug.LogError("Error fetching group " + groupId + ": " + ex);
                }

                if (onComplete != null)
                {
                    onComplete(group);
                }
            });
        }, null, new List<int>() { 400, 401, 402, 500 });
    }

    /// <summary>
    /// Asks the server for the group shared with one opponent, identified by opponentId instead of
    /// a group ID. On success the group ID is added to User.Me.Groups only if it is not already
    /// there.
    /// </summary>
    public static void GetRivalGroup(string rivalId, Callback<GroupData> onComplete)
    {
        var json = new JSONObject ();
        json.AddField ("opponentId", rivalId);
        NetworkManager.WriteHTTP ("group.getRival", json, (ex, results) => {
            if (ex != null) {
                Debug.LogError ("group.getRival failed with " + ex.Message);
                if (onComplete != null) {
                    onComplete (null);
                }
                return;
            }
            JSONObject groupJSON = results.Get ("group", JSONObject.obj);
            List<string> userIDs = new List<string>();
            groupJSON.Get ("members", JSONObject.arr).list.ForEach (delegate(JSONObject member) {
                var userId = member.Get ("userId", String.Empty);
                if (!userIDs.Contains (userId)) {
                    userIDs.Add (userId);
                }
            });
            GroupManager.GetUsers (userIDs.ToArray (), (List<ReducedUser> users) => {
                GroupData group = null;
                if (results != null) {
                    group = new GroupData (groupJSON, users);

                    if (!User.Me.Groups.Contains(group.GroupId)) {
                        User.Me.Groups.Add(group.GroupId);
                    }
                } else {
                    Debug.LogError("Error fetching group for users: " + rivalId + " and " + User.Me.Uid + ": " + ex);
                }
                if (onComplete != null) {
                    onComplete (group);
                }
            });
        }, null, new List<int>() { 400, 401, 402, 500 });
    }

    /// <summary>
    /// The new group's name comes from the localized "userGroup" text, with every "[USER]" replaced
    /// by the current user's name. No members are passed, so the returned member list is whatever
    /// the server puts in the group.
    /// </summary>
    public static void CreateGroup(Callback<GroupData> onComplete)
    {
        AnalyticsManager.LogEvent("GROUP.CREATE");

        JSONObject json = new JSONObject();
        json.AddField("name", Localization.Get("userGroup").Replace("[USER]", User.Me.Name));

        NetworkManager.WriteHTTP("group.create", json, (ex, results) => {
            if (ex != null) {
                Debug.LogError ("group.create failed with " + ex.Message);
                if (onComplete != null) {
                    onComplete (null);
                }
                return;
            }

            JSONObject groupJson = results.Get("group", JSONObject.obj);
            List<string> userIDs = new List<string>();
            groupJson.Get ("members", JSONObject.arr).list.ForEach (delegate(JSONObject member) {
                var userId = member.Get ("userId", String.Empty);
                if (!userIDs.Contains (userId)) {
                    userIDs.Add (userId);
                }
            });
            GroupManager.GetUsers (userIDs.ToArray (), (List<ReducedUser> users) => {
                GroupData group = null;
                if (results != null) {
                    group = new GroupData(groupJson, users);
                    // Unlike GetRivalGroup, the ID is added without checking for an existing
                    // entry.
                    User.Me.Groups.Add(group.GroupId);
                } else {
                    Debug.LogError("Error creating group: " + ex);
                }
                if (onComplete != null) {
                    onComplete (group);
                }
            });
        }, null, new List<int>() { 400, 401, 402, 500 });
    }

    /// <summary>
    /// Rename is stricter than get or join. Any ID containing "|" is refused, even one that
    /// includes the current Uid, and onComplete receives null.
    /// </summary>
    public static void RenameGroup(string groupId, string groupName, Callback<GroupData> onComplete)
    {
        if (groupId.Contains ("|")) {
            if (onComplete != null) {
                onComplete (null);
            }
            return;
        }

        AnalyticsManager.LogEvent("GROUP.RENAME");

        JSONObject json = new JSONObject();
        json.AddField("groupId", groupId);
        json.AddField("name", groupName);

        NetworkManager.WriteHTTP("group.setName", json, (ex, results) => {
            if (ex != null) {
                Debug.LogError ("group.setName failed with " + ex.Message);
                if (onComplete != null) {
                    onComplete (null);
                }
                return;
            }
            JSONObject groupJSON = results.Get ("group", JSONObject.obj);
            List<string> userIDs = new List<string>();
            groupJSON.Get ("members", JSONObject.arr).list.ForEach (delegate(JSONObject member) {
                var userId = member.Get ("userId", String.Empty);
                if (!userIDs.Contains (userId)) {
                    userIDs.Add (userId);
                }
            });
            GroupManager.GetUsers (userIDs.ToArray (), (List<ReducedUser> users) => {
                GroupData group = null;
                if (results != null) {
                    group = new GroupData (groupJSON, users);
                } else {
                    var code = ex.Code;
                    PopupManager.SpawnError(ex.Message, null, 2, code);
                    Debug.LogError("Error renaming group: " + ex);
                }
                if (onComplete != null) {
                    onComplete (group);
                }
            });
        }, null, new List<int>() { 400, 401, 402, 500 });
    }

    /// <summary>
    /// Joining uses the same reserved-ID rule as GetGroup. Reserved IDs that do not include the
    /// current Uid get null without a request.
    /// </summary>
    public static void JoinGroup(string groupId, Callback<GroupData> onComplete)
    {
        // Make sure we aren't joining a reserved group Id
        if (groupId.Contains ("|") && !groupId.Contains (User.Me.Uid)) {
            if (onComplete != null) {
                onComplete (null);
            }
            return;
        }

        JSONObject json = new JSONObject();
        json.AddField("groupId", groupId);

        NetworkManager.WriteHTTP("group.addMe", json, (ex, results) => {
            if (ex != null) {
                Debug.LogError ("group.addMe failed with " + ex.Message);
                if (onComplete != null) {
                    onComplete (null);
                }
                return;
            }
            JSONObject groupJSON = results.Get("group", JSONObject.obj);
            List<string> userIDs = new List<string> ();
            groupJSON.Get ("members", JSONObject.arr).list.ForEach (delegate(JSONObject member) {
                var userId = member.Get ("userId", String.Empty);
                if (!userIDs.Contains (userId)) {
                    userIDs.Add (userId);
                }
            });

            GroupManager.GetUsers(userIDs.ToArray(), (List<ReducedUser> users) => {
                GroupData group = null;
                if (results != null)
                {
                    group = new GroupData (groupJSON, users);
                    // The joined group's ID is appended to User.Me.Groups with no duplicate check.
                    User.Me.Groups.Add(group.GroupId);
                }
                else
                {
                    Debug.LogError("Error joining group " + groupId + ": " + ex);
                }
                if (onComplete != null) {
                    onComplete(group);
                }
            });
        }, null, new List<int>() { 400, 401, 402, 500 });
    }

    /// <summary>
    /// Leaving uses a plain Callback, so the caller learns nothing about success or failure.
    /// </summary>
    public static void LeaveGroup(string groupId, Callback onComplete)
    {
        AnalyticsManager.LogEvent("GROUP.REMOVE");

        JSONObject json = new JSONObject();
        json.AddField("groupId", groupId);

        NetworkManager.WriteHTTP("group.removeMe", json, (ex, results) => {
            // The local list is updated and onComplete runs before ex is examined. User.Me.Groups
            // therefore loses the ID even when the server call failed.
            User.Me.Groups.Remove(groupId);
            if (onComplete != null)
            {
                onComplete();
            }

            if (ex != null)
            {
                Debug.LogError("Error leaving group: " + ex);
            }
        }, null, new List<int>() { 400, 401, 402, 500 });
    }

    /// <summary>
    /// A reserved ID yields null, while an empty or null rivalIds yields an empty list, so callers
    /// can tell a refused group from an empty request.
    /// </summary>
    public static void AddGroupMembers(string groupId, List<string> rivalIds, Callback<List<GroupData.GroupUser>> onComplete)
    {
        if (groupId.Contains ("|")) {
            if (onComplete != null) {
                onComplete (null);
            }
            return;
        }

        if (rivalIds == null || rivalIds.Count == 0)
        {
            if (onComplete != null)
            {
                onComplete(new List<GroupData.GroupUser>());
            }
            return;
        }

        // The analytics event records how many IDs were requested, not how many were actually
        // added.
        AnalyticsManager.LogEvent("GROUP.ADDMEMBERS", new System.Collections.Generic.Dictionary<string, object>() { { "count", rivalIds.Count } });

        JSONObject request = new JSONObject();
        request.AddField("groupId", groupId);
        request.AddField("userIds", JSONObject.arr);
        rivalIds.ForEach (delegate(string rivalId) {
            request["userIds"].Add(rivalId);
        });

        NetworkManager.WriteHTTP("group.addUsers", request, (ex, results) => {
            List<GroupData.GroupUser> newUsers = new List<GroupData.GroupUser>(rivalIds.Count);
            if (ex != null)
            {
                Debug.LogError("Error adding rivals to group: " + ex);
            }
            else
            {
                // results is reused to hold first the "group" object and then its "members" array.
                // The lambda below searches that array.
                results = results.Get("group", JSONObject.obj);
                results = results.Get("members", JSONObject.arr);
                // Only the requested rivalIds are resolved, not every member. Each resolved user
                // is paired with the member entry that has the same userId. For a request of [a,b]
                // where the server's members are [me,a], only a is returned.
                GroupManager.GetUsers(rivalIds.ToArray(), (List<ReducedUser> users) => {
                    foreach (ReducedUser user in users)
                    {
                        var member = results.list.Find(match => { return match.Get("userId", String.Empty) == user.UserID; });
                        if (member != null)
                        {
                            newUsers.Add(new GroupData.GroupUser(member, user));
                        }
                    }

                    if (onComplete != null)
                    {
                        onComplete(newUsers);
                    }
                });
                // This return keeps the empty-list callback below from also firing on success.
                // Without it, onComplete would run twice.
                return;
            }

            // Reached only after an error. The caller then receives an empty list rather than
            // null.
            if (onComplete != null)
            {
                onComplete(newUsers);
            }
        }, null, new List<int>() { 400, 401, 402, 500 });
    }

    /// <summary>
    /// Resolves user info for a list of IDs. An empty or null list answers immediately with an
    /// empty list; otherwise the callback is handed straight to GroupManager.GetUsers.
    /// </summary>
    public static void GetUsersInfo(List<string> rivalIds, Callback<List<ReducedUser>> onComplete)
    {
        if (rivalIds == null || rivalIds.Count == 0)
        {
            if (onComplete != null)
            {
                onComplete(new List<ReducedUser>());
            }
            return;
        }

        GroupManager.GetUsers(rivalIds.ToArray(), onComplete);
    }
    #endregion

    #region Settings
    /// <summary>
    /// Stores one per-user boolean preference for a group. A reserved ID not containing the current
    /// Uid completes immediately without a request.
    /// </summary>
    public static void UpdateSettingForGroup(string groupId, string setting, bool value, Callback onComplete)
    {
        // Make sure we aren't editing a reserved group Id
        if (groupId.Contains ("|") && !groupId.Contains (User.Me.Uid)) {
            if (onComplete != null) {
                onComplete ();
            }
            return;
        }

        JSONObject json = new JSONObject();
        json.AddField("groupId", groupId);
        json.AddField("key", setting);
        // The bool is sent as its ToString() text, "True" or "False", not as a JSON boolean.
        json.AddField("value", value.ToString());

        // onComplete fires whether or not the request failed; ex and results are ignored. This
        // call's status list also includes 404.
        NetworkManager.WriteHTTP("group.setUserPref", json, (ex, results) => {
            if (onComplete != null)
            {
                onComplete();
            }
        }, null, new List<int>() { 400, 401, 402, 404, 500 });
    }
    #endregion

    #region Chat
    /// <summary>
    /// Subscribes the socket to one group, wrapped in the "groupIds" array. Nothing is sent when
    /// there is no SocketManager instance.
    /// </summary>
    public static void SubscribeToGroup(string groupId)
    {
        JSONObject json = new JSONObject();
        json.AddField("cmd", "group.subscribe");
        json.AddField("groupIds", JSONObject.arr);
        json["groupIds"].Add(groupId);

        //Has to be over socket because eventing through server-side Gearman is async, i.e. notifications might not come otherwise
        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    /// <summary>
    /// Sends a chat message over the socket. onSend receives null on error or a ChatMessageData
    /// built locally from User.Me on success.
    /// </summary>
    public static void SendChat(string groupId, string chatMsg, Callback<ChatMessageData> onSend)
    {
        // The text passes through RemoveEscapeSequences(true) before sending, and the local echo
        // at the callback passes it through again with false.
        chatMsg = chatMsg.RemoveEscapeSequences(true);

        JSONObject json = new JSONObject();
        json.AddField("cmd", "group.message");
        json.AddField("groupId", groupId);
        json.AddField("data", chatMsg);

        //Has to be over socket because of async eventing again
        SocketManager.Instance.WriteSocket(json, delegate (NetworkException ex, JSONObject result)
        {
            if (onSend != null)
            {
                if (ex != null)
                {
                    Debug.LogError("Error sending message \"" + chatMsg + "\" to group: " + ex);
                    onSend(null);
                } else
                {
                    // Only the timestamp comes from the server reply. When "ts" is missing, the
                    // local DateTimeExtensions.TimeStamp() value is used, and either value is
                    // added as milliseconds to the epoch.
                    onSend(new ChatMessageData()
                    {
                        Portrait = (Texture2D)User.Me.Picture,
                        Sender = User.Me.Name,
                        UserId = User.Me.Uid,
                        Message = chatMsg.RemoveEscapeSequences(false),
                        Time = DateTimeExtensions.Epoch().AddMilliseconds(result.Get("ts", DateTimeExtensions.TimeStamp())),
                        oid = null
                    });
                }
            }
        }, true);
    }

    /// <summary>
    /// Asks for a group's message list over the socket. The list arrives through socket callbacks,
    /// not as a return value, and nothing is sent without a SocketManager instance.
    /// </summary>
    public static void QueryMessageList(string groupId)
    {
        JSONObject json = new JSONObject();
        json.AddField("cmd", "group.messageList");
        json.AddField("groupId", groupId);

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }
    #endregion
}
