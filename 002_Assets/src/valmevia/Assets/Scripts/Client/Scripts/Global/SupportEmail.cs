using System;
using UnityEngine;

public static class SupportEmail
{
	// The support mailbox on the site that CSettings links for its policies
	private const string ADDRESS = "support@legal.example";
	private const string SUBJECT = "Cyvavel Support";

	// Opens the device's mail app on a message to support: the given text, then what support needs to find the user
	public static void OpenSupportEmail(string message)
	{
		string body = (string.IsNullOrEmpty(message) ? string.Empty : message + "\n\n")
			+ "----------\n"
			+ "User: " + (User.Me != null ? User.Me.Uid : "none") + "\n"
			+ "Version: " + CVersion.GetBundleVersion() + " (" + NetworkManager.BuildMode + ")\n"
			+ "Device: " + SystemInfo.deviceModel + ", " + SystemInfo.operatingSystem + "\n";

		Debug.Log("SupportEmail.OpenSupportEmail() --> " + ADDRESS);
		Application.OpenURL("mailto:" + ADDRESS + "?subject=" + Uri.EscapeDataString(SUBJECT) + "&body=" + Uri.EscapeDataString(body));
	}
}
