/*
 * Holds a light user record filled from JSON, with empty or zero defaults for missing fields, and
 * keeps the user's downloaded picture for later calls.
 */
using UnityEngine;

public class ReducedUser
{
    public string UserID;
    public string Name;
    public uint Level;
    public string PictUrl;
    public long LastSeen;
    public long TimeRemaining;

    private Texture2D m_Picture;


    public ReducedUser() { }

    // Setup the data using a json object
    public ReducedUser(JSONObject json)
    {
        UserID = json.Get("oid", string.Empty);
        Name = json.Get("name", string.Empty);
        Level = json.Get("level", 0u);
        PictUrl = json.Get("pict", string.Empty);
        // TimeRemaining is not read here and stays 0.
        LastSeen = json.Get("lastSeen", 0L);

        // With no callback, this only starts the download early, so a later GetPicture call can be
        // answered from m_Picture.
        GetPicture(null);
    }

    // Returns the name and level of the user
    public override string ToString()
    {
        return Name + " (" + UserID + "): lvl " + Level;
    }

    /// <summary>
    /// Gives onLoad the cached texture at once, otherwise the downloaded one, or null when PictUrl
    /// is null or empty; onLoad may be null.
    /// </summary>
    public void GetPicture(Callback<Texture2D> onLoad)
    {
        if (m_Picture != null)
        {
            if (onLoad != null)
            {
                onLoad(m_Picture);
            }
        }
        // Verify that the picture exists
        else if (!string.IsNullOrEmpty(PictUrl))
        {
            AssetCacheManager.DownloadAndCacheImage(PictUrl,
                (Texture2D tex) =>
                {
                    m_Picture = tex;

                    if (onLoad != null)
                    {
                        onLoad(tex);
                    }
                });
        }
        else
        {
            if (onLoad != null)
            {
                onLoad(null);
            }
        }
    }
}
