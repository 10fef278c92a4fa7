// Stand-in for the OneSignal push plugin: keeps the app id and handlers it is given; no device registers, so no ids or notifications arrive.
using System.Collections.Generic;

public class OneSignal
{
	public delegate void NotificationReceived(string message, Dictionary<string, object> additionalData, bool isActive);

	public delegate void IdsAvailable(string playerID, string pushToken);

	static string s_AppId;
	static NotificationReceived s_NotificationReceived;
	static IdsAvailable s_IdsAvailable;

	public static void Init(string appId, string googleProjectNumber, NotificationReceived inNotificationDelegate)
	{
		s_AppId = appId;
		s_NotificationReceived = inNotificationDelegate;
	}

	public static void GetIdsAvailable(IdsAvailable inIdsAvailableDelegate)
	{
		s_IdsAvailable = inIdsAvailableDelegate;
	}
}
