using System;
using System.Collections.Generic;
using BestHTTP;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Manages the current server host and the HTTP calls made to it.
/// </summary>
public static class NetworkManager
{
	/// <summary>
	/// No code shown here reads this; callers elsewhere use it as their retry cap.
	/// </summary>
	public const int MAX_LOAD_ATTEMPTS = 5;
	
	// Latency limit in Miliseconds
	private const ulong LATENCY_LIMIT = 2000;

	public delegate void BuildModeChangedEvent();
	public static event BuildModeChangedEvent buildModeChangedEvent;

	public struct HostData
	{
		public string URL;
		public uint? Port;
		public bool Https;
	}

	/// <summary>
	/// SetBuildMode falls back to the first key when given an empty or unknown mode. With the
	/// single entry that is "GLOBAL".
	/// </summary>
	public static readonly Dictionary<string, HostData> Hosts = new Dictionary<string, HostData>
	{
		{
			"GLOBAL",
			new HostData
			{
				URL = "api.backend.example",
				Port = 443,
				Https = true
			}
		}
	};

	public delegate void ReceivedResponse(JSONObject response);
	public static event ReceivedResponse ReceivedResponseEvent;

	public static string GetHostUrl
	{
		get
		{
			return (CurrentHost.Https ? "https" : "http") + "://" + CurrentHost.URL +
			       (CurrentHost.Port.HasValue ? ":" + CurrentHost.Port : string.Empty);
		}
	}

	public static string BuildMode { get; private set; }

	public static HostData CurrentHost { get; private set; }

	public static string SF { get; private set; }

	public static string S { get; private set; }

	public static bool BadLatency { get; private set; }

	public static void setSF(string sf)
	{
		SF = sf;
		// S keeps only the characters of sf that are not d–f or a digit, for example "ab3f"
		// becomes "ab". ProcessWrite later replaces "a" and "b" in S, so the letters that survive
		// here decide what goes into the signature.
		S = Regex.Replace(sf, "[d-f0-9]", string.Empty);
	}

	public static void StartProxy(string url)
	{
		HTTPManager.Proxy = new HTTPProxy(new Uri(url));
		HTTPManager.Proxy.IsTransparent = true;
	}

	public static void EndProxy()
	{
		HTTPManager.Proxy = null;
	}

	/// <summary>
	/// Anything past 2, including negative counts, falls to the default, so the delay never exceeds
	/// 3.
	/// </summary>
	public static float ConnectDelay(int timesreconnected)
	{
		switch (timesreconnected)
		{
			case 0: return 0;
			case 1: return 1;
			case 2: return 2;

			default: return 3;
		}
	}

	//The real function that does buildMode changes

	public static void SetBuildMode(string buildMode, HostData hostData, Callback cb = null, bool autoLoadConfig = true, bool autoLoadAssets = true)
	{
		// State is set and buildModeChangedEvent fires before the config loads, so listeners see
		// the new host even if loading then fails.
		BuildMode = buildMode;
		CurrentHost = hostData;
		BadLatency = false;

		if (buildModeChangedEvent != null)
			buildModeChangedEvent();

		Debug.Log(BuildMode + " -> " + GetHostUrl);

		if (autoLoadConfig)
		{
			// cb carries no success flag. It is invoked on config failure as well as on success,
			// so callers cannot tell which happened.
			ConfigData.LoadConfig(delegate(bool success)
			{
				if (!success)
				{
					//Had to return a callback fail if this fails ;
					if (cb != null)
						cb();
				}
				else
				{
					if (autoLoadAssets)
						AssetCacheManager.RefreshAssetHost(cb, true);
					else if (cb != null)
						cb();
				}
			});
		}
		else if (autoLoadAssets)
			AssetCacheManager.RefreshAssetHost(cb, true);
		else if (cb != null)
			cb();
	}

