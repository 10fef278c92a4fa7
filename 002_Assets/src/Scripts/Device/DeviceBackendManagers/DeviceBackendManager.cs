/*
 * Wraps Unity's Social API for leaderboards, achievements, friends and player lookups after making
 * Google Play Games the active platform. Initialize activates that platform and authenticates the
 * local user, reporting the result through an optional callback. Most methods forward straight to
 * Social and pass the result to the caller's callback, copying arrays into lists where needed.
 * Achievements are cached in a shared static list that OnAchievementsLoaded refills, and it then
 * fires the single callback that LoadAchievements stored.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using GooglePlayGames;

/// <summary>
/// Handles leaderboards and achievements
/// </summary>
public abstract class DeviceBackendManager {
    public const string CYVAVEL_LEADERBOARD = "cyvavel_leaderboard";
    public const string CUBEZ_LEADERBOARD = "cubez_leaderboard";
    public const string PLAYS_LEADERBOARD = "plays_leaderboard";

    /// <summary>
    /// The Achievements property returns this same list, so callers holding it see it emptied and
    /// refilled in place on each load.
    /// </summary>
    private static List<IAchievement> mAchievements = new List<IAchievement>();
    /// <summary>
    /// Only one pending callback is held: a second LoadAchievements before the first result arrives
    /// overwrites it, so only the latest caller is notified.
    /// </summary>
    private static Callback mAchievementLoadedCallback = null;

    public static bool IsInitialized {
        get { return Social.localUser.authenticated; }
    }

    public static string Username {
        get { return Social.localUser.userName; }
    }

    public static string Id {
        get { return Social.localUser.id; }
    }

    public static Texture2D Portrait {
        get { return Social.localUser.image; }
    }

    public static List<IAchievement> Achievements {
        get { return mAchievements; }
    }

    public static List<IUserProfile> Friends {
        // A new list is built from the friends array on every access.
        get { return new List<IUserProfile>(Social.localUser.friends); }
    }

    protected DeviceBackendManager() { }

    //METHODS
    public static void Initialize(Callback<bool> cb = null) {
        // Activation runs on every call and comes before the authentication check, so the platform
        // is set even when the user is already signed in.
        PlayGamesPlatform.Activate();
        if (IsInitialized) {
            if (cb != null) cb(true);
            return;
        }

        Social.localUser.Authenticate((bool success) => {
            if (success) {
                Debug.Log("Authenticated local user in DeviceBackendManager.Initialize() -> " + Social.localUser.userName);
            } else {
                Debug.LogWarning("Failed to authenticate local user in DeviceBackendManager.Initialize()");
            }
            if (cb != null) cb(success);
        });
    }

    public static void LoadAchievements(Callback cb = null) {
        mAchievementLoadedCallback = cb;
        Social.LoadAchievements(OnAchievementsLoaded);
    }

    public static void LoadFriends(Callback cb = null) {
        Social.localUser.LoadFriends((bool success) => {
            // The success flag is dropped, so cb runs with no arguments whether or not friends
            // loaded.
            if (cb != null) cb();
        });
    }

    public static void LoadLeaderboard(string leaderboardId, Callback<List<IScore>> cb = null) {
        Social.LoadScores(leaderboardId, (IScore[] result) => {
            if (cb != null) cb(new List<IScore>(result));
        } );
    }

    public static void ReportScore(string leaderboardId, double score, Callback<bool> cb = null) {
        // The cast truncates the score, so 12.9 is reported as 12.
        Social.ReportScore((long)score, leaderboardId, (bool success) => {
            if (cb != null) cb(success);
        });
    }

    public static void ReportAchievement(string achievementId, double progress, Callback<bool> cb = null) {
        Social.ReportProgress(achievementId, progress, (bool success) => {
            if (cb != null) cb(success);
        });
    }

    public static void ShowLeaderboards() {
        Social.ShowLeaderboardUI();
    }

    public static void ShowAchievements() {
        Social.ShowAchievementsUI();
    }

    //OTHER METHODS

    public static void GetPlayer(string userId, Callback<IUserProfile> cb) {
        string[] id = { userId };

        // When not authenticated, cb is never called, so a caller waiting on it gets no reply.
        if (IsInitialized) {
            Social.LoadUsers(id, (IUserProfile[] user) => {
                // An empty result gives null rather than a profile.
                if (user.Length > 0) cb(user[0]);
                else cb(null);
            });
        }
    }

    public static void GetPlayers(string[] userIds, Callback<IUserProfile[]> cb) {
        if (IsInitialized) {
            Social.LoadUsers(userIds, (IUserProfile[] user) => {
                // The whole array is passed on, or null when no users came back.
                if (user.Length > 0) cb(user);
                else cb(null);
            });
        }
    }

    //CALLBACKS
    private static void OnAchievementsLoaded(IAchievement[] achievementList) {
        // Cleared first so entries from an earlier load do not remain alongside the new ones.
        mAchievements.Clear();
        for (int i = 0; i < achievementList.Length; i++) {
            mAchievements.Add(achievementList[i]);
        }

        if (mAchievementLoadedCallback != null) {
            mAchievementLoadedCallback();
            // Nulled after firing so the stored callback runs at most once.
            mAchievementLoadedCallback = null;
        }
    }
}
