/*
 * Loads taunt definitions from a cached JSON file into the static Taunts list, and lets store data
 * override individual taunts. Load reads the file, and ReadListJSON creates a TauntData for each
 * new itemId or reinitializes the existing entry in place, passing a progress callback on to the
 * base Initialize. Each taunt carries a description and message keys on top of the purchasable
 * item fields. ToJSON writes these back, so GetTauntFromID can hand out an independent copy.
 * ApplyOverrideJSON patches the name, description, cost and premium flag of a matching loaded
 * taunt.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

#region Taunt Item Information
public class TauntData : PurchasableItemData {
    #region Static Methods
    /// <summary>
    /// After this, GetIndexFromID finds nothing and ApplyOverrideJSON matches no taunt until Load
    /// runs again.
    /// </summary>
    public static void ClearTauntsList() {
        Taunts.Clear();
    }
    #endregion

    #region Constants
    private static readonly string DATA_FILE = "taunts.json";
    #endregion
    #region Static Properties
    public static float LoadProgress { get; private set; }
    #endregion

    #region Static Variables
    private static int TimesReconnected = 0;
    /// <summary>
    /// ReadListJSON keeps the ids here unique by reusing an existing entry instead of adding a
    /// second one.
    /// </summary>
    public static readonly List<TauntData> Taunts = new List<TauntData>();
    #endregion

    #region Variables
    private string[] m_MessageKeys { get; set; }
    #endregion

    #region JSON Conversion
    /// <summary>
    /// Adds the description, and the message keys as a JSON array, to the base item JSON.
    /// Initialize can then rebuild an equal taunt from it.
    /// </summary>
    public override JSONObject ToJSON() {
        JSONObject json = base.ToJSON();
        json.AddField("description", Description);
        JSONObject messagesJson = new JSONObject(JSONObject.Type.ARRAY);
        foreach(string message in Messages) {
            messagesJson.Add(message);
        }
        json.AddField("messages", messagesJson);
        return json;
    }
    #endregion

    #region Properties
    public string Description { get; set; }
    public string[] Messages {
        get { return m_MessageKeys; }
        set { m_MessageKeys = value; }
    }
    /// <summary>
    /// False when there is no current user. Otherwise the user's own taunt ownership decides.
    /// </summary>
    public bool IsOwned { get { return User.Me != null && User.Me.OwnsTaunt(ItemId); } }

    /// <summary>
    /// A taunt with no messages is not fully initialized. This includes one whose JSON lacked a
    /// messages array.
    /// </summary>
    public override bool FullyInitialized {
        get { return Messages != null && Messages.Length > 0; }
    }
    #endregion

    #region Initialization
    public override void Initialize(JSONObject json, Callback initFinished = null) {
        Description = json.Get("description", string.Empty);

        // A missing messages field becomes an empty array. That gives a zero-length key list
        // rather than null.
        JSONObject messageJson = json.Get("messages", new JSONObject(JSONObject.Type.ARRAY));
        int len = messageJson.list.Count;
        m_MessageKeys = new string[len];
        for(int i = 0; i < len; ++i) {
            m_MessageKeys[i] = messageJson[i].str;
        }

        // The description and message keys are set before the base initialization runs.
        base.Initialize(json, initFinished);
    }
    #endregion

    #region Data Loading
    /// <summary>
    /// If the cached file is missing, only an error is logged and the Loaded state is not set.
    /// </summary>
    public static void Load() {
        string dataFile = AssetCacheManager.GetDataCacheFile(DATA_FILE);
        if(File.Exists(dataFile)) {
            JSONObject listJson = new JSONObject(File.ReadAllText(dataFile), false);

            ReadListJSON(listJson);

            Debug.Log(dataFile + " loaded.");
            AssetCacheManager.SetState(typeof(TauntData), State.Loaded);
        } else {
            Debug.LogError(dataFile + " is missing!");
        }
    }
    #endregion

    #region JSON Loading
    private static void ReadListJSON(JSONObject listJson) {
        // Only the taunts array is used. A file without it yields no items.
        listJson = listJson.Get("taunts", new JSONObject(JSONObject.Type.ARRAY));

        LoadProgress = 0.1f;
        int itemCount = listJson.list.Count;
        int itemIndex = 0;


        // Spreads 0.9 of progress over all entries after a 0.1 start. With 5 taunts, the first
        // step gives 0.1 + 1/5 * 0.9 = 0.28.
        Callback incrementProgress = () => {
            itemIndex++;
            LoadProgress = 0.1f + (float)itemIndex / itemCount * 0.9f;
        };

        foreach(JSONObject itemJson in listJson.list) {
            string itemId = itemJson.Get("itemId", string.Empty);
            // Entries without an itemId are skipped entirely.
            if(string.IsNullOrEmpty(itemId)) continue;

            // An id already in the list is reinitialized in place. Reloading, or a repeated id in
            // the file, therefore updates that entry instead of adding a duplicate.
            int i = GetIndexFromID(itemId);
            if(i < 0) {
                TauntData tauntData = new TauntData();
                tauntData.Initialize(itemJson, incrementProgress);
                Taunts.Add(tauntData);
            } else {
                Taunts[i].Initialize(itemJson, incrementProgress);
            }
        }
    }

    /// <summary>
    /// Returns null for an unknown id. Otherwise it returns a new TauntData rebuilt from the stored
    /// entry's JSON, so changes to the result leave the shared list untouched.
    /// </summary>
    public static TauntData GetTauntFromID(string itemId) {
        int index = GetIndexFromID(itemId);
        if(index == -1) { return null; }

        TauntData ret = new TauntData();
        ret.Initialize(Taunts[index].ToJSON());
        return ret;
    }

    public static int GetIndexFromID(string itemId) {
        // Returns the index of the first taunt with the given id, or -1 if none matches.
        return Taunts.FindIndex((TauntData) => TauntData.ItemId == itemId);
    }
    #endregion

    #region Base Overrides
    public static bool ApplyOverrideJSON(JSONObject overrideJson) {
        // Rejects null, a JSON null and an object without itemId before any search.
        if(overrideJson == null || overrideJson.IsNull || !overrideJson.HasField("itemId")) {
            return false;
        }

        string itemId = overrideJson.Get("itemId", string.Empty);
        for(int i = 0; i < Taunts.Count; ++i) {
            if(itemId != Taunts[i].ItemId) continue;

            // Name and description change only when the override gives a non-empty string.
            if(!string.IsNullOrEmpty(overrideJson.Get("name", string.Empty)))
                Taunts[i].Name = overrideJson.Get("name", Taunts[i].Name);
            if(!string.IsNullOrEmpty(overrideJson.Get("description", string.Empty)))
                Taunts[i].Description = overrideJson.Get("description", Taunts[i].Description);
            // Cost changes only when it is zero or more. A missing cost reads as -1 and is
            // ignored, while a cost of 0 is applied.
            if(overrideJson.Get("cost", -1) >= 0)
                Taunts[i].Cost = overrideJson.Get("cost", Taunts[i].Cost);
            // Premium is applied whenever the field is present, even when it is false.
            if(overrideJson.HasField("premium"))
                Taunts[i].Premium = overrideJson.Get("premium", Taunts[i].Premium);

            // Only the first taunt with a matching id is changed. Returning true makes StoreData
            // list it in the shop.
            return true;
        }

        // False when no loaded taunt has this id.
        return false;
    }
    #endregion
}
#endregion
