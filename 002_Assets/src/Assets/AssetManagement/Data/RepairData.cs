/*
 * Keeps a shared static list of repair entries, each holding Stars, Time, Cost and a Premium flag,
 * loaded from a cached JSON file. Entries are keyed by Stars rather than by an item id, both when
 * the file is read and in the lookups.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class RepairData : ItemData
{
    private const string DATA_FILE = "repairs.json";

    public readonly static List<RepairData> Repairs = new List<RepairData>();

    public int Stars { get; set; }

    public int Time { get; set; }
    public int Cost { get; set; }
    public bool Premium { get; set; }

    public override bool FullyInitialized
    {
        get { return true; }
    }

    /// <summary>
    /// Writes stars, time and cost as plain numbers; Premium is not written.
    /// </summary>
    public override JSONObject ToJSON()
    {
        JSONObject json = base.ToJSON();
        json.AddField("stars", Stars);
        json.AddField("time", Time);
        json.AddField("cost", Cost);
        return json;
    }

    /// <summary>
    /// The cost field is an object holding a premium or a cyvavel key. When premium is present its
    /// number is the cost and Premium is true; otherwise the cyvavel number is read and Premium is
    /// false. For example, {"premium": 50} gives Cost 50 and Premium true. A missing cost gives 0
    /// and false, and the int cast truncates fractions toward zero.
    /// </summary>
    public override void Initialize(JSONObject json, Callback initFinished = null)
    {
        Stars = json.Get<int>("stars", 0);
        Time = json.Get("time", 0);

        if (json.HasField("cost"))
        {
            if (json.GetField("cost").HasField("premium"))
            {
                Premium = true;
                Cost = (int)json.GetField("cost").GetField("premium").n;
            }
            else
            {
                Premium = false;
                Cost = (int)json.GetField("cost").GetField("cyvavel").n;
            }
        }
        else
        {
            Cost = 0;
            Premium = false;
        }

        base.Initialize(json, initFinished);
    }

    public static void ClearRepairsList()
    {
        Repairs.Clear();
    }

    public static void Load()
    {
        string dataCacheFile = AssetCacheManager.GetDataCacheFile(DATA_FILE);
        if (File.Exists(dataCacheFile))
        {
            JSONObject json = new JSONObject(File.ReadAllText(dataCacheFile), false);
            ReadListJSON(json);
            Debug.Log(dataCacheFile + " loaded.");
            AssetCacheManager.SetState(typeof(RepairData), State.Loaded);
        }
        else
        {
            Debug.LogError(dataCacheFile + " is missing!");
        }
    }

    private static void ReadListJSON(JSONObject listJson)
    {
        listJson = listJson.Get("repairs", new JSONObject(JSONObject.Type.ARRAY));
        int listCount = listJson.list.Count;
        foreach (JSONObject repairJson in listJson.list)
        {
            // Entries are matched by star count, and a missing stars key counts as 0. A second
            // entry with the same count re-initializes the first instead of adding another.
            int stars = repairJson.Get("stars", 0);
            int index = GetIndexFromStars(stars);
            if (index < 0)
            {
                RepairData repairData = new RepairData();
                repairData.Initialize(repairJson);
                Repairs.Add(repairData);
            }
            else
            {
                Repairs[index].Initialize(repairJson);
            }
        }
    }

    /// <summary>
    /// Returns the shared instance for that star count, or null when there is none.
    /// </summary>
    public static RepairData GetRepairFromStars(int stars)
    {
        return Repairs.Find(repairData => repairData.Stars == stars);
    }
    
    public static int GetIndexFromStars(int stars)
    {
        return Repairs.FindIndex(repairData => repairData.Stars == stars);
    }
}
