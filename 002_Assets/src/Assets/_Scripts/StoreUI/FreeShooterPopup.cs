/*
 * Tells the player they have run out of shooters, naming the equipped one and showing its opened
 * sprite. Initialize picks the title by language, replaces [SHOOTER] in the body with the
 * shooter's name and requests the opened sprite through a callback.
 */
using UnityEngine;

public class FreeShooterPopup : PopupBase
{
    public UI2DSprite ShooterOpenSprite;
    public UILabel BodyText;

    public GameObject Title;
    public GameObject SecondaryTitle;

    public void Initialize()
    {
        Initialize(false);

        if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
        {
            Title.SetActive(true);
            SecondaryTitle.SetActive(false);
        }
        else
        {
            Title.SetActive(false);
            SecondaryTitle.SetActive(true);
        }

        ShooterData data = ShooterData.GetShooterFromID(User.Me.EquippedShooter.ShooterID);
        // Without data for the equipped shooter ID, the body text and sprite are left unchanged.
        if (data == null)
        {
            Debug.LogError("Equipped ShooterData not found!");
        }
        else
        {
            if (BodyText != null)
            {
                string body = Localization.Get("outOfShootersBody");
                if (!string.IsNullOrEmpty(body))
                {
                    body = body.Replace("[SHOOTER]", data.Name);
                    BodyText.text = body;
                }
            }

            data.GetOpenedSprite((sprite) => 
            {
                // Both the returned sprite and the target widget are checked before a new Sprite
                // covering the whole texture is built.
                if(sprite != null && ShooterOpenSprite != null)
                {
                    Texture2D tex = sprite.texture;
                    ShooterOpenSprite.sprite2D = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(tex.width / 2f, tex.height / 2f));
                }
            });
        }
    }

    public void OnOkayPressed()
    {
        base.Close();
    }
}
