/*
 * Holds the identity fields items share (id, localizable name key, version, minimum app version),
 * read from JSON and written back to it, plus a purchasable variant that adds cost, a premium flag
 * and a level requirement. ItemData.Initialize fires initFinished after setting its own fields, so
 * overrides that call it last hand the callback on once their fields are set.
 */
using Ionic.Zip;
using UnityEngine;
using BestHTTP;

public abstract class ItemData
{
    private string m_NameKey = string.Empty;

    public virtual bool FullyInitialized { get { return !string.IsNullOrEmpty(DataPath); } }

	/// <summary>
	/// Not stored on the object: the path is looked up by type and ItemId in AssetCacheManager, so
	/// changing ItemId changes which path is read.
	/// </summary>
	public string DataPath { get { return AssetCacheManager.GetDataPath(GetType(), ItemId); } protected set { AssetCacheManager.SetDataPath(GetType(), ItemId, value); } }
	public string ItemId { get; set; }
	public string Name { get { return Localization.Get(m_NameKey); } set { m_NameKey = value; } }
	public string NameKey { get { return m_NameKey; } }
	public string UnlocalizedName { get { return m_NameKey; } }
    public uint VersionId { get; set; }
	public VersionNumber MinVersion { get; set; }

	protected ItemData() {	}

	public virtual JSONObject ToJSON()
	{
		JSONObject json = new JSONObject();
		json.AddField("itemId", ItemId);
		json.AddField("name", UnlocalizedName);
		json.AddField("version", VersionId);
		json.AddField("minVersion", MinVersion.ToString());
		return json;
	}
	public override string ToString() { return ToJSON().ToString(false); }

	public virtual void Initialize(JSONObject json, Callback initFinished = null)
	{
		ItemId = json.Get("itemId", "invalid" + GetType());
		Name = Localization.Get(json.Get("name", "invalidName"));
		// Name's setter has just stored the localized text as the key; this assignment replaces it
		// with the raw "name" value, which NameKey and ToJSON then use.
		m_NameKey = json.Get("name", "invalidName");
        VersionId = json.Get("version", 1u);
		MinVersion = new VersionNumber(json.Get("minVersion", "0.0.0"));
        if (initFinished != null)
        {
            initFinished();
        }
	}
}

public abstract class PurchasableItemData : ItemData
{
    public bool Premium { get; set; }
    public uint Cost { get; set; }
    public uint LevelReq { get; set; }

    /// <summary>
    /// False when there is no current user; the 999 default for LevelReq keeps items that omit it
    /// locked below level 999.
    /// </summary>
    public virtual bool IsUnlocked { get { return User.Me != null && User.Me.Level >= LevelReq; } }

    protected PurchasableItemData()
    {
    }

    public override JSONObject ToJSON()
    {
        JSONObject json = base.ToJSON();
        json.AddField("premium", Premium);
        json.AddField("cost", Cost);
        json.AddField("levelReq", LevelReq);
        return json;
    }
    public override void Initialize(JSONObject json, Callback initFinished = null)
    {
        Premium = json.Get("premium", false);
        Cost = json.Get("cost", 0u);
        LevelReq = json.Get("levelReq", (uint)999);
        // Base runs last so initFinished fires after the purchase fields are set.
        base.Initialize(json, initFinished);
    }
}