	public static void SetBuildMode(string newBuildMode, Callback cb = null, bool autoLoadConfig = true, bool autoLoadAssets = true)
	{
		// A null, empty or unknown mode is replaced by the first Hosts key rather than rejected.
		if (string.IsNullOrEmpty(newBuildMode) || !Hosts.ContainsKey(newBuildMode))
			newBuildMode = Hosts.Keys.ToList()[0];

		// Choosing the same mode again skips the config and asset reload but still invokes cb.
		if (newBuildMode != BuildMode)
			SetBuildMode(newBuildMode, Hosts[newBuildMode], cb, autoLoadConfig, autoLoadAssets);
		else if (cb != null)
			cb();
	}

	public static void WriteHTTP(string cmd, JSONObject request, Callback<NetworkException, JSONObject> callback = null, string verb = null, List<int> recoverableStatusCodes = null)
	{
		// The deferred write runs from SetBuildMode's callback. That callback also fires when the
		// config fails to load, so the request still goes out.
		if (string.IsNullOrEmpty(BuildMode))
		{
			//If there is no buildmode. call set buildmode with null, and then have the set build mode's callback be a delegate that calls this method again. :D
			SetBuildMode((string) null,
				new Callback(() => { ProcessWrite(cmd, request, callback, verb, recoverableStatusCodes); }));
		}
		else
		{
			ProcessWrite(cmd, request, callback, verb, recoverableStatusCodes);
		}
	}

	public static void WriteHTTPThrowaway(string cmd, JSONObject request, string verb = null)
	{
		// This skips the BuildMode check and attaches no response handler. No latency check,
		// re-login, error routing or popups happen for it.
		ProcessWrite(cmd, request, null, verb, null, true);
	}

	private static void ProcessWrite(string cmd, JSONObject request, Callback<NetworkException, JSONObject> callback = null, string verb = null, List<int> recoverableStatusCodes = null, bool throwaway = false)
	{
		if (String.IsNullOrEmpty(cmd))
		{
			Debug.LogError("No cmd given to NetworkManager.WriteHTTP()");

			if (callback != null)
				callback(new NetworkException("Null Command", "No network command was provided to WriteHTTP.", null), null);

			return;
		}

		// With no verb given, a missing body means GET and any body means POST.
		if (String.IsNullOrEmpty(verb))
			verb = request == null ? HTTPMethods.Get.ToString() : HTTPMethods.Post.ToString();

		string url =
			(CurrentHost.Https ? "https" : "http") + "://" + CurrentHost.URL + (CurrentHost.Port.HasValue ? ":" + CurrentHost.Port : string.Empty) +
			"/api/" +
			cmd;

		Debug.Log("WriteHTTP() " + verb + " -> " + CurrentHost.URL + (CurrentHost.Port.HasValue ? ":" + CurrentHost.Port : string.Empty) + ", cmd = " + cmd + ", request = " + request);

		// Taken before Send so the measured latency covers the whole round trip. It is in
		// milliseconds, to match LATENCY_LIMIT.
		ulong callTime = DateTimeExtensions.uTimeStamp();

		HTTPRequest httpMessage;
		if (throwaway)
			httpMessage = new HTTPRequest(new Uri(url));
		else
			httpMessage =
				new HTTPRequest(new Uri(url),
					(httpRequest,httpResponse) =>
						HandleHTTPResponse(cmd, httpRequest, httpResponse, callTime, callback, request, recoverableStatusCodes));

		//Disable caching for this request
		httpMessage.DisableCache = true;

		//Set some headers
		httpMessage.AddHeader("Accept-Language", Localization.Get("Flag"));
		httpMessage.AddHeader("X-Version", CVersion.GetBundleVersion());
		httpMessage.AddHeader("Content-Type", "application/json");
		httpMessage.AddHeader("X-Bundle", CVersion.GetBundleId());

		//Add authentication token if needed
		if (!String.IsNullOrEmpty(UserPreferences.Session))
			httpMessage.AddHeader("X-Auth-Token", UserPreferences.Session);

		//Set method type
		httpMessage.MethodType = (HTTPMethods) Enum.Parse(typeof (HTTPMethods), verb, true);

		// A PUT or POST always gets a body. Missing ones become an empty object, so the signing
		// below still runs.
		if ((httpMessage.MethodType == HTTPMethods.Put || httpMessage.MethodType == HTTPMethods.Post) &&
				request == null)
		{
			Debug.LogError("WriteHTTP() of type " + httpMessage.MethodType + " had no body provided!");
			request = JSONObject.obj;
		}

		if (request != null)
		{
			//Add body
			var postData = request.IsNull ? "{}" : request.ToString(false);

			// This needs a non-empty body because Season divides by the body length.
			if (!request.IsNull && !string.IsNullOrEmpty(ConfigData.LGC))
				httpMessage.AddHeader("lgs", Season(postData, ConfigData.LGC));

			if (!string.IsNullOrEmpty(SF))
			{
				httpMessage.AddHeader("x-sf", SF);
				// A request without a body gets neither lgs nor x-sig.
				var s = S
					.Replace("a", Localization.Get("Flag"))
					.Replace("b", CVersion.GetBundleVersion());
				httpMessage.AddHeader("x-sig", CTools.SHA256(s + postData));
			}

			httpMessage.RawData = CTools.Encoding.GetBytes(postData);
		}

		httpMessage.DisableCache = true;
		httpMessage.Send();
	}

