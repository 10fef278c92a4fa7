/*
 * Holds the signed-in player's account state in one static User, Me, and keeps it in step with
 * server replies. The login methods (guest, email, platform id, Facebook) post credentials. On
 * success ProcessLoginResponse builds a fresh User, fills it through ReadUserObject and
 * ReadInventoryObject, may link a device id, then hands off to onLoginLinkingComplete, which
 * copies values into UserPreferences and calls back. After that, any response raised through
 * NetworkManager.ReceivedResponseEvent that carries user, inventory or userStats sections is
 * parsed into Me by the same readers. The readers raise static events when currencies or the lead
 * shooter change, and leave flags that drive the level-up and collection popups. The readers write
 * into Me rather than into an instance, so Me must be set before any of them run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;

/// <summary>
/// One object per signed-in account. The static readers below fill the instance held in Me, and the
/// instance methods mostly report on or act for that same player.
/// </summary>
public class User
{
    /// <summary>
    /// Backing store for Me. GetPlayerInfo, GetPlayerInfoWithStats and Logout write it directly,
    /// while the login paths go through the protected setter.
    /// </summary>
    private static User _Me = null;

    /// <summary>
    /// The current player. Each successful login and LoadFake replace it with a new User.
    /// GetPlayerInfo and GetPlayerInfoWithStats create one when it is null, and Logout sets it back
    /// to null.
    /// </summary>
    public static User Me
    {
        get { return _Me; }
        protected set { _Me = value; }
    }

    /// <summary>
    /// Gets the Unique Internal Id
    /// </summary>
    public string Uid { get; protected set; }

    /// <summary>
    /// Gets the Email Account
    /// </summary>
    public string Email { get; protected set; }

    /// <summary>
    /// Gets the facebook Account associated with User
    /// </summary>
    public string FacebookId { get; protected set; }

    /// <summary>
    /// Gets the Game Center (iOS) Id Associated with User
    /// </summary>
    public string GamecenterId { get; protected set; }

    /// <summary>
    /// Gets the Google Play (Android) Id Associated with User
    /// </summary>
    public string GooglePlayId { get; protected set; }

    /// <summary>
    /// Gets the Login Session Id (Server Side)
    /// </summary>
    public string Session { get; protected set; }

    /// <summary>
    /// Gets the number of Cyvavel Owned by User
    /// </summary>
    public uint DarbleCount { get; protected set; }

    /// <summary>
    /// Gets the number of Premium Cubes Owned by User
    /// </summary>
    public uint PremiumCount { get; protected set; }

    /// <summary>
    /// Gets the Picture URL for Users Picture provided server Side.
    /// </summary>
    public string PictURL { get; protected set; }

    /// <summary>
    /// Gets the Profile Picture for User.
    /// </summary>
    public Texture Picture { get; protected set; }

    /// <summary>
    /// Gets the Name of User
    /// </summary>
    public string Name { get; protected set; }

    /// <summary>
    /// Gets the Level of User
    /// </summary>
    public uint Level { get; protected set; }

    /// <summary>
    /// Gets the Exp of User
    /// </summary>
    public uint Exp { get; protected set; }

    /// <summary>
    /// Gets the progress since last level
    /// </summary>
    public float LevelProgress { get; protected set; }

    /// <summary>
    /// Gets the last level's exp value.
    /// </summary>
    public int LevelExpEarned { get; protected set; }

    /// <summary>
    /// Gets the last level's cube reward.
    /// </summary>
    public int LevelCubeReward { get; protected set; }

    /// <summary>
    /// Gets the last level's exp needed to obtain the next level.
    /// </summary>
    public int LevelExpNeeded { get; protected set; }

    /// <summary>
    /// Tutorial step of the user
    /// </summary>
    public uint TutorialStep { get; protected set; }

    /// <summary>
    /// Current node id, so if they quit while in a level, we can save where they are.
    /// </summary>
    public string MissionID { get; protected set; }

    /// <summary>
    /// The user's install date.
    /// </summary>
    public DateTime InstallDate { get; protected set; }

    /// <summary>
    /// Play count of the user
    /// </summary>
    public uint PlayCount { get; protected set; }

    /// <summary>
    /// Global Rank
    /// </summary>
    public uint? GlobalRank { get; protected set; }

    /// <summary>
    /// Person's country rank
    /// </summary>
    public uint? NationalRank { get; protected set; }

    /// <summary>
    /// Person's region rank.
    /// </summary>
    public uint? LocalRank { get; protected set; }

    /// <summary>
    /// Stats about the user
    /// </summary>
    public UserStats Stats { get; protected set; }

    /// <summary>
    /// Lifetime counters filled by ReadStatsObject. Each named counter keeps its earlier value when
    /// its key is absent from a stats object, but TierWins, TierPlays and RivalCount are rebuilt on
    /// every read.
    /// </summary>
    public class UserStats
    {
        public uint BattleCount;
        public uint LocalBattleCount;
        public uint TrainingCount;
        /// <summary>
        /// Read from the pachCount key.
        /// </summary>
        public uint PachinkoCount;
        public uint ChallengeCount;
        public uint BattleWins;
        public uint BattleWinStreak;
        /// <summary>
        /// Read from the challengeWinCount key.
        /// </summary>
        public uint ChallengeWins;
        public uint KnockoutWins;
        /// <summary>
        /// Read from the knockouts key.
        /// </summary>
        public uint TimesKnockedOut;
        /// <summary>
        /// Read from pachCyvavelShot; PachinkoWon below comes from pachCyvavelWon.
        /// </summary>
        public uint PachinkoShots;
        public uint PachinkoWon;
        /// <summary>
        /// Keyed by the text after the colon in any stats key containing tierWins; for example
        /// tierWins:A becomes key A.
        /// </summary>
        public Dictionary<string, int> TierWins;
        /// <summary>
        /// Built the same way as TierWins, from keys containing tierPlays.
        /// </summary>
        public Dictionary<string, int> TierPlays;
        /// <summary>
        /// Unlike the other counters, this one resets to 0 when a stats object lacks rivalCount.
        /// </summary>
        public uint RivalCount;
    }

    /// <summary>
    /// Set by ReadUserObject when the server level rises above the previously known level. It stays
    /// true through later reads until ShowLevelUp clears it after handling the level-up.
    /// </summary>
    public bool mLeveledUp;

    /// <summary>
    /// Store a list of shooters owned by the user.
    /// </summary>
    public readonly Dictionary<string, List<ShooterInstance>> ShooterInventory = new Dictionary<string, List<ShooterInstance>>();

    /// <summary>
    /// Store a list of playfields owned by the user.
    /// </summary>
    public readonly List<string> PlayfieldInventory = new List<string>();

    /// <summary>
    /// Store a list of pachinko owned by the user.
    /// </summary>
    public readonly List<string> PachinkoInventory = new List<string>();

    /// <summary>
    /// Taunt ids searched by OwnsTaunt. Like the playfield and pachinko lists, ReadInventoryObject
    /// only appends to it and skips duplicates, so ids are never removed by an inventory read.
    /// </summary>
    public readonly List<string> TauntInventory = new List<string>();

    /// <summary>
    /// Star count per key. Rebuilt from the user object's stars map on each ReadUserObject, with
    /// each value parsed by int.Parse.
    /// </summary>
    public readonly Dictionary<string, int> Stars = new Dictionary<string, int>();
    /// <summary>
    /// Tier ids from starUnlocked. ClearStarsUnlocked empties the list locally, and each user read
    /// refills it from the server.
    /// </summary>
    public readonly List<string> StarUnlocked = new List<string>();
    /// <summary>
    /// Rewards built from queuedStarRewards. The list is replaced on every user read.
    /// </summary>
    public readonly List<StarReward> QueuedStarRewards = new List<StarReward>();
    /// <summary>
    /// Group ids, replaced on every user read. The list is left empty when the groups field is
    /// absent.
    /// </summary>
    public readonly List<string>             Groups = new List<string>();
    /// <summary>
    /// Collections whose shooters are all in ShootersOwned but which are not yet in
    /// CollectionsCompleted. Recomputed at the end of each ReadInventoryObject and read by
    /// CheckCollectionProgress.
    /// </summary>
    public readonly List<string>    RecentCollectionsCompleted = new List<string>();
    /// <summary>
    /// Maps a shooter id to the time it was last equipped. Loaded from SecurePrefs at login and
    /// written back by SetEquippedShooters, so the data outlives the session on this device.
    /// </summary>
    public readonly Dictionary<string, long>     RecentlyUsedShooters = new Dictionary<string, long>();
    /// <summary>
    /// Replaced on each inventory read. NewShooters is worked out by comparing the incoming list
    /// against the previous contents before that replacement.
    /// </summary>
    public readonly List<string>            ShootersOwned = new List<string>(); // shooters required for current collections
    /// <summary>
    /// Queue of shooters that appeared in shootersOwned since the previous inventory read and that
    /// belong to a collection. CheckCollectionProgress shows only the first entry and then clears
    /// the queue.
    /// </summary>
    public readonly List<string>                NewShooters = new List<string>();

    /// <summary>
    /// Quest id to progress. Rebuilt from the questProgress map on each user read, with values
    /// parsed by int.Parse.
    /// </summary>
    public readonly Dictionary<string, int> QuestProgress = new Dictionary<string, int>();
    public readonly List<string>             QuestsCompleted = new List<string>();
    /// <summary>
    /// Filled by ReadUserObject. ReadInventoryObject consults it to skip collections that are
    /// already done, so the user object must be read before the inventory for
    /// RecentCollectionsCompleted to come out right.
    /// </summary>
    public readonly List<string>        CollectionsCompleted = new List<string>();
    /// <summary>
    /// Cached invite text and link. GetInviteMessage fills both and GetInviteLink fills the link;
    /// each skips its request while the values it needs are non-empty.
    /// </summary>
    public string ShareMessage = null;
    public string ShareURL = null;

    /// <summary>
    /// Static, so the list is shared by every User instance and is kept through Logout and the next
    /// login.
    /// </summary>
    public static List<string> LastChallengedUserId = new List<string>();

	/// <summary>
	/// The equipped Lead Shooter object for this user.
	/// </summary>
	public ShooterInstance EquippedShooter
	{
		// Null when the user object's leadShooter has no shooterId, and also when an inventory
		// read finds an empty shooter array.
		get;
		protected set;
	}
	
	/// <summary>
	/// Publicly settable. GetPlayerInfo and GetPlayerInfoWithStats overwrite it from the response's
	/// freeShooter flag, which defaults to false when absent.
	/// </summary>
	public bool FreeShooter 
	{
		get;
		set;
	}

    /// <summary>
    /// Taken from freeSuperAvailable on every user read. An absent field resets it to false rather
    /// than keeping the earlier value.
    /// </summary>
    public bool IsFreeSuperReady
    {
        get;
        protected set;
    }

    /// <summary>
    /// Reset to false on every user read unless the field is present. While it is false, a level-up
    /// to a level listed in ConfigData.RatingPromptLevels sets the need_rate preference.
    /// </summary>
    public bool Reviewed
    {
        get;
        protected set;
    }

    /// <summary>
    /// Removes the static response subscription that the constructor added.
    /// </summary>
    ~User()
	{
		NetworkManager.ReceivedResponseEvent -= HandleResponseReceivedEvent;
	}

    public delegate void UserLoggedIn();
    /// <summary>
    /// Receives the signed change in DarbleCount from one user read; for example 120 before and 100
    /// after passes -20.
    /// </summary>
    public delegate void CyvavelChangedResponse(int changeAmount);
    /// <summary>
    /// Receives the signed change in PremiumCount from one user read, computed the same way as the
    /// cyvavel delta.
    /// </summary>
    public delegate void CubesChangedResponse(int changeAmount);
    /// <summary>
    /// Raised after SetEquippedShooters changes the lead. ReadInventoryObject also raises it when
    /// shooters arrive with no lead equipped, and when an empty shooter array drops the lead.
    /// </summary>
    public delegate void UpdateShooterResponse();
    /// <summary>
    /// Raised by ShowLevelUp whenever mLeveledUp was set, whether or not the popup could be built.
    /// </summary>
    public delegate void LeveledUp();
    
    /// <summary>
    /// Raised only by initLoggedInServices. The login methods here do not raise it themselves.
    /// </summary>
    public static event UserLoggedIn userLoggedInEvent;
    public static event CyvavelChangedResponse cyvavelChangedResponseEvent;
    public static event CubesChangedResponse cubesChangedResponseEvent;
    public static event UpdateShooterResponse UpdateShooterResponseEvent;
    public static event LeveledUp LevelUpEvent;

    /// <summary>
    /// Every new User subscribes the static response handler. Because that handler writes into Me,
    /// the subscription feeds the current player rather than this particular instance.
    /// </summary>
    public User()
    {
        // Stats exists from the start so ReadStatsObject can write counters into it without a null
        // check.
        Stats = new UserStats();
        NetworkManager.ReceivedResponseEvent += HandleResponseReceivedEvent;
    }

    /// <summary>
    /// Looks up static shooter data for the equipped lead. EquippedShooter must not be null, and it
    /// is null whenever the user has no lead shooter.
    /// </summary>
    public ShooterData GetLeadShooterInstance()
    {
        return ShooterData.GetShooterFromID(EquippedShooter.ShooterID);
    }

    /// <summary>
    /// Refreshes Picture from PictURL through the asset cache. A failed download, seen as a null
    /// texture, keeps the previous Picture. An empty or null URL clears Picture. onFinish runs on
    /// every path once the outcome is known.
    /// </summary>
    public void UpdatePortrait(Callback onFinish = null)
    {
        if (!string.IsNullOrEmpty(PictURL))
        {
            AssetCacheManager.DownloadAndCacheImage(PictURL, (tex) =>
                                                                {
                                                                    if (tex != null)
                                                                    {
                                                                        Picture = tex;
                                                                    }
                                                                    if (onFinish != null)
                                                                        onFinish();
                                                                });
        }
        else
        {
            Picture = null;
            if (onFinish != null)
                onFinish();
        }
    }

    /// <summary>
    /// Uses the Facebook profile portrait when it is already loaded; otherwise asks FacebookManager
    /// to fetch it and copies FacebookManager.Portrait on success. When Facebook is not usable or
    /// not logged in, Picture is left untouched and onFinish runs at once.
    /// </summary>
    public void UpdateFacebookPortrait(Callback onFinish = null)
    {
        if (UserPreferences.FBCapable)
        {
            if (FacebookManager.IsLoggedIn)
            {
                if (FacebookManager.Profile.Portrait != null)
                {
                    Picture = FacebookManager.Profile.Portrait;
                    if (onFinish != null)
                        onFinish();
                }
                else
                {
                    // The fetch is asynchronous, so onFinish runs from this callback whether the
                    // fetch succeeded or not.
                    FacebookManager.GetPortrait((good)=>
                    {
                        if (good)
                        {
                            Picture = FacebookManager.Portrait;
                        }
                        if (onFinish != null)
                            onFinish();
                    });
                }
            }
            else if (onFinish != null)
                onFinish();
        }   
        else if (onFinish != null)
            onFinish();
    }

    /// <summary>
    /// Requests user.stats and merges its userStats section into Me.Stats. On a network error the
    /// stats stay as they were and onFinish still runs.
    /// </summary>
    public void UpdateStats(Callback onFinish = null)
    {
        NetworkManager.WriteHTTP("user.stats",
                                 null,
                                 (exception, response) =>
                                 {
                                     if (exception != null)
                                     {
                                         if (onFinish != null)
                                             onFinish();
                                         return;
                                     }

                                     // If userStats is absent, an empty object is parsed instead:
                                     // the named counters keep their values, the tier maps become
                                     // empty and RivalCount becomes 0.
                                     JSONObject userStatsJson = response.Get("userStats", new JSONObject());

                                     ReadStatsObject(userStatsJson);

                                     if (onFinish != null)
                                         onFinish();
                                 });
    }

    /// <summary>
    /// Clears the local list first. It neither waits for the server reply nor inspects it, since no
    /// callback is passed.
    /// </summary>
    public void ClearStarsUnlocked()
    {
        StarUnlocked.Clear();
        NetworkManager.WriteHTTP("user.clearStarLock", new JSONObject());
    }

    /// <summary>
    /// Nothing on this User is changed here; cb receives the raw result of the request.
    /// </summary>
    public void RedeemRewards(Callback<NetworkException, JSONObject> cb)
    {
        NetworkManager.WriteHTTP("store.redeemRewards", new JSONObject(), cb);
    }

    /// <summary>
    /// Sends the quest id under questId and passes the raw result to cb. QuestsCompleted and
    /// QuestProgress only change on a later user read.
    /// </summary>
    public void RedeemQuest(string questID, Callback<NetworkException, JSONObject> cb)
    {
        var jsonObj = new JSONObject();
        jsonObj.AddField("questId", questID);
        NetworkManager.WriteHTTP("store.redeemQuest", jsonObj, cb);
    }

    /// <summary>
    /// Sends the collection id under collectionId. CheckCollectionProgress uses this for the first
    /// recently completed collection.
    /// </summary>
    public void RedeemCollectionRewards(string collectionID, Callback<NetworkException, JSONObject> cb)
    {
        var jsonObj = new JSONObject();
        jsonObj.AddField("collectionId", collectionID);
        NetworkManager.WriteHTTP("store.redeemCollectionReward", jsonObj, cb);
    }

    /// <summary>
    /// Requests inventory.get and rebuilds the inventory state from its inventory section. On error
    /// the current inventory is left untouched and onFinish still runs.
    /// </summary>
    public void UpdateInventory(Callback onFinish = null)
    {
        NetworkManager.WriteHTTP("inventory.get",
                                 null,
                                 (exception, response) =>
                                 {
                                     if (exception != null)
                                     {
                                         if (onFinish != null) onFinish();
                                         return;
                                     }

                                     // If the inventory field is absent, an empty object is parsed
                                     // instead. That empty object clears ShooterInventory and
                                     // drops any equipped lead.
                                     JSONObject inventoryJson = response.Get("inventory", new JSONObject());

                                     ReadInventoryObject(inventoryJson);

                                     if (onFinish != null) onFinish();
                                 });
    }

    /// <summary>
    /// Owning a shooter means its id is a key in ShooterInventory. Keys are only created together
    /// with a first instance, so a present key means at least one copy. Null or empty ids return
    /// false.
    /// </summary>
    public bool OwnsShooter(string itemId)
    {
        if (String.IsNullOrEmpty(itemId))
        {
            return false;
        }
        if (ShooterInventory == null || ShooterInventory.Count == 0) return false;
        return ShooterInventory.ContainsKey(itemId);
    }

    /// <summary>
    /// Linear search of TauntInventory. Null or empty ids return false.
    /// </summary>
    public bool OwnsTaunt(string itemId)
    {
        if (String.IsNullOrEmpty(itemId))
        {
            return false;
        }
        if (TauntInventory == null || TauntInventory.Count == 0) return false;
        return TauntInventory.Contains(itemId);
    }

    /// <summary>
    /// Counts the instances held for one shooter id, or returns 0 when it is not owned; two copies
    /// of the same shooter under one key give 2.
    /// </summary>
    public uint GetShooterCount(string shooterID)
    {
        uint count = 0;
        if (ShooterInventory.ContainsKey(shooterID))
            count = (uint)ShooterInventory[shooterID].Count;

        return count;
    }

    /// <summary>
    /// Sums the instances across all shooter ids, so duplicates count separately. TotalShooterCount
    /// returns the same number as an int.
    /// </summary>
    public uint GetShooterCount()
    {
        uint sum = 0;
        foreach (List<ShooterInstance> shooters in ShooterInventory.Values)
        {
            sum += (uint)shooters.Count;
        }

        return sum;
    }

    /// <summary>
    /// Handles a level-up flagged by ReadUserObject at most once. The flag is cleared before the
    /// prefab is loaded, so a missing prefab or script does not cause a retry on the next call.
    /// onFinish goes to the popup's Initialize when the popup can be built and is called directly
    /// on every other path.
    /// </summary>
    public void ShowLevelUp(Callback onFinish = null)
    {
        if (mLeveledUp)
        {// Unity has a memory leak with instantiating and destroying particle systems, so only instantiate if we levelled up!
            // The analytics values are read from Me rather than this. installLength is the
            // fractional number of days since InstallDate.
            AnalyticsManager.LogEvent("LEVELUP.RESULT", new Dictionary<string, object>
                                                            {
                                                                {"level", Me.Level},
                                                                {"installLength", (DateTime.UtcNow - Me.InstallDate).TotalDays},
                                                                {"playCount", Me.PlayCount}
                                                            });
            // The gain is the levelCubeReward value from the last user read.
            AnalyticsManager.LogEvent("CUBE.GAIN", new Dictionary<string, object>
                                                       {
                                                           {"gain", Me.LevelCubeReward},
                                                           {"type", "LEVELUP.CUBE"}
                                                       });
            mLeveledUp = false;// turn this off after we show the level up message.
            UnityEngine.Object levelUpPopup = Resources.Load("Prefabs/GUI/Popup/LevelUpPopup");
            if (levelUpPopup != null)
            {
                var levelUpGameObject = (GameObject)UnityEngine.Object.Instantiate(levelUpPopup);
                var levelUpPopupScript = levelUpGameObject.GetComponent<LevelUpPopup>();
                // The popup receives the current Level and takes over the job of calling onFinish.
                if (levelUpPopupScript != null)
                    levelUpPopupScript.Initialize(Level, onFinish);
                else
                {
                    // The spawned object is destroyed so no popup without its behaviour stays in
                    // the scene, and then onFinish is called so the caller is not left waiting.
                    UnityEngine.Object.Destroy(levelUpGameObject);
                    Debug.LogWarning("LevelUpPopup script not attached to the LevelUpPopup prefab!");
                    if (onFinish != null)
                        onFinish();
                }
            }
            else
            {
                Debug.LogWarning("LevelUpPopup not found!");
                if (onFinish != null)
                    onFinish();
            }

            // Fires on the fallback paths above as well as when the popup was shown.
            if (LevelUpEvent != null)
            {
                LevelUpEvent();
            }
        }else
        {
            if (onFinish != null)
                onFinish();
        }
    }

    /// <summary>
    /// Loads the LevelSelect scene straight away; no server call is made.
    /// </summary>
    public void GoToBattle()
    {
        Singleton<LevelTransitionManager>.Instance.LoadScene("LevelSelect");
    }

    /// <summary>
    /// Returns the cached ShareURL without a request when it is non-empty. Otherwise it asks
    /// user.inviteLink and caches challengeLink. A reply without that field caches an empty string,
    /// so the next call asks again. linkCB gets null on an error or a null reply.
    /// </summary>
    public void GetInviteLink(Callback<string> linkCB )
    {
        if (String.IsNullOrEmpty(ShareURL))
        {
            NetworkManager.WriteHTTP("user.inviteLink",
                                     null,
                                     (exc, json) =>
                                         {
                                                   if (exc == null && json != null)
                                                   {
                                                        ShareURL = json.Get("challengeLink", String.Empty);
                                                        linkCB(ShareURL);
                                                    }
                                                    else
                                                    {
                                                        linkCB(null);
                                                    }
                                                });
        }
        else
        {
            linkCB(ShareURL);
        }
    }

    /// <summary>
    /// Uses the cache only when both the message and the link are non-empty; otherwise it fetches
    /// both together. A reply without message counts as a failure and passes two nulls. A reply
    /// with a message but no link caches an empty link, which causes a fetch on the next call.
    /// </summary>
    public void GetInviteMessage(Callback<string, string> messageCB)
    {
        if (String.IsNullOrEmpty(ShareURL) || String.IsNullOrEmpty(ShareMessage))
        {
            NetworkManager.WriteHTTP("user.inviteMessage",
                                     null,
                                     (exc, json) =>
                                                {
                                                    if (exc == null && json != null && json.HasField("message"))
                                                    {
                                                        ShareMessage = json.Get("message", string.Empty);
                                                        ShareURL = json.Get("link", string.Empty);
                                                        messageCB(ShareMessage, ShareURL);
                                                    }
                                                    else
                                                    {
                                                        messageCB(null, null);
                                                    }
                                                });
        }
        else
        {
            messageCB(ShareMessage, ShareURL);
        }
    }

    /// <summary>
    /// Acts on the flags left by ReadInventoryObject, reading them from Me. A pending completed
    /// collection comes first: only the first one is redeemed. On success, and only if new shooters
    /// are queued, the completion popup is shown. When there is no pending collection, the first
    /// new shooter gets a progress toast instead. After either display, NewShooters is emptied, so
    /// other queued shooters are not shown.
    /// </summary>
    public void CheckCollectionProgress()
    {
        if (Me.RecentCollectionsCompleted.Count > 0)
        {
            // RecentCollectionsCompleted is left as it is here; the next inventory read rebuilds
            // it.
            RedeemCollectionRewards(Me.RecentCollectionsCompleted[0], (ex, response) =>
                                                                                {
                                                                                    if (ex == null)
                                                                                    {
                                                                                        if (Me.NewShooters.Count > 0)
                                                                                        {
                                                                                            // The popup receives the collection, while the
                                                                                            // shooter id travels separately through DataStore
                                                                                            // under collectionCompleteShooter.
                                                                                            DataStore.Add("collectionCompleteShooter", Me.NewShooters[0]);
                                                                                            PopupManager.SpawnCollectionCompletedPopup(
                                                                                                CollectionData.GetCollectionFromID(Me.RecentCollectionsCompleted[0]));
                                                                                            Me.NewShooters.Clear();
                                                                                        }
                                                                                    }
                                                                                });
        }
        else if (Me.NewShooters.Count > 0)
        {
            var collection = CollectionData.GetCollectionFromShooter(Me.NewShooters[0]);
            if (collection != null)
                CollectionProgressToast.ShowCollectionProgressToast(collection, Me.NewShooters[0]);
            else
                Debug.LogWarning(Me.NewShooters[0] + " is not in a collection");
            // Cleared after the warning as well, so a shooter outside any collection is dropped
            // from the queue.
            Me.NewShooters.Clear();
        }
    }

    /// <summary>
    /// Returns the earliest ReadyAt among the instances of one shooter. The result is 0 when the
    /// shooter is not owned, and UInt64.MaxValue if its list holds no instances. For instances
    /// ready at 500 and 300 it returns 300.
    /// </summary>
    public ulong ReadyAtForShooter(string shooterID)
    {
        if (!ShooterInventory.ContainsKey(shooterID)) return 0;
        ulong readyAt = UInt64.MaxValue;

        foreach (ShooterInstance instance in ShooterInventory[shooterID])
        {
            readyAt = Math.Min(instance.ReadyAt, readyAt);
        }
        return readyAt;
    }

    /// <summary>
    /// Runs the same search but returns the instance itself. The comparison is strict, so on a tie
    /// the earlier instance in list order wins. Null comes back when the shooter is not owned or
    /// every ReadyAt equals UInt64.MaxValue.
    /// </summary>
    public ShooterInstance LowestCooldownInstance(string shooterID)
    {
        if (!ShooterInventory.ContainsKey(shooterID)) return null;
        ulong readyAt = UInt64.MaxValue;
        ShooterInstance instance = null;

        foreach (ShooterInstance candidate in ShooterInventory[shooterID])
        {
            if (candidate.ReadyAt < readyAt)
            {
                readyAt = candidate.ReadyAt;
                instance = candidate;
            }
        }
        return instance;
    }

    /// <summary>
    /// True when no instance has a ReadyAt strictly before the current uTimeStamp, which includes
    /// owning nothing at all. An instance whose ReadyAt equals now still counts as on cooldown.
    /// </summary>
    public bool AllShootersOnCooldown()
    {
        ulong now = DateTimeExtensions.uTimeStamp();
        foreach (List<ShooterInstance> shooters in ShooterInventory.Values)
        {
            foreach (ShooterInstance instance in shooters)
            {
                if (now > instance.ReadyAt) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Counts every instance one by one. The result matches GetShooterCount() with no argument.
    /// </summary>
    public int TotalShooterCount()
    {
        int count = 0;
        foreach (List<ShooterInstance> shooters in ShooterInventory.Values)
        {
            foreach (ShooterInstance value in shooters)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Guest Login.
    /// </summary>
    /// <param name="oid">Guest Id.</param>
    /// <param name="password">Password.</param>
    /// <param name="callback">Callback</param>
    /// <param name="errorCallback">Error callback.</param>
    public static void GuestLogin(string oid, string password, Callback<User> callback, Callback<NetworkException> errorCallback, Callback statsCallback = null)
    {
        // Each login entry point sets the loading label first; this one then checks both fields
        // with checkIdAndPw.
        Singleton<LevelTransitionManager>.Instance.SetLoadLabel("loadLogin");
        // Empty id or password fails locally and no request is sent: errorCallback gets a
        // NetworkException built from a JSON object with an error field.
        if (!checkIdAndPw(oid, password))
        {
            var exceptionMessage = new JSONObject();
            exceptionMessage.AddField("error", "Incorrect UserName/Password");
            errorCallback(new NetworkException(exceptionMessage));
            return;
        }

        var jsonObj = new JSONObject();
        jsonObj.AddField("oid", oid);
        jsonObj.AddField("password", password);

        // Passed to WriteHTTP as recoverableStatusCodes. Every login entry point here uses the
        // same three codes.
        var expectedExceptions = new List<int>
                                     {
                                         400,
                                         404,
                                         500
                                     };

        NetworkManager.WriteHTTP("reg.guestLogin", jsonObj, (exception, response) =>
                                                                {
                                                                    Debug.Log("reg.login response -> exception = " + exception);

                                                                    if (exception == null)
                                                                    {
                                                                            // Logging out of Facebook before
                                                                            // ProcessLoginResponse stops onLoginLinkingComplete
                                                                            // from copying the Facebook user id onto this
                                                                            // non-Facebook account.
                                                                            if ( UserPreferences.FBCapable && FacebookManager.IsLoggedIn )
                                                                            {
                                                                                FacebookManager.Logout();
                                                                            }
                                                                        // ProcessLoginResponse replaces Me, so the analytics
                                                                        // line below reads the new account's InstallDate.
                                                                        ProcessLoginResponse(response, callback, statsCallback);
                                                                        AnalyticsManager.LogEvent("LOGIN.GUEST", new Dictionary<string, object> { { "installLength", (DateTime.UtcNow - Me.InstallDate).TotalDays } });
                                                                    }
                                                                    else
                                                                    {
                                                                        if (errorCallback != null)
                                                                            errorCallback(exception);
                                                                    }

                                                                }, recoverableStatusCodes: expectedExceptions); //except::400,404,500

    }

    /// <summary>
    ///  Login Via GameCenter.
    /// </summary>
    /// <param name="gamecenterId">GameCenter Id.</param>
    /// <param name="callback">Callback upon success.</param>
    /// <param name="errorCallback">Error Callback.</param>
    public static void GCLogin(string gamecenterId, Callback<User> callback, Callback<NetworkException> errorCallback, Callback statsCallback = null)
    {
        Singleton<LevelTransitionManager>.Instance.SetLoadLabel("loadLogin");
        // An empty id fails locally with an error object and sends nothing.
        if (string.IsNullOrEmpty(gamecenterId))
        {
            var exceptionMessage = new JSONObject();
            exceptionMessage.AddField("error", "Game Center Id Not Found");
            errorCallback(new NetworkException(exceptionMessage));
            return;
        }

        var jsonObj = new JSONObject();

        // The id goes into the request body under the googleplayId key.
        jsonObj.AddField("googleplayId", gamecenterId);

        #region checkdevice
        string platform = "reg.gcLogin";
        // The second assignment replaces the first, so the request is sent to reg.gpLogin.
        platform = "reg.gpLogin";
        #endregion

        var expectedExceptions = new List<int>
                                     {
                                         400,
                                         404,
                                         500
                                     };

        NetworkManager.WriteHTTP(platform, jsonObj, (exception, response) =>
                                                            {
                                                                Debug.Log("reg.login response -> exception = " + exception);

                                                                if (exception == null)
                                                                {
                                                                    // The Facebook logout happens before
                                                                    // ProcessLoginResponse, for the same reason as in
                                                                    // GuestLogin.
                                                                    if (UserPreferences.FBCapable && UserPreferences.FBCapable && FacebookManager.IsLoggedIn)
                                                                    {
                                                                        FacebookManager.Logout();
                                                                    }
                                                                    ProcessLoginResponse(response, callback, statsCallback);
                                                                    AnalyticsManager.LogEvent("LOGIN.GC", new Dictionary<string, object> { { "installLength", (DateTime.UtcNow - Me.InstallDate).TotalDays } });
                                                                }
                                                                else
                                                                {
                                                                    if (errorCallback != null)
                                                                        errorCallback(exception);
                                                                }

                                                            }, recoverableStatusCodes: expectedExceptions); //except::400,404,500
    }

    /// <summary>
    /// Follows the same flow as GuestLogin, keyed by a Google Play id; an empty id fails locally
    /// without a request.
    /// </summary>
    public static void GPLogin(string googleplayId, Callback<User> callback, Callback<NetworkException> errorCallback, Callback statsCallback = null)
    {
        Singleton<LevelTransitionManager>.Instance.SetLoadLabel("loadLogin");
        if (string.IsNullOrEmpty(googleplayId))
        {
            var exceptionMessage = new JSONObject();
            exceptionMessage.AddField("error", "Google Play Id Not Found");
            errorCallback(new NetworkException(exceptionMessage));
            return;
        }

        var jsonObj = new JSONObject();

        jsonObj.AddField("googleplayId", googleplayId);

        var expectedExceptions = new List<int>
                                     {
                                         400,
                                         404,
                                         500
                                     };

        string successMethod = "reg.gpLogin";

        NetworkManager.WriteHTTP(successMethod, jsonObj, (exception, response) =>
        {
            Debug.Log("reg.login response -> exception = " + exception);

            if (exception == null)
            {
                if (UserPreferences.FBCapable && FacebookManager.IsLoggedIn)
                {
                    FacebookManager.Logout();
                }
                ProcessLoginResponse(response, callback, statsCallback);
                AnalyticsManager.LogEvent("LOGIN.GP", new Dictionary<string, object> { { "installLength", (DateTime.UtcNow - Me.InstallDate).TotalDays } });
            }
            else
            {
                if (errorCallback != null)
                    errorCallback(exception);
            }

        }, recoverableStatusCodes: expectedExceptions); //except::400,404,500
    }

    /// <summary>
    /// Shared success path for every login method. Order matters: Me is replaced first because
    /// every reader writes into Me. The user object is read before the inventory so the collection
    /// check can see CollectionsCompleted. The callback waits for onLoginLinkingComplete, which
    /// runs either directly or after the optional device-id link finishes.
    /// </summary>
    private static void ProcessLoginResponse(JSONObject response, Callback<User> callback, Callback statsCallback = null)
    {
        // A fresh User starts at Level 0, so ReadUserObject falls back to the stored prev_level to
        // decide whether this login counts as a level-up.
        Me = new User();
        // Saves the current localization language as the user's language preference.
        UserPreferences.Lang = Localization.language;

        // The session token is an empty string when authToken is absent.
        Me.Session = response.Get("authToken", string.Empty);

        // Restores the equip timestamps that SetEquippedShooters saved on this device. When
        // nothing was saved, the default "{}" parses as an empty object and the map stays empty.
        var ids = new JSONObject(SecurePrefs.Get("recentlyUsedShooters", "{}"), false);

        foreach (var key in ids.keys)
        {
            // Each key's value is read with a fixed default timestamp as the fallback.
            Me.RecentlyUsedShooters.Add(key, ids.Get(key, 1448928000000));
        }

        var userJson = response.Get("user", new JSONObject());
        var inventoryJson = response.Get("inventory", new JSONObject());

        ReadUserObject(userJson);
        ReadInventoryObject(inventoryJson);

        // Leaves a breadcrumb with the new user id and sets the reporting username to the account
        // email.
        CrittercismManager.LeaveBreadcrumb("User ID: " + Me.Uid);
        CrittercismBridge.SetUsername(_Me.Email);

        // The device id is linked only when the server version is valid, the account has no Game
        // Center id yet, and the device id is neither empty nor 0.
        if (CVersion.isValidServerVersion())
        {
            if (string.IsNullOrEmpty(Me.GamecenterId) && !string.IsNullOrEmpty(DeviceBackendManager.Id) && DeviceBackendManager.Id != "0")
            {
                // A failed link is ignored and the login continues either way. Only on success is
                // the returned id stored on Me and in UserPreferences.
                RegNet.addGamecenterId(DeviceBackendManager.Id, Me.Uid, "TEMP", (exception, json) =>
                                                                                    {
                                                                                        if (exception == null)
                                                                                        {
                                                                                            Me.GamecenterId = json.Get("gameCenterId", String.Empty);
                                                                                            UserPreferences.GameCenterId = Me.GamecenterId;
                                                                                        }

                                                                                        onLoginLinkingComplete(callback, statsCallback);
                                                                                    });
            }
            else
            {
                onLoginLinkingComplete(callback, statsCallback);
            }
        }
        else
        {
            onLoginLinkingComplete(callback, statsCallback);
        }
    }

    /// <summary>
    /// Traditional Login
    /// </summary>
    /// <param name="email">Email.</param>
    /// <param name="password">Password</param>
    /// <param name="callback">Callback.</param>
    /// <param name="errorCallback">Error callback.</param>
    public static void Login(string email, string password, Callback<User> callback, Callback<NetworkException> errorCallback, Callback statsCallback = null)
    {
        // Email must be non-empty and contain @, and the password must be non-empty. Either
        // failure calls errorCallback with an error object and sends nothing.
        Singleton<LevelTransitionManager>.Instance.SetLoadLabel("loadLogin");
        if (string.IsNullOrEmpty(email) || !email.Contains("@"))
        {
            Debug.LogWarning("NetworkManager.vLogin() -> Invalid Email Address Provided.");
            var exceptionMessage = new JSONObject();
            exceptionMessage.AddField("error", "Email Invalid");
            errorCallback(new NetworkException(exceptionMessage));
            return;
        }
        if (string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("NetworkManager.vLogin() -> Invalid Password Provided.");
            var exceptionMessage = new JSONObject();
            exceptionMessage.AddField("error", "Password Invalid");
            errorCallback(new NetworkException(exceptionMessage));
            return;
        }

        var jsonObj = new JSONObject();
        jsonObj.AddField("email", email);
        jsonObj.AddField("password", password);

        var expectedExceptions = new List<int>
                                     {
                                         400,
                                         404,
                                         500
                                     };

        NetworkManager.WriteHTTP("reg.login", jsonObj, (exception, response) =>
                                                           {
                                                               Debug.Log("reg.login response -> exception = " + exception);

                                                               if (exception == null)
                                                               {
                                                                   // The Facebook logout runs before
                                                                   // ProcessLoginResponse so the email account is not
                                                                   // given the Facebook id.
                                                                   if (UserPreferences.FBCapable && FacebookManager.IsLoggedIn)
                                                                   {
                                                                       FacebookManager.Logout();
                                                                   }
                                                                   ProcessLoginResponse(response, callback, statsCallback);
                                                                   AnalyticsManager.LogEvent("LOGIN.EMAIL", new Dictionary<string, object> { { "installLength", (DateTime.UtcNow - Me.InstallDate).TotalDays } });
                                                               }
                                                               else
                                                               {
                                                                   if (errorCallback != null)
                                                                       errorCallback(exception);
                                                               }

                                                           }, recoverableStatusCodes: expectedExceptions); //except::400,404,500
    }

    /// <summary>
    /// Logs in with a Facebook id and token. Unlike the other logins it does not log out of
    /// Facebook on success, so onLoginLinkingComplete copies the Facebook user id onto Me and
    /// pushes the Facebook picture. An empty id only logs a warning and returns, calling neither
    /// callback.
    /// </summary>
    public static void LoginFacebook(string facebookId, string facebookToken, Callback<User> callback, Callback<NetworkException> errorCallback, Callback statsCallback = null)
    {
        Singleton<LevelTransitionManager>.Instance.SetLoadLabel("loadFBLogin");
        if (string.IsNullOrEmpty(facebookId))
        {
            Debug.LogWarning("NetworkManager.vLogin() -> Invalid FacebookId Provided.");
            return;
        }

        var jsonObj = new JSONObject();
        jsonObj.AddField("facebookId", facebookId);
        jsonObj.AddField("facebookToken", facebookToken);

        var expectedExceptions = new List<int>
                                     {
                                         400,
                                         404,
                                         500
                                     };

        NetworkManager.WriteHTTP("reg.loginFacebook", jsonObj, (exception, response) =>
                                                                   {
                                                                       Debug.Log("reg.loginFacebook response -> exception = " + exception);

                                                                       if (exception == null)
                                                                       {
                                                                           ProcessLoginResponse(response, callback, statsCallback);
                                                                           AnalyticsManager.LogEvent("LOGIN.FACEBOOK", new Dictionary<string, object> { { "installLength", (DateTime.UtcNow - Me.InstallDate).TotalDays } });
                                                                       }
                                                                       else
                                                                       {
                                                                           if (errorCallback != null)
                                                                               errorCallback(exception);
                                                                       }

                                                                   }, recoverableStatusCodes: expectedExceptions); //except::400,404,500
    }

    /// <summary>
    /// Only drops the static reference. UserPreferences, the Facebook session and the response
    /// subscriptions are left as they are.
    /// </summary>
    public static void Logout()
    {
        _Me = null;
    }

    /// <summary>
    /// Notifies listeners that rely on a signed-in user. Nothing in this class calls it after
    /// login, so the caller decides when it runs.
    /// </summary>
    public static void initLoggedInServices()
    {
        if (userLoggedInEvent != null)
        {
            userLoggedInEvent();
        }
    }

    /// <summary>
    /// Pushes the Facebook profile picture URL to the server when it differs from Me.PictURL; Me
    /// must be non-null. When the reply's user has a pict field, the URL is stored in preferences
    /// and on Me and the portrait reloads, with onFinish handed to UpdatePortrait. When Facebook is
    /// not usable, onFinish runs at once.
    /// </summary>
    public static void UpdateFBPict(Callback onFinish = null)
    {
        if (UserPreferences.FBCapable)
        {
            if (FacebookManager.Profile != null && Me.PictURL != FacebookManager.Profile.Picture)
            {
                var jsonObj = new JSONObject();
                jsonObj.AddField("url", FacebookManager.Profile.Picture);
                jsonObj.AddField("facebookId", FacebookManager.Profile.ID);

                NetworkManager.WriteHTTP("user.addFBPict", jsonObj, (ex, res) =>
                                                                        {
                                                                            if (ex == null && res != null)
                                                                            {
                                                                                if (res.HasField("user") && res.GetField("user").HasField("pict"))
                                                                                {//Success link the darbl account and the FB account
                                                                                    Debug.Log("Successfully retrieved Facebook picture!");
                                                                                    UserPreferences.Pict = FacebookManager.Profile.Picture;
                                                                                    Me.PictURL = FacebookManager.Profile.Picture;
                                                                                    Me.UpdatePortrait(onFinish);
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                Debug.LogWarning("Failed to retrieve Facebook picture!");
                                                                            }
                                                                        });
            }
        }
        else if (onFinish != null)
            onFinish();
    }

    /// <summary>
    /// This should not be used when first logging in
    /// </summary>
    public static void GetPlayerInfo()
    {
        // Sends the same request with no callback and no error handler; the results still land in
        // Me.
        GetPlayerInfo(null);
    }

    /// <summary>
    /// Fetches user and inventory and merges them into Me, creating Me when nobody is logged in.
    /// Because Me is not replaced, the level held before the request is compared with the new one
    /// when detecting a level-up.
    /// </summary>
    public static void GetPlayerInfo(Callback<User> callback, Callback<NetworkException> errorCallback = null)
    {
        NetworkManager.WriteHTTP("user.get", null,
                                 (exception, response) =>
                                 {
                                     if (exception != null)
                                     {
                                         if (errorCallback != null)
                                             errorCallback(exception);
                                         return;
                                     }

                                     // True only when Me was null before this reply. It controls
                                     // whether the breadcrumb is left.
                                     var firstLogin = (Me == null);

                                     if (Me == null)
                                     {
                                         _Me = new User();
                                     }

                                     var userJson = response.Get("user", new JSONObject());
                                     var inventoryJson = response.Get("inventory", new JSONObject());

                                     ReadUserObject(userJson);
                                     ReadInventoryObject(inventoryJson);

                                     // An absent freeShooter field resets the flag to false.
                                     Me.FreeShooter = response.Get("freeShooter", false);

                                     if (firstLogin) {
                                         CrittercismManager.LeaveBreadcrumb("User ID: " + Me.Uid);
                                     }

                                     // Name and picture URL are mirrored into preferences after
                                     // every fetch.
                                     UserPreferences.Name = Me.Name;
                                     UserPreferences.Pict = Me.PictURL;

                                     // Global level data is refreshed after Level has been
                                     // updated.
                                     Singleton<CGlobals>.Instance.updateLevelData();

                                     if (callback != null)
                                         callback(Me);
                                 });
    }

    /// <summary>
    /// Works like GetPlayerInfo and also parses userStats. With parseInventory false,
    /// ReadInventoryObject is skipped, so ShooterInventory, ShootersOwned, NewShooters and
    /// RecentCollectionsCompleted keep their previous state.
    /// </summary>
    public static void GetPlayerInfoWithStats(Callback<User> callback, bool parseInventory = true, Callback<NetworkException> errorCallback = null)
    {
        NetworkManager.WriteHTTP("user.getWithStats", null,
                                 (exception, response) =>
                                     {
                                         if (exception != null)
                                         {
                                             if (errorCallback != null)
                                                 errorCallback(exception);
                                             return;
                                         }

                                         var firstLogin = (Me == null);

                                         if (Me == null)
                                         {
                                             _Me = new User();
                                         }

                                         var userJson = response.Get("user", new JSONObject());
                                         var inventoryJson = response.Get("inventory", new JSONObject());
                                         // If userStats is absent, the empty object keeps the
                                         // named counters, empties the tier maps and sets
                                         // RivalCount to 0.
                                         var statsJson = response.Get("userStats", new JSONObject());

                                         ReadUserObject(userJson);
                                         if (parseInventory)
                                         {
                                             ReadInventoryObject(inventoryJson);
                                         }
                                         ReadStatsObject(statsJson);

                                         Me.FreeShooter = response.Get("freeShooter", false);

                                         if (firstLogin)
                                         {
                                             CrittercismManager.LeaveBreadcrumb("User ID: " + Me.Uid);
                                         }

                                         UserPreferences.Name = Me.Name;
                                         UserPreferences.Pict = Me.PictURL;

                                         Singleton<CGlobals>.Instance.updateLevelData();


                                         if (callback != null)
                                             callback(Me);
                                     });
    }

    /// <summary>
    /// Updates the lead shooter on the server.
    /// </summary>
    public static void SetEquippedShooters(ShooterInstance lead, Callback<NetworkException, JSONObject> callback = null)
    {
        // Stamps the shooter's last-use time, then rewrites the whole map into SecurePrefs as a
        // JSON object of id to number. This is the form ProcessLoginResponse reads back at the
        // next login. lead must not be null.
        Me.RecentlyUsedShooters.AddOrInsert(lead.ShooterID, DateTimeExtensions.TimeStamp());
        var jsonObj = JSONObject.obj;
        foreach (var pair in Me.RecentlyUsedShooters)
        {
            jsonObj.AddField(pair.Key, (float)pair.Value);
        }
        SecurePrefs.Set("recentlyUsedShooters", jsonObj.ToString(false));
        // Me and the UpdateShooterResponse event change before the server is told, so listeners
        // see the new lead even if the request later fails.
        Me.EquippedShooter = lead;

        if (UpdateShooterResponseEvent != null)
        {
            UpdateShooterResponseEvent();
        }

        // An empty ShooterID is how a lead is removed: it sends user.clearShooter instead of
        // equipping by instance id.
        if (!string.IsNullOrEmpty(lead.ShooterID))
        {
            var equipJson = new JSONObject();

            equipJson.AddField("instanceId", lead.InstanceID);
            NetworkManager.WriteHTTP("user.equipShooterById", equipJson, callback);
        }
        else
        {
            var clearJson = new JSONObject();
            NetworkManager.WriteHTTP("user.clearShooter", clearJson, callback);
        }
    }

    /// <summary>
    /// Sends the instance id for repair and passes the raw result to cb. The local inventory
    /// changes only on a later inventory read.
    /// </summary>
    public static void RepairShooter(string instanceID, Callback<NetworkException, JSONObject> cb = null)
    {
        var json = new JSONObject();
        json.AddField("instanceId", instanceID);
        NetworkManager.WriteHTTP("inventory.repairShooter", json, cb);
    }

    /// <summary>
    /// Sets Level and LevelProgress directly, without the exp ratio that ReadUserObject uses;
    /// setLevelInfo(3, 1) gives Level 3 and LevelProgress 1.0. Me must be non-null.
    /// </summary>
    public static void setLevelInfo(uint lvl = 1, int lvlPts = 0)
    {
        Me.Level = lvl;
        Me.LevelProgress = lvlPts;
    }

    /// <summary>
    /// Saves the language on the server. Any error, including the listed recoverable codes, only
    /// logs a warning, and nothing local changes.
    /// </summary>
    public static void UpdateLanguage(string language)
    {
        var jsonObj = new JSONObject();
        jsonObj.AddField("language", language);

        var expectedExceptions = new List<int>
        {
            400,
            404,
            500
        };
        NetworkManager.WriteHTTP("user.updateLang",
                                 jsonObj,
                                 (exception, resp) =>
                                     {
                                         if (exception != null)
                                         {
                                             // Log Message
                                             Debug.LogWarning("Unable to Save Language to User");
                                         }
                                     },
                                 recoverableStatusCodes: expectedExceptions);
    }

    /// <summary>
    /// Asks the server to change the premium count by a signed amount, and rejects zero locally.
    /// PremiumCount is not touched here; it changes only when a later user read sets it.
    /// </summary>
    public static void AddCubes(int amount)
    {
        if (amount == 0)
        {
            Debug.LogWarning("Zero value passed in, incrementing by 0 is useless");
            return;
        }

        var json = new JSONObject();
        json.AddField("value", amount);
        NetworkManager.WriteHTTP("premium.change", json);
    }

    /// <summary>
    /// Works like AddCubes but targets cyvavel.change. The local count and its change event follow
    /// only from a later user read.
    /// </summary>
    public static void AddCyvavel(int amount)
    {
        if (amount == 0)
        {
            Debug.LogWarning("Zero value passed in, incrementing by 0 is useless");
            return;
        }

        var json = new JSONObject();
        json.AddField("value", amount);
        NetworkManager.WriteHTTP("cyvavel.change", json);
    }


    /// <summary>
    /// Signs in to Facebook. Then it either logs into the game account tied to that Facebook user
    /// or, when syncFBtoAccount is true, attaches Facebook to the current Me. The server's
    /// available flag is false when the Facebook id already belongs to an account. Errors from the
    /// first id lookup go to fail, while most linking and registration errors go to connectFail
    /// after an error popup, and failure branches generally log out of Facebook.
    /// </summary>
    public static void facebookConnect(Callback<User> success = null, Callback<NetworkException> fail = null, bool syncFBtoAccount = false, Callback<NetworkException> connectFail = null)
    {
        if (UserPreferences.FBCapable)
        {
            Singleton<LevelTransitionManager>.Instance.SetLoadLabel("loadFBConnect");
            Debug.Log(">FB--->Starting FB Login");
            // cb is FacebookManager's login result; false ends the whole flow with the
            // unableToLogin popup.
            FacebookManager.Login(delegate(bool cb)
            {
                if (cb)
                {
                    Debug.Log(">FB--->Currently Logged In");
                    if (!syncFBtoAccount)
                    {
                        Debug.Log(">FB--->Checking if Facebook Email is Null");
                        // With an email, the flow can match an existing email account; without
                        // one, it can only log in or register by Facebook id.
                        if (!string.IsNullOrEmpty(FacebookManager.Profile.Email))
                        {//Email is not empty
                            Debug.Log(">FB--->Checking if Facebook Id is Available");
                            RegNet.CheckFB(FacebookManager.UserID, (NetworkException ex, JSONObject obj) =>
                            {
                                if (ex == null && obj != null)
                                {
                                    if (obj.GetField("available") != null)
                                    {
                                        // The Facebook id is already registered, so the flow logs
                                        // straight into that account.
                                        if (!obj.GetField("available").b)
                                        {//Facebook Id IS NOT available so FB Account exists
                                            Debug.Log(">FB--->Facebook Id is in Use---->Attempting Login: " + FacebookManager.UserID);
                                            LoginFacebook(FacebookManager.UserID, UserPreferences.FacebookAuth, success, fail);
                                        }
                                        else
                                        {//FB Account Doesnt exist, checking if email is in use
                                            Debug.Log(">FB--->Facebook Id is Not in Use---->Checking Email Isnt Registered: " + FacebookManager.UserID);
                                            // The email is lowercased and its format checked
                                            // before the server lookup.
                                            string checkEmail = FacebookManager.Profile.Email.ToLower();
                                            if (CRegexUtility.fIsValidEmail(checkEmail))
                                            {
                                                RegNet.CheckEmail(checkEmail, (NetworkException exception, JSONObject json) =>
                                                {
                                                    if (exception == null && json != null)
                                                    {
                                                        if (json.GetField("emailAvailable") != null)
                                                        {
                                                            // emailAvailable false means the email belongs to an
                                                            // existing account, which gets the Facebook id
                                                            // attached before the login. This path reads
                                                            // Me.FacebookId, so Me must already exist.
                                                            if (!json.GetField("emailAvailable").b)
                                                            {//Email found ---> Link Account and Attempt Login
                                                                Debug.Log(">FB--->Email Found---->Linking Facebook Id to Email: " + checkEmail);
                                                                // A Me that already has a Facebook id is refused
                                                                // with userFBExistError instead of being linked
                                                                // again.
                                                                if (string.IsNullOrEmpty(Me.FacebookId))
                                                                {
                                                                    RegNet.addFacebookId(FacebookManager.UserID, UserPreferences.Oid, UserPreferences.FacebookAuth,
                                                                        FacebookManager.Profile.Email, FacebookManager.Profile.Picture ?? string.Empty, (err, objJson) =>
                                                                        {
                                                                            if (err == null && objJson != null)
                                                                            {//Success link the darbl account and the FB account
                                                                                Debug.Log(">FB--->Facebook Linked---->Logging In");
                                                                                LoginFacebook(FacebookManager.UserID, UserPreferences.FacebookAuth, success, fail);
                                                                            }
                                                                            else
                                                                            {
                                                                                Debug.LogError(">FB--->Facebook Link Failed---->Fail to Login");
                                                                                FacebookManager.Logout();
                                                                                string error = err.Code;
                                                                                PopupManager.SpawnError("cantAddFBId",null, 2f, error);
                                                                                if (connectFail != null)
                                                                                {
                                                                                    connectFail(err ?? new NetworkException("cantAddFBId", Localization.Get("cantAddFBId")));
                                                                                }
                                                                            }
                                                                        });
                                                                }
                                                                else
                                                                {
                                                                    Debug.LogError(">FB--->Facebook Link Failed---->Fail to Login");
                                                                    FacebookManager.Logout();
                                                                    PopupManager.SpawnError("userFBExistError",null, 2f, "fbId == NULL");
                                                                    if (connectFail != null)
                                                                    {
                                                                        connectFail(new NetworkException("userFBExistError", Localization.Get("userFBExistError")));
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {//Email NOT found ---> Create New Account with FB Id
                                                                Debug.Log(">FB--->Email Not Found---->Creating New User");
                                                                // A new account is registered with email, first name
                                                                // and picture. On success, the returned password is
                                                                // stored in UserPreferences before the Facebook
                                                                // login.
                                                                RegNet.RegisterFB(FacebookManager.UserID, UserPreferences.FacebookAuth,
                                                                    FacebookManager.Profile.Email, FacebookManager.Profile.FirstName, FacebookManager.Profile.Picture, (err, objJson) =>
                                                                    {
                                                                        if (err == null && objJson != null)
                                                                        {//Success Account Made - Now Login
                                                                            Debug.Log(">FB--->Account Made---->Logging In");
                                                                            UserPreferences.Password = objJson.GetField("password").str;
                                                                            LoginFacebook(FacebookManager.UserID, UserPreferences.FacebookAuth, success, fail);
                                                                        }
                                                                        else
                                                                        {//Failed to make account....
                                                                            Debug.LogError(">FB--->Unable to Create Account---->Failed To Login");
                                                                            FacebookManager.Logout();
                                                                            string error = err.Code;
                                                                            PopupManager.SpawnError("cantRegisterFB",null, 2f, error);
                                                                            if (connectFail != null)
                                                                            {
                                                                                connectFail(err ?? new NetworkException("cantRegisterFB", Localization.Get("cantRegisterFB")));
                                                                            }
                                                                        }
                                                                    });
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Debug.LogError(">FB--->Failed To Find Email---->Failed To Login");
                                                            PopupManager.SpawnError("notAbleToValidateEmail",null, 2f, "emailAvailable == NULL");
                                                            FacebookManager.Logout();
                                                            if (connectFail != null)
                                                            {
                                                                connectFail(new NetworkException("notAbleToValidateEmail", Localization.Get("notAbleToValidateEmail")));
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Debug.LogError(">FB--->Error Checking Email---->Failed To Login");
                                                        string error = exception.Code;
                                                        PopupManager.SpawnError("unrecoverableError",null, 2f, error);
                                                        FacebookManager.Logout();
                                                        if (connectFail != null)
                                                        {
                                                            connectFail(exception ?? new NetworkException("unrecoverableError", Localization.Get("unrecoverableError")));
                                                        }
                                                    }
                                                });
                                            }
                                            else
                                            {
                                                Debug.LogError(">FB--->Email In Invalid Format---->Failed To Login: " + checkEmail);
                                                PopupManager.SpawnError("invalidEmailAddress",null, 2f, "isValidEmail == FALSE");
                                                FacebookManager.Logout();
                                                if (connectFail != null)
                                                {
                                                    connectFail(new NetworkException("invalidEmailAddress", Localization.Get("invalidEmailAddress")));
                                                }
                                            }                                            
                                        }
                                    }
                                    else
                                    {
                                        Debug.LogError(">FB--->Error Locating Facebook Account---->Failed To Login: " + FacebookManager.UserID);
                                        PopupManager.SpawnError("cantRegisterFB",null, 2f, "available == NULL");
                                        FacebookManager.Logout();
                                        if (connectFail != null)
                                        {
                                            connectFail(new NetworkException("cantRegisterFB", Localization.Get("cantRegisterFB")));
                                        }
                                    }
                                }
                                else
                                {
                                    // A thrown error and a null reply both end here. fail, not
                                    // connectFail, receives the error.
                                    string err = (ex != null) ? ex.Message : "Null response";
                                    Debug.LogError("FB --->Error: " + err);
                                    FacebookManager.Logout();
                                    if (fail != null)
                                    {
                                        fail(ex ?? new NetworkException("noresponse", Localization.Get("nullResponse")));
                                    }
                                }
                            });
                        }
                        else
                        {//No Email
                            Debug.Log(">FB--->Checking if Facebook Id Is Available");
                            RegNet.CheckFB(FacebookManager.UserID, (NetworkException ex, JSONObject obj) =>
                            {
                                if (ex == null && obj != null)
                                {
                                    if (obj.GetField("available") != null)
                                    {
                                        if (!obj.GetField("available").b)
                                        {//FB AVAILABLE
                                            LoginFacebook(FacebookManager.UserID, UserPreferences.FacebookAuth, success, fail);
                                        }
                                        else
                                        {
                                            // The id is unused, so the account is registered by
                                            // id, first name and picture only; the returned
                                            // password is saved before the Facebook login.
                                            RegNet.RegisterFBNoEmail(FacebookManager.UserID, UserPreferences.FacebookAuth, FacebookManager.Profile.FirstName, FacebookManager.Profile.Picture, (err, objJson) =>
                                            {
                                                if (err == null && objJson != null)
                                                {//Success Account Made - Now Login
                                                    Debug.Log(">FB--->Account Created---->Logging In");
                                                    UserPreferences.Password = objJson.GetField("password").str;
                                                    LoginFacebook(FacebookManager.UserID, UserPreferences.FacebookAuth, success, fail);
                                                }
                                                else
                                                {//Failed to make account....
                                                    Debug.LogError(">FB--->Unable to Create Account---->Failed To Login");
                                                    string error = err.Code;
                                                    PopupManager.SpawnError("cantRegisterFB",null, 2f, error);
                                                    if (connectFail != null)
                                                    {
                                                        connectFail(ex ?? new NetworkException("createFailed", Localization.Get("createFailed")));
                                                    }
                                                }
                                            });
                                        }
                                    }
                                    else
                                    {
                                        Debug.LogError(">FB--->Error Checking Facebook Id---->Failed To Login: " + FacebookManager.UserID);
                                        PopupManager.SpawnError("cantRegisterFB",null, 2f, "available == NULL");
                                        FacebookManager.Logout();
                                        if (connectFail != null)
                                        {
                                            connectFail(new NetworkException("noresponse", Localization.Get("nullResponse")));
                                        }
                                    }
                                }
                                else
                                {
                                    string err = (ex != null) ? ex.Message : "Null response";
                                    Debug.LogError("FB --->Error: " + err);
                                    FacebookManager.Logout();
                                    if (fail != null)
                                    {
                                        fail(ex ?? new NetworkException("noresponse", Localization.Get("nullResponse")));
                                    }
                                }
                            });
                        }
                    }
                    else
                    {//Syncing facebook to current
                        Debug.Log(">FB--->Checking If Facebook Id is in use: " + FacebookManager.UserID);
                        // Sync mode checks Facebook ownership against the current Me instead of
                        // logging in.
                        RegNet.CheckFB(FacebookManager.UserID, (NetworkException ex, JSONObject obj) =>
                        {
                            if (ex == null && obj != null)
                            {
                                if (obj.GetField("available") != null)
                                {
                                    if (!obj.GetField("available").b)
                                    {
                                        Debug.Log(">FB--->Facebook Id in Use------>Checking if matches with Current User");
                                        // The id is in use. The result is a success only when it
                                        // is this Me's own id; otherwise fail gets userMismatch.
                                        if (Me.FacebookId == FacebookManager.UserID)
                                        {
                                            Debug.Log(">FB--->Facebook Id Match------> Login Success");
                                            if (success != null)
                                            {
                                                success(Me);
                                            }
                                        }
                                        else
                                        {//THIS FB ASSOCIATED WITH DIFFERENT ACCOUNT
                                            Debug.Log(">FB--->Facebook Id Dont Match----->Login Failed");
                                            FacebookManager.Logout();
                                            if (fail != null)
                                            {
                                                fail(new NetworkException("userMismatch", Localization.Get("userMismatch")));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Debug.Log(">FB--->Facebook Id Not in User------>Attempting to Link to Email");
                                        // Linking uses Me's email, or the Facebook email when Me
                                        // has none.
                                        string email = Me.Email;
                                        if (string.IsNullOrEmpty(email))
                                        {
                                            email = FacebookManager.Profile.Email;
                                        }
                                        // Only a Me without a Facebook id may link; otherwise
                                        // connectFail gets alreadyFBLinked.
                                        if (string.IsNullOrEmpty(Me.FacebookId))
                                        {
                                            RegNet.addFacebookId(FacebookManager.UserID, UserPreferences.Oid, UserPreferences.FacebookAuth,
                                                email, FacebookManager.Profile.Picture ?? string.Empty, (err, objJson) =>
                                                {
                                                    if (err == null && objJson != null)
                                                    {//Success link the darbl account and the FB account
                                                        Debug.Log(">FB--->Facebook Link Successful------>Login Success");
                                                        // On success the id is recorded on Me and in
                                                        // preferences. No new login takes place, and success
                                                        // receives the existing Me.
                                                        Me.FacebookId = FacebookManager.UserID;
                                                        UserPreferences.FacebookId = Me.FacebookId;
                                                        if (success != null)
                                                        {
                                                            success(Me);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Debug.Log(">FB--->Facebook Link Failed------>Login Failed");
                                                        FacebookManager.Logout();
                                                        if (fail != null)
                                                        {
                                                            fail(ex ?? new NetworkException("fbLinkFailed", Localization.Get("fbLinkFailed")));
                                                        }
                                                    }
                                                });
                                        }
                                        else
                                        {//FACEBOOK ALREADY LINKED!
                                            Debug.LogError(">FB--->Facebook Link Failed---->Fail to Login");
                                            FacebookManager.Logout();
                                            PopupManager.SpawnError("userFBExistError", null, 2f, "FacebookId == NULL");
                                            if (connectFail != null)
                                            {
                                                connectFail(new NetworkException("alreadyFBLinked", Localization.Get("alreadyLinked")));
                                            }
                                        }
                                        
                                    }
                                }
                                else
                                {
                                    Debug.Log(">FB--->Facebook Id Check Failed------>Ending FB Login: " + FacebookManager.UserID);
                                    FacebookManager.Logout();
                                    if (fail != null)
                                    {
                                        fail(new NetworkException("noresponse", Localization.Get("nullResponse")));
                                    }
                                }
                            }
                            else
                            {
                                string err = (ex != null) ? ex.Message : Localization.Get("nullResponse");
                                Debug.LogError("FB --->Error: " + err);
                                FacebookManager.Logout();
                                if (fail != null)
                                {
                                    fail(ex ?? new NetworkException("noresponse", Localization.Get("nullResponse")));
                                }
                            }
                        });
                    }
                }
                else
                {
                    Debug.Log(">FB--->Not Able to Login---->Ending FB Login");
                    PopupManager.SpawnError("unableToLogin",null, 2f, "cb == FALSE");
                    if (connectFail != null)
                    {
                        connectFail(new NetworkException("cb == FALSE", Localization.Get("unableToLogin")));
                    }
                }
            });
        }
        else
        {
            // When Facebook is not usable, only connectFail is told; success and fail are not
            // called.
            if (connectFail != null)
                connectFail(new NetworkException("notCapable", Localization.Get("fbNotAvailable")));
        }
    }

    /// <summary>
    /// Builds an offline Me named Test with the given shooter as its lead and no picture, without
    /// any request. UpdatePortrait sees the null URL and clears Picture. The constructor still
    /// subscribes to network responses.
    /// </summary>
    public static void LoadFake(string shooterID)
    {
        Me = new User();
        Me.Name = "Test";

        var lead = new ShooterInstance(shooterID,string.Empty, 0);
        Me.EquippedShooter = lead;
        Me.PictURL = null;
        Me.UpdatePortrait();
    }

    /// <summary>
    /// Sends the premium flag to user.useExtraSuper through WriteHTTPThrowaway, with no callback
    /// and no local change.
    /// </summary>
    public static void UseExtraSuper(bool premium)
    {
        var obj = new JSONObject();
        obj.AddField("premium", premium);
        NetworkManager.WriteHTTPThrowaway("user.useExtraSuper", obj);
    }

    /// <summary>
    /// Chooses the localization language. A saved preference wins; next comes the device system
    /// language, if SUPPORTED_LANGUAGES holds it as a value. Otherwise Localization.language keeps
    /// its current value.
    /// </summary>
    public static void SetUserLanguage()
    {
        Environment.SetEnvironmentVariable("MONO_REFLECTION_SERIALIZER", "yes");
        // The system language enum is turned into its name, which is the form compared against the
        // SUPPORTED_LANGUAGES values.
        var strSysLanguage = Application.systemLanguage.ToString();

        if (!string.IsNullOrEmpty(UserPreferences.Lang))
        {
            Localization.language = UserPreferences.Lang;
        }
        else if (Constants.SUPPORTED_LANGUAGES.ContainsValue(strSysLanguage))
        {
            Localization.language = strSysLanguage;
        }
    }

    /// <summary>
    /// Coroutine that looks up the device's country through a geo-IP service and sets
    /// UserPreferences.FBCapable: false for country code CN, true for any other code. If the reply
    /// has no country code, FBCapable keeps its previous value. The reported ip is saved,
    /// defaulting to localhost, and cb receives the resulting flag.
    /// </summary>
    public static IEnumerator isFBCapable(Callback<bool> cb)
    {
        string geoUrl = "http://geoip.nekudo.com/api/";

        var geoData = new WWW(geoUrl);
        if (geoData == null)
        {
            if (cb != null)
            {
                cb(UserPreferences.FBCapable);
            }
            yield return null;
        }
        // Waits until the request completes before its text is read.
        yield return geoData;
        try
        {
            JSONObject json = new JSONObject(geoData.text);
            if (json.HasField("country") && json.GetField("country").HasField("code"))
            {
                if (json.GetField("country").Get("code", String.Empty) == "CN")
                {
                    UserPreferences.FBCapable = false;
                }
                else
                {
                    UserPreferences.FBCapable = true;
                }
            }

            UserPreferences.Ip = json.Get("ip", "localhost");

            if (cb != null)
            {
                cb(UserPreferences.FBCapable);
            }
        }
        catch
        {
            // A failure while parsing or handling the reply still reports the current FBCapable to
            // cb.
            Debug.LogWarning("Problem recieving data from geoip.nekudo.com");
            if (cb != null)
            {
                cb(UserPreferences.FBCapable);
            }
        }
    }
    #region privatemethods

    /// <summary>
    /// Applies the user, inventory and userStats sections of a network response to Me, in that
    /// order. Reading the user first lets the collection check in the inventory read see
    /// CollectionsCompleted from the same response. Me must be non-null when a response carrying
    /// these sections arrives.
    /// </summary>
    private static void HandleResponseReceivedEvent(JSONObject response)
    {
        if (response.HasField("user")) ReadUserObject(response["user"]);
        if (response.HasField("inventory")) ReadInventoryObject(response["inventory"]);
        if (response.HasField("userStats")) ReadStatsObject(response["userStats"]);
    }

    /// <summary>
    /// Merges a user object into Me, ignoring a null object. Most fields use their current value as
    /// the default, so a partial object leaves them unchanged. Reviewed, IsFreeSuperReady and
    /// MissionID fall back to fixed defaults instead, and the list and map fields are cleared and
    /// rebuilt.
    /// </summary>
    private static void ReadUserObject(JSONObject userJson)
    {
        if (userJson == null) return;

        // Currency counts are captured before the merge, as int so the difference can be negative.
        int beforeDarbles = (int) Me.DarbleCount;
        int beforeCubes = (int) Me.PremiumCount;

        Me.Uid = userJson.Get("oid", Me.Uid);
        Me.Email = userJson.Get("email", Me.Email);
        Me.FacebookId = userJson.Get("facebookId", Me.FacebookId);
        Me.GamecenterId = userJson.Get("gameCenterId", Me.GamecenterId);
        UserPreferences.GameCenterId = Me.GamecenterId;
        Me.GooglePlayId = userJson.Get("googlePlayId", Me.GooglePlayId);
        UserPreferences.GooglePlayId = Me.GooglePlayId;
        Me.Name = userJson.Get("name", Me.Name);
        Me.PictURL = userJson.Get("pict", Me.PictURL);
        Me.DarbleCount = userJson.Get("darbleCount", Me.DarbleCount);
        Me.PremiumCount = userJson.Get("premiumCount", Me.PremiumCount);
        Me.PlayCount = userJson.Get("playCount", Me.PlayCount);
        Me.Reviewed = userJson.Get("reviewed", false);

        // When Level is still 0, as on a fresh User, the last level saved in PlayerPrefs stands
        // in. For example, prev_level 4 with level 5 in the reply sets mLeveledUp. With no saved
        // level and Level 0, no level-up is reported.
        var oldLevel = Me.Level;
        if (oldLevel == 0 && PlayerPrefs.HasKey("prev_level"))
        {
            oldLevel = (uint)PlayerPrefs.GetInt("prev_level");
        }
        Me.Level = userJson.Get("level", Me.Level);
        // The resulting level is saved after every read, even when the level field was absent.
        PlayerPrefs.SetInt("prev_level", (int)Me.Level);
        // Once set, the flag is not cleared here, even if a later read shows a lower level; only
        // ShowLevelUp clears it.
        if (!Me.mLeveledUp && oldLevel > 0)
        {
            Me.mLeveledUp = Me.Level > oldLevel;
        }

        // Checks every rating-prompt level; a match stores need_rate as 1.
        if (Me.mLeveledUp && !Me.Reviewed)
        {
            for (int i = 0; i < ConfigData.RatingPromptLevels.Length; ++i)
            {
                if (ConfigData.RatingPromptLevels[i] == Me.Level)
                {
                    PlayerPrefs.SetInt("need_rate", 1);
                }
            }
        }

        Me.IsFreeSuperReady = userJson.Get("freeSuperAvailable", false);

        // The tutorial step only moves forward. The uint-to-int comparison widens both sides, so
        // an absent field, read as -1, never advances it. For example, 3 stored and 5 received
        // becomes 5, while 5 stored and 3 received stays 5.
        if (Me.TutorialStep < userJson.Get("tutorialStep", -1))
            Me.TutorialStep = userJson.Get("tutorialStep", (uint)0);

        // An absent currentNodeId resets MissionID to tutorial instead of keeping the old value.
        Me.MissionID = userJson.Get("currentNodeId", "tutorial");

        // premiumCount is read a second time with the value just read as the default, so the
        // result matches the earlier read.
        Me.PremiumCount = userJson.Get("premiumCount", Me.PremiumCount);
        Me.LevelExpEarned = userJson.Get("levelExpEarned", Me.LevelExpEarned);
        Me.LevelExpNeeded = userJson.Get("levelExpNeeded", Me.LevelExpNeeded);
        Me.LevelCubeReward = userJson.Get("levelCubeReward", Me.LevelCubeReward);

        Me.Exp = userJson.Get("exp", Me.Exp);
        // Float division of earned by needed exp; 30 of 120 gives 0.25. With needed at 0 the
        // result is infinity or NaN rather than an exception.
        Me.LevelProgress = (float) Me.LevelExpEarned/(float) Me.LevelExpNeeded;

        var rank = userJson.Get("rank", new JSONObject());
        // Ranks are set only from a non-empty rank object, with each absent key defaulting to 1.
        // An absent or empty rank sets all three to null.
        if (rank.IsObject && rank.keys.Count != 0)
        {
            Me.GlobalRank = rank.Get("global", 1u);
            Me.NationalRank = rank.Get("country", 1u);
            Me.LocalRank = rank.Get("region", 1u);
        }
        else
        {
            Me.GlobalRank = null;
            Me.NationalRank = null;
            Me.LocalRank = null;
        }

        // A lead object without shooterId, or no lead at all, leaves the user with no equipped
        // shooter.
        var lead = userJson.Get("leadShooter", new JSONObject(JSONObject.Type.OBJECT));

        if (String.IsNullOrEmpty(lead.Get("shooterId", String.Empty)))
        {
            // No lead shooter.
            Me.EquippedShooter = null;
        }
        else
        {
            Me.EquippedShooter = new ShooterInstance(lead);
        }

        // Install Date
        if (userJson.HasField("installDate"))
            Me.InstallDate = new DateTime(1970, 1, 1).AddMilliseconds(userJson["installDate"].n);
        else
            Me.InstallDate = DateTime.UtcNow;

        // Personal Stars
        Me.Stars.Clear();
        // ToDictionary yields the star values as strings, which are parsed back to int; a
        // non-integer value makes int.Parse throw partway through the read.
        if (userJson.HasField("stars"))
        {
            Dictionary<string, string> stars = userJson.GetField("stars").ToDictionary();
            foreach (var pair in stars)
            {
                Me.Stars.Add(pair.Key, int.Parse(pair.Value));
            }
        }

        Me.StarUnlocked.Clear();
        if (userJson.HasField("starUnlocked"))
        {
            userJson.GetField("starUnlocked").list.ForEach((tierId) =>
            {
                Me.StarUnlocked.Add(tierId.str);
            });
        }

        Me.QueuedStarRewards.Clear();
        if (userJson.HasField("queuedStarRewards"))
        {
            userJson.GetField("queuedStarRewards").list.ForEach((reward) =>
            {
                Me.QueuedStarRewards.Add(new StarReward(reward));
            });
        }

        // The events fire after both currencies are written, and only for non-zero changes; 100
        // before and 150 after passes 50.
        int darblesChanged = ((int) Me.DarbleCount) - beforeDarbles;
        if (cyvavelChangedResponseEvent != null && (darblesChanged) != 0)
            cyvavelChangedResponseEvent(darblesChanged);
        int cubesChanged = ((int) Me.PremiumCount) - beforeCubes;
        if (cubesChangedResponseEvent != null && (cubesChanged) != 0)
            cubesChangedResponseEvent(cubesChanged);

        //GROUPS
        Me.Groups.Clear();
        // An absent groups field yields an empty array, so Groups stays empty.
        JSONObject groupIds = userJson.Get("groups", JSONObject.arr);
        foreach (JSONObject id in groupIds.list)
        {
            Me.Groups.Add(id.str);
        }

        //Quests
        Me.QuestProgress.Clear();
        if (userJson.HasField("questProgress"))
        {
            // Quest progress values are parsed the same way as the stars.
            Dictionary<string, string> quests = userJson.GetField("questProgress").ToDictionary();
            foreach (KeyValuePair<string, string> pair in quests)
            {
                Me.QuestProgress.Add(pair.Key, int.Parse(pair.Value));
            }
        }

        Me.QuestsCompleted.Clear();
        if (userJson.HasField("questsCompleted"))
        {
            userJson.GetField("questsCompleted").list.ForEach((questID) =>
            {
                Me.QuestsCompleted.Add(questID.str);
            });
        }

        //Collections
        Me.CollectionsCompleted.Clear();
        if (userJson.HasField("collectionsCompleted"))
        {
            userJson.GetField("collectionsCompleted").list.ForEach((collectionID) =>
            {
                Me.CollectionsCompleted.Add(collectionID.str);
            });
        }

        // The portrait check needs an initialized device backend and a stored session. During
        // login this runs before onLoginLinkingComplete stores the new session, so it depends on a
        // session saved earlier.
        if (DeviceBackendManager.IsInitialized && !string.IsNullOrEmpty(UserPreferences.Session))
        {
            CheckPortrait();
        }
    }

    /// <summary>
    /// Compares the MD5 of the raw texture bytes with one fixed hash. A null image is treated as
    /// not the default.
    /// </summary>
    public static bool IsDefaultSocialImage(Texture2D image)
    {
        if(image == null)
        {
            return false;
        }
        string hash = CTools.MD5Checksum(image.GetRawTextureData());
        return string.Equals(hash, "6ce8adbbc1bc1aea5671e6d9affcd167");
    }

    /// <summary>
    /// Set while an upload is running so overlapping user reads do not start a second one. The
    /// upload callback resets it, whether the upload succeeded or not.
    /// </summary>
    private static bool ms_UploadingPortrait = false;
    /// <summary>
    /// Uploads the platform's local user image as the profile picture when it is present, is not
    /// the default image, and differs from the last uploaded one. The last hash is kept in
    /// PlayerPrefs per build mode, so each build mode uploads separately.
    /// </summary>
    private static void CheckPortrait()
    {
        if(ms_UploadingPortrait)
        {
            return;
        }

        // confirm that the portrait is valid and not the default
        if(Social.localUser.image == null)
        {
            return;
        }
        if(IsDefaultSocialImage(Social.localUser.image))
        {
            return;
        }
        string md5 = CTools.MD5Checksum(Social.localUser.image.GetRawTextureData());
        string imageHashKey = "gcImageHash_" + NetworkManager.BuildMode;
        if(PlayerPrefs.HasKey(imageHashKey) && md5.Equals(PlayerPrefs.GetString(imageHashKey)))
        {
            return;
        }

        // if we got here, upload and store
        ms_UploadingPortrait = true;
        // The image is sent as JPEG. On success the stored hash and PictURL change and Picture
        // reloads. On failure nothing is saved, so a later user read tries again.
        NetworkManager.UploadFile("user.uploadPicture", "picture", Social.localUser.image.EncodeToJPG(), delegate(NetworkException ex, JSONObject resp) {
            if(ex == null && resp != null)
            {
                PlayerPrefs.SetString(imageHashKey, md5);
                Me.PictURL = resp.Get("pict", string.Empty);
                Me.UpdatePortrait();
            }
            ms_UploadingPortrait = false;
        });
    }

    /// <summary>
    /// Rebuilds ShooterInventory from the shooters array and appends new playfield, pachinko and
    /// taunt ids. It then replaces ShootersOwned while queuing newly owned collection shooters, and
    /// recomputes RecentCollectionsCompleted.
    /// </summary>
    private static void ReadInventoryObject(JSONObject inventoryJson)
    {
        // Cleared before the null check, so a null or null-typed inventory leaves the user with no
        // shooters while the other lists stay as they were.
        Me.ShooterInventory.Clear();

        if (inventoryJson == null || inventoryJson.IsNull) return;

        var shootersJson = inventoryJson.Get("shooters", new JSONObject(JSONObject.Type.ARRAY));

        if (shootersJson.IsArray)
        {
            if (shootersJson.Count > 0)
            {
                for (int i = 0; i < shootersJson.Count; i++)
                {
                    var shooter = new ShooterInstance(shootersJson[i]);
                    // Instances whose shooter id is unknown to ShooterData are logged and skipped.
                    if ((ShooterData.GetIndexFromID(shooter.ShooterID)) < 0)
                    {
                        Debug.LogError("User.HandleGetItemsResponse() -> Invalid shooter ID of " + shooter.InstanceID + " included in shooter inventory!");
                        continue;
                    }
                    // Instances are grouped by ShooterID; three instances of one shooter give one
                    // key holding a list of three.
                    if (Me.ShooterInventory.ContainsKey(shooter.ShooterID))
                    {
                        Me.ShooterInventory[shooter.ShooterID].Add(shooter);
                    }
                    else
                    {
                        var shooters = new List<ShooterInstance>();
                        shooters.Add(shooter);
                        Me.ShooterInventory[shooter.ShooterID] = shooters;
                    }
                }
                // When shooters are owned but no lead is equipped, listeners are notified even
                // though the lead did not change.
                if (Me.EquippedShooter == null)
                {
                    if (UpdateShooterResponseEvent != null)
                        UpdateShooterResponseEvent();
                }
            }
            else if (Me.EquippedShooter != null)
            {
                // An empty shooter array drops the lead and notifies listeners; nothing happens
                // when there was no lead.
                Me.EquippedShooter = null;
                if (UpdateShooterResponseEvent != null)
                    UpdateShooterResponseEvent();
            }
        }

        // The playfield, pachinko and taunt lists are only added to, skipping ids already present,
        // so items absent from a later reply stay listed.
        var playfields = inventoryJson.Get("playfields", new JSONObject(JSONObject.Type.ARRAY));
        if (playfields.IsArray)
        {
            foreach (var playfield in playfields.list)
            {
                if (!Me.PlayfieldInventory.Contains(playfield.str)) Me.PlayfieldInventory.Add(playfield.str);
            }
        }

        var pachinkos = inventoryJson.Get("pachinko", new JSONObject(JSONObject.Type.ARRAY));
        if (pachinkos.IsArray)
        {
            foreach (var pachinko in pachinkos.list)
            {
                if (!Me.PachinkoInventory.Contains(pachinko.str)) Me.PachinkoInventory.Add(pachinko.str);
            }
        }

        var taunts = inventoryJson.Get("taunts", new JSONObject(JSONObject.Type.ARRAY));
        if (taunts.IsArray)
        {
            foreach (var taunt in taunts.list)
            {
                if (!Me.TauntInventory.Contains(taunt.str)) Me.TauntInventory.Add(taunt.str);
            }
        }
        //Check for NEW Shooters
        var newShooters = new List<string>();
        // A shooter is queued as new only when an earlier ShootersOwned exists, does not contain
        // it, and the shooter belongs to a collection. The first read, with ShootersOwned still
        // empty, queues nothing.
        var shootersOwned = inventoryJson.Get("shootersOwned", new JSONObject(JSONObject.Type.ARRAY)).list;
        foreach (JSONObject shooterOwn in shootersOwned)
        {
            newShooters.Add(shooterOwn.str);
            if (Me.ShootersOwned.Count > 0 &&
                !Me.ShootersOwned.Contains(shooterOwn.str) &&
                CollectionData.GetCollectionFromShooter(shooterOwn.str) != null)
            {//if our cache of shooters doesnt contain the new shooter, add to queue
                Me.NewShooters.Add(shooterOwn.str);
            }
        }

        // ShootersOwned is replaced after the comparison, so the next read compares against this
        // reply.
        Me.ShootersOwned.Clear();
        Me.ShootersOwned.AddRange(newShooters);

        //EDIT COLLECTIONS
        Me.RecentCollectionsCompleted.Clear();
        // A collection counts as recently completed when it is not in CollectionsCompleted and
        // every one of its shooters is in ShootersOwned; a collection that lists no shooters
        // counts as complete. The check stops at the first shooter not owned.
        foreach (CollectionData collection in CollectionData.Collections)
        {
            if (!Me.CollectionsCompleted.Contains(collection.ItemId))
            {
                bool isComplete = true;
                foreach (string cShooter in collection.Shooters)
                {
                    isComplete &= Me.ShootersOwned.Contains(cShooter);
                    if (!isComplete)
                    {
                        break;
                    }
                }

                if (isComplete)
                {
                    Me.RecentCollectionsCompleted.Add(collection.ItemId);
                }
            }
        }
    }

    /// <summary>
    /// Copies the named counters into Me.Stats, each keeping its previous value when its key is
    /// absent, then rebuilds the per-tier maps from the keys. statsJson must not be null.
    /// </summary>
    private static void ReadStatsObject(JSONObject statsJson)
    {
        Me.Stats.BattleCount = statsJson.Get("battleCount", Me.Stats.BattleCount);
        Me.Stats.LocalBattleCount = statsJson.Get("localBattleCount",
            Me.Stats.LocalBattleCount);
        Me.Stats.TrainingCount = statsJson.Get("trainingCount", Me.Stats.TrainingCount);
        Me.Stats.PachinkoCount = statsJson.Get("pachCount", Me.Stats.PachinkoCount);
        Me.Stats.ChallengeCount = statsJson.Get("challengeCount", Me.Stats.ChallengeCount);

        // Win counts.
        Me.Stats.BattleWins = statsJson.Get("battleWins", Me.Stats.BattleWins);
        Me.Stats.BattleWinStreak = statsJson.Get("battleWinStreak",
            Me.Stats.BattleWinStreak);
        Me.Stats.ChallengeWins = statsJson.Get("challengeWinCount",
            Me.Stats.ChallengeWins);
        Me.Stats.KnockoutWins = statsJson.Get("knockoutWins", Me.Stats.KnockoutWins);
        Me.Stats.TimesKnockedOut = statsJson.Get("knockouts", Me.Stats.TimesKnockedOut);

        // Pachinko
        Me.Stats.PachinkoShots = statsJson.Get("pachCyvavelShot",
            Me.Stats.PachinkoShots);
        Me.Stats.PachinkoWon = statsJson.Get("pachCyvavelWon", Me.Stats.PachinkoWon);

        Me.Stats.TierWins = new Dictionary<string, int>();
        // Any key containing tierWins is split at ':' and the second part becomes the tier;
        // tierWins:A with value 7 gives TierWins[A] = 7. A matching key without a colon makes the
        // index throw.
        statsJson.keys.ForEach((key) =>
                               {
                                   if (key.Contains("tierWins"))
                                   {
                                       string tier = key.Split(':')[1];
                                       int tierWins = (int) statsJson[key].n;
                                       Me.Stats.TierWins.Add(tier, tierWins);
                                   }
                               });
        Me.Stats.TierPlays = new Dictionary<string, int>();
        // The same scan is repeated for keys containing tierPlays.
        statsJson.keys.ForEach((key) =>
                               {
                                   if (key.Contains("tierPlays"))
                                   {
                                       string tier = key.Split(':')[1];
                                       int tierPlays = (int) statsJson[key].n;
                                       Me.Stats.TierPlays.Add(tier, tierPlays);
                                   }
                               });

        // Number of unique people the player has won against.
        Me.Stats.RivalCount = statsJson.Get("rivalCount", (uint) 0);
    }

    /// <summary>
    /// Both values must be non-empty; each failure logs its own warning before returning false.
    /// </summary>
    private static bool checkIdAndPw(string id, string password)
    {
        if (string.IsNullOrEmpty(id))
        {
            Debug.LogWarning("NetworkManager.vLogin() -> Invalid Id Provided.");
            return false;
        }
        if (string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("NetworkManager.vLogin() -> Invalid Password Provided.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Last step of every login. It copies the account fields into UserPreferences, then handles
    /// the portrait: with an active Facebook session the Facebook id is taken onto Me and the
    /// Facebook picture pushed, otherwise the server picture URL is loaded. The callback does not
    /// wait for the portrait, and analytics gets the user after the callback returns.
    /// </summary>
    private static void onLoginLinkingComplete(Callback<User> callback, Callback statsCallback = null)
    {
        // Assign Useful User Variables.
        UserPreferences.Oid = Me.Uid;
        UserPreferences.Pict = Me.PictURL;
        UserPreferences.Email = Me.Email;
        UserPreferences.Session = Me.Session;
        UserPreferences.BuildMode = NetworkManager.BuildMode;
        // UserId and Oid both end up holding the same Uid.
        UserPreferences.UserId = Me.Uid;
        if(UserPreferences.FBCapable)
        {
            if(FacebookManager.IsLoggedIn)
            {
                Me.FacebookId = FacebookManager.UserID;
                UserPreferences.FacebookId = Me.FacebookId;
                UpdateFBPict();
            }
            else
            {
                Me.UpdatePortrait();
            }
        }
        else
        {
            Me.UpdatePortrait();
        }
        if (callback != null)
            callback(Me);

        AnalyticsManager.SetUser(Me);
    }


    #endregion
}
