/*
 * Warns before the player's whole balance of one currency is spent and reports the choice through
 * callbacks. Initialize shows the darble count with the cyvavel label by default, or the premium
 * count with the cubes label for premium cost types, and fills the [CURRENCY] placeholder in the
 * body text.
 */
using UnityEngine;

public class AllInWarningPopup : ShooterCapturePopup
{
    public UILabel BodyLabel;
    public UILabel CostLabel;
    public UILabel CurrencyLabel;

    public GameObject DarbleSprite;
    public GameObject CubeSprite;

    protected Callback confirmCB;
    protected Callback cancelCB;

    public void Initialize(CostType costType, Callback cancelcb = null, Callback confirmcb = null)
    {
        base.Initialize(false);

        uint amount = User.Me.DarbleCount;
        string currency = Localization.Get("cyvavel");
        if (costType == CostType.premium ||
            costType == CostType.minPremium)
        {
            amount = User.Me.PremiumCount;
            currency = Localization.Get("cubes");

            // Only the premium branch swaps the sprites; other cost types leave them as the prefab
            // set them.
            if (DarbleSprite)
            {
                DarbleSprite.SetActive(false);
            }
            if (CubeSprite)
            {
                CubeSprite.SetActive(true);
            }
        }

        if(CostLabel)
        {
            CostLabel.text = amount.ToString();
        }
        if(BodyLabel)
        {
            BodyLabel.text = Localization.Get("allInWarning");
            BodyLabel.text = BodyLabel.text.Replace("[CURRENCY]", currency);
        }
        if(CurrencyLabel)
        {
            CurrencyLabel.text = currency + "?";
        }

        cancelCB = cancelcb;
        confirmCB = confirmcb;
    }

    public void OnConfirmPressed()
    {
        // The popup is closed before the stored callback runs; a null callback is skipped.
        Close();

        if (confirmCB != null)
        {
            confirmCB();
        }
    }

    public void OnCancelPressed()
    {
        Close();

        if (cancelCB != null)
        {
            cancelCB();
        }
    }
}
