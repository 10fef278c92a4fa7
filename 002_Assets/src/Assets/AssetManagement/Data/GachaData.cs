/*
 * Keeps a shared static list of gacha entries read from a cached JSON file and adds lookups,
 * overrides, unlock checks and lazy image loading on top of it. Load reads the cache file and
 * ReadListJSON walks its gachas array, appending new entries or re-initializing the one with the
 * same item id; the asset cache state is then set to Loaded. ToJSON writes the keys Initialize
 * reads, which lets GetGachaFromID hand out independent copies by round-tripping an entry. Each
 * image getter keeps its own downloaded texture, so later calls answer at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GachaData : PurchasableItemData
{
    private const string DATA_FILE = "gacha.json";

    /// <summary>
    /// Shared registry filled by ReadListJSON and matched by ItemId, so a reload updates existing
    /// objects in place instead of adding duplicates.
    /// </summary>
    public readonly static List<GachaData> Gachas = new List<GachaData>();

    /// <summary>
    /// Texture caches for the image getters. They start null, are filled only after a download and
    /// are left out of ToJSON, so copies made by GetGachaFromID start without them.
    /// </summary>
    private Texture2D m_BannerSprite;
    private Texture2D m_PodSprite;
    private Texture2D m_BigPodSprite;
    private Texture2D m_TitleSprite;

    /// <summary>
    /// Maps a key of User.Me.Stars to the minimum star count that IsUnlocked requires for it.
    /// </summary>
    public readonly Dictionary<string, uint> UnlockPlanetStars = new Dictionary<string, uint>();

    public int DisplayOrder { get; set; }
    public int DisplayStars { get; set; }
    public string Description { get; set; }
    public string BannerUrl { get; set; }
    public string PodUrl { get; set; }
    public string BigPodUrl { get; set; }
    public string TitleUrl { get; set; }
    public string Subtitle { get; set; }
    public string[] Shooters { get; set; }

    public Color NameOutlineColor { get; set; }
    public Color NameGradientStartColor { get; set; }
    public Color NameGradientEndColor { get; set; }

    public override bool FullyInitialized
    {
        get { return true; }
    }
    
    /// <summary>
    /// Starts from the base item fields and adds this class's keys under the names Initialize
    /// reads. Colors are written as RGB hex strings, which Initialize parses back through
    /// JSONUtils.ReadColor.
    /// </summary>
    public override JSONObject ToJSON()
    {
        JSONObject json = base.ToJSON();

        json.AddField("description", Description);
        json.AddField("displayOrder", DisplayOrder);
        json.AddField("displayStars", DisplayStars);
        json.AddField("bannerUrl", BannerUrl);
        json.AddField("podUrl", PodUrl);
        json.AddField("bigPodUrl", BigPodUrl);
        json.AddField("titleUrl", TitleUrl);
        json.AddField("subtitle", Subtitle);
        json.AddField("outlineColor", NameOutlineColor.ToHexStringRGB());
        json.AddField("gradientStart", NameGradientStartColor.ToHexStringRGB());
        json.AddField("gradientEnd", NameGradientEndColor.ToHexStringRGB());

        JSONObject shooters = new JSONObject(JSONObject.Type.ARRAY);
        foreach (string shooter in Shooters)
        {
            shooters.Add(shooter);
        }
        json.AddField("shooters", shooters);

        // The empty object is added first and then filled through the indexer; each uint count is
        // stored as a float number, so 3 becomes 3.0.
        json.AddField("unlockPlanetStars", JSONObject.obj);
        foreach (KeyValuePair<string, uint> kvp in UnlockPlanetStars)
        {
            json["unlockPlanetStars"].AddField(kvp.Key, (float)kvp.Value);
        }

        return json;
    }

    /// <summary>
    /// Reads every field with a fallback so that missing keys still give a usable entry:
    /// DisplayOrder becomes int.MaxValue, DisplayStars 1, strings empty, and the three name colors
    /// fixed hex values. The base class is initialized last and receives initFinished.
    /// </summary>
    public override void Initialize(JSONObject json, Callback initFinished = null)
    {
        Description = json.Get("description", string.Empty);
        DisplayOrder = json.Get<int>("displayOrder", int.MaxValue);
        DisplayStars = json.Get("displayStars", 1);
        BannerUrl = json.Get("bannerUrl", string.Empty);
        PodUrl = json.Get("podUrl", string.Empty);
        BigPodUrl = json.Get("bigPodUrl", string.Empty);
        TitleUrl = json.Get("titleUrl", string.Empty);
        Subtitle = json.Get("subtitle", string.Empty);

        NameOutlineColor = JSONUtils.ReadColor(json.Get("outlineColor", JSONObject.StringObject("222222")));
        NameGradientStartColor = JSONUtils.ReadColor(json.Get("gradientStart", JSONObject.StringObject("FFFFFF")));
        NameGradientEndColor = JSONUtils.ReadColor(json.Get("gradientEnd", JSONObject.StringObject("AAAAAA")));

        // Cleared first because a reload re-initializes the same object when it meets a known item
        // id, and Dictionary.Add throws on a key left over from the previous data.
        UnlockPlanetStars.Clear();
        if (json.HasField("unlockPlanetStars") && json["unlockPlanetStars"].IsObject)
        {
            JSONObject stars = json["unlockPlanetStars"];
            stars.keys.ForEach(key => UnlockPlanetStars.Add(key, (uint)stars[key].n));
        }

        if (json.HasField("shooters"))
        {
            JSONObject shooters = json.GetField("shooters");
            // Two shapes are accepted: an array of strings read element by element, or an object
            // whose keys become the shooter ids, so {"a":1,"b":1} gives ["a","b"]. With no
            // shooters key the array is empty.
            if (shooters.IsArray)
            {
                List<JSONObject> list = shooters.list;
                Shooters = new string[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    Shooters[i] = list[i].str;
                }
            }
            else
            {
                Shooters = shooters.keys.ToArray();
            }
        }
        else
        {
            Shooters = new string[0];
        }

        base.Initialize(json, initFinished);
    }

    /// <summary>
    /// Only empties the list; unlike MultifieldData.ClearLevelsList it leaves the AssetCacheManager
    /// state unchanged.
    /// </summary>
    public static void ClearGachasList()
    {
        Gachas.Clear();
    }

    /// <summary>
    /// When the cache file is absent the error is only logged: the list keeps its current contents
    /// and the state is not set to Loaded.
    /// </summary>
    public static void Load()
    {
        string dataCacheFile = AssetCacheManager.GetDataCacheFile(DATA_FILE);
        if (System.IO.File.Exists(dataCacheFile))
        {
            JSONObject json = new JSONObject(System.IO.File.ReadAllText(dataCacheFile), false);
            ReadListJSON(json);
            Debug.Log(dataCacheFile + " loaded.");
            AssetCacheManager.SetState(typeof(GachaData), State.Loaded);
        }
        else
        {
            Debug.LogError(dataCacheFile + " is missing!");
        }
    }

    private static void ReadListJSON(JSONObject listJson)
    {
        // A missing gachas key falls back to an empty array, so the loop does nothing.
        listJson = listJson.Get("gachas", new JSONObject(JSONObject.Type.ARRAY));
        int listCount = listJson.list.Count;
        int itemIndex = 0;
        Callback callback = delegate
        {
            itemIndex++;
        };

        foreach (JSONObject gachaJson in listJson.list)
        {
            string id = gachaJson.Get("itemId", string.Empty);
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            // An unknown id is appended in file order. A known id re-initializes the existing
            // object, so references held elsewhere see the new values.
            int index = GetIndexFromID(id);

            if (index < 0)
            {
                GachaData gachaData = new GachaData();
                gachaData.Initialize(gachaJson, callback);
                Gachas.Add(gachaData);
            }
            else
            {
                Gachas[index].Initialize(gachaJson, callback);
            }
        }
    }
    /// <summary>
    /// Returns null for an unknown id. Otherwise it returns a fresh object built from the stored
    /// entry's JSON, so changing it leaves the shared list untouched.
    /// </summary>
    public static GachaData GetGachaFromID(string itemId)
    {
        int index = GetIndexFromID(itemId);
        if (index == -1)
        {
            return null;
        }

        GachaData gacha = new GachaData();
        gacha.Initialize(GachaData.Gachas[index].ToJSON());
        return gacha;
    }

    public static GachaData GetGachaFromShooterID(string shooterID)
    {
        // Returns the first entry in list order whose Shooters holds the id and whose DisplayOrder
        // is not negative, or null if there is none. An entry without a displayOrder key has
        // int.MaxValue and so qualifies.
        return Gachas.Find(gachaData => gachaData.Shooters.Contains(shooterID) && gachaData.DisplayOrder >= 0);
    }
    
    public static int GetIndexFromID(string itemId)
    {
        return GachaData.Gachas.FindIndex(GachaData => GachaData.ItemId == itemId);
    }

    /// <summary>
    /// Patches the first loaded entry with the matching itemId in place and returns true when one
    /// is found, even if no field changes. A field is replaced only when the override carries a
    /// non-empty name or description, a cost of zero or more (the -1 default marks it as absent),
    /// or any premium key. A null override, a JSON-null override or one without itemId returns
    /// false.
    /// </summary>
    public static bool ApplyOverrideJSON(JSONObject overrideJson)
    {
        if (overrideJson == null || overrideJson.IsNull || !overrideJson.HasField("itemId"))
        {
            return false;
        }

        string itemId = overrideJson.Get("itemId", string.Empty);
        int gachaCount = Gachas.Count;
        for (int i = 0; i < gachaCount; i++)
        {
            if (itemId != Gachas[i].ItemId)
            {
                continue;
            }

            // Name
            if (!string.IsNullOrEmpty(overrideJson.Get("name", string.Empty)))
            {
                Gachas[i].Name = overrideJson.Get("name", Gachas[i].UnlocalizedName);
            }

            // Description.
            if (!string.IsNullOrEmpty(overrideJson.Get("description", string.Empty)))
            {
                Gachas[i].Description = overrideJson.Get("description", Gachas[i].Description);
            }

            // Cost.
            if (overrideJson.Get("cost", -1) >= 0)
            {
                Gachas[i].Cost = overrideJson.Get("cost", Gachas[i].Cost);
            }

            // Premium
            if (overrideJson.HasField("premium"))
            {
                Gachas[i].Premium = overrideJson.Get("premium", Gachas[i].Premium);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Every requirement must be met, and a key missing from User.Me.Stars or a lower count fails
    /// it. For example, {"p1": 3} with the user at 2 stars returns false and at 3 returns true. An
    /// empty map counts as unlocked.
    /// </summary>
    public bool IsUnlocked()
    {
        foreach (KeyValuePair<string, uint> requirement in UnlockPlanetStars)
        {
            if (!User.Me.Stars.ContainsKey(requirement.Key) || User.Me.Stars[requirement.Key] < requirement.Value)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The callback runs at once with the cached texture, or with null when there is no URL.
    /// Otherwise it runs after DownloadAndCacheImage returns a texture, which is stored first. A
    /// null texture leaves the cache empty, so the next call downloads again.
    /// </summary>
    public void GetBanner(Callback<Texture2D> bannerCB)
    {
        if (m_BannerSprite != null)
        {
            bannerCB(m_BannerSprite);
            return;
        }

        if (string.IsNullOrEmpty(BannerUrl))
        {
            bannerCB(null);
            return;
        }

        AssetCacheManager.DownloadAndCacheImage(BannerUrl, delegate(Texture2D tex)
        {
            m_BannerSprite = tex;
            bannerCB(m_BannerSprite);
        });
    }

    /// <summary>
    /// Same cache-or-download flow as GetBanner, using PodUrl and its own cache field.
    /// </summary>
    public void GetPod(Callback<Texture2D> podCB)
    {
        if (m_PodSprite != null)
        {
            podCB(m_PodSprite);
            return;
        }

        if (string.IsNullOrEmpty(PodUrl))
        {
            podCB(null);
            return;
        }

        AssetCacheManager.DownloadAndCacheImage(PodUrl, delegate (Texture2D tex)
        {
            m_PodSprite = tex;
            podCB(m_PodSprite);
        });
    }

    /// <summary>
    /// Same flow for BigPodUrl, with a cache kept separate from GetPod's, so the two images never
    /// replace each other.
    /// </summary>
    public void GetBigPod(Callback<Texture2D> podCB)
    {
        if (m_BigPodSprite != null)
        {
            podCB(m_BigPodSprite);
            return;
        }

        if (string.IsNullOrEmpty(BigPodUrl))
        {
            podCB(null);
            return;
        }

        AssetCacheManager.DownloadAndCacheImage(BigPodUrl, delegate (Texture2D tex)
        {
            m_BigPodSprite = tex;
            podCB(m_BigPodSprite);
        });
    }

    /// <summary>
    /// Same flow for TitleUrl and the title texture cache.
    /// </summary>
    public void GetTitle(Callback<Texture2D> titleCB)
    {
        if (m_TitleSprite != null)
        {
            titleCB(m_TitleSprite);
            return;
        }

        if (string.IsNullOrEmpty(TitleUrl))
        {
            titleCB(null);
            return;
        }

        AssetCacheManager.DownloadAndCacheImage(TitleUrl, delegate (Texture2D tex)
        {
            m_TitleSprite = tex;
            titleCB(m_TitleSprite);
        });
    }
}
