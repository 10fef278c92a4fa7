/*
 * Static switch in front of CrittercismBridge. Every call is ignored while disabled, and GetOptOut
 * then answers true. The first SetEnabled(true) initializes the bridge once with the stored app
 * id.
 */
using UnityEngine;
using System;

public static class CrittercismManager
{
	public static bool Enabled { get; private set; }
	private const string CrittercismAppID = "YOUR_CRITTERCISM_APP_ID";
	private static bool Initialized = false;

	public static void Init(string appId)
	{
		if (!Enabled) return;

		Debug.Log("[Crittercism] Init!");
		CrittercismBridge.Init(appId);
	}

	public static void LeaveBreadcrumb(string crumb)
	{
		if (!Enabled) return;
		
		CrittercismBridge.LeaveBreadcrumb(crumb);
	}

	public static void SetUsername(string username)
	{
		if (!Enabled) return;

		CrittercismBridge.SetUsername(username);
	}

	public static void LogHandledException(Exception ex)
	{
		if (!Enabled) return;

		CrittercismBridge.LogHandledException(ex);

	}

	public static bool GetOptOut()
	{
		// While disabled, this reports the user as opted out.
		if (!Enabled) return true;

		return CrittercismBridge.GetOptOut();
	}

	public static void SetOptOut(bool optOut)
	{
		if (!Enabled) return;

		CrittercismBridge.SetOptOut(optOut);
	}

	// Leaves a text key value pair that will be attached to each
	// batch of crash reports that are uploaded
	public static void SetValue( string value, string key )
	{
		if (!Enabled) return;
		
		CrittercismBridge.SetValue(value, key);
	}

	/// <summary>
	/// Initialized stays true after disabling, so turning it back on never calls Init again.
	/// </summary>
	public static void SetEnabled(bool enabled)
	{
		Enabled = enabled;
		Debug.Log("CrittercismManager enabled status: " + Enabled);

		if(Enabled && !Initialized )
		{
			Initialized = true;

			Init(CrittercismAppID);
		}
	}
}
