/*
 * Fills a player icon's name and picture from a player record, an image URL or a ready texture.
 * Downloads apply to the UITexture on this object when they arrive.
 */
using Data;
using UnityEngine;

public class PlayerGameIcon : CBaseComponent
{
    public UILabel label;
    public Game game;

    public void SetPlayer(Data.Player player)
    {
        // With a null player or an empty URL, the icon is left unchanged.
        if (player == null) { return; }

        label.text = player.name;
        AssetCacheManager.DownloadAndCacheImage(player.pict, (pict) => { GetCachedComponent<UITexture>().mainTexture = pict; });
    }

    public void SetPlayer(string picUrl)
    {
        if (string.IsNullOrEmpty(picUrl)) 
            return;
        AssetCacheManager.DownloadAndCacheImage(picUrl, (pict) => { GetCachedComponent<UITexture>().mainTexture = pict; });
    }

    public void SetPlayer(Texture picUrl)
    {
        GetCachedComponent<UITexture>().mainTexture = picUrl;
    }
}
