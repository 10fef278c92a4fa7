/*
 * Opens the Android share dialog for a url through a Java plugin and reports the share result to
 * the caller once, through a social event from CGlobals.
 */
using System;
using UnityEngine;

public abstract class AndroidSocialBridge
{
	private static Callback<bool> m_ResultCB = null;

	/// <summary>
	/// An empty url reports false at once. Otherwise the callback is stored in a static field, so a
	/// second Share before the result replaces the first callback. The invite is logged to
	/// analytics, with days since install, when the dialog opens, not when sharing succeeds.
	/// </summary>
	public static void Share(string url, Callback<bool> result = null)
	{
		if (string.IsNullOrEmpty(url))
		{
			if (result != null)
				result(false);

			return;
		}

		m_ResultCB = result;

		CGlobals.socialEventTriggeredEvent += ShareResult;
		
		using (var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
		{
			using (var currentActivityObject = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
			{
				using (var androidSocialObject = new AndroidJavaClass("com.lgdevshop.androidsocial.AndroidSocial"))
				{
					androidSocialObject.CallStatic("Display", new object[]
					{
						currentActivityObject, url
					});
				}
			}
		}
        
		//android sharing....tracking?
		AnalyticsManager.LogEvent("INVITE.SEND",
			new System.Collections.Generic.Dictionary<string, object>
			{
				{ "installLength", (DateTime.UtcNow - User.Me.InstallDate).TotalDays },
				{ "platform", "ANDROID" },
				{ "url", url },
				{ "sender", User.Me.Uid }
			});
	}
	
	/// <summary>
	/// Unsubscribes itself and clears the stored callback, so each result is delivered once.
	/// </summary>
	private static void ShareResult(bool success)
	{
		CGlobals.socialEventTriggeredEvent -= ShareResult;
		
		if (m_ResultCB != null)
		{
			m_ResultCB(success);
			m_ResultCB = null;
		}
	}
}
