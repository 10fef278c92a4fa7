/*
 * Keeps a static list of collections loaded from a cached JSON file, each naming a set of shooters
 * and rewards plus display colors and image URLs. Load reads the file, and ReadListJSON updates
 * existing entries in place by itemId or appends new ones, so the list only grows until
 * ClearCollectionsList empties it. Lookups search that list, GetCollectionFromID hands out a
 * detached copy, and progress is counted against the current user's owned shooters. The three
 * image getters download lazily and remember each texture on the instance.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Ionic.Zip;
using UnityEngine;

public class CollectionData : ItemData
{
    /// <summary>
    /// Textures remembered per instance by GetBadge, GetBanner and GetTitle; copies from
    /// GetCollectionFromID start without them.
    /// </summary>
    private Texture2D m_BannerSprite;
    private Texture2D m_BadgeSprite;
    private Texture2D m_TitleSprite;

    public CollectionData()
    {
    }

    private static readonly string DATA_FILE = "collections.json";
    /// <summary>
    /// Shared registry filled by Load; entries keep their identity across reloads because existing
    /// ones are reinitialized rather than replaced.
    /// </summary>
    public static readonly List<CollectionData> Collections = new List<CollectionData>();
    public int DisplayOrder { get; set; }
    public string BannerUrl { get; set; }
    public string BadgeUrl { get; set; }
    public string TitleUrl { get; set; }
    public string Subtitle { get; set; }

    public Color NameOutlineColor { get; set; }
    public Color NameGradientStartColor { get; set; }
    public Color NameGradientEndColor { get; set; }
    public string[] Shooters { get; set; }
    public string[] Reward { get; set; }

    /// <summary>
    /// Always true: collections have no separate layout to download.
    /// </summary>
    public override bool FullyInitialized { get { return true; } }
    /// <summary>
    /// Example: Shooters {a, b, c} with a and c owned gives progress 2, so not complete; an empty
    /// Shooters list counts as complete because 0 &gt;= 0.
    /// </summary>
    public bool IsComplete { get { return CollectionProgress(this) >= Shooters.Length; } }

    public static void ClearCollectionsList()
    {
        Collections.Clear ();
    }

    public static void Load()
    {
        string dataPath = AssetCacheManager.GetDataCacheFile(DATA_FILE);

        if (File.Exists(dataPath))
        {
            JSONObject collectionsJson = new JSONObject(File.ReadAllText(dataPath), false);
            ReadListJSON(collectionsJson);
            Debug.Log(dataPath + " loaded.");
            // The Loaded state is set only when the file exists; a missing file leaves the list
            // and the state unchanged.
            AssetCacheManager.SetState(typeof(CollectionData), State.Loaded);
        }
        else
        {
            Debug.LogError(dataPath + " is missing!");
        }
    }

    private static void ReadListJSON(JSONObject listJson)
    {
        //index all of the items we us to have
        listJson = listJson.Get("collections", new JSONObject(JSONObject.Type.ARRAY));

        // The "collections" array defaults to empty above, so a file without it changes nothing.
        int expectedItems = listJson.list.Count;

        int itemIndex = 0;
        Callback initFinished = () => { itemIndex++; };//given to items to call when each of them finish initializing

        foreach (JSONObject collectionJson in listJson.list)
        {
            string itemId = collectionJson.Get("itemId", string.Empty);
            // Entries without an itemId cannot be matched or stored and are skipped.
            if (string.IsNullOrEmpty(itemId))
            {   continue; }

            //check to see if we have the item indexed
            int itemIndx = GetIndexFromID(itemId);

            if (itemIndx < 0)
            {   //We don't already have an item entry with the id, create it
                CollectionData newItem = new CollectionData();
                newItem.Initialize(collectionJson, initFinished);
                Collections.Add(newItem);
            }
            else
            {   //The item already exist, update it in place
                // Updating in place keeps references held elsewhere pointing at the current data.
                Collections[itemIndx].Initialize(collectionJson, initFinished);
            }
        }
    }

    /// <summary>
    /// Get's the collection with item id 'itemId' (returns a new copy, changes will not get saved)
    /// </summary>
    /// <returns>Copy of the collection</returns>
    /// <param name="itemId">Item identifier.</param>
    public static CollectionData GetCollectionFromID(string itemId)
    {
        int indx = GetIndexFromID(itemId);
        if (indx == -1)
        {   return null;    }

        // Round-tripping through ToJSON and Initialize yields an independent object whose edits do
        // not reach Collections.
        CollectionData copy = new CollectionData();
        copy.Initialize(Collections[indx].ToJSON());
        return copy;
    }

    /// <summary>
    /// Gets the index of the collection with the given item id
    /// </summary>
    /// <returns>The collection index, or -1 if not found.</returns>
    /// <param name="itemId">Item identifier.</param>
    public static int GetIndexFromID(string itemId)
    {
        // Ids are compared with ==, so the match is exact and case-sensitive; -1 when absent.
        return Collections.FindIndex(delegate(CollectionData collectionData)
        {
            return collectionData.ItemId == itemId;
        });
    }

    /// <summary>
    /// Gets the collection of a shooter by searching the collections for a collection which holds that shooter
    /// </summary>
    /// <returns>The collection from shooter.</returns>
    /// <param name="shooterID">Shooter identifier.</param>
    public static CollectionData GetCollectionFromShooter(string shooterID)
    {
        // Returns the first collection listing the shooter, or null when none does.
        return Collections.Find(delegate(CollectionData collectionData)
        {
            return collectionData.Shooters.Contains(shooterID);
        }); 
    }

    /// <summary>
    /// Counts how many shooters of the specified collection the user owns.
    /// </summary>
    /// <param name="collection">The collection.</param>
    public static uint CollectionProgress(CollectionData collection)
    {
        uint numCollected = 0;
        // Requires User.Me; a shooter listed twice in Shooters counts twice.
        foreach(string shooterID in collection.Shooters)
        {
            if(User.Me.ShootersOwned.Contains(shooterID))
                numCollected++;
        }
        return numCollected;
    }

    public override JSONObject ToJSON()
    {
        JSONObject json = base.ToJSON();
        json.AddField("itemId", ItemId);
        json.AddField("name", Name);
        json.AddField("displayOrder", DisplayOrder);
        json.AddField("bannerUrl", BannerUrl);
        json.AddField("badgeUrl", BadgeUrl);
        json.AddField("titleUrl", TitleUrl);
        json.AddField("subtitle", Subtitle);
        json.AddField("outlineColor", NameOutlineColor.ToHexStringRGB());
        json.AddField("gradientStart", NameGradientStartColor.ToHexStringRGB());
        json.AddField("gradientEnd", NameGradientEndColor.ToHexStringRGB());

        JSONObject shooterJS = new JSONObject(JSONObject.Type.ARRAY);
        foreach(string shooterID in Shooters)
        {
            shooterJS.Add(shooterID);
        }

        json.AddField("shooters", shooterJS);

        JSONObject rewardJS = new JSONObject(JSONObject.Type.ARRAY);
        foreach(string rewardID in Reward)
        {
            rewardJS.Add(rewardID);
        }
        json.AddField("reward",rewardJS);

        return json;
    }

    public override void Initialize(JSONObject json, Callback initFinished = null)
    {
        ItemId = json.Get("itemId", string.Empty);
        Name = json.Get("name", string.Empty);
        // Entries without displayOrder get int.MaxValue, the largest possible order value.
        DisplayOrder = json.Get("displayOrder", int.MaxValue);
        BannerUrl = json.Get("bannerUrl", string.Empty);
        BadgeUrl = json.Get("badgeUrl", string.Empty);
        TitleUrl = json.Get("titleUrl", string.Empty);
        Subtitle = json.Get("subtitle", string.Empty);
        // Missing colors fall back to fixed hex strings read by JSONUtils.ReadColor.
        NameOutlineColor = JSONUtils.ReadColor(json.Get("outlineColor", JSONObject.StringObject("222222")));
        NameGradientStartColor = JSONUtils.ReadColor(json.Get("gradientStart", JSONObject.StringObject("FFFFFF")));
        NameGradientEndColor = JSONUtils.ReadColor(json.Get("gradientEnd", JSONObject.StringObject("AAAAAA")));
        if (json.HasField("shooters"))
        {
            JSONObject shooters = json.GetField("shooters");
            // A "shooters" field that is not an array leaves Shooters as it was, which is null on
            // a new instance; only a missing field resets it to empty. Reward below follows the
            // same rule.
            if (shooters.IsArray)
            {
                List<JSONObject> jsonList = shooters.list;
                Shooters = new string[jsonList.Count];
                for (int n = 0; n < jsonList.Count; n++)
                {
                    Shooters[n] = jsonList[n].str;
                }
            }
        }
        else
        {
            Shooters = new string[0];
        }

        if (json.HasField("reward"))
        {
            JSONObject rewards = json.GetField("reward");
            if(rewards.IsArray)
            {
                List<JSONObject> rewardList = rewards.list;
                Reward = new string[rewardList.Count];
                for (int n = 0; n < rewardList.Count; n++)
                {
                    Reward[n] = rewardList[n].str;
                }
            }
        }
        else
        {
            Reward = new string[0];
        }


        // Base runs last: it rereads itemId, defaulting to "invalid" plus the type name when
        // missing, sets the name key, and fires initFinished.
        base.Initialize(json, initFinished);
    }

    public void GetBadge(Callback<Texture2D> badgeCB)
    {
        if (m_BadgeSprite != null)
        {
            badgeCB(m_BadgeSprite);
            return;
        }

        if (string.IsNullOrEmpty(BadgeUrl))
        {
            badgeCB(null);
            return;
        }

        // A null texture from the download is not remembered, so the next call tries again;
        // GetBanner and GetTitle work the same way.
        AssetCacheManager.DownloadAndCacheImage(BadgeUrl, delegate(Texture2D tex)
        {
            m_BadgeSprite = tex;
            badgeCB(m_BadgeSprite);
        });
    }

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

        AssetCacheManager.DownloadAndCacheImage(TitleUrl, delegate(Texture2D tex)
        {
            m_TitleSprite = tex;
            titleCB(m_TitleSprite);
        });
    }
}