	public static void UploadFile(string cmd, string fieldName, byte[] fileBytes, Callback<NetworkException, JSONObject> callback = null, List<int> recoverableStatusCodes = null)
	{
		if (String.IsNullOrEmpty(cmd))
		{
			Debug.LogError("No cmd given to NetworkManager.WriteHTTP()");

			if (callback != null)
				callback(new NetworkException("Null Command", "No network command was provided to WriteHTTP.", null), null);

			return;
		}

		string url =
			(CurrentHost.Https ? "https" : "http") + "://" + CurrentHost.URL + (CurrentHost.Port.HasValue ? ":" + CurrentHost.Port : string.Empty) +
			"/api/" +
			cmd;

		ulong callTime = DateTimeExtensions.uTimeStamp();
		var httpMessage = new HTTPRequest(new Uri(url),
					(httpRequest,httpResponse) =>
						HandleHTTPResponse(cmd, httpRequest, httpResponse, callTime, callback, null, recoverableStatusCodes));

		//Disable caching for this request
		httpMessage.DisableCache = true;

		//Set some headers
		httpMessage.AddHeader("Accept-Language", Localization.Get("Flag"));
		httpMessage.AddHeader("X-Version", CVersion.GetBundleVersion());
		httpMessage.AddHeader("Content-Type", "application/json");
		httpMessage.AddHeader("X-Bundle", CVersion.GetBundleId());

		//Add authentication token if needed
		if (!String.IsNullOrEmpty(UserPreferences.Session))
			httpMessage.AddHeader("X-Auth-Token", UserPreferences.Session);

		//Set method type
		httpMessage.MethodType = HTTPMethods.Post;

		// Always a POST, with no JSON body and so no lgs or x-sig headers. Unlike WriteHTTP it
		// does not wait for a BuildMode to be set.
		httpMessage.AddBinaryData(fieldName, fileBytes);

		httpMessage.DisableCache = true;
		httpMessage.Send();
	}

	public static void WriteHTTPAfterDelay(string cmd, JSONObject request, Callback<NetworkException, JSONObject> callback = null, float delay = 2.0f, string verb = null, List<int> recoverableStatusCodes = null)
	{
		// A zero or negative delay sends immediately. The BuildMode check happens when the write
		// actually fires, not when it is scheduled.
		if (delay <= 0.0f)
			WriteHTTP(cmd, request, callback, verb, recoverableStatusCodes);
		else
			CoroutineSlave.Delay(()=>WriteHTTP(cmd, request, callback, verb, recoverableStatusCodes), delay);
	}


