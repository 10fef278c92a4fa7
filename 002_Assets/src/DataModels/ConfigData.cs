/*
 * Loads the client's server-driven settings from the config.list request into static properties,
 * which the rest of the game reads after a load. LoadConfig fills every setting from the
 * "settings" object and records per-type data timestamps that GetAssetTimestamp later serves. It
 * then compares the app's bundle version against the server minimum. Only if the client is new
 * enough does it raise ConfigDataUpdated and invoke the caller's callback. CheckDataVersion asks
 * only for the assets host and, when its trailing version number differs from ActiveVersion,
 * reloads the config and restarts the game.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Ionic.Zlib;

using PUPipeline;



public class ConfigData
{
   public static VersionNumber ServerVersion { get; private set; }   
   public static string AssetsHost { get; private set; }
   public static int ActiveVersion { get; private set; }
   public static string SocialImgUrl { get; private set; }
   public static JSONObject DefaultBot { get; private set; }
   public static string OneSignalAppId {get; private set; }
   public delegate void ConfigDataUpdate();
   /// <summary>
   /// Raised after each successful load that passes the minimum-version check, just before the load
   /// callback; never raised when the request fails or the client is too old.
   /// </summary>
   public static event ConfigDataUpdate ConfigDataUpdated;

   public static string LoginShooter {get; private set;}
   public static int ExtraSuperCost { get; private set; }
   public static int RecoveryPopupLevel { get; private set; }
   public static bool UseAltShopIcons { get; private set; }
   public static string TutorialLevelId { get; private set; }
   /// <summary>
   /// Holds a Localization key, not the link itself; InviteLink resolves it on every read, so a key
   /// supplied by the server takes effect on the next access.
   /// </summary>
   private static string m_InviteLinkKey = "defaultInviteLink";
   public static uint FacebookPremiumBonus { get; private set; }
   public static uint RecruitFriendBonus { get; private set; }
   public static uint AddFriendBonus { get; private set; }
   public static bool EnableRecruitFriendBonus { get; private set; }
   public static bool EnableAddFriendBonus { get; private set; }
   public static string IOSFilters {get; private set;}
   public static string AndroidFilters {get; private set;}
   public static string InviteLink {
      get {
         return Localization.Get(m_InviteLinkKey);
      }
   }
   public static uint LocalPromptFrequency {get; private set; }
   public static uint[] RatingPromptLevels {get; private set;}
   public static string IOSStore { get; private set; }
   public static string AndroidStore { get; private set; }

   public static bool ServerDown {get; private set;}
   public static string LGC { get; set; }
   public static VersionNumber MinClientVersion {get; private set;}
   public static JSONObject StartPopup {get; private set;}
   /// <summary>
   /// Falls back to 45000 when the server omits clientMaxPause.
   /// </summary>
   public static long ClientMaxPause {get; private set;} 

   /// <summary>
   /// Keyed by data model type; each value is a millisecond offset taken from staticVersions, and
   /// the table is rebuilt on every LoadConfig.
   /// </summary>
   private static readonly Dictionary<Type, double> mTimestamps = new Dictionary<Type, double>();

   /// <summary>
   /// Get the timestamp of when a specific asset in our data was last updated.
   /// </summary>
   public static DateTime GetAssetTimestamp (Type assetType) {
      // A type with no entry reports the current UTC time, so it always looks freshly updated; a
      // stored value of 1000 yields one second after DateTimeExtensions.Epoch().
      return mTimestamps.ContainsKey(assetType) ? DateTimeExtensions.Epoch().AddMilliseconds(mTimestamps[assetType]) : DateTime.UtcNow;
   }

   private static ExtraSuperType ExtraSuperConfig { get; set; }

   /// <summary>
   /// Is editing of extra super purchases allowed?
   /// </summary>
   public static bool PaidExtraEnabled { get { return (ExtraSuperConfig & (ExtraSuperType.Paid)) != 0; } }

   /// <summary>
   /// Is editing free extra supers allowed?
   /// </summary>
   public static bool FreeExtraEnabled { get { return (ExtraSuperConfig & (ExtraSuperType.Free)) != 0; } }

   #region Define flags that represent the different ways a player is able to use a super

   /// <summary>
   /// Bits combine: a server "super" value of 3 enables both Free and Paid, 2 only Paid, and 0
   /// neither.
   /// </summary>
   [Flags]
   enum ExtraSuperType
   {
      None = 0,
      Free = 0x1,
      Paid = 0x2
   }
   #endregion

   public static void LoadConfig (Callback<bool> cb = null)
   {
      // Cleared before the request so types missing from the new staticVersions fall back to
      // UtcNow; if the request fails the table stays empty.
      mTimestamps.Clear();

      // The oid query parameter is sent only when a stored Oid exists.
      NetworkManager.WriteHTTP(string.IsNullOrEmpty(UserPreferences.Oid) ? "config.list" : "config.list?oid=" + UserPreferences.Oid, null, (ex, json) =>
                               {
         if (json != null)
         {
            JSONObject settings = json.Get ("settings", JSONObject.obj);

            ServerVersion = (VersionNumber)settings.Get("version", "0");

            AssetsHost = settings.Get ("assetsHost", string.Empty);
            int tempVersion;
            // The version is the last path segment of assetsHost, so a host ending in "/42" gives
            // 42. With no slash, LastIndexOf returns -1 and the whole string is parsed. An empty
            // host or a non-numeric segment sets -1.
            if (!string.IsNullOrEmpty (AssetsHost) && 
                int.TryParse (AssetsHost.Substring (AssetsHost.LastIndexOf ('/') + 1), out tempVersion)) {
               ActiveVersion = tempVersion;
               CGlobals.TrackAssetVersion = true;
               } else {
               ActiveVersion = -1;
               }
            SocialImgUrl = settings.Get ("socialImgUrl", string.Empty);
            DefaultBot = settings.Get ("botinfo", JSONObject.obj);
            ExtraSuperCost = settings.Get("extraSuperCost", 1);
            TutorialLevelId = settings.Get ("tutorialLevel", "play-tutorial");
            FacebookPremiumBonus = settings.Get("facebookPremiumBonus", 0u);
            RecruitFriendBonus = settings.Get("recruitFriendBonus", 750u);
            AddFriendBonus = settings.Get("addFriendBonus", 750u);
            EnableRecruitFriendBonus = settings.Get("enableRecruitFriendBonus", 0u) == 1u;
            EnableAddFriendBonus = settings.Get("enableAddFriendBonus", 0u) == 1u;
            OneSignalAppId = settings.Get("oneSignalAppId", "ONESIGNAL_APP_ID");
            RecoveryPopupLevel = settings.Get("recoveryPopupLevel", -1);
            m_InviteLinkKey = settings.Get("inviteLink", "defaultInviteLink");
            UseAltShopIcons = settings.Get("store", JSONObject.obj).Get("showOpenShooters", false);
            LocalPromptFrequency = settings.Get ("localPromptFreq", 0u);
            // The raw integer is cast straight to the flags type, so bits beyond Free and Paid are
            // kept but ignored by both Enabled properties.
            ExtraSuperConfig = (ExtraSuperType)settings.Get("super", (int)ExtraSuperType.None);
            ClientMaxPause = settings.Get ("clientMaxPause", 45000L);
            LoginShooter = settings.Get("defaultShooter", string.Empty);
            // A missing key yields an empty array and so a zero-length RatingPromptLevels; each
            // entry's number is truncated to uint.
            List<JSONObject> ratingList = settings.Get ("ratingPromptLevels", new JSONObject(JSONObject.Type.ARRAY)).list;
            RatingPromptLevels = new uint[ratingList.Count];
            for (int i = 0; i < RatingPromptLevels.Length; ++i)
               RatingPromptLevels[i] = (uint)ratingList[i].n;
            AndroidStore = settings.Get ("androidStore", string.Empty);
            IOSStore = settings.Get ("iosStore", string.Empty);
            CrittercismManager.SetEnabled(settings.Get("exceptionsPost", false));
            // Cleared before AddRange so repeated loads do not stack duplicate ads.
            AdvertisementBannerManager.ClearCachedAds();
            JSONObject ads = settings.Get("advertisements", JSONObject.arr);
            if (ads != null && ads.IsArray) {
               AdvertisementBannerManager.CachedAds.AddRange(ads.list);
               }
            
            NetworkManager.setSF(settings.Get("s", string.Empty));
            IOSFilters = string.Empty;
            AndroidFilters = string.Empty;
            JSONObject filters = settings.Get("androidFilters", JSONObject.arr);
            if (filters.IsArray) {
               // Joins the entries with commas: ["a","b"] builds "a,b," and the trailing comma is
               // trimmed to give "a,b".
               foreach (JSONObject f in filters.list)
                  AndroidFilters += f.str + ",";
               if (!string.IsNullOrEmpty(AndroidFilters)) {
                  AndroidFilters = AndroidFilters.Substring(0, AndroidFilters.Length - 1);
                  } else {
                  AndroidFilters = string.Empty;
                  }
               }
            JSONObject appVs = settings.Get ("staticVersions", JSONObject.obj);
            if (appVs.IsObject) {
               // A timestamp is recorded only for fields present, so omitted types keep the UtcNow
               // fallback.
               if (appVs.HasField("shooters"))
                  mTimestamps.AddOrInsert(typeof(ShooterData), appVs["shooters"].n);
               if (appVs.HasField("multifields"))
                  mTimestamps.AddOrInsert(typeof(MultifieldData), appVs["multifields"].n);
               if (appVs.HasField("gacha"))
                  mTimestamps.AddOrInsert(typeof(GachaData), appVs["gacha"].n);
               if (appVs.HasField("store"))
                  mTimestamps.AddOrInsert(typeof(StoreData), appVs["store"].n);
               if (appVs.HasField("taunts"))
                  mTimestamps.AddOrInsert(typeof(TauntData), appVs["taunts"].n);
               if (appVs.HasField("tiers"))
                  mTimestamps.AddOrInsert(typeof(TierData), appVs["tiers"].n);
               }

            StartPopup = settings.Get("startPopup", JSONObject.nullJO);

            ServerDown = settings.Get ("serverDown", false);
            MinClientVersion = (VersionNumber)settings.Get ("clientMinVersion", "0");
            // When the bundle version is below clientMinVersion, only the blocking dialog appears;
            // neither ConfigDataUpdated nor cb fires, so a caller waiting on cb gets no answer.
            if (new VersionNumber(CVersion.GetBundleVersion()) < MinClientVersion) {
               HandleOldVersion();
               } else {
                  if (ConfigDataUpdated != null)
                     ConfigDataUpdated();
                  // cb receives false when the server flags serverDown, even though every setting
                  // was loaded.
                  if (cb != null)
                     cb(!ServerDown);
               }
         }
         else {
            // On failure, every property keeps its value from the previous load.
            Debug.LogError ("Failed to load config.list -> " + ex);
            if (cb != null)
               cb(false);
            }
      }, null, null);
   }

   /// <summary>
   /// Shows a dialog whose only button opens the AndroidStore URL and then shows the same dialog
   /// again, so the player cannot get past it.
   /// </summary>
   public static void HandleOldVersion ()
   {
      PopupManager.SpawnDialog (Localization.Get ("versionTooLow"),
                                Localization.Get ("downloadLatest"),
                                new KeyValuePair<string, Callback> (Localization.Get ("Okay"), () => {
                                               Application.OpenURL (AndroidStore);
                                               HandleOldVersion ();
                                               }
                                                                                        ), null, false, 0, (int)CBundleAssetManager.Assets.Keys.AlertNotification);
   }

   /// <summary>
   /// Asynchronous call to check the most current version of the config against the version that
   /// this file is contains. If there's a difference, then we begin to update our data.
   /// </summary>
   public static void CheckDataVersion ()
   {
      NetworkManager.WriteHTTP("config.assetsHost", null, (ex, json) => {
         if (json != null) {
            // Parsed the same way as in LoadConfig, so "/42" at the end gives 42; a failed request
            // or an unparsable host leaves everything unchanged.
            string versionUrl = json.Get("assetsHost", string.Empty);
            int version;
            if (!string.IsNullOrEmpty(versionUrl) && 
                Int32.TryParse(versionUrl.Substring(versionUrl.LastIndexOf('/') + 1), out version)) {
               // Any difference, older or newer, triggers a full reload. A successful reload
               // restarts the game and a failed one goes to the unrecoverable-error path. If the
               // client is below the minimum version, the callback never runs, so no restart
               // follows.
               if (ActiveVersion != version) {
                  Debug.Log("Data out of date, triggering restart..");
                  LoadConfig(b => {
                     if (b) {
                        CGlobals.RestartGame();
                        }
                     else {
                        CGlobals.HandleUnrecoverableError(null);
                        }
                     });
                  }
               else {
                  Debug.Log (ActiveVersion + "==" + version);
                  }
               }
            }
         }, null, null);
   }
}
