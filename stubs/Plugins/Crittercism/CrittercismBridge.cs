// Stand-in for the Crittercism crash-reporting plugin (CrittercismBridge): records breadcrumbs, values and handled exceptions and sends nothing.
using System;
using System.Collections.Generic;

public static class CrittercismBridge
{
	/// <summary>The breadcrumbs left so far, oldest first (for tests to read).</summary>
	public static readonly List<string> Breadcrumbs = new List<string>();
	/// <summary>The key/value pairs set so far, in the order set (for tests to read).</summary>
	public static readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();
	/// <summary>The handled exceptions logged so far (for tests to read).</summary>
	public static readonly List<Exception> HandledExceptions = new List<Exception>();

	static string s_AppId, s_Username;
	static bool s_OptOut;

	public static void Init(string appId)
	{
		s_AppId = appId;
	}

	public static void LeaveBreadcrumb(string breadcrumb)
	{
		Breadcrumbs.Add(breadcrumb);
	}

	public static void SetUsername(string username)
	{
		s_Username = username;
	}

	public static void LogHandledException(Exception e)
	{
		HandledExceptions.Add(e);
	}

	public static bool GetOptOut()
	{
		return s_OptOut;
	}

	public static void SetOptOut(bool optOut)
	{
		s_OptOut = optOut;
	}

	public static void SetValue(string value, string key)
	{
		Values.Add(new KeyValuePair<string, string>(key, value));
	}
}
