using System;
using UnityEngine;

/// <summary>
/// Static helpers that build one JSON command each and write it over the socket. Most calls
/// silently send nothing when there is no SocketManager instance.
/// </summary>
public class DarturnNet
{
    /// <summary>
    /// Raised after Sync and after Echo, whether or not the message could be written.
    /// </summary>
    public delegate void SyncSent();
    public static event SyncSent SyncSentEvent;

    #region Matchmaking

    /// <summary>
    /// Add user to the queue; they may time out after 2 minutes
    /// </summary>
    /// <param name="tier">The ID of the pool tier to enter</param>
    /// <param name="forceBot">Force queue to give a bot (used for debug)</param>
    /// <param name="allowBot">If this option is null, the queue will use Tier's default bot option. 
    /// Otherwise, the allowBot option will be interpreted as passed.</param>
    public static void MatchAdd (string tier, bool forceBot = false, bool? allowBot = null) {
        var json = new JSONObject ();
        json.AddField ("cmd", "match.add");
        json.AddField ("tier", tier);
        // The forceBot key is left out entirely unless it is true.
        if (forceBot)
            json.AddField ("forceBot", true);
        if (allowBot == null)
            json.AddField ("allowBot", TierData.GetLevelFromID(tier).Bots);
        else
            json.AddField ("allowBot", allowBot.Value);

        // With no socket instance the request is dropped and nothing is logged.
        if (SocketManager.Instance) {
            SocketManager.Instance.WriteSocket (json);
        }
    }

    /// <summary>
    /// Remove user from queue
    /// </summary>
    /// <param name="tier">The ID of the pool tier to leave</param>
    public static void MatchRemove (string tier) {
        var json = new JSONObject ();
        json.AddField ("cmd", "match.remove");
        json.AddField ("tier", tier);

        if (SocketManager.Instance) {
            SocketManager.Instance.WriteSocket (json);
        }
    }
    #endregion


    #region Gameplay

    /// <summary>
    /// Exchange a person's entire state (locally)
    /// </summary>
    /// <param name="gameID">Opponent's userId</param>
    /// <param name="state">Sync state (as JSON)</param>
    public static void Sync (string gameID, JSONObject state)
    {
        var json = new JSONObject();
        // Uses the short keys c, g and s, not the cmd, gameId and state keys the other commands
        // send.
        json.AddField("c", "ds"); //DarturnSync
        json.AddField("g", gameID);
        json.AddField("s", state);

        if (SocketManager.Instance)
        {
            // Sent with no callback and false as the third argument, the same as Aim. The other
            // commands use WriteSocket's defaults.
            SocketManager.Instance.WriteSocket(json, null, false);
        } else
        {
            Debug.LogError("SocketManager is null in DarturnNet.Sync()!");
        }

        // Fires even when the socket was missing and only an error was logged.
        if (SyncSentEvent != null)
            SyncSentEvent();
    }

    /// <summary>
    /// Echo a person's game state to ensure you're not falling behind
    /// </summary>
    /// <param name="state">The state corresponding with teh user's current turn</param>
    /// <returns> Timestamp of the request in milliseconds </returns>
    public static double Echo(JSONObject state)
    {
        var json = new JSONObject();
        json.AddField("cmd", "system.echo");

        // The Unix epoch in UTC, so the timestamp does not depend on the device's time zone.
        DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Milliseconds since the epoch as a double, including fractions. For example, 1.5 seconds
        // after the epoch gives 1500.
        double millis = (DateTime.UtcNow - epochStart).TotalMilliseconds;
        // This changes the caller's state object. It keeps the ct field after the call returns.
        state.AddField("ct", millis);

        json.AddField("state", state);

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }

        if (SyncSentEvent != null)
            SyncSentEvent();

