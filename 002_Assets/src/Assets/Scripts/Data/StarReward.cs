/// <summary>
/// Describes one reward, read from a JSON object with defaults for missing fields and written back
/// by toJSON. The enum adds Nil as another name for None and Cubez as another name for Premium, and
/// each pair shares one numeric value.
/// </summary>
public class StarReward {
    public enum RewardType {
        None = -1,
        Nil = None,
        Cyvavel = 0,
        Premium = 1, Cubez = Premium,
        Shooter = 2,
        Gacha = 3,
    };

    public StarReward.RewardType rewardType;
    public int quantity;
    public string itemID;
    public string feature;
    public string actionInfo;

    #region Constructors & Unwrapper

    public StarReward(JSONObject jo) {
        // Missing fields fall back to a Cyvavel reward with quantity 0, no item id, feature "star"
        // and empty action info.
        rewardType = jo.GetEnum<RewardType>("rewardType", RewardType.Cyvavel);
        quantity = jo.Get("quantity", 0);
        itemID = jo.Get("itemId", string.Empty);
        feature = jo.Get("feature", "star");
        actionInfo = jo.Get("actionInfo", string.Empty);
    }

    public JSONObject toJSON() {
        JSONObject j = new JSONObject();
        // Nil and None share one value, as do Cubez and Premium. ToString on those values may
        // therefore produce either name of the pair, not a fixed one.
        j.AddField("rewardType", rewardType.ToString());
        // A quantity of 0 or less and an empty item id are left out of the JSON. Reading it back
        // through the constructor yields 0 and an empty string for them.
        if(quantity > 0) {
            j.AddField("quantity", quantity);
        }
        if(!string.IsNullOrEmpty(itemID)) {
            j.AddField("itemId", itemID);
        }
        j.AddField("feature", feature);
        j.AddField("actionInfo", actionInfo);

        return j;
    }
    #endregion
}
