/*
 * Keeps a shared static list of quest definitions loaded from a cached JSON file. Each quest
 * carries text keys, an image URL, flags, a star reward and a progress target. Load reads the
 * file, ReadListJSON adds or re-initializes entries by item id, and the asset cache state is then
 * set to Loaded.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class QuestData : ItemData
{
    private const string DATA_FILE = "quests.json";

    public readonly static List<QuestData> Quests = new List<QuestData>();

    public string TitleKey { get; set; }
    public string DescriptionKey { get; set; }
    
    public string ImageURL { get; set; }
    public bool Repeatable { get; set; }
    public bool Enabled { get; set; }
    
    public StarReward Reward { get; set; }

    public int MaxProgress { get; set; }

    public override bool FullyInitialized
    {
        get { return true; }
    }
    
    /// <summary>
    /// Writes itemId itself on top of the base fields and uses the same keys Initialize reads; the
    /// reward is written through StarReward.toJSON.
    /// </summary>
    public override JSONObject ToJSON()
    {
        JSONObject json = base.ToJSON();
        json.AddField("itemId", ItemId);
        json.AddField("title", TitleKey);
        json.AddField("description", DescriptionKey);
        json.AddField("imageURL", ImageURL);
        json.AddField("repeatable", Repeatable);
        json.AddField("enabled", Enabled);
        json.AddField("starReward", Reward.toJSON());
        json.AddField("maxProgress", MaxProgress);
        return json;
    }

    /// <summary>
    /// Sets ItemId itself before the base class runs. Missing keys fall back to empty strings,
    /// Repeatable false, Enabled true and MaxProgress 0.
    /// </summary>
    public override void Initialize(JSONObject json, Callback initFinished = null)
    {
        ItemId = json.Get("itemId", string.Empty);
        TitleKey = json.Get("title", string.Empty);
        DescriptionKey = json.Get("description", string.Empty);

        ImageURL = json.Get("imageURL", string.Empty);
        Repeatable = json.Get("repeatable", false);
        Enabled = json.Get("enabled", true);

        MaxProgress = json.Get("maxProgress", 0);

        // A new StarReward is built on every call, so re-initializing replaces the reward object
        // rather than changing the old one.
        Reward = new StarReward(json.GetField("starReward"));

        base.Initialize(json, initFinished);
    }

    public static void ClearQuestsList()
    {
        Quests.Clear();
    }

    public static void Load()
    {
        string dataCacheFile = AssetCacheManager.GetDataCacheFile(DATA_FILE);
        if (File.Exists(dataCacheFile))
        {
            JSONObject json = new JSONObject(File.ReadAllText(dataCacheFile), false);
            ReadListJSON(json);
            Debug.Log(dataCacheFile + " loaded.");
            AssetCacheManager.SetState(typeof(QuestData), State.Loaded);
        }
        else
        {
            Debug.LogError(dataCacheFile + " is missing!");
        }
    }

    private static void ReadListJSON(JSONObject listJson)
    {
        listJson = listJson.Get("quests", new JSONObject(JSONObject.Type.ARRAY));
        int listCount = listJson.list.Count;

        foreach (JSONObject questJson in listJson.list)
        {
            // Ids are not checked for emptiness here. An entry without itemId gets an empty id,
            // and any later entry without one re-initializes that same object.
            string id = questJson.Get("itemId", string.Empty);
            int index = GetIndexFromID(id);
            if (index < 0)
            {
                QuestData questData = new QuestData();
                questData.Initialize(questJson);
                Quests.Add(questData);
            }
            else
            {
                Quests[index].Initialize(questJson);
            }
        }
    }

    /// <summary>
    /// The quest keeps no texture of its own. Every call with a URL goes through
    /// DownloadAndCacheImage, and an empty URL answers null at once.
    /// </summary>
    public void GetIcon(Callback<Texture2D> texCB)
    {
        if (string.IsNullOrEmpty(ImageURL))
        {
            texCB(null);
            return;
        }

        AssetCacheManager.DownloadAndCacheImage(ImageURL, texCB);
    }

    /// <summary>
    /// Returns the shared instance itself rather than a copy, or null when no quest has the id.
    /// </summary>
    public static QuestData GetQuestFromID(string itemID)
    {
        return Quests.Find(questData => questData.ItemId == itemID);
    }

    public static int GetIndexFromID(string itemID)
    {
        return Quests.FindIndex(questData => questData.ItemId == itemID);
    }
}
