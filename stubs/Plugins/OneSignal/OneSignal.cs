// Stand-in for the OneSignal push plugin: the device registers under its own id, and a notification that the user opens (Host's
// link command) reaches the handler the game gave, as the plugin hands it on; nothing is sent to a push service.
using System.Collections.Generic;
using UnityEngine;

public class OneSignal
{
	public delegate void NotificationReceived(string message, Dictionary<string, object> additionalData, bool isActive);

	public delegate void IdsAvailable(string playerID, string pushToken);

	static string s_AppId;
	static NotificationReceived s_NotificationReceived;
	static IdsAvailable s_IdsAvailable;
	static readonly List<Dictionary<string, object>> s_Opened = new List<Dictionary<string, object>>();

	public static void Init(string appId, string googleProjectNumber, NotificationReceived inNotificationDelegate)
	{
		s_AppId = appId;
		s_NotificationReceived = inNotificationDelegate;
		foreach (Dictionary<string, object> opened in s_Opened.ToArray())
			inNotificationDelegate(string.Empty, opened, false);
		s_Opened.Clear();
	}

	/// <summary>The device's push registration: its own id, as the plugin reports it once registered.</summary>
	public static void GetIdsAvailable(IdsAvailable inIdsAvailableDelegate)
	{
		s_IdsAvailable = inIdsAvailableDelegate;
		s_IdsAvailable(SystemInfo.deviceUniqueIdentifier, "push-" + SystemInfo.deviceUniqueIdentifier);
	}

	/// <summary>The user opens a notification that carries this url: the game hears of it as an opened notification (not
	/// active), once it has called Init.</summary>
	public static void Open(string url)
	{
		Dictionary<string, object> data = new Dictionary<string, object> { { "url", url } };
		if (s_NotificationReceived != null)
			s_NotificationReceived(string.Empty, data, false);
		else
			s_Opened.Add(data);
	}
}
