// Stand-in for the Facebook Unity SDK (Facebook.Unity): nobody is signed in; log-ins answer that the user cancelled, and nothing is shared or sent,
// unless a test's own call (FB.SignInForTest) signs a Facebook user in: then a log-in succeeds and the Graph calls are answered from that user.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Facebook.Unity
{
	public delegate void InitDelegate();

	public delegate void HideUnityDelegate(bool isUnityShown);

	public delegate void FacebookDelegate<T>(T result) where T : IResult;

	public enum HttpMethod { GET, POST, DELETE }

	public class AccessToken
	{
		public string TokenString { get; private set; }

		internal AccessToken(string token) { TokenString = token; }
	}

	public interface IResult
	{
		string Error { get; }
		string RawResult { get; }
	}

	public interface ILoginResult : IResult
	{
		AccessToken AccessToken { get; }
	}

	public interface IGraphResult : IResult
	{
		Texture2D Texture { get; }
	}

	public interface IShareResult : IResult { }

	public interface IAppRequestResult : IResult { }

	class Result : ILoginResult, IGraphResult, IShareResult, IAppRequestResult
	{
		public string Error { get; private set; }
		public string RawResult { get; private set; }
		public AccessToken AccessToken { get; private set; }
		public Texture2D Texture { get; set; }

		public Result(string error, string rawResult = "", AccessToken token = null)
		{
			Error = error;
			RawResult = rawResult;
			AccessToken = token;
		}
	}

	public static class FB
	{
		public static bool IsInitialized { get; private set; }
		public static bool IsLoggedIn { get; private set; }

		// The Facebook user a test signed in (id, name, email): the one who accepts the next log-in.
		static string[] s_User;

		/// <summary>A test's own call: the Facebook user who accepts the game's log-ins from now on.</summary>
		public static void SignInForTest(string id, string name, string email)
		{
			s_User = new[] { id, name, email };
		}

		// A Graph path answered from the signed-in user: /me, /me/permissions, /me/friends, /me/apprequests, /<id>/picture (its image, blank, is the result's Texture)
		static string Graph(string query)
		{
			string path = query.Split('?')[0];
			string first = s_User[1].Split(' ')[0];
			string last = s_User[1].Length > first.Length ? s_User[1].Substring(first.Length + 1) : string.Empty;
			switch (path)
			{
				case "/me":
					return "{\"id\": \"" + s_User[0] + "\", \"name\": \"" + s_User[1] + "\", \"first_name\": \"" + first + "\", \"last_name\": \"" + last + "\""
						+ (string.IsNullOrEmpty(s_User[2]) ? "" : ", \"email\": \"" + s_User[2] + "\"") + "}";
				case "/me/permissions":
					return "{\"data\": [{\"permission\": \"email\", \"status\": \"granted\"}, {\"permission\": \"user_friends\", \"status\": \"granted\"}]}";
				default:
					return "{\"data\": []}";
			}
		}

		public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity, string authResponse)
		{
			PlayerLoop.RunOnMainThread(() =>
			{
				IsInitialized = true;
				if (onInitComplete != null)
					onInitComplete();
			});
		}

		public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			IsLoggedIn = s_User != null;
			Answer(callback, IsLoggedIn ? new Result(null, "{}", new AccessToken("token-" + s_User[0])) : new Result("User cancelled login"));
		}

		public static void LogInWithPublishPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			Answer(callback, new Result("User cancelled login"));
		}

		public static void LogOut()
		{
			IsLoggedIn = false;
		}

		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback, IDictionary<string, string> formData = null)
		{
			Answer(callback, IsLoggedIn ? new Result(null, Graph(query)) { Texture = query.Split('?')[0].EndsWith("/picture") ? new Texture2D(1, 1) : null } : new Result("No user is logged in"));
		}

		public static void AppRequest(string message, IEnumerable<string> to, IEnumerable<object> filters, IEnumerable<string> excludeIds, int? maxRecipients, string data, string title, FacebookDelegate<IAppRequestResult> callback)
		{
			Answer(callback, new Result("User cancelled the request"));
		}

		public static void ShareLink(Uri contentURL, string contentTitle, string contentDescription, Uri photoURL, FacebookDelegate<IShareResult> callback)
		{
			Answer(callback, new Result("User cancelled the share"));
		}

		public static void FeedShare(string toId, Uri link, string linkName, string linkCaption, string linkDescription, Uri picture, string mediaSource, FacebookDelegate<IShareResult> callback)
		{
			Answer(callback, new Result("User cancelled the share"));
		}

		static void Answer<T>(FacebookDelegate<T> callback, T result) where T : IResult
		{
			if (callback != null)
				PlayerLoop.RunOnMainThread(() => callback(result));
		}
	}
}
