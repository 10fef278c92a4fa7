/*
 * Holds battle tier definitions read from the cached battle.json into the shared Tiers list, and
 * fetches each tier's background texture on demand. Load passes each JSON entry to Initialize,
 * merging entries by tier id, and GetLevelFromID hands out independent copies made by
 * round-tripping a tier through ToJSON. DownloadBGAssets first tries a versioned on-disk cache;
 * otherwise it downloads the image, saves it and sets Background. Every caller's callbacks are
 * queued in m_DownloadCBs, so overlapping requests share one download and are all answered through
 * CallDownloadCB. Initialize starts that download itself only for entries flagged "priority".
 */
using System;
using System.Collections.Generic;
using System.IO;
using BestHTTP;
using UnityEngine;

public class TierData : ItemData {
	/// <summary>
	/// Result and progress callback pairs waiting on the background currently being resolved. A
	/// non-empty list means a download is already under way, and the list is emptied once a final
	/// result is delivered.
	/// </summary>
	private readonly List<KeyValuePair<Callback<Texture2D>, Callback<float>>> m_DownloadCBs =
		new List<KeyValuePair<Callback<Texture2D>, Callback<float>>>();
	public readonly Dictionary<CostType, uint> Cost = new Dictionary<CostType, uint>();
	public readonly List<string> Fields = new List<string>();
	public readonly Dictionary<RewardType, uint> Reward = new Dictionary<RewardType, uint>();
	public readonly List<StarConfig> Stars = new List<StarConfig>();

	public readonly Dictionary<string, uint> UnlockPlanetStars = new Dictionary<string, uint>();

	#region Static Methods

	private static readonly string DATA_FILE = "battle.json";
	/// <summary>
	/// Shared by every caller. Load adds to it without clearing it first, so ClearTierList must be
	/// called before a full reload.
	/// </summary>
	public static readonly List<TierData> Tiers = new List<TierData>();

	public static void ClearTierList()
	{
		Tiers.Clear();
		// Marks the data as needing a fresh load. Only Load sets the state back to Loaded, and
		// only when the data file exists.
		AssetCacheManager.SetState(typeof (TierData), State.PreLoading);
	}

	public static void Load()
	{
		var dataPath = AssetCacheManager.GetDataCacheFile(DATA_FILE);
		if (File.Exists(dataPath)) {
			var json = new JSONObject(File.ReadAllText(dataPath));
			ReadListJSON(json);
			Debug.Log(dataPath + " loaded.");
			AssetCacheManager.SetState(typeof (TierData), State.Loaded);
		}
		else {
			// When the file is absent, Tiers and the cache state are left unchanged.
			Debug.LogError(dataPath + " is missing!");
		}
	}

	private static void ReadListJSON(JSONObject listJson)
	{
		// Entries without a "tier" id are skipped. A known id is re-initialized in place, so
		// TierData references already taken from Tiers see the new values. An unknown id is
		// appended as a new tier.
		foreach (var json in listJson.list) {
			var id = json.Get("tier", string.Empty);
			if (string.IsNullOrEmpty(id)) {
				continue;
			}
			var index = GetIndexFromID(id);
			if (index < 0) {
				var tier = new TierData();
				tier.Initialize(json);
				Tiers.Add(tier);
			}
			else {
				Tiers[index].Initialize(json);
			}
		}
	}

	public static int GetIndexFromID(string tierId)
	{
		return Tiers.FindIndex(field => field.ItemId == tierId);
	}

	public static TierData GetLevelFromID(string tierId)
	{
		var index = GetIndexFromID(tierId);
		if (index == -1) {
			return null;
		}
		// Returns a fresh object built from ToJSON rather than the list entry, so callers can't
		// alter Tiers. The copy has no Background texture and no pending callbacks. Because ToJSON
		// writes no "priority" key, initializing the copy never starts a download.
		var tData = new TierData();
		tData.Initialize(Tiers[index].ToJSON());
		return tData;
	}

	public static TierData GetHomeTier()
	{
		// Null when no tier with id "home" is loaded. The error is logged, but callers still
		// receive null.
		var tier = GetLevelFromID("home");
		if (tier == null) {
			Debug.LogError("TierData.GetHomeTier() -> NO HOME TIER COULD BE FOUND!");
		}
		return tier;
	}

	#endregion
	#region Instance Methods

	public override bool FullyInitialized {
		// Only the background texture counts. Initialize uses this to decide whether a priority
		// tier still needs its download started.
		get { return Background != null; }
	}

