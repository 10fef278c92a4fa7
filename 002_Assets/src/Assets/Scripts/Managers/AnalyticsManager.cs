using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The game's analytics events. No analytics service is built in: each event is
/// kept in Events, in the order logged, and written to the log.
/// </summary>
public static class AnalyticsManager
{
	/// <summary>
	/// Every event logged so far: its name and its parameters (null when it has none).
	/// </summary>
	public static readonly List<KeyValuePair<string, Dictionary<string, object>>> Events = new List<KeyValuePair<string, Dictionary<string, object>>>();

	private static bool ms_Initialized;

	public static void Initialize()
	{
		if (ms_Initialized)
		{
			return;
		}

		ms_Initialized = true;
		Debug.Log("AnalyticsManager.Initialize() --> no analytics service; events are kept and logged");
	}

	public static void SetUser(User user)
	{
		Debug.Log("AnalyticsManager.SetUser() --> " + (user != null ? user.Uid : "none"));
	}

	public static void LogEvent(string eventName, Dictionary<string, object> parameters = null)
	{
		var copy = parameters != null ? new Dictionary<string, object>(parameters) : null;
		Events.Add(new KeyValuePair<string, Dictionary<string, object>>(eventName, copy));

		string text = copy == null ? string.Empty : " {" + string.Join(", ", copy.Select(kv => kv.Key + "=" + kv.Value).ToArray()) + "}";
		Debug.Log("AnalyticsManager.LogEvent() --> " + eventName + text);
	}

	public static void LogRevenue(IAPData data)
	{
		LogEvent("REVENUE", new Dictionary<string, object>
		{
			{ "itemId", data.ItemId }, { "amount", data.Amount }, { "costUSD", data.CostUSD }
		});
	}
}
