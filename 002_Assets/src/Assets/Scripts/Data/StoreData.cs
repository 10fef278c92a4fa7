/*
 * Loads the store catalog from a cached JSON file into static lists: premium (cube) packs, cyvavel
 * in-app purchase packs, and shop taunt and gacha ids. IAPData parses each pack's store ids, price
 * and flags, and later receives its store product through SetProduct. CubePack and CyvavelPack add
 * their own consumable prefix when serialized. StoreData.Load reads the file, and ReadListJSON
 * clears and refills all four lists while advancing LoadProgress, starting the product-data
 * request once both pack lists are rebuilt. A taunt is listed only if its override matches an
 * already-loaded TauntData entry, so taunts must be loaded first for any to appear.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

#region IAP Data Structures
public abstract class IAPData : ItemData {

    /// <summary>
    /// Starts from the base item JSON, drops version and dataUrl, then adds the store fields.
    /// Popular, bestValue and sale are written only when set, which matches the defaults Initialize
    /// uses when they are absent.
    /// </summary>
    public override JSONObject ToJSON() {
        JSONObject json = base.ToJSON();
        json.RemoveField("version");
        json.RemoveField("dataUrl");

        json.AddField("appleId", AppleId);
        json.AddField("googleId", GoogleId);
        json.AddField("product", (Product != null) ? Product.ToString() : "No Product Data");
        json.AddField("costUSD", CostUSD);
        if(Popular) json.AddField("popular", true);
        if(BestValue) json.AddField("bestValue", true);
        if(!string.IsNullOrEmpty(Sale)) json.AddField("sale", Sale);

        return json;
    }

    #region Properties
    /// <summary>
    /// A pack counts as fully initialized only once SetProduct has supplied a non-null product.
    /// Parsing its JSON alone is not enough.
    /// </summary>
    public override bool FullyInitialized {
        get { return Product != null; }
    }

    public IAPProduct Product { get; private set; }
    public uint Amount { get; private set; }
    public float CostUSD { get; private set; }
    public string AppleId { get; private set; }
    public string GoogleId { get; private set; }
    public bool Popular { get; private set; }
    public bool BestValue { get; private set; }
    public string Sale { get; private set; }
    #endregion

    #region Constructors
    protected IAPData(): base() { }
    #endregion

    #region Initialization
    public override void Initialize(JSONObject json, Callback initFinished = null) {
        // The callback is withheld from the base call and invoked at the end. It therefore fires
        // once per pack, and only after all the IAP fields below are set.
        base.Initialize(json, null);
        
        if(json == null) json = new JSONObject();
        AppleId = json.Get("appleId", string.Empty);
        GoogleId = json.Get("googleId", string.Empty);
        CostUSD = json.Get("costUSD", 0.0f);
        Popular = json.Get("popular", false);
        BestValue = json.Get("bestValue", false);
        // Sale stays null when the field is absent, which keeps "no sale" distinct from an empty
        // sale string.
        Sale = json.HasField("sale") ? json.Get("sale", string.Empty) : null;

        // Amount is the text after the first colon of the consumable value: "cubes:500" gives 500.
        // A missing field uses "amount:1", giving 1. A value without a colon, or with a
        // non-numeric part after it, throws.
        Amount = uint.Parse(json.Get("consumable", "amount:1").Split(':')[1]);

        if(initFinished != null) initFinished();
    }

    public void SetProduct(IAPProduct product) {
        // The product is stored even when its productId matches neither the Apple id nor the
        // Google id. The mismatch only produces a warning.
        if(product.productId != AppleId && product.productId != GoogleId)
            Debug.LogWarning("IAPData.SetProduct() -> Attempted to set product on a IAP pack with a mismatched sku!\n" +
                "\tAppleId = " + AppleId + "\n\tGoogleId = " + GoogleId + "\n\tProductId = " + product.productId);
        Product = product;
    }
    #endregion
}
    #endregion

    #region Cube Pack Information
public class CubePack : IAPData {
    #region Static Methods
    /// <summary>
    /// Returns the first cube pack whose ItemId equals id, or null if none matches.
    /// </summary>
    public static CubePack FindFromId(string id) {
        return StoreData.CubePacks.Find((pack) => { return id == pack.ItemId; });
    }
    #endregion

    #region JSON Conversion
    public override JSONObject ToJSON() {
        JSONObject json = base.ToJSON();
        // Writes the amount back under the cubes prefix. Initialize reads only the part after the
        // colon, so the prefix does not affect parsing.
        json.AddField("consumable", "cubes:" + Amount);
        return json;
    }
    #endregion

    #region Constructors
    public CubePack(): base() { }
    #endregion
    }
    #endregion

    #region Cyvavel Pack Information
public class CyvavelPack : IAPData {
    #region Static Methods
    public static CyvavelPack FindFromId(string id) {
        return StoreData.DarblePacks.Find((pack) => { return id == pack.ItemId; });
    }
    #endregion

    #region JSON Conversion
    public override JSONObject ToJSON() {
        JSONObject json = base.ToJSON();
        // Uses the cyvavel prefix. Only the number after the colon is read back.
        json.AddField("consumable", "cyvavel:" + Amount);
        return json;
    }
    #endregion

    #region Constructors
    public CyvavelPack(): base() { }
    #endregion
    }
    #endregion

public static class StoreData {
    #region Constants
    private static readonly string DATA_FILE = "store.json";
    #endregion

    #region Static Variables
    private static int TimesReconnected = 0;
    #endregion
    #region Static Properties
    /// <summary>
    /// Moves from 0.1 up to 1 while ReadListJSON runs, and keeps its last value afterwards.
    /// </summary>
    public static float LoadProgress { get; private set; }
    #endregion

    #region Static Variables
    public static readonly List<CubePack> CubePacks = new List<CubePack>();
    public static readonly List<CyvavelPack> DarblePacks = new List<CyvavelPack>();

    public static readonly List<string> ShopTaunts = new List<string>();
    public static readonly List<string> ShopGachas = new List<string>();
    #endregion

    #region Getters
    /// <summary>
    /// Collects only the Google ids of the cube packs, in list order. GetDarblePackSKUs does the
    /// same for the cyvavel packs.
    /// </summary>
    public static string[] GetCubePackSKUs() {
        List<string> ret = new List<string>();
        foreach(CubePack pack in CubePacks) {
            ret.Add(pack.GoogleId);
        }
        return ret.ToArray();
    }

    public static string[] GetDarblePackSKUs() {
        List<string> ret = new List<string>();
        foreach(CyvavelPack pack in DarblePacks) {
            ret.Add(pack.GoogleId);
        }
        return ret.ToArray();
    }
    #endregion

    #region Data Loading
    /// <summary>
    /// If the cached file is missing, only an error is logged. The lists keep their previous
    /// contents and the Loaded state is not set.
    /// </summary>
    public static void Load() {
        string dataFile = AssetCacheManager.GetDataCacheFile(DATA_FILE);
        if(File.Exists(dataFile)) {
		    JSONObject shopJson = new JSONObject(File.ReadAllText(dataFile), false);

            ReadListJSON(shopJson);

            Debug.Log(dataFile + " loaded.");
            AssetCacheManager.SetState(typeof(StoreData), State.Loaded);
        } else {
            Debug.LogError(dataFile + " is missing!");
        }
    }
    #endregion

    #region JSON Loading
    private static void ReadListJSON(JSONObject listJson) {
        LoadProgress = 0.1f;

        JSONObject cubePacksJson = listJson.Get("premium", new JSONObject(JSONObject.Type.ARRAY));
        JSONObject cyvavelPacksJson = listJson.Get("cyvavel", new JSONObject(JSONObject.Type.ARRAY));
        JSONObject shopTauntsJson = listJson.Get("taunts", new JSONObject(JSONObject.Type.ARRAY));
        JSONObject shopGachasJson = listJson.Get("gachas", new JSONObject(JSONObject.Type.ARRAY));
        // Each taunt and each gacha counts as one step. Each pack counts as one step through its
        // Initialize callback.
        int itemCount = cubePacksJson.Count + cyvavelPacksJson.Count + shopTauntsJson.Count + shopGachasJson.Count;
        int itemIndex = 0;

        // Progress starts at 0.1 and spreads the remaining 0.9 evenly over all items. With 4
        // items, the second step gives 0.1 + 2/4 * 0.9 = 0.55. It is called only inside the loops
        // below, so itemCount is at least 1 whenever it divides.
        Callback incrementProgress = () => {
            itemIndex++;
            LoadProgress = 0.1f + (float)itemIndex / itemCount * 0.9f;
        };

        // Parse in premium packs
        CubePacks.Clear();
        // Each pack is initialized before it is added. Both pack lists are complete before the
        // product-data request that follows the cyvavel loop.
        foreach(JSONObject packJson in cubePacksJson.list) {
            CubePack cubePack = new CubePack();
            cubePack.Initialize(packJson, incrementProgress);
            CubePacks.Add(cubePack);
        }

        // Parse in cyvavel packs
        DarblePacks.Clear();
        foreach(JSONObject packJson in cyvavelPacksJson.list) {
            CyvavelPack cyvavelPack = new CyvavelPack();
            cyvavelPack.Initialize(packJson, incrementProgress);
            DarblePacks.Add(cyvavelPack);
        }

        // start requesting IAP data
        CyvavelStoreManager.RequestProductData();

        // Parse in taunts
        ShopTaunts.Clear();
        foreach(JSONObject tauntJson in shopTauntsJson.list) {
            incrementProgress();
            // Progress advances for every taunt entry, but an id is listed only when
            // ApplyOverrideJSON matched a loaded taunt. That check already confirmed itemId
            // exists, so the indexer below finds it.
            if(TauntData.ApplyOverrideJSON(tauntJson)) {
                ShopTaunts.Add(tauntJson["itemId"].str);
            }
        }

        // Parse in gachas
        ShopGachas.Clear();
        foreach(JSONObject gachaJson in shopGachasJson.list) {
            incrementProgress();
            // Gachas follow the same pattern: an id is listed only when GachaData accepts the
            // override.
            if(GachaData.ApplyOverrideJSON(gachaJson)) {
                ShopGachas.Add(gachaJson["itemId"].str);
            }
        }
    }
    #endregion
}