	public string URL { get; private set; }
	public string TitleImgURL { get; private set; }
	public Texture2D Background { get; private set; }
	public Color Tint { get; private set; }
	public Color LaserTint { get; private set; }
	public string GlobeTexture { get; private set; }
	public Color GlobeTint { get; private set; }
	public Color GlobeEmission { get; private set; }
	public string CityScape { get; private set; }
	public bool Stealing { get; private set; }
	public bool Bots { get; private set; }
	public uint ShooterStarReq { get; private set; }

	#region StarRequirements

	public struct StarRequirements {
		public int wins;
		public int rivals;
		public int played;

		public StarRequirements(JSONObject jo)
		{
			// Missing counters default to 0.
			wins = jo.Get("wins", 0);
			rivals = jo.Get("rivals", 0);
			played = jo.Get("played", 0);
		}

		public JSONObject toJSON()
		{
			var jo = new JSONObject();
			jo.AddField("wins", wins);
			jo.AddField("rivals", rivals);
			jo.AddField("played", played);
			return jo;
		}
	}

	public struct StarConfig {
		public StarRequirements starRequirements;
		public StarReward starReward;

		public StarConfig(JSONObject jo)
		{
			starReward = new StarReward(jo.GetField("starReward"));
			starRequirements = new StarRequirements(jo.GetField("starRequirements"));
		}

		public JSONObject toJSON()
		{
			var jo = new JSONObject();
			jo.AddField("starReward", starReward.toJSON());
			jo.AddField("starRequirements", starRequirements.toJSON());
			return jo;
		}
	}

	#endregion
	#region CanAfford

	public virtual bool CanAfford {
		get {
			// Each cyvavel or minCyvavel cost is checked against DarbleCount, and each premium or
			// minPremium cost against PremiumCount. Other cost types are ignored, and an empty
			// Cost passes. For example, Cost {premium: 50} with PremiumCount 30 returns false.
			// With no current user, nothing is affordable.
			if (User.Me == null) {
				return false;
			}
			foreach (var costPair in Cost) {
				switch (costPair.Key) {
					case CostType.cyvavel:
					case CostType.minCyvavel:
						if (User.Me.DarbleCount < costPair.Value) {
							return false;
						}
						break;
					case CostType.premium:
					case CostType.minPremium:
						if (User.Me.PremiumCount < costPair.Value) {
							return false;
						}
						break;
				}
			}
			return true;
		}
	}

	#endregion
	#region ToJSON

	public virtual JSONObject ToJSON()
	{
		// Writes the same keys Initialize reads, so the result can be fed back through Initialize.
		// Counts are written as floats, and enum keys are written by name, which Initialize parses
		// back case-insensitively.
		var json = new JSONObject();
		json.AddField("tier", ItemId);
		json.AddField("name", Name);
		json.AddField("background", URL);
		json.AddField("title", TitleImgURL);
		json.AddField("fieldTint", Tint.ToHexStringRGB());
		json.AddField("globeTint", GlobeTint.ToHexStringRGB());
		json.AddField("laserTint", LaserTint.ToHexStringRGB());
		json.AddField("globeEmission", GlobeEmission.ToHexStringRGB());
		json.AddField("globeTexture", GlobeTexture);
		json.AddField("cityScapePrefab", CityScape);
		json.AddField("version", (float) VersionId);
		json.AddField("stealing", Stealing);
		json.AddField("bots", Bots);
		json.AddField("shooterStarReq", (float) ShooterStarReq);

		json.AddField("cost", JSONObject.obj);
		foreach (var kvp in Cost) {
			json["cost"].AddField(kvp.Key.ToString(), (float) kvp.Value);
		}

		json.AddField("reward", JSONObject.obj);
		foreach (var kvp in Reward) {
			json["reward"].AddField(kvp.Key.ToString(), (float) kvp.Value);
		}

		json.AddField("fieldIds", JSONObject.arr);
		foreach (var field in Fields) {
			json["fieldIds"].Add(field);
		}

		json.AddField("stars", JSONObject.arr);
		Stars.ForEach(star => { json["stars"].Add(star.toJSON()); });

		json.AddField("unlockPlanetStars", JSONObject.obj);
		foreach (var kvp in UnlockPlanetStars) {
			json["unlockPlanetStars"].AddField(kvp.Key, (float) kvp.Value);
		}

		return json;
	}

	public override string ToString()
	{
		return ToJSON().ToString(false);
	}

	#endregion

