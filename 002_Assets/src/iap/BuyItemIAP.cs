/*
 * Base for one store row that sells an in-app purchase pack. Initialize stores the IAPData and
 * fills the name, price and icon. It then names the GameObject for sorting, keeps the start and
 * end callbacks for subclasses, disables buying when billing is unsupported outside the editor and
 * shows at most one banner. Subclasses implement OnBuyPressed. SetUnavailable greys the row and
 * disables its buttons.
 */
using System;
using UnityEngine;

public abstract class BuyItemIAP : CBaseComponent
{
    /// <summary>
    /// NGUI colour markup puts the regular name in grey on the first line and the sale text in
    /// green below it.
    /// </summary>
    protected const string PRICE_OVERRIDE_TEXT = "[d0d0d0]{0}[-]\n[00ff90]{1}[-]";

    public UILabel NameLabel;
    public UILabel CostLabel;
    public UI2DSprite IconSprite;
    public UILabel IAPUnavailable;
    public UIButton PurchaseButton;
    public UIWidget PopularBanner;
    public UIWidget BestValueBanner;
    public UIWidget SaleStrikethrough;
    public UIWidget SaleBanner;
    public UILabel SaleAmountLabel;

    private UI2DSprite m_CellTray;
    public Callback m_OnPurchaseStart;
    public Callback<bool> m_OnPurchaseEnd;

    public abstract void OnBuyPressed();

    public IAPData Data { get; private set; }

    public void Initialize(IAPData iapData, Sprite sprite, Callback onPurchaseStart = null, Callback<bool> onPurchaseEnd = null)
    {
        Data = iapData;

        if (!string.IsNullOrEmpty(iapData.Sale))
        {
            NameLabel.text = string.Format(PRICE_OVERRIDE_TEXT, iapData.Name, iapData.Sale);
            SaleStrikethrough.cachedGameObject.SetActive(true);
        }
        else
        {
            NameLabel.text = iapData.Name;
        }

        // Uses the store's price text when the product is known, and otherwise CostUSD in the
        // current culture's currency format.
        CostLabel.text = iapData.Product == null ? iapData.CostUSD.ToString("C") : iapData.Product.price;
        IconSprite.sprite2D = sprite;

        // Seven-digit zero padding makes name order follow amount order, so 500 becomes "0000500
        // (name)".
        name = iapData.Amount.ToString("D7") + " (" + iapData.Name + ")";

        m_OnPurchaseStart = onPurchaseStart;
        m_OnPurchaseEnd = onPurchaseEnd;

        if (!CyvavelStoreManager.IsBillingSupported && !Application.isEditor)
        {
            CostLabel.GetComponentInParent<UIButton>().isEnabled = false;
        }

        // Only one banner shows: sale beats best value, which beats popular.
        if (!string.IsNullOrEmpty(iapData.Sale))
        {
            SaleBanner.cachedGameObject.SetActive(true);
            try
            {
                string div = iapData.Name.Split(' ')[0];
                string div2 = iapData.Sale.Split(' ')[0];

                uint div_int = uint.Parse(div);
                uint div2_int = uint.Parse(div2);
                // Compares the first words as numbers: Name "100 ..." and Sale "120 ..." give
                // 120/100 - 1 = 0.2, shown as 20 % by P0. A first word that isn't a whole number
                // throws and is logged. The label then stays unchanged, but the sale banner is
                // still shown.
                float ratio = ((float)div2_int / div_int - 1f).Round(0.01f);
                string percent = ratio.ToString("P0");
                SaleAmountLabel.text = Localization.Get("storeFreeBonus").Replace("[PERCENT]", percent);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
        else if (iapData.BestValue)
        {
            BestValueBanner.cachedGameObject.SetActive(true);
        }
        else if (iapData.Popular)
        {
            PopularBanner.cachedGameObject.SetActive(true);
        }
    }

    public void SetUnavailable()
    {
        CostLabel.GetComponentInParent<UIButton>().isEnabled = false;
        m_CellTray = GetComponent<UI2DSprite>();
        if (m_CellTray != null)
        {
            // Dark grey at partial alpha dims the tray behind the row.
            m_CellTray.color = new Color32(50, 50, 50, 175);
        }
        PurchaseButton.isEnabled = false;
        IAPUnavailable.gameObject.SetActive(true);
    }
}
