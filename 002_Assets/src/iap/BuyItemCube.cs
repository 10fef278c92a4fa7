/*
 * Sells a pack of cubes. OnBuyPressed ignores presses while CyvavelStoreManager reports a pending
 * purchase. Otherwise BuyCubes fires the start callback, asks the store manager to buy the pack,
 * and fires the end callback with the result when it answers. Success logs the purchase, plays a
 * sound, thanks the player with the pack size and, outside the editor, records revenue and two
 * analytics events. Failure shows a toast with the error.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class BuyItemCube : BuyItemIAP
{
    /// <summary>
    /// Hides the base property. When the stored IAPData is not a CubePack, this returns null and
    /// the purchase callback stops right after the end callback.
    /// </summary>
    public new CubePack Data { get { return base.Data as CubePack; } }

    private void BuyCubes()
    {
        if (m_OnPurchaseStart != null)
        {
            m_OnPurchaseStart.Invoke();
        }
        CyvavelStoreManager.PurchaseCubePack(Data, (success, error) =>
        {
            // Runs before any other check, so listeners learn the result even when Data is null.
            if (m_OnPurchaseEnd != null)
            {
                m_OnPurchaseEnd.Invoke(success);
            }
            if (Data == null)
            {
                return;
            }

            if (success)
            {
                CyvavelStoreManager.LogAdjustIAPEvent(Data, "buyCubes");

                SoundManager.PlaySound(SoundManager.Sound.Purchase, 1f, false);
                PopupManager.SpawnDialog(Localization.Get("thankYou").ToUpperInvariant(),
                    Data.Amount + " " + Localization.Get("cubePurchaseSuccess"),
                    new KeyValuePair<string, Callback>("okay", null), null, true, 0, 56);

                if (!Application.isEditor)
                {
                    AnalyticsManager.LogRevenue(Data);
                    AnalyticsManager.LogEvent("CUBE.GAIN", new Dictionary<string, object>()
                    {
                        { "gain", Data.Amount },
                        { "type", "SALE.CUBE" }
                    });
                    AnalyticsManager.LogEvent("SALE.CUBE", new Dictionary<string, object>()
                    {
                        { "itemId", Data.ItemId },
                        { "productId", Data == null ? "NULL" : Data.Product.productId },
                        { "price", Data.Product.price }
                    });
                }
            }
            else
            {
                PopupManager.SpawnToast("purchaseFailed", error, null, 1.25f);
            }
        });
    }

    public override void OnBuyPressed()
    {
        if (CyvavelStoreManager.IsPurchasePending)
        {
            return;
        }
        BuyCubes();
    }
}