	public void Initialize(JSONObject json, Callback initFinished = null)
	{
		// A null argument becomes an empty object, so every property takes its default, such as
		// ItemId "invalidTier".
		if (json == null) {
			json = new JSONObject();
		}
		ItemId = json.Get("tier", "invalidTier");
		Name = json.Get("name", "invalidName");

		URL = json.Get("background", string.Empty);
		TitleImgURL = json.Get("title", string.Empty);
		// Colors are read from hex strings, and an absent key yields FFFFFFFF, which is white.
		Tint = json.Get("fieldTint", "FFFFFFFF").Parse(Color.white);
		LaserTint = json.Get("laserTint", "FFFFFFFF").Parse(Color.white);
		GlobeTexture = json.Get("globeTexture", "planet1");
		GlobeTint = json.Get("globeTint", "FFFFFFFF").Parse(Color.white);
		GlobeEmission = json.Get("globeEmission", "FFFFFFFF").Parse(Color.white);
		CityScape = json.Get("cityScapePrefab", string.Empty);
		Stealing = json.Get("stealing", false);
		Bots = json.Get("bots", false);
		ShooterStarReq = json.Get("shooterStarReq", 0u);
		VersionId = json.Get("version", 0u);

		// Each collection is cleared before it is refilled, so a re-initialized tier keeps nothing
		// from its previous JSON.
		Cost.Clear();
		if (json.HasField("cost") && json["cost"].IsObject) {
			var jo = json["cost"];
			foreach (var key in jo.keys) {
				try {
					// A key that names no CostType, or one that parses to a type already added,
					// throws inside the try. It is logged and skipped, and the remaining keys are
					// still read.
					var type = (CostType) Enum.Parse(typeof (CostType), key, true);
					var amt = jo.Get(key, 0u);
					Cost.Add(type, amt);
				}
				catch (Exception e) {
					Debug.LogError("Invalid CostType of " + key + " found in TierData: " + e.Message);
				}
			}
		}

		Reward.Clear();
		if (json.HasField("reward") && json["reward"].IsObject) {
			var jo = json["reward"];
			foreach (var key in jo.keys) {
				try {
					var type = (RewardType) Enum.Parse(typeof (RewardType), key, true);
					var amt = jo.Get(key, 0u);
					Reward.Add(type, amt);
				}
				catch (Exception e) {
					Debug.LogError("Invalid RewardType of " + key + " found in TierData: " + e.Message);
				}
			}
		}

		Fields.Clear();
		if (json.HasField("fieldIds") && json["fieldIds"].IsArray) {
			var jo = json["fieldIds"];
			foreach (var field in jo.list) {
				Fields.Add(field.str);
			}
		}

		Stars.Clear();
		if (json.HasField("stars") && json["stars"].IsArray) {
			var jo = json["stars"];
			jo.list.ForEach(starJO => { Stars.Add(new StarConfig(starJO)); });
		}

		UnlockPlanetStars.Clear();
		if (json.HasField("unlockPlanetStars") && json["unlockPlanetStars"].IsObject) {
			var unlockPlanetStars = json["unlockPlanetStars"];
			// Each value is read from its numeric field and cast to uint.
			unlockPlanetStars.keys.ForEach(key => UnlockPlanetStars.Add(key, (uint)unlockPlanetStars[key].n));
		}

		// Only entries flagged "priority" fetch their background during initialization. In that
		// case initFinished fires once the download resolves, whether or not a texture was
		// obtained, because every outcome ends in CallDownloadCB. Otherwise it fires immediately.
		if (!FullyInitialized && json.Get("priority", false)) {
			ConfirmAssets(delegate { if (initFinished != null) initFinished.Invoke(); });
		}
		else if (initFinished != null) {
			initFinished.Invoke();
		}
	}

	//This version doesn't actually get all the assets downloaded, because BG is the only one that is too big
	public void ConfirmAssets(Callback<Texture2D> bgTex = null, Callback<float> bgProgress = null)
	{
		DownloadBGAssets(bgTex, bgProgress);
	}

	public void GetCost(out CostType type, out uint amount)
	{
		// A minCyvavel or minPremium cost, checked in that order, reports the user's whole current
		// balance as the amount, so User.Me must be set. Otherwise the fixed cyvavel cost is used
		// if present, else premium. If Cost holds none of these four keys, the final lookup throws
		// KeyNotFoundException.
		if (Cost.ContainsKey(CostType.minCyvavel)) {
			type = CostType.minCyvavel;
			amount = User.Me.DarbleCount;
		}
		else if (Cost.ContainsKey(CostType.minPremium)) {
			type = CostType.minPremium;
			amount = User.Me.PremiumCount;
		}
		else {
			type = Cost.ContainsKey(CostType.cyvavel) ? CostType.cyvavel : CostType.premium;
			amount = Cost[type];
		}
	}

