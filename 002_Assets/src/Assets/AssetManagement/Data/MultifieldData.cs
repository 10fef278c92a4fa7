/*
 * Keeps a shared static list of multifield levels read from a cached JSON file and matched by item
 * id, and hands out copies of them. Load reads the file, ReadListJSON adds or updates the entries,
 * and the state is then set to Loaded.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class MultifieldData : LevelData
{
    private const string DATA_FILE = "multifields.json";
    private static int TimesReconnected = 0;

    public readonly static List<MultifieldData> Fields = new List<MultifieldData>();

    /// <summary>
    /// Built from the item id, so ItemId "m1" gives "multifields/m1.json".
    /// </summary>
    public override string URL
    {
        get { return "multifields/" + ItemId + ".json"; }
    }

    /// <summary>
    /// Besides emptying the list, it moves the asset cache state back to PreLoading, so Load must
    /// run again before the state reaches Loaded.
    /// </summary>
    public static void ClearLevelsList()
    {
        Fields.Clear();
        AssetCacheManager.SetState(typeof(MultifieldData), State.PreLoading);
    }

    public static void Load()
    {
        string dataCacheFile = AssetCacheManager.GetDataCacheFile(DATA_FILE);
        if (File.Exists(dataCacheFile))
        {
            JSONObject json = new JSONObject(File.ReadAllText(dataCacheFile), false);
            ReadListJSON(json);
            Debug.Log(dataCacheFile + " loaded.");
            AssetCacheManager.SetState(typeof(MultifieldData), State.Loaded);
        }
        else
        {
            Debug.LogError(dataCacheFile + " is missing!");
        }
    }

    /// <summary>
    /// Entries without an item id are skipped. A known id re-initializes the existing object in
    /// place, and a new id is appended.
    /// </summary>
    private static void ReadListJSON(JSONObject listJson)
    {
        listJson = listJson.Get("multifields", new JSONObject(JSONObject.Type.ARRAY));
        foreach (JSONObject fieldJson in listJson.list)
        {
            string id = fieldJson.Get("itemId", string.Empty);
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }
            int index = GetIndexFromID(id);
            if (index < 0)
            {
                MultifieldData field = new MultifieldData();
                field.Initialize(fieldJson);
                Fields.Add(field);
                continue;
            }
            Fields[index].Initialize(fieldJson);
        }
    }
    
    public static int GetIndexFromID(string itemId)
    {
        return Fields.FindIndex(field => field.ItemId == itemId);
    }
    
    /// <summary>
    /// Returns null for an unknown id; otherwise it returns a separate copy made by a ToJSON and
    /// Initialize round trip, so edits to it do not reach Fields.
    /// </summary>
    public static MultifieldData GetLevelFromID(string itemId)
    {
        int index = GetIndexFromID(itemId);
        if (index == -1)
        {
            return null;
        }
        MultifieldData field = new MultifieldData();
        field.Initialize(MultifieldData.Fields[index].ToJSON());
        return field;
    }
}