	/// <summary>
	/// Uses the prescribed seasoning to greatly decrease the chaces of cheaters. Works in conjuction with the server.
	/// </summary>
	/// <param name="data">This is the request body that we will be sending to the server.</param>
	/// <param name="salt">This is the salt. There are two types.
	/// XXXXX1 means the value before the last character is read as hex and taken modulo the length of the request body.
	/// That many characters from the start of the request body are appended to it.
	/// XXXXX2 is just like the setting above, but the appended characters are reversed.
	/// </param>
	/// <returns>An MD5 hash of the seasoned data.</returns>
	public static string Season(string data, string salt)
	{
		// An empty salt yields an empty hash, and ProcessWrite never calls this without a salt.
		// data must be non-empty for the '1' and '2' cases, because the modulo divides by its
		// length.
		if (String.IsNullOrEmpty(salt)) return String.Empty;

		switch (salt[salt.Length - 1])
		{
			// Example: salt "A1" and data "abcd" gives 0xA = 10, 10 % 4 = 2, so "abcdab" is
			// hashed. Salt "A2" gives "abcdba". A non-hex prefix makes Convert.ToInt32 throw
			// FormatException.
			case '1':
				string temp = salt.Substring(0, salt.Length - 1);
				Int32 saltValue = Convert.ToInt32(temp, 16) % data.Length;
				data = data + data.Substring(0, saltValue);
				break;
			case '2':
				string temp2 = salt.Substring(0, salt.Length - 1);
				Int32 saltValue2 = Convert.ToInt32(temp2, 16) % data.Length;
				char[] charArray = data.Substring(0, saltValue2).ToCharArray();
				Array.Reverse(charArray);
				data = data + new string(charArray);
				break;
			// Any other final character hashes data unchanged.
			default:
				break;
		}

		UTF8Encoding encoding = new UTF8Encoding();
		Byte[] inputBytes = encoding.GetBytes(data);
		MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
		Byte[] hash = md5.ComputeHash(inputBytes);

		string result = String.Empty;
		for (int i = 0; i < hash.Length; i++)
		{
			result += hash[i].ToString("x2");
		}

		return result;
	}

	public static void CheckLatency(ulong callTime, ulong latencyLimit)
	{
		// If callTime is later than now, the ulong subtraction wraps to a huge value and is
		// reported as high latency.
		ulong latency = DateTimeExtensions.uTimeStamp() - callTime;

		//Check Latency
		if (latency >= latencyLimit)
		{
			// display icon
			BadLatency = true;
			BadNetworkToast.ShowBadNetworkToast();
			Debug.LogWarning("High Latency:" + latency + "ms");
		}
		else if (BadLatency)
		{
			// hide icon
			BadLatency = false;
			BadNetworkToast.HideBadNetworkToast();
			Debug.Log("Latency returned to normal.");
		}
	}