	public void GetReward(out RewardType type, out uint amount)
	{
		// Cyvavel takes precedence over premium. With neither, Nil and 0 are reported.
		if (Reward.ContainsKey(RewardType.cyvavel)) {
			type = RewardType.cyvavel;
			amount = Reward[type];
		}
		else if (Reward.ContainsKey(RewardType.premium)) {
			type = RewardType.premium;
			amount = Reward[type];
		}
		else {
			type = RewardType.Nil;
			amount = 0;
		}
	}

	private void CallDownloadCB(Texture2D result, float progress, bool clear = false)
	{
		// For each pair, progress is reported before the result. Only the clear flag empties the
		// list, which then lets the next DownloadBGAssets call start a new download.
		m_DownloadCBs.ForEach(kvp => {
			if (kvp.Value != null) {
				kvp.Value(progress);
			}
			if (kvp.Key != null) {
				kvp.Key(result);
			}
		});
		if (clear) {
			m_DownloadCBs.Clear();
		}
	}

	protected void DownloadBGAssets(Callback<Texture2D> resultCB = null, Callback<float> progressCB = null, bool force = false)
	{
		var path = AssetCacheManager.GetCachePath(typeof (TierData), ItemId);
		var versionedPath = AssetCacheManager.GetCachePath(typeof (TierData), ItemId, VersionId);
		// The cached file is named after the last path segment of URL, so "art/bg/space.png" is
		// stored as space.png.
		var bgNameSplit = URL.Split(new[] {'/', '\\'});
		var bgFileName = bgNameSplit[bgNameSplit.Length - 1];

		m_DownloadCBs.Add(new KeyValuePair<Callback<Texture2D>, Callback<float>>(resultCB, progressCB));
		// The first caller drives the download. Later callers only wait in the list and are
		// answered when that download finishes.
		if (m_DownloadCBs.Count > 1) {
			//there is another background waiting to be downloaded right now. 
			//we'll either just be in the download callback list or re-download below if necessary
			return;
		}

		//check if the version is up to date by reviewing the directories in the cache folder for this background
		if (!force) {
			if (Directory.Exists(path)) {
				//for all dirs of format %.%, delete them if they are a lower version, otherwise set DataPath to that version
				var versions = Directory.GetDirectories(path);
				// Each subdirectory name is read as a version number. A folder at or above
				// VersionId that holds the file becomes DataPath, and any other folder is deleted
				// with its contents. For VersionId 3, folder "2" is removed, and so is folder "3"
				// if it lacks the file.
				foreach (var version in versions) {
					var versionSplit = version.Split(new[] {'/', '\\'});
					var versionName = versionSplit[versionSplit.Length - 1];

					if (float.Parse(versionName) >= VersionId && File.Exists(version + '/' + bgFileName)) {
						DataPath = version; //if the background exists then we're fine
					}
					else {
						//delete the directory, it's either out dated or the file doesn't exist (which means there is a corrupt cache)
						Debug.Log("Deleting out of data data for " + ItemId + " from folder \"" + versionName + "\"");
						Directory.Delete(version, true);
					}
				}

				// A texture already in memory is handed out without touching the network.
				if (Background != null) {
					CallDownloadCB(Background, 1f, clear: true);
					return;
				}
			}
		}
		else {
			//forced refresh, delete the contents recursively for this background
			if (Directory.Exists(path)) {
				Directory.Delete(path, true);
			}
		}

		if (string.IsNullOrEmpty(URL)) {
			Debug.LogWarning("BackgroundURL for " + ItemId + " is null or empty");
			CallDownloadCB(null, 1f, clear: true);
			return;
		}

		//check if we have a texture cached currently (either out of date or the texture actually corrupted and got removed in the previous if block)
		var filePath = versionedPath + "/" + bgFileName;
		// A readable file in the current version folder is used as is. An unreadable one is
		// deleted so that it is downloaded again below.
		if (File.Exists(filePath)) {
			var tex = GetTexture(filePath);
			if (tex != null) {
				tex.wrapMode = TextureWrapMode.Clamp;
				Background = tex;
				CallDownloadCB(Background, 1f, clear: true);
				return;
			}

			File.Delete(filePath); //something was wrong with the texture, delete it now
			Background = null;
		}

		//if we made it this far then we need to download the file

		string targetURL;
		// A URL that starts with "/" or contains no "http" is treated as relative to BaseAssetURL,
		// and a missing leading slash is also written back to URL. For example, "bg/space.png"
		// becomes "/bg/space.png" and is appended to BaseAssetURL.
		if (URL.StartsWith("/") || !URL.Contains("http")) {
			if (!URL.StartsWith("/")) {
				URL = URL.Insert(0, "/");
			}
			targetURL = AssetCacheManager.BaseAssetURL + URL;
		}
		else {
			targetURL = URL;
		}

		switch (DeviceQualityManager.GetAssetQuality) {
			case DeviceQualityManager.Quality.Low:
			case DeviceQualityManager.Quality.Medium:
				// Low and medium quality devices fetch a variant with "_lo" inserted before the
				// last four characters. For a name ending in ".png", ".../space.png" becomes
				// ".../space_lo.png".
				targetURL = targetURL.Insert(targetURL.Length - 4, "_lo");
				break;
			case DeviceQualityManager.Quality.High:
			default:
				break;
		}

		if (string.IsNullOrEmpty(targetURL)) {
			Debug.LogWarning("No targetURL for " + ItemId);
			CallDownloadCB(null, 1f, clear: true);
			return;
		}
		Debug.Log("Downloading background for " + ItemId + " from " + targetURL);
		// Every failure path below delivers a null texture and clears the callback list, so
		// waiting callers are always answered.
		var bgRequest = new HTTPRequest(new Uri(targetURL), (originalRequest, response) => {
			if (response == null) {
				Debug.LogError("Failed to download background for " + ItemId + " -> NULL response.");
				CallDownloadCB(null, 1f, clear: true);
				return;
			}

			if (!response.IsSuccess) {
				Debug.LogError("Failed to download background for " + ItemId + " -> " + response.StatusCode + ": " +
					response.Message);
				CallDownloadCB(null, 1f, clear: true);
				return;
			}

			var tex = response.DataAsTexture2D;
			if (tex == null) {
				Debug.LogError("Downloaded background for \"" + ItemId + "\" was not a valid Texture2D.");
				CallDownloadCB(null, 1f, clear: true);
				return;
			}

			//save it off to a file
			var writeResult = SafeWrite.Write(filePath, response.Data, true, true);
			
			// DataPath points at the versioned folder only when the file was saved. On other
			// outcomes the error is reported, but the downloaded texture is still used below for
			// this session.
			switch (writeResult) {
				case SafeWrite.WriteResult.Success:
					DataPath = versionedPath;
					break;

				case SafeWrite.WriteResult.DiskFull:
				case SafeWrite.WriteResult.ExceptionWriteBytes:
					CGlobals.HandleDiskFull(writeResult.ToString());
					break;

				default:
					var writeResultName = writeResult.ToString();
					PopupManager.SpawnError("fileWriteError", null, 2f, writeResultName);
					break;
			}

			//once downloaded, set Background
			tex.wrapMode = TextureWrapMode.Clamp;
			Background = tex;
			CallDownloadCB(Background, 1f, clear: true);
		}) {
			// BestHTTP's own cache is turned off because the file cache above handles reuse.
			DisableCache = true,
			OnProgress = (originalRequest, downloaded, downloadLength) => {
				// Fraction of bytes received; for example, 256000 of 1024000 gives 0.25. Progress
				// is sent to every waiting caller without clearing the list.
				var prog = downloaded/(float) downloadLength;
				m_DownloadCBs.ForEach(kvp => {
					if (kvp.Value != null) {
						kvp.Value(prog);
					}
				});
			},
			ConnectTimeout = TimeSpan.FromSeconds(10)
		};
		bgRequest.Send();
	}

	protected Texture2D GetTexture(string filePath)
	{
		if (!File.Exists(filePath)) {
			Debug.LogWarning("Tried to GetTexture for " + ItemId + ", but no file could be found!");
			return null;
		}
		var bytes = File.ReadAllBytes(filePath);
		if (bytes == null) {
			Debug.LogWarning("Tried to GetTexture for " + ItemId + ", but the texture file couldn't be read!");
			return null;
		}
		// LoadImage replaces the placeholder size and format with the image's own, and returns
		// false when the bytes are not a supported image.
		var tex = new Texture2D(512, 512, TextureFormat.ARGB4444, false);
		if (!tex.LoadImage(bytes)) {
			Debug.LogWarning("Tried to GetTexture for " + ItemId + ", but the texture couldn't be created!");
			return null;
		}
		return tex;
	}

	#endregion
}
