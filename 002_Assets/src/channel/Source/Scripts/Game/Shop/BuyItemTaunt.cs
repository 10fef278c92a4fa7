/*
 * Displays one taunt pack in the buy-taunts menu and unlocks it through an HTTP request.
 * vInitialize grows the entry to fit its messages, clones a message row per entry from
 * MessagePrefab, then destroys the prefab, so it can run only once per instance. Owned packs are
 * greyed out and show an owned message in place of the buy button. As with shooters, a static
 * pending flag shared by every taunt item drops buy presses while an unlock is in flight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Button for buttons in the buy taunts menu
/// </summary>
public class BuyItemTaunt : CBaseComponent
{
    /************************
    * Mostly Public Members *
    ************************/
    public const float TAUNT_SPACING_Y = 15f;

    public UIWidget EntryWidget;

    public UILabel NameLabel;
    public UILabel NameShadow;
    public UILabel CostLabel;
    public UI2DSprite CostSprite;

    public UIGrid TauntGridItems;

    public GameObject BestTag;
    public GameObject BuyButton;
    public GameObject OwnedMessage;
    public GameObject CyvavelSprite;
    public GameObject CubesSprite;
    public GameObject NormalBorder;
    public GameObject OwnedBorder;
    public GameObject MessagePrefab;

    private int m_TauntWidgetHeight;

    private TauntData m_TauntData;

    /// <param name="tauntData">Data needed to initialize the button</param>
    public void vInitialize(TauntData tauntData)
    {
        // Row height is read here because the prefab is destroyed later in this method.
        m_TauntWidgetHeight = MessagePrefab.GetComponent<UIWidget>().height;

        m_TauntData = tauntData;

        NameLabel.text = NameShadow.text = m_TauntData.Name.ToUpperInvariant();
        CostLabel.text = m_TauntData.Cost.ToString();

        // Zero-padded to 7 digits so that names sort as strings in price order; cost 250 gives
        // "0000250 (id)".
        gameObject.name = m_TauntData.Cost.ToString("D7") + " (" + m_TauntData.ItemId + ")";

        // Rows must be cloned before the prefab is deactivated and destroyed below; the grid is
        // then asked to lay them out.
        InitializeMessages();
        MessagePrefab.SetActive(false);
        Destroy(MessagePrefab);
        MessagePrefab = null;
        TauntGridItems.repositionNow = true;

        if (m_TauntData.Premium)
        {
            SetPremium();
        }
    }

    /// <summary>
    /// Cancels purchases of ItemTaunts. MUST BE CALLED ON RETURN TO MENU
    /// </summary>
    public static void CancelPurchase()
    {
        ms_PurchasePending = false;
    }

    /// <summary>
    /// A missing TauntData counts as not owned, with cost 0.
    /// </summary>
    public bool IsOwned { get { return m_TauntData != null && m_TauntData.IsOwned == true; } }
    public uint Cost { get { return m_TauntData == null ? 0u : m_TauntData.Cost; } }

    //*********************
    //* Private Functions *
    //*********************
    private void InitializeMessages()
    {
        int messageCount = m_TauntData.Messages.Length;
        // Messages sit two per row, so the height grows by the row count rounded up; 5 messages
        // add 3 row heights.
        EntryWidget.height += (int)Mathf.Ceil(messageCount / 2.0f) * m_TauntWidgetHeight;

        for (int i = 0; i < m_TauntData.Messages.Length; i++)
        {
            GameObject messageEntry = NGUITools.AddChild(TauntGridItems.gameObject, MessagePrefab);
            UILabel messageLabel = messageEntry.GetComponentInChildren<UILabel>();
            if (messageLabel != null)
            {
                messageLabel.text = Localization.Get(m_TauntData.Messages[i]);
            }
        }
        if (m_TauntData.IsOwned)
        {
            HandleUnlocked();
        }
    }

    private void SetPremium()
    {
        CyvavelSprite.SetActive(false);
        CubesSprite.SetActive(true);
    }

    private void HandleUnlocked()
    {
        EntryWidget.color = new Color32(125, 125, 125, 255);
        // Greys every cloned message row, so it must run after the rows are added.
        for (int i = 0; i < TauntGridItems.transform.childCount; i++)
        {
            TauntGridItems.GetChild(i).GetComponent<UIWidget>().color = new Color32(175, 175, 175, 255);
        }

        BestTag.SetActive(false);
        CostSprite.gameObject.SetActive(false);
        CostLabel.gameObject.SetActive(false);
        BuyButton.SetActive(false);
        OwnedMessage.SetActive(true);

        NormalBorder.SetActive(false);
        OwnedBorder.SetActive(true);
    }

    //And now...the actual purchase part
    private static bool ms_PurchasePending = false;
    private void UnlockTaunt()
    {
        ms_PurchasePending = true;
        JSONObject unlockData = new JSONObject();
        unlockData.AddField("tauntId", m_TauntData.ItemId);

        NetworkManager.WriteHTTP("taunt.unlock", unlockData, (NetworkException exception, JSONObject json) =>
        {
            // The flag is cleared on every reply, before the destroyed-menu check, so a failure
            // does not block later presses.
            ms_PurchasePending = false;
            if (CBuyMore.Instance == null || m_TauntData == null)
            {
                return;
            }

            // A network error only shows a toast; the item stays purchasable.
            if (exception != null)
            {
                PopupManager.SpawnToast("purchaseFailed", "tauntNotGrabbedFromServer", null, 1.25f);
                return;
            }

            SoundManager.PlaySound(SoundManager.Sound.Purchase);

            PopupManager.SpawnDialog(Localization.Get("thankYou").ToUpperInvariant(), m_TauntData.Name + " " + Localization.Get("tauntPurchaseSuccess"), new KeyValuePair<string, Callback>("okay", null), null, true, 0, 56);

            // Switches the entry to its owned look after the thank-you dialog, then logs the same
            // two analytics events as a shooter sale.
            HandleUnlocked();

            AnalyticsManager.LogEvent(m_TauntData.Premium ? "CUBE.LOSE" : "DARBLE.LOSE", new Dictionary<string, object>() { { "lose", m_TauntData.Cost }, { "type", "SALE.TAUNT" } });
            AnalyticsManager.LogEvent("SALE.TAUNT", new Dictionary<string, object>() { { "itemId", m_TauntData.ItemId }, { "price", m_TauntData.Cost }, { "premium", m_TauntData.Premium } });
        });
    }

    public void OnBuyPressed()
    {
        if (ms_PurchasePending)
        {
            return;
        }

        string cantAfford = Localization.Get("cantAfford");
        string currency = "Cyvavel";

        if (!m_TauntData.Premium)
        {
            // A cost equal to the balance is allowed. Otherwise the localized template is filled
            // with the cost and the current balance, and its button opens the currency shop and
            // then returns to the taunt list.
            if (m_TauntData.Cost > User.Me.DarbleCount)
            {
                cantAfford = cantAfford.Replace("[ITEM]", "Taunt Pack");
                cantAfford = cantAfford.Replace("[COST]", m_TauntData.Cost.ToString());
                cantAfford = cantAfford.Replace("[CURRENCY]", currency);
                cantAfford = cantAfford.Replace("[COMMA]", ",");
                cantAfford = cantAfford.Replace("[AMOUNT]", User.Me.DarbleCount.ToString());
                PopupManager.SpawnDialog("getMore", cantAfford, new KeyValuePair<string, Callback>("buyCyvavel", () =>
                {
                    CBuyMore.Instance.ForceOpenCyvavel();
                    CBuyMore.Instance.ForceBackToTaunts();
                }), null, true, 20, 52);
            }
            else
            {
                UnlockTaunt();
            }
        }
        else
        {
            // Premium packs are checked against the cube balance and offer the cube shop instead.
            if (m_TauntData.Cost > User.Me.PremiumCount)
            {
                currency = "Cubes";
                cantAfford = cantAfford.Replace("[ITEM]", "Taunt Pack");
                cantAfford = cantAfford.Replace("[COST]", m_TauntData.Cost.ToString());
                cantAfford = cantAfford.Replace("[CURRENCY]", currency);
                cantAfford = cantAfford.Replace("[COMMA]", ",");
                cantAfford = cantAfford.Replace("[AMOUNT]", User.Me.PremiumCount.ToString());
                PopupManager.SpawnDialog("getMore", cantAfford, new KeyValuePair<string, Callback>("buyCubes", () =>
                {
                    CBuyMore.Instance.ForceOpenCubes();
                    CBuyMore.Instance.ForceBackToTaunts();
                }), null, true, 0, 52);
            }
            else
            {
                UnlockTaunt();
            }
        }
    }
}
