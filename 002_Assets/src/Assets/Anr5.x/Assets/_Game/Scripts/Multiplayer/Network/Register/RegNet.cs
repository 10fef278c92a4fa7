/*
 * Sends account registration, lookup and linking requests to the server. Each static method checks
 * its inputs, builds a JSONObject payload and passes it to NetworkManager.WriteHTTP, together with
 * an address string and the caller's callback. Every method except ResetPassword also passes a
 * list of the status codes 400, 404 and 500. When a check fails, the method logs a warning, hands
 * a NetworkException with the message to the callback if one was given, and returns without
 * sending anything. Six methods add an "inviteUrl" field taken from DataStore when it exists. No
 * state is kept between calls, so any result arrives only through the callback given to WriteHTTP.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RegNet
{
	/// <summary>
	/// The email rule here only asks for a non-empty string containing "@". For example, "a@"
	/// passes and "abc" fails. Only the "email" field is sent, to "reg.check", and no inviteUrl is
	/// added.
	/// </summary>
	public static void CheckEmail(string email, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(email) || !email.Contains("@"))//Assert ^
		{
			Debug.LogWarning("NetworkManager.CheckEmail() -> Invalid Email Address Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Email Address Provided", null);
				callback(exception, null);
			}
			return;
		}

        JSONObject json = new JSONObject();
		json.AddField("email", email);

        // The same three codes are built fresh on each call and passed as the last argument of
        // WriteHTTP.
        List<int> httpCodes = new List<int>();
        httpCodes.Add(400);
        httpCodes.Add(404);
        httpCodes.Add(500);
        httpCodes = httpCodes;

		NetworkManager.WriteHTTP("reg.check", json, callback, null, httpCodes);
	}



	/// <summary>
	/// Checks the email the same way as CheckEmail, but posts to "reg.email" and can also attach an
	/// invite URL.
	/// </summary>
	public static void EmailAvailable(string email, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(email) || !email.Contains("@"))//Assert ^
		{
			Debug.LogWarning("NetworkManager.EmailAvailable() -> Invalid Email Address Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Email Address Provided", null);
				callback(exception, null);
			}
			return;
		}

        JSONObject json = new JSONObject();
		json.AddField("email", email);
		// Has is checked before Get, so the "inviteUrl" field is left out of the payload, not
		// read, when DataStore holds no string under that key.
		if (DataStore.Has<string>("inviteUrl"))
			json.AddField("inviteUrl", DataStore.Get<string>("inviteUrl"));

        List<int> httpCodes = new List<int>();
        httpCodes.Add(400);
        httpCodes.Add(404);
        httpCodes.Add(500);
        httpCodes = httpCodes;

		NetworkManager.WriteHTTP("reg.email", json, callback, null, httpCodes);
	}



	/// <summary>
	/// The email is checked before the password. If both are bad, the callback receives only the
	/// email error.
	/// </summary>
	public static void Register(string email, string pass, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(email) || !email.Contains("@"))//Assert ^
		{
			Debug.LogWarning("NetworkManager.Register() -> Invalid Email Address Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Email Address Provided", null);
				callback(exception, null);
			}
			return;
		}

		// The password only has to be non-empty. No length or character rule is applied here.
		if (string.IsNullOrEmpty(pass))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid Password Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Password Provided", null);
				callback(exception, null);
			}
			return;
		}

        JSONObject json = new JSONObject();
        json.AddField("email", email);
		json.AddField("password", pass);
		if (DataStore.Has<string>("inviteUrl"))
			json.AddField("inviteUrl", DataStore.Get<string>("inviteUrl"));

		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;

		NetworkManager.WriteHTTP("reg.create", json, callback, null, httpCodes);
	}



	/// <summary>
	/// This is the only method in the class that passes null to WriteHTTP where the others pass the
	/// status-code list.
	/// </summary>
	public static void ResetPassword(string email, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(email) || !email.Contains("@"))//Assert ^
		{
			Debug.LogWarning("NetworkManager.ResetPassword() -> Invalid Email Address Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Email Address Provided", null);
				callback(exception, null);
			}
			return;
		}

        JSONObject json = new JSONObject();
		json.AddField("email", email);

		NetworkManager.WriteHTTP("reg.passwordReset", json, callback, null, null);
	}
	/// <summary>
	/// Only requires a non-empty fbID, which is sent under the key "facebookId" to "reg.checkFB".
	/// </summary>
	public static void CheckFB(string fbID, Callback<NetworkException, JSONObject> callback = null) 
	{
		if (string.IsNullOrEmpty(fbID))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid FacebookID Provided.");
			if (callback != null)
			{
				NetworkException exception = new NetworkException(string.Empty, "Invalid FacebookID Provided", null);
				callback(exception, null);
			}
			return;
		}

		JSONObject json = new JSONObject();
		json.AddField("facebookId", fbID);

		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;

		NetworkManager.WriteHTTP("reg.checkFB", json, callback, null, httpCodes);
	}

	/// <summary>
	/// Only fbID is checked. The token, email, name and picture go into the payload as given, so
	/// the email here is not tested for "@".
	/// </summary>
	public static void RegisterFB(string fbID, string token, string email, string name, string picture, Callback<NetworkException, JSONObject> callback = null) 
	{
		if (string.IsNullOrEmpty(fbID))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid FacebookID Provided.");
			if (callback != null)
			{
				NetworkException exception = new NetworkException(string.Empty, "Invalid FacebookID Provided", null);
				callback(exception, null);
			}
			return;
		}

		JSONObject json = new JSONObject();
		json.AddField("facebookId", fbID);
		json.AddField("facebookToken", token);
		json.AddField("email", email);
		json.AddField("name", name);
		json.AddField("picture", picture);
		if (DataStore.Has<string>("inviteUrl"))
			json.AddField("inviteUrl", DataStore.Get<string>("inviteUrl"));

		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;
		NetworkManager.WriteHTTP("reg.createFB", json, callback, null, httpCodes);
	}

	/// <summary>
	/// Sends the same payload as RegisterFB without the "email" field, to "reg.createFBNoEmail".
	/// </summary>
	public static void RegisterFBNoEmail(string fbID, string token, string name, string picture, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(fbID))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid FacebookID Provided.");
			if (callback != null)
			{
				NetworkException exception = new NetworkException(string.Empty, "Invalid FacebookID Provided", null);
				callback(exception, null);
			}
			return;
		}

		JSONObject json = new JSONObject();
		json.AddField("facebookId", fbID);
		json.AddField("facebookToken", token);
		json.AddField("name", name);
		json.AddField("picture", picture);
		if (DataStore.Has<string>("inviteUrl"))
			json.AddField("inviteUrl", DataStore.Get<string>("inviteUrl"));
		
		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;

		NetworkManager.WriteHTTP("reg.createFBNoEmail", json, callback, null, httpCodes);
	}	


	/// <summary>
	/// Requires a non-empty fbID and then a non-empty oid, and only the first failure is reported.
	/// The token, email and pict are not checked. The picture goes under the key "pict", not
	/// "picture" as in the register methods, and no inviteUrl is added.
	/// </summary>
	public static void addFacebookId(string fbID, string oid, string token, string email, string pict, Callback<NetworkException, JSONObject> callback = null) 
	{
		if (string.IsNullOrEmpty(fbID))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid FacebookID Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid FacebookID Provided", null);
				callback(exception, null);
			}
			return;
		}

		// This runs only after fbID has passed, so a call with both values empty reports the
		// FacebookID error.
		if (string.IsNullOrEmpty(oid))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid OID Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid OID Provided", null);
				callback(exception, null);
			}
			return;
		}

		JSONObject json = new JSONObject();
		json.AddField("facebookId", fbID);
		json.AddField("facebookToken", token);
		json.AddField("email", email);
		json.AddField("oid", oid);
		json.AddField("pict", pict);

		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;

		NetworkManager.WriteHTTP("reg.addFacebookId", json, callback, null, httpCodes);
	}

	/// <summary>
	/// The username is the only required input. The payload holds just the username and an optional
	/// inviteUrl.
	/// </summary>
	public static void RegisterGuest(string username, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(username))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid Username Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Username Provided", null);
				callback(exception, null);
			}
			return;
		}

        JSONObject json = new JSONObject();
		json.AddField("username", username);
		if (DataStore.Has<string>("inviteUrl")) 
			json.AddField("inviteUrl", DataStore.Get<string>("inviteUrl"));

		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;

		NetworkManager.WriteHTTP("reg.guestCreate", json, callback, null, httpCodes);
	}

	/// <summary>
	/// Checks the username, then gamecenterId, then picture, and stops at the first empty one. Note
	/// that the order of these checks differs from the order of the parameters.
	/// </summary>
	public static void RegisterGC(string gamecenterId, string username, string picture, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(username))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid Username Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Username Provided", null);
				callback(exception, null);
			}
			return;
		}

		if (string.IsNullOrEmpty(gamecenterId))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid GameCenter Id Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid GameCenter Id Provided", null);
				callback(exception, null);
			}
			return;
		}

		if (string.IsNullOrEmpty(picture))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid Picture Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Picture Provided", null);
				callback(exception, null);
			}
			return;
		}

        JSONObject json = new JSONObject();
		// The gamecenterId parameter is sent under the key "googleplayId", which is the same key
		// CheckGC and addGamecenterId use.
		json.AddField("googleplayId", gamecenterId);
		json.AddField("username", username);
		json.AddField("picture", picture);
		if (DataStore.Has<string>("inviteUrl")) 
			json.AddField("inviteUrl", DataStore.Get<string>("inviteUrl"));

        // Keeping the address in a local has the same effect as passing the literal string
        // directly.
        string address = "reg.gpCreate";

		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;

		NetworkManager.WriteHTTP(address, json, callback, null, httpCodes);
	}



	/// <summary>
	/// Sends gamecenterId as "googleplayId" to "reg.checkGP". It has one required field, like
	/// CheckFB.
	/// </summary>
	public static void CheckGC(string gamecenterId, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(gamecenterId))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid GameCenter Id Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid GameCenter Id Provided", null);
				callback(exception, null);
			}
			return;
		}

        JSONObject json = new JSONObject();
        json.AddField("googleplayId", gamecenterId);

        string address = "reg.checkGP";

		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;

        NetworkManager.WriteHTTP(address, json, callback, null, httpCodes);
	}


	/// <summary>
	/// All three of gcID, oid and pict must be non-empty, checked in that order. They are sent as
	/// "googleplayId", "oid" and "pict" to "reg.addGoogleplayId", with no inviteUrl.
	/// </summary>
	public static void addGamecenterId(string gcID, string oid, string pict, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(gcID))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid GamecenterID Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid GameCenterID Provided", null);
				callback(exception, null);
			}
			return;
		}

		if (string.IsNullOrEmpty(oid))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid OID Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid OID Provided", null);
				callback(exception, null);
			}
			return;
		}

		if (string.IsNullOrEmpty(pict))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid Picture Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Picture Provided", null);
				callback(exception, null);
			}
			return;
		}

        JSONObject json = new JSONObject();
        json.AddField("googleplayId", gcID);
		json.AddField("oid", oid);
		json.AddField("pict", pict);

        string address = "reg.addGoogleplayId";

		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;

        NetworkManager.WriteHTTP(address, json, callback, null, httpCodes);
	}

	/// <summary>
	/// The oid is checked before the email, so an empty oid is reported even when the email is also
	/// bad.
	/// </summary>
	public static void addEmail(string oid, string email, Callback<NetworkException, JSONObject> callback = null)
	{
		if (string.IsNullOrEmpty(oid))//Assert ^
		{
			Debug.LogWarning("NetworkManager.vLogin() -> Invalid OID Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid OID Provided", null);
				callback(exception, null);
			}
			return;
		}

		// This email check is done by CTools.IsEmail, not by the "@" test used in the other
		// methods, so the accepted emails can differ between addEmail and the methods above.
		if (!CTools.IsEmail(email))//Assert ^
		{
			Debug.LogWarning("NetworkManager.ResetPassword() -> Invalid Email Address Provided.");
			if (callback != null)
			{
                NetworkException exception = new NetworkException(string.Empty, "Invalid Email Address Provided", null);
				callback(exception, null);
			}
			return;
		}

        JSONObject json = new JSONObject();
        json.AddField("oid", oid);
		json.AddField("email", email);

		List<int> httpCodes = new List<int>();
		httpCodes.Add(400);
		httpCodes.Add(404);
		httpCodes.Add(500);
		httpCodes = httpCodes;

		NetworkManager.WriteHTTP("reg.addEmail", json, callback, null, httpCodes);
	}
}
