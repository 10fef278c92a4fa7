/*
 * Builds JSON request bodies for bot-match and skill-shot endpoints and sends them through
 * NetworkManager, which handles the host, headers, auth retry and response parsing. Callers
 * receive either a NetworkException or the response JSON. The bot lookups mark 400, 404 and 500 as
 * recoverable. Those statuses then skip ErrorSorter, which could escalate to an
 * unrecoverable-error handler, and go through ProcessResponse to the callback.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class DarbotNet
{
	public static void Create(string tier, string botID = null, Callback<NetworkException, JSONObject> callback = null)
	{
		var request = new JSONObject();
		request.AddField("tier", tier);

		//request the bot to come from a certain bot set if it's provided
		if(!string.IsNullOrEmpty(botID))
			request.AddField("botId", botID);

		NetworkManager.WriteHTTP("multibot.create", request, callback);
	}


	public static void GetBot(Callback<NetworkException,JSONObject> callback = null)
	{
		// Because this body is a non-null empty object, WriteHTTP defaults the verb to POST.
		// GetBotSet and the other lookups pass null and default to GET.
		var request = new JSONObject();

		var recoverableErrors = new List<int> {400, 404, 500};

		NetworkManager.WriteHTTP("user.getBot", request, callback, null, recoverableErrors);
	}

	public static void GetBotSet(Callback<NetworkException,JSONObject> callback = null)
	{
		var recoverableErrors = new List<int> {400, 404, 500};

		// Recoverable Error Codes: 404 - there are no bots
		NetworkManager.WriteHTTP("user.getBotSet", null, callback, null, recoverableErrors);
	}

	public static void GetBotTimes(Callback<NetworkException, JSONObject> callback = null)
	{
		var recoverableErrors = new List<int> {400, 404, 500};

		// Recoverable Error Codes: 404 - there are no bots
		NetworkManager.WriteHTTP("user.getBotTimes", null, callback, null, recoverableErrors);
	}

	/// <summary>
	/// Converts the server's bot list into ReducedUser entries; botsCB always receives a list,
	/// which is empty when the call fails.
	/// </summary>
	public static void GetBotSetTimes(Callback<List<ReducedUser>> botsCB)
	{
		var recoverableErrors = new List<int> {400, 404, 500};

		// Recoverable Error Codes: 404 - there are no bots
		NetworkManager.WriteHTTP("user.getBotSetTimes", null, delegate(NetworkException ex, JSONObject json)
			{
				var results = new List<ReducedUser>();
				if (ex != null)
				{
					Debug.LogError(ex);
				}
				else
				{
					// A missing "bots" reads as an empty array and a missing "botTimes" as an
					// empty object keyed by user ID.
					var botList = json.Get("bots", JSONObject.arr).list;
					var botCooldown = json.Get("botTimes", JSONObject.obj);
					DataStore.Add("botData", botList);
					botList.ForEach(bot =>
					                {
						                // Null entries in the bot array are skipped, so results
						                // can be shorter than botList.
						                if (bot.IsNull == false)
						                {
							                var reduced = new ReducedUser(bot);
							                //I dont like this
							                reduced.LastSeen = 0;
							                // Math.Abs makes the cooldown non-negative, so a
							                // stored -30 becomes 30; a bot with no entry gets 0.
							                reduced.TimeRemaining = Math.Abs(botCooldown.Get(reduced.UserID, 0L));
							                results.Add(reduced);
						                }
					                });
				}

				if (botsCB != null)
					botsCB(results);
			}, null, recoverableErrors);
	}

	public static void GetBotByName(string name, Callback<NetworkException,JSONObject> callback = null)
	{
		var request = new JSONObject();
		request.AddField("name", name);

		var recoverableErrors = new List<int> {400, 404, 500};

		NetworkManager.WriteHTTP("user.getBotByName", request, callback, null, recoverableErrors);
	}

	public static void End(string gameID, int playerScore, int botScore,int playerKnockouts,int botKnockouts, string playerId, string botId, string lastShot, bool surrendered, Callback<NetworkException, JSONObject> callback = null)
	{
		var request = new JSONObject();
		request.AddField("gameId", gameID);

		// The results array holds the player first and the bot second; only the player entry
		// carries "surrendered".
		var results = new JSONObject(JSONObject.Type.ARRAY);

		var player = new JSONObject();
		player.AddField("playerId", playerId);
		player.AddField("score", playerScore);
		player.AddField("knockouts", playerKnockouts);
		player.AddField("isBot", false);
		player.AddField("surrendered", surrendered);

		var bot = new JSONObject();
		bot.AddField("playerId", botId);
		bot.AddField("score", botScore);
		bot.AddField("knockouts", botKnockouts);
		bot.AddField("isBot", true);

		results.Add(player);
		results.Add(bot);

		request.AddField("results", results);

		request.AddField("whoTurn", lastShot);

		NetworkManager.WriteHTTP("multibot.end", request, callback);
	}

	public static void SkillShotMade(string skillShot)
	{
		var request = new JSONObject();
		request.AddField("skillshot", skillShot);
		// The throwaway write registers no response handler, so no callback, latency check or
		// error handling runs. It also skips WriteHTTP's BuildMode check and uses whatever
		// CurrentHost is set.
		NetworkManager.WriteHTTPThrowaway("skillshot.made", request); 
	}
}
