/// <summary>
/// Posts an item's ItemId to "store.buy". On error it shows a toast built from the exception's code
/// and message. On success it reports true to the optional result callback.
/// </summary>
public class StoreNet
{
	public static void BuyItem(ItemData item, Callback<bool> result)
	{
        JSONObject json = new JSONObject();
		json.AddField("itemId", item.ItemId);
		NetworkManager.WriteHTTP("store.buy", json, (NetworkException exception, JSONObject json2) =>
		    {
		        if (exception != null)
		        {
			        PopupManager.SpawnArceeToast(exception.Code, exception.Message, null, 1.25f);
			        return;
		        }
		        if (result != null)
		            result(exception == null);
		        return;
		    }, null, null);
	}
}
