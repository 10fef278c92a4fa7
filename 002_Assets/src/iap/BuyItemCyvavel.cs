/*
 * Sells a darble pack. Presses are ignored while a purchase is pending; otherwise the start
 * callback fires and CyvavelStoreManager buys the pack. When the store answers, the end callback
 * gets the result. Success then logs the purchase, plays a sound, shows a thank-you dialog and,
 * outside the editor, records revenue and two analytics events. Failure shows a toast.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class BuyItemCyvavel : BuyItemIAP
{
    /// <summary>
    /// The as-cast yields null for any other IAPData type, which stops the callback after the end
    /// notification.
    /// </summary>
    public new CyvavelPack Data { get { return base.Data as CyvavelPack; } }

    private void BuyCyvavel()
    {
        if (m_OnPurchaseStart != null)
        {
            m_OnPurchaseStart.Invoke();
        }
        CyvavelStoreManager.PurchaseDarblePack(Data, (success, error) =>
        {
            if (m_OnPurchaseEnd != null)
            {
                m_OnPurchaseEnd.Invoke(success);
            }

            // The dialog, sound and analytics are skipped when no CBuyMore instance exists or the
            // data is not a CyvavelPack; the end callback has already run by then.
            if (CBuyMore.Instance == null || Data == null)
            {
                return;
            }

            if (success)
            {
                CyvavelStoreManager.LogAdjustIAPEvent(Data, "buyCyvavel");

                SoundManager.PlaySound(SoundManager.Sound.Purchase, 1f, false);
                PopupManager.SpawnDialog(Localization.Get("thankYou").ToUpperInvariant(),
                    Data.Amount + " " + Localization.Get("darblePurchaseSuccess"),
                    new KeyValuePair<string, Callback>("okay", null), null, true, 0, 56);

                if (!Application.isEditor)
                {
                    AnalyticsManager.LogRevenue(Data);
                    AnalyticsManager.LogEvent("DARBLE.GAIN", new Dictionary<string, object>()
                    {
                        { "gain", Data.Amount },
                        { "type", "SALE.DARBLE" }
                    });
                    AnalyticsManager.LogEvent("SALE.DARBLE", new Dictionary<string, object>()
                    {
                        { "itemId", Data.ItemId },
                        { "productId", Data.Product == null ? "NULL" : Data.Product.productId },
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
        // One purchase at a time: presses during a pending purchase are dropped without feedback.
        if (CyvavelStoreManager.IsPurchasePending)
        {
            return;
        }
        BuyCyvavel();
    }
}
