// Stand-in for UnityEngine.Social and its SocialPlatforms interfaces as on a desktop player: nobody is signed in, Authenticate and reports answer false, loads answer empty arrays;
// unless a test's own call (Social.SignInForTest) signs a player in: then Authenticate signs that player in.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
	public interface IUserProfile
	{
		string userName { get; }
		string id { get; }
		Texture2D image { get; }
	}

	public interface ILocalUser : IUserProfile
	{
		bool authenticated { get; }
		IUserProfile[] friends { get; }
		void Authenticate(Action<bool> callback);
		void LoadFriends(Action<bool> callback);
	}

	public interface IAchievement { }

	public interface IScore { }
}

namespace UnityEngine
{
	public static class Social
	{
		class LocalUser : ILocalUser
		{
			internal string m_Id, m_Name;

			public string userName { get { return authenticated ? m_Name : ""; } }
			public string id { get { return authenticated ? m_Id : ""; } }
			public Texture2D image { get { return null; } }
			public bool authenticated { get; private set; }
			public IUserProfile[] friends { get { return new IUserProfile[0]; } }
			public void Authenticate(Action<bool> callback) { authenticated = m_Id != null; callback?.Invoke(authenticated); }
			public void LoadFriends(Action<bool> callback) { callback?.Invoke(false); }
		}

		static readonly LocalUser s_LocalUser = new LocalUser();

		/// <summary>A test's own call: the player whom the next Authenticate signs in.</summary>
		public static void SignInForTest(string id, string userName)
		{
			s_LocalUser.m_Id = id;
			s_LocalUser.m_Name = userName;
		}

		public static ILocalUser localUser { get { return s_LocalUser; } }

		public static void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback) { callback?.Invoke(new IUserProfile[0]); }
		public static void LoadAchievements(Action<IAchievement[]> callback) { callback?.Invoke(new IAchievement[0]); }
		public static void LoadScores(string leaderboardID, Action<IScore[]> callback) { callback?.Invoke(new IScore[0]); }
		public static void ReportScore(long score, string board, Action<bool> callback) { callback?.Invoke(false); }
		public static void ReportProgress(string achievementID, double progress, Action<bool> callback) { callback?.Invoke(false); }
		public static void ShowLeaderboardUI() { }
		public static void ShowAchievementsUI() { }
	}
}