        // This is the same value stored under ct, so a later reply carrying ct can be compared
        // with it.
        return millis;
    }

    /// <summary>
    /// Sync the entire playfield to ensure you aren't falling behind
    /// </summary>
    /// <param name="gameID"></param>
    /// <param name="state"></param>
    public static void PlayfieldSync(string gameID, JSONObject state)
    {
        var json = new JSONObject();
        json.AddField("cmd", "darturn.playfieldSync");
        json.AddField("gameId", gameID);
        json.AddField("state", state);

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    /// <summary>
    /// Exchange a person's aim changes (locally)
    /// </summary>
    /// <param name="gameID">Opponent's userId</param>
    /// <param name="percent">Meter percentage</param>
    /// <param name="angle">Degrees from vertical spiral</param>
    public static void Aim(string gameID, float percent, float angle)
    {
		JSONObject json = new JSONObject();
		json.AddField ("c", "da");
		json.AddField ("g", gameID);
		// StringSerializeFloat must return an integer string here. int.Parse throws
		// FormatException otherwise, and nothing is sent.
		json.AddField ("p", int.Parse(NetworkRigidbodyManager.StringSerializeFloat(percent)));
		// The cast truncates toward zero, so 45.9 degrees is sent as 45 and -3.7 as -3.
		json.AddField ("a", (int)angle);

		if (SocketManager.Instance) {
			SocketManager.Instance.WriteSocket (json, null, false);
		}
    }

    /// <summary>
    /// Receive darturn game state
    /// </summary>
    /// <param name="gameId">Game ID</param>
    /// <returns>returns JSONObject via the SocketManager's darturn.get socket callback instead of here.</returns>
    public static void DarturnGet(string gameID)
    {
        var json = new JSONObject();
        json.AddField("cmd", "darturn.get");
        json.AddField("gameId", gameID);

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    /// <summary>
    /// Notifies the server that the turn has ended, adding both players' results to the given state.
    /// </summary>
    /// <param name="gameId">Game ID</param>
    public static void DarturnTurnEnd(string gameID, JSONObject gameState, string uidA, int scoreA, int knockoutsA, int shooterIDA, string uidB, int scoreB, int knockoutsB, int shooterIDB)
    {
        var json = new JSONObject();
        json.AddField("cmd", "darturn.turnEnd");
        json.AddField("gameId", gameID);

        //Create new states for both player A and player B
        JSONObject playerA = new JSONObject();
        playerA.AddField("score", scoreA);
        playerA.AddField("knockouts", knockoutsA);
        playerA.AddField("shooterId", shooterIDA);
        JSONObject playerB = new JSONObject();
        playerB.AddField("score", scoreB);
        playerB.AddField("knockouts", knockoutsB);
        playerB.AddField("shooterId", shooterIDB);

        //Create players JSONObject and add the state for players A and B
        JSONObject players = new JSONObject();
        // Players are keyed by their uid. Both uids must be non-empty field names for the server
        // to tell the two results apart.
        players.AddField(uidA, playerA);
        players.AddField(uidB, playerB);

        //Add players to the game state
        gameState.AddField("players", players);
       
        // The caller's gameState is changed: it now holds the players field it was sent with.
        json.AddField("state", gameState);

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    /// <summary>
    /// Notifies the server that the game has ended. Updates darturn if applicable.
    /// </summary>
    /// <param name="gameId">Game ID</param>
    public static void DarturnEnd(string gameID, string uidA, int scoreA, int knockoutsA, string uidB, int scoreB, int knockoutsB, bool quit)
    {
        var json = new JSONObject();
        json.AddField("cmd", "darturn.end");
        json.AddField("gameId", gameID);

        // This state holds only players with score and knockouts. Unlike turnEnd, no shooterId is
        // sent.
        JSONObject state = new JSONObject();
        JSONObject players = new JSONObject();

        JSONObject playerA = new JSONObject();
        playerA.AddField("score", scoreA);
        playerA.AddField("knockouts", knockoutsA);
        players.AddField(uidA, playerA);

        JSONObject playerB = new JSONObject();
        playerB.AddField("score", scoreB);
        playerB.AddField("knockouts", knockoutsB);
        players.AddField(uidB, playerB);

        state.AddField("players", players);

        json.AddField("quit", quit);
        json.AddField("state", state);

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    /// <summary>
    /// Notifies the server you're ready. Will be sent to the other player.
    /// </summary>
    /// <param name="gameId">Game ID</param>
    public static void DarturnReady(string gameID)
    {
        var json = new JSONObject();
        json.AddField("cmd", "darturn.ready");
        json.AddField("gameId", gameID);
        // An empty state object is still sent, so the field is always present.
        json.AddField("state", new JSONObject());

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    //Notifies the server that physics have ended
    public static void DarturnPhysicsEnd(string gameID)
    {
        var json = new JSONObject();
        json.AddField("cmd", "darturn.physicsEnd");
        json.AddField("gameId", gameID);
        // An empty state object is sent here as in DarturnReady.
        json.AddField("state", new JSONObject());

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    //Notifies the server that the player has sent a taunt
    public static void DarturnTaunt(string gameID, string message)
    {
        var json = new JSONObject();
        json.AddField("cmd", "darturn.taunt");
        json.AddField("gameId", gameID);
        json.AddField("message", message);

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    public static void DarturnTurnStart(string gameID)
    {
        var json = new JSONObject();
        json.AddField("cmd", "darturn.turnStart");
        json.AddField("gameId", gameID);

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    #region Queue

    /// <summary>
    /// Add yourself to local match queue so others in your area may match with you.
    /// </summary>
    /// <param name="latitude">Latitude location</param>
    /// <param name="longitude">Longitude location</param>
    public static void QueueAdd (float lat, float lon) {
        var json = new JSONObject ();
        json.AddField ("cmd", "queue.add");
        json.AddField ("lat", lat);
        json.AddField ("lon", lon);

        if (SocketManager.Instance) {
            SocketManager.Instance.WriteSocket (json);
        }
    }

    /// <summary>
    /// Remove yourself from local match queue if you were previously added, will not remove your matchmaking queue
    /// </summary>
    public static void QueueRemove () {
        var json = new JSONObject ();
        json.AddField ("cmd", "queue.remove");

        if (SocketManager.Instance) {
            SocketManager.Instance.WriteSocket (json);
        }
    }

    /// <summary>
    /// Get all local users in queue for LocalPlay
    /// </summary>
    /// <param name="latitude">Latitude location</param>
    /// <param name="longitude">Longitude location</param>
    /// <returns>returns all local queue on Socket callback queue.localusers instead of hear</returns>
    public static void QueueLocalUsers (float lat, float lon) {
        var json = new JSONObject ();
        json.AddField ("cmd", "queue.localUsers");
        json.AddField ("lat", lat);
        json.AddField ("lon", lon);

        if (SocketManager.Instance) {
            SocketManager.Instance.WriteSocket (json);
        }
    }
    #endregion

    #region Challenge

    /// <summary>
    /// Request to challenge a person, will get a success/fail challenge.request callback via socket
    /// </summary>
    /// <param name="opponentID">Rival's userId</param>
    /// <param name="forceOpenSocket">if set to true allows starting new localplay game from Playfields</param>
    /// <returns>Returns via socket challenge.request on rival</returns>
    public static void ChallengeRequest(string opponentID, bool forceOpenSocket = false, string groupId = null)
    {
        // Analytics, lastChallenged and LastChallengedUserId are updated before any send, even if
        // no socket exists and forceOpenSocket is false.
        AnalyticsManager.LogEvent("CHALLENGE.SEND");
        DataStore.Add("lastChallenged", opponentID);
        JSONObject request = new JSONObject();
        request.AddField("cmd", "challenge.request");
        request.AddField("opponentId", opponentID);

        // An explicit groupId takes precedence over the stored one. An empty string counts as no
        // groupId.
        if (!String.IsNullOrEmpty(groupId))
        {
            request.AddField("groupId", groupId);
        }
        else if (DataStore.Has<string>("groupId"))
        {
            request.AddField("groupId", DataStore.Get<string>("groupId"));
        }

        // Keeps LastChallengedUserId free of duplicates.
        if (!User.LastChallengedUserId.Contains(opponentID))
        {
            User.LastChallengedUserId.Add(opponentID);
        }

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(request);
        }
        else if (forceOpenSocket)
        {
            // Adding SocketManager as a component of a new GameObject. The next line reads
            // Instance at once, so this depends on the new component having set Instance by then.
            new GameObject("SocketManager", typeof(SocketManager));
            SocketManager.Instance.SetupSocket(delegate (bool success)
            {
                // success is not checked. The request is written and the socket closed in the same
                // callback, so this temporary connection carries only this one request.
                SocketManager.Instance.WriteSocket(request);
                SocketManager.Instance.CloseSocket();
            });
        }
    }

    public static void ChallengeAccept(string rivalId, string groupId = null)
    {
        AnalyticsManager.LogEvent("CHALLENGE.RECEIVE", new System.Collections.Generic.Dictionary<string, object>() { { "result", "accept" } });
        JSONObject json = new JSONObject();
        json.AddField("cmd", "challenge.accept");
        json.AddField("opponentId", rivalId);
        // Accepting also records the rival, so both sides of a challenge end up in
        // LastChallengedUserId.
        if (!User.LastChallengedUserId.Contains(rivalId))
        {
            User.LastChallengedUserId.Add(rivalId);
        }
        // Same groupId rule as ChallengeRequest: the argument first, then the stored value.
        if (!String.IsNullOrEmpty(groupId))
        {
            json.AddField("groupId", groupId);
        } else if (DataStore.Has<string>("groupId"))
        {
            json.AddField("groupId", DataStore.Get<string>("groupId"));
        }

        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(json);
        }
    }

    public static void ChallengeReject(string opponentID, string groupId = null)
    {
        AnalyticsManager.LogEvent("CHALLENGE.RECEIVE", new System.Collections.Generic.Dictionary<string, object>() { { "result", "reject" } });
        // Rejecting removes the id again.
        if (User.LastChallengedUserId.Contains(opponentID))
        {
            User.LastChallengedUserId.Remove(opponentID);
        }
        JSONObject json = new JSONObject();
        if (!String.IsNullOrEmpty(groupId))
        {
            json.AddField("groupId", groupId);
        }
        else if (DataStore.Has<string>("groupId"))
        {
            json.AddField("groupId", DataStore.Get<string>("groupId"));
        }

        // Needs an open connection, not just an instance. Otherwise the HTTP fallback is used.
        if (SocketManager.Instance && SocketManager.Instance.IsConnected())
        {
            // cmd and opponentId are added only on the socket path. The HTTP path names the action
            // in the call and sends the opponent as toId.
            json.AddField("cmd", "challenge.reject");
            json.AddField("opponentId", opponentID);
            SocketManager.Instance.WriteSocket(json);
        } else
        {
            //Server accepts reject on user.challengeReject as well.
            json.AddField("toId", opponentID);
            NetworkManager.WriteHTTP("user.challengeReject", json, (exception, results) =>
            {
                if (exception != null)
                {
                    Debug.LogError("Challenge reject failed!");
                }
            });
        }
    }

    #endregion

    #region Status

    public static void StatusSubscribe(string[] userIDs)
    {
        var request = new JSONObject();
        request.AddField("cmd", "status.subscribe");
        var ids = new JSONObject(JSONObject.Type.ARRAY);
        // userIDs must not be null. An empty array sends an empty userIds list.
        foreach (string id in userIDs)
        {
            ids.Add(id);
        }
        request.AddField("userIds", ids);
        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(request);
        }
    }

    public static void StatusGet(string[] userIDs)
    {
        var request = new JSONObject();
        request.AddField("cmd", "status.get");
        var ids = new JSONObject(JSONObject.Type.ARRAY);
        // Same rules as StatusSubscribe: no null array, and an empty one is still sent.
        foreach (string id in userIDs)
        {
            ids.Add(id);
        }
        request.AddField("userIds", ids);
        if (SocketManager.Instance)
        {
            SocketManager.Instance.WriteSocket(request);
        }
    }

    #endregion
    #endregion
}