	private static void HandleHTTPResponse(string cmd, HTTPRequest request, HTTPResponse response, ulong callTime,
		Callback<NetworkException, JSONObject> callback = null,
		JSONObject jsonRequestPassthrough = null,
		List<int> recoverableStatusCodes = null)
	{
		//Check the latency of our calls
		CheckLatency(callTime, LATENCY_LIMIT);

		if (response != null)
			Debug.Log(cmd + " -> " + response.StatusCode + ": " + response.Message);
		else
			Debug.Log(cmd + " -> " + "NULL response");

		//If this is the first auth-specific call to come back, see if it's failing (in the case of an expired token) and re-login to the server.
		//Note: We can't just trigger this on any 401, because we _expect_ 401s on login calls and new login calls overload the event handler pipeline, creating a stack overflow.
		if (cmd == "reg.login" || cmd == "reg.loginFacebook" || cmd == "reg.guestLogin" || cmd == "reg.gcLogin" || cmd == "reg.gpLogin")
		{
			// Outside these scenes a failed login clears all local session data and returns to
			// Registration. Inside them it falls through to normal error handling, so the login
			// screen sees its own failure.
			if (response == null || response.StatusCode != 200)
			{
				string levelName = Application.loadedLevelName;
				if (levelName != "Registration" && levelName != "Intro" && levelName != "Splash")
				{
					Debug.LogError("NetworkManager::HandleHTTPResponse -> Failed during expired auth re-login call, returning to login screen.");
					CoroutineSlave.Begin(Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup());
					
					//The in-and-out pauses are to give the scenes a chance to load without causing a big stutter or weird flashes.
					Singleton<LevelTransitionManager>.Instance.ShowFade(
						delegate
						{
							DataStore.Clear();
							UserPreferences.Clear();
							AdvertisementBannerManager.ClearCachedAds();
							Singleton<LevelTransitionManager>.Instance.ClearHistory();
							User.Logout();
							FacebookManager.Logout();
							AssetCacheManager.ClearSaves();
							AssetCacheManager.ClearTemp();
							Singleton<LevelTransitionManager>.Instance.LoadScene("Registration", false, false,
								delegate
								{
									Debug.LogError("NetworkManager::HandleHTTPResponse -> Authentication token expired for " + cmd);
									PopupManager.SpawnDialog("authenticationFailHeader", "authenticationFail", new KeyValuePair<string, Callback>("okay", null), null, true);
								});
						},
						1.0f);
					if (callback != null)
						callback(new NetworkException("401", "Invalid Auth Token"), null);
					return;
				}
			}
		}
		else if (response != null && response.StatusCode == 401)
		{
			Debug.LogWarning("401 Invalid Auth error during " + cmd + " call.");

			// The original callback runs only after the retried call. If re-login fails, this
			// handler never invokes it, because the login failure callback is null.
			Callback<User> loginSuccessCallback = delegate(User user)
			{
				//We have logged in successfully, retry the original call.
				//(Because the event handler is just under us, this has no chance to overload the pipeline.)
				WriteHTTP(cmd, jsonRequestPassthrough, callback, request.MethodType.ToString());
			};

			//Retry the original login call.
			if (!string.IsNullOrEmpty(UserPreferences.Password))
				User.Login(UserPreferences.Email, UserPreferences.Password, loginSuccessCallback, null);
			else
				User.LoginFacebook(UserPreferences.FacebookId, UserPreferences.FacebookAuth, loginSuccessCallback, null);

			return;
		}

		JSONObject jsonResponse = new JSONObject();
		if (response == null)
		{
			//HTTP error
			string breakdown = (request.Exception != null) ? request.Exception.ToString() : null;
			// This "No Server Response" code is what makes ErrorSorter treat the failure as
			// unrecoverable.
			jsonResponse.AddField("error", JSONObject.obj);
			jsonResponse["error"].AddField("code", "No Server Response");
			jsonResponse["error"].AddField("message", "URL: \"" + request.Uri + "\", State: \"" + request.State + "\"");
			jsonResponse["error"].AddField("info", breakdown);
		}
		else if (String.IsNullOrEmpty(response.DataAsText))
		{
			//Null response (error)
			jsonResponse.AddField("error", JSONObject.obj);
			jsonResponse["error"].AddField("code", response.StatusCode);
			jsonResponse["error"].AddField("message", response.Message);
		}
		else
		{
			//Valid call
			jsonResponse = new JSONObject(response.DataAsText, false);
			if (jsonResponse.IsNull)
			{
				jsonResponse = JSONObject.obj;
				jsonResponse.AddField("error", JSONObject.obj);

				if (response.DataAsText.Contains("<h1>"))
				{
					string errorCode;
					string errorMessage;
					try
					{
						string bodyHTML = response.DataAsText;
						// A missing <body>, </body> or </h1> makes IndexOf return -1, which Remove
						// rejects. The catch then falls back to the status line.
						bodyHTML = bodyHTML.Remove(0, bodyHTML.IndexOf("<body>"));
						bodyHTML = bodyHTML.Remove(bodyHTML.IndexOf("</body>"));

						errorCode = bodyHTML.Remove(0, bodyHTML.IndexOf("<h1>") + 4);
						errorCode = errorCode.Remove(errorCode.IndexOf("</h1>"));
						errorCode = errorCode.Trim();

						// 15 is the length of "<p id=\"detail\">", and the 4 above is the length
						// of "<h1>", so each Remove cuts just past its opening tag.
						errorMessage = bodyHTML.Remove(0, bodyHTML.IndexOf("<p id=\"detail\">") + 15);
						errorMessage = errorMessage.Remove(errorMessage.IndexOf("</p>"));
						errorMessage = errorMessage.Trim();
					}
					catch (ArgumentOutOfRangeException)
					{
						errorCode = response.StatusCode.ToString();
						errorMessage = response.Message;
					}

					Debug.LogError("Unhandled error from server:\n" + response.DataAsText);

					jsonResponse["error"].AddField("code", errorCode);
					jsonResponse["error"].AddField("message", errorMessage);
				}
				else
				{
					Debug.LogError("Invalid JSON response from server:\n" + response.DataAsText);

					jsonResponse["error"].AddField("code", response.StatusCode);
					jsonResponse["error"].AddField("message", response.Message);
				}
			}
		}

		// && binds tighter than ||. This fails on a null response, or on a non-2xx status that is
		// not listed as recoverable. Recoverable statuses go to ProcessResponse, whose "error"
		// check hands them to the callback instead.
		if (response == null || (response.StatusCode < 200 || 299 < response.StatusCode) && !(recoverableStatusCodes != null && recoverableStatusCodes.Contains(response.StatusCode)))
		{
			Debug.LogWarning("WaitForHttpResponse() -> url = " + request.Uri + ", response = " + (response == null ? "NULL" : response.DataAsText) + ", result = " + jsonResponse);
			ErrorSorter(jsonResponse, callback);
		}
		else
		{
			Debug.Log("WaitForHttpResponse() -> url = " + request.Uri + ", response = " + response.DataAsText);

			//Snag lgc from registration
			if (cmd.StartsWith("reg.") && jsonResponse != null)
				ConfigData.LGC = jsonResponse.Get("lgc", "0");

			//At last, we have processed the response successfully.
			ProcessResponse(jsonResponse, callback);
		}
	}

