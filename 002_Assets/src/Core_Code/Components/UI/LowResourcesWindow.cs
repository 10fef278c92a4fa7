/*
 * Low-resource popup spawned from a prefab. The static Show loads and instantiates the prefab,
 * sets the redirect item, fills the text and image, and fades in. The Buy button stores the
 * redirect as "targetShop" and loads the Buy scene. Close fades out and then destroys the window.
 */
using UnityEngine;

public class LowResourcesWindow : CBaseComponent
{
    public TweenAlpha AlphaTween;
    public UI2DSprite Image;
    public Sprite DarblesImage;
    public UILabel Title;
    public UILabel TitleSecondary;

    public string ShopRedirect = "Cyvavel";

    public static void ShowLowDarbles()
    {
        Show("Cyvavel");
    }

    public void Awake()
    {
        // English shows Title and hides TitleSecondary. Any other language, or a missing Title,
        // shows TitleSecondary instead.
        if (Title && Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
        {
            if (TitleSecondary)
                TitleSecondary.gameObject.SetActive(false);
            Title.gameObject.gameObject.SetActive(true);
        }
        else if (TitleSecondary)
        {
            if (Title)
                Title.gameObject.SetActive(false);
            TitleSecondary.gameObject.SetActive(true);
        }
    }

    private static void Show(string itemtype)
    {
        Object resource = Resources.Load("Prefabs/GUI/LowResourcesWindow");
        if (resource == null)
            return;

        GameObject obj = (GameObject)Object.Instantiate(resource);
        LowResourcesWindow window = obj.GetComponent<LowResourcesWindow>();

        // A prefab without this component is destroyed rather than left in the scene half set up.
        if (window == null)
        {
            Destroy(obj);
            return;
        }

        window.ShopRedirect = itemtype;
        window.SetUpItemType();

        window.AlphaTween.PlayForward();
    }

    private void SetUpItemType()
    {
        switch (ShopRedirect)
        {
            default:
                break;
        }

        Image.sprite2D = DarblesImage;

        // The "[ITEM]" placeholder in the localized text is replaced with the redirect name, for
        // example "Cyvavel", in both labels.
        Title.text = Localization.Get("lowOnResource").Replace("[ITEM]", ShopRedirect);
        TitleSecondary.text = Localization.Get("lowOnResource").Replace("[ITEM]", ShopRedirect);

        // The widget is sized to the sprite's pixel rectangle so the image is not stretched.
        Image.width = (int)Image.sprite2D.rect.width;
        Image.height = (int)Image.sprite2D.rect.height;
    }

    public void OnBuyPressed()
    {
        DataStore.Add("targetShop", ShopRedirect);
        LevelTransitionManager.Instance.LoadScene("Buy");
    }

    public void Close()
    {
        // The finish handler is set before reversing, so the destroy runs once the fade-out
        // completes.
        AlphaTween.SetOnFinished(() => { Destroy(gameObject); });
        AlphaTween.PlayReverse();
    }
}
