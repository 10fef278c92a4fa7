/*
 * Builds one advertising banner from a JSON record and handles taps on it. Initialize copies the
 * record's fields and hides the image unless the ad is enabled. SetSprite then fetches the picture
 * through AssetCacheManager. OnBannerPressed opens TargetURL in the browser when it contains
 * "http"; otherwise ParseSceneName reads it as colon-separated parts naming a scene and,
 * optionally, a shop.
 */
using UnityEngine;

public class AdvertisementBanner : CBaseComponent
{
    public string ID = string.Empty;
    public string ImageURL = string.Empty;
    public string TargetURL = string.Empty;
    public int Rotation;
    public float DisplayTime;
    public float DisplayFrequency;
    public string DisplayLocation = string.Empty;
    public bool Enabled;

    public UI2DSprite Image;
    public TweenPosition TweenPos;

    public void Initialize(JSONObject ad)
    {
        ID = ad.Get("id", "invalid");
        ImageURL = ad.Get("imageUrl", string.Empty);
        TargetURL = ad.Get("targetUrl", string.Empty);
        Rotation = ad.Get("rotation", 0);
        // displayTime arrives in milliseconds, so 5000 becomes 5 seconds, which the manager adds
        // to Time.time.
        DisplayTime = ad.Get("displayTime", 0) / 1000f;
        DisplayFrequency = ad.Get("displayFrequency", 0);
        DisplayLocation = ad.Get("displayLocation", string.Empty);
        Enabled = ad.Get("enabled", false);
        // The GameObject takes the ad id, or "invalid" when the record has none.
        name = ID;
        Image.enabled = Enabled;
        SetSprite();
    }

    private void SetSprite()
    {
        if (Image == null)
        {
            return;
        }
        // The callback may run later. A null texture hides the image, so a failed download shows
        // nothing even for an enabled ad. The pivot is the texture centre.
        AssetCacheManager.DownloadAndCacheImage(ImageURL, (tex) =>
        {
            if (tex != null)
            {
                Image.sprite2D = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(tex.width / 2f, tex.height / 2f));
                Image.enabled = true;
            }
            else
            {
                Image.enabled = false;
            }
        }, null);
    }

    private bool IsTargetURL()
    {
        // Any "http" substring counts, so https links also open externally.
        return TargetURL.Contains("http");
    }

    private void ParseSceneName()
    {
        // "x:Buy:gems" gives Buy as the scene and stores gems under "targetShop" before the scene
        // is checked. Text without a colon leaves scene null and only logs the warning.
        string[] splitTarget = TargetURL.Split(':');
        string scene = null;
        if (splitTarget.Length > 1)
        {
            scene = splitTarget[1];
            if (splitTarget.Length > 2)
            {
                DataStore.Add("targetShop", splitTarget[2]);
            }
        }

        if (!string.IsNullOrEmpty(scene))
        {
            string[] scenes = GetAvailableScenes();
            for (int i = 0; i < scenes.Length; i++)
            {
                if (scene == scenes[i])
                {
                    // Buy opens the shop menu in place when a CBuyMore instance exists, instead of
                    // loading the scene.
                    if (scene == "Buy" && CBuyMore.Instance != null)
                    {
                        CBuyMore.Instance.OpenShopItemMenu(false);
                    }
                    else
                    {
                        Singleton<LevelTransitionManager>.Instance.LoadScene(scene, true, false, null, true, true, true, true);
                    }
                    return;
                }
            }
        }
        // Reached when there is no second part or it matches no listed name; matching is
        // case-sensitive.
        Debug.LogWarning("Invalid scene name!");
    }

    private string[] GetAvailableScenes()
    {
        return new string[] { "Intro", "Loading", "Buy", "Inventory", "LevelSelect", "Lobby", "Pachinko", "PlayField", "Profile", "Registration", "Settings", "Splash", "Training" };
    }

    public void OnBannerPressed()
    {
        if (string.IsNullOrEmpty(TargetURL))
        {
            return;
        }

        if (IsTargetURL())
        {
            Application.OpenURL(TargetURL);
        }
        else
        {
            ParseSceneName();
        }
    }
}