	private static void ProcessResponse(JSONObject httpResponse, Callback<NetworkException, JSONObject> callback = null)
	{
		// A config reload short-circuits everything else. Neither the callback nor
		// ReceivedResponseEvent fires, and the game restarts or fails.
		if (httpResponse.HasField("configReload"))
		{
			//Reload config.json
			ConfigData.LoadConfig(delegate(bool configLoaded)
			{
				if (configLoaded)
					CGlobals.RestartGame();
				else
					CGlobals.HandleUnrecoverableError(null);
			});

			return;
		}

		// Server popups are shown before the callback runs, for both error and success bodies.
		NetworkPopupFilter.SkimNetworkResponse(httpResponse);

		if (httpResponse.HasField("error"))
		{
			if (callback != null)
				callback(new NetworkException(httpResponse), null);
		}
		else
		{
			if (callback != null)
				callback(null, httpResponse);
		}

		// Listeners get every processed response, including ones carrying an "error" field.
		if (ReceivedResponseEvent != null)
			ReceivedResponseEvent(httpResponse);
	}

	private static void ErrorSorter(JSONObject error, Callback<NetworkException, JSONObject> callback = null)
	{
		NetworkException exception = new NetworkException(error);

		Debug.LogError("NetworkException: " + exception);

		// A missing response is unrecoverable even when a callback was supplied. Other errors are
		// unrecoverable only when nobody handles them.
		if (exception.Code == "No Server Response")
		{
			//Should only trigger for no server response, because "unhandled" gives special custom error codes.
			CGlobals.HandleUnrecoverableError(exception);
		}
		else
		{
			if (callback != null)
				callback(exception, null);
			else
				CGlobals.HandleUnrecoverableError(exception);
		}
	}
}
