/*
 * Displays one shooter in the buy-more shop and runs its purchase. vInitialize fills labels, stat
 * bars and icons from a ShooterData, then applies the locked or unlocked look through
 * OnFakePurchasesToggled. SetAvailable and SetUnavailable toggle the lock visuals, buttons and
 * cost text. OnBuyPressed gates a purchase behind an optional forced-shooter rule and a balance
 * check, then BuyShooter calls StoreNet and updates the count label and analytics. A static
 * pending flag is shared by every instance, so one purchase in flight blocks buy presses on all
 * shooter items until it is cleared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Component that shows an item on the buy more shooter screen, and facilitates buying said item
/// </summary>
public class BuyItemShooter : CBaseComponent
{
    public UILabel NameLabel;                   //List Display | Left Panel
    public UILabel DescLabel;                  //String display
    public UILabel CostLabel;                  //Cyvavel cost
    public UILabel CountLabel;                 //Number amount
    public UILabel SpecialLabel;               //String display

    public UI2DSprite CountSprite;
    public UI2DSprite IconSprite;

    public UIButton BuyButton;

    public UI2DSprite Highlight;               //display for highlighted selected item
    public GameObject CyvavelSprite;
    public GameObject CubesSprite;

    public GameObject LockedSprite;
    public GameObject LockedOverlay;

    public UIGrid StarContainer;
    public GameObject StarPrefab;

    public UILabel StarCountLabel;

    [Space(10)]
    public UILabel MassLabel;                   //Header for mass bar

    public UILabel ChargeLabel;                 //Header for charge bar

    public UILabel SpeedLabel;                  //Header for speed bar
    public UILabel SuperLabel;

    public UI2DSprite[] MassSprites;

    public UI2DSprite[] ChargeSprites;          //Tiling bar for charges

    public UI2DSprite[] SpeedSprites;           //Tiling bar for Speed

    public UI2DSprite LoadingSprite;

    public UIButton InfoButton;

    [Space(15)]
    public UITexture AltSpriteIcon;             //Used for alternate shop icons
    public UIWidget FaceShooterWidget;

    /******************
    * Public Members *
    ******************/

    // Used to make a shooter buy then perform an additional action
    // For example the shooter editor
    [HideInInspector]
    public Callback<bool> AdditionalBuyCB = null;

    public bool ItemInitialized { get; private set; }
    public ShooterData Shooter { get; private set; }

    // private members

    //Colors for UI
    readonly Color32 ChargesOnColor = new Color32(133, 255, 188, 255);
    readonly Color32 MassOnColor = new Color32(133, 200, 255, 255);
    readonly Color32 SpeedOnColor = new Color32(135, 133, 255, 255);
    /// <summary>
    /// Grey given to every stat bar cell at or beyond the shooter's value, so lit cells show the
    /// stat and grey ones show the remaining range.
    /// </summary>
    readonly Color32 SpeedChargeMassOffColor = new Color32(114, 114, 114, 255);

    /// <summary>
    /// Tinted sprite on this same object, looked up lazily by SetAvailable or SetUnavailable: white
    /// when available, grey when locked.
    /// </summary>
    private UI2DSprite m_CellTex;

    /// <summary>
    /// Subscribes for the object's lifetime; OnDestroy removes the handler so the static event does
    /// not keep calling a destroyed item.
    /// </summary>
    void Awake()
    {
        LogManager.onFakePurchasesToggled += OnFakePurchasesToggled;
    }

    void OnDestroy()
    {
        LogManager.onFakePurchasesToggled -= OnFakePurchasesToggled;
    }

    /// <param name="shooterData">Which shooter this button displays</param>
    public void vInitialize(ShooterData shooterData)
    {
        // The owned-count badge starts hidden; SetCount below shows it again only if the user owns
        // at least one.
        CountSprite.alpha = 0f;

        string special = string.Empty;
        // Index is bounds-checked, so a negative or too-large SpecialIndex leaves the text empty
        // and falls through to the fixed fallback below.
        if ((shooterData.SpecialIndex >= 0) && (shooterData.SpecialIndex < Special.SpecialList.Count))
        {
            special = Special.SpecialList[shooterData.SpecialIndex].Name;
        }

        if (string.IsNullOrEmpty(special))
        {
            special = "INSTABOOM";
        }

        Shooter = shooterData;
        // Only fully initialized shooters check their assets now; flag shooters hide the loading
        // sprite, and all others keep it fully visible.
        if (Shooter.FullyInitialized)
        {
            CheckAssets(null);
        }
        else if (Shooter.IsFlag)
        {
            LoadingSprite.alpha = 0f;
        }
        else
        {
            LoadingSprite.alpha = 1f;
        }

        if (NameLabel != null)
        {
            NameLabel.text = Shooter.Name;
        }

        if (CostLabel != null)
        {
            CostLabel.text = Shooter.Cost.ToString();
        }

        if (SpecialLabel != null)
        {
            SpecialLabel.text = special;
        }

        if (FaceShooterWidget != null)
        {
            FaceShooterWidget.alpha = Shooter.IsFace ? 1f : 0f;
        }

        // Name sorts as a string: unlocked shooters get prefix 0 and their cost, locked ones
        // prefix 1 and their level requirement, zero-padded to 8 digits. For example, cost 150
        // gives "0 00000150 (id)" and level 12 gives "1 00000012 (id)", so unlocked items come
        // first, in price order.
        gameObject.name = (shooterData.IsUnlocked ? "0" : "1") + " " + (shooterData.IsUnlocked ? shooterData.Cost : shooterData.LevelReq).ToString("D8") + " (" + shooterData.ItemId + ")";

        if (SuperLabel != null)
        {
            SuperLabel.text = Localization.Get("superHeader") + ":";
        }

        if (MassLabel != null)
        {
            MassLabel.text = Localization.Get("mass") + ":";
        }

        if (ChargeLabel != null)
        {
            ChargeLabel.text = Localization.Get("charges") + ":";
        }

        if (SpeedLabel != null)
        {
            SpeedLabel.text = Localization.Get("speed") + ":";
        }

        // Display values are truncated to whole cells; 3.7 lights 3 cells.
        int mass = (int)Shooter.GetMassDisplayVal;
        int speed = (int)Shooter.GetSpeedDisplayVal;

        FillStatsHelper(MassSprites, MassOnColor, mass);   //fill mass display bar
        FillStatsHelper(ChargeSprites, ChargesOnColor, (int)Shooter.ChargesAvailable);
        FillStatsHelper(SpeedSprites, SpeedOnColor, speed);    //fill speed display bar

        // Count is read from the current user's inventory by item id.
        SetCount(User.Me.GetShooterCount(Shooter.ItemId));   //update with correct amount

        if (Shooter.Premium)
        {
            SetPremium();
        }

        // Only one icon is filled: the opened texture on the alternate icon, or the closed texture
        // on the normal icon. Each stays as it was if the texture callback yields null.
        if (ConfigData.UseAltShopIcons)
        {
            Shooter.GetOpenedTexture((Texture2D tex) =>
            {
                if (tex != null)
                {
                    AltSpriteIcon.mainTexture = tex;
                    AltSpriteIcon.alpha = 1f;
                }
            });
        }
        else
        {
            Shooter.GetClosedTexture((Texture2D tex) =>
            {
                if (tex != null)
                {
                    IconSprite.mainTexture = tex;
                    IconSprite.alpha = 1f;
                }
            });
        }

        StarCountLabel.text = Shooter.Stars.ToString();

        // Applies the current fake-purchase state, which is what sets the initial locked or
        // unlocked look.
        OnFakePurchasesToggled(LogManager.IsFakingIAP);
    }

    /// <summary>
    /// Checks parts/skins for blown shooter assets
    /// </summary>
    public void CheckAssets(Callback confirmed)
    {
        // Progress restarts at zero and is then driven by the progress callback below.
        if (LoadingSprite != null)
        {
            LoadingSprite.fillAmount = 0f;
        }

        Shooter.ConfirmAssets((bool success) =>
        {
            // Unity's overloaded equality is true for a destroyed component, so a result arriving
            // after the item was destroyed is dropped here.
            if (this == null)
            {
                return;
            }

            // Failed asset confirmation locks the item; the loading sprite is hidden and the
            // optional callback runs whatever the outcome.
            if (!success)
            {
                SetUnavailable();
            }

            if (LoadingSprite != null)
            {
                LoadingSprite.cachedGameObject.SetActive(false);
            }

            if (confirmed != null)
            {
                confirmed();
            }
        },
        (float progress) =>
        {
            if (LoadingSprite != null)
            {
                LoadingSprite.fillAmount = progress;
            }
        });
    }

    /// <summary>
    /// Count 0 hides the badge sprite but still writes "0" to the label, which BuyShooter later
    /// parses.
    /// </summary>
    public void SetCount(uint count = 0)
    {
        if (CountLabel != null)
        {
            CountLabel.text = count.ToString();
        }

        if (CountSprite != null)
        {
            CountSprite.alpha = (count == 0u) ? 0f : 1f;
        }
    }

    public void SetAvailable()
    {
        if (LockedSprite != null)
        {
            LockedSprite.SetActive(false);
        }

        if (LockedOverlay != null)
        {
            LockedOverlay.SetActive(false);
        }

        if (BuyButton != null)
        {
            BuyButton.isEnabled = true;
        }

        if (InfoButton != null)
        {
            InfoButton.isEnabled = true;
        }

        // Restores the price, which SetUnavailable may have replaced with a level requirement or
        // "N/A".
        if (CostLabel != null && Shooter != null)
        {
            CostLabel.text = Shooter.Cost.ToString();
        }

        if (m_CellTex == null)
        {
            m_CellTex = GetComponent<UI2DSprite>();
        }

        if (m_CellTex != null)
        {
            m_CellTex.color = new Color32(255, 255, 255, 255);
        }

        if (CyvavelSprite != null)
        {
            CyvavelSprite.SetActive(true);
        }

        // SetUnavailable hides both currency icons and this method turns the Cyvavel one back on,
        // so premium items must swap to cubes again.
        if (Shooter != null && Shooter.Premium)
        {
            SetPremium();
        }
    }

    public void SetUnavailable()
    {
        if (CyvavelSprite != null)
        {
            CyvavelSprite.SetActive(false);
        }

        if (CubesSprite != null)
        {
            CubesSprite.SetActive(false);
        }

        if (LockedSprite != null)
        {
            LockedSprite.SetActive(true);
        }

        if (LockedOverlay != null)
        {
            LockedOverlay.SetActive(true);
        }

        if (BuyButton != null)
        {
            BuyButton.isEnabled = false;
        }

        if (InfoButton != null)
        {
            InfoButton.isEnabled = false;
        }

        // Cost text explains the lock: "Level N" when the user's level is below the requirement,
        // otherwise "N/A", as for a failed asset check.
        if (Shooter != null && Shooter.LevelReq > User.Me.Level)
        {
            if (CostLabel != null)
            {
                CostLabel.text = "Level " + Shooter.LevelReq;
            }
        }
        else if (CostLabel != null)
        {
            CostLabel.text = "N/A";
        }

        if (m_CellTex == null)
        {
            m_CellTex = GetComponent<UI2DSprite>();
        }

        if (m_CellTex != null)
        {
            m_CellTex.color = new Color32(125, 125, 125, 255);
        }
    }

    /// <summary>
    /// Cancels purchases of ItemShooters. MUST BE CALLED ON RETURN TO MENU
    /// </summary>
    public static void CancelPurchase()
    {
        ms_PurchasePending = false;
    }

    private static bool ms_PurchasePending = false;
    private void BuyShooter()
    {
        // Set before the store call and cleared only by the null check below or by the tracking
        // callback, so tracking must finish before another buy is accepted.
        ms_PurchasePending = true;
        StoreNet.BuyItem(Shooter, (bool success) =>
        {
            if (CBuyMore.Instance == null || Shooter == null)
            {
                ms_PurchasePending = false;
                return;
            }

            // Tracking runs for both success and failure.
            CBuyMore.Instance.TrackPurchasedShooter(Shooter.ItemId,
            () => { 
                ms_PurchasePending = false;
            }
            );
            if (success == true)
            {
                SoundManager.PlaySound(SoundManager.Sound.Purchase);

                // The extra callback fires with true only when the purchased popup finishes, then
                // is cleared so it runs once.
                PopupManager.CreatePopup<ShooterPurchasedPopup>().Initialize(Shooter.ItemId, "purchased", () =>
                {
                    if (AdditionalBuyCB != null)
                    {
                        AdditionalBuyCB(true);
                        AdditionalBuyCB = null;
                    }
                });

                //count is "0" if not owned
                uint count = uint.Parse(CountLabel.text);

                SetCount(count + 1);

                // The currency event is chosen by currency type; the second event records item,
                // price and currency type.
                AnalyticsManager.LogEvent(Shooter.Premium ? "CUBE.LOSE" : "DARBLE.LOSE", new Dictionary<string, object>() { { "lose", Shooter.Cost }, { "type", "SALE.SHOOTER" } });
                AnalyticsManager.LogEvent("SALE.SHOOTER", new Dictionary<string, object>() { { "itemId", Shooter.ItemId }, { "price", Shooter.Cost }, { "premium", Shooter.Premium } });
            }
            else
            {
                // On failure the extra callback receives false from the toast's callback and is
                // cleared.
                PopupManager.SpawnToast("purchaseFailed", "shooterNotGrabbedFromServer", () =>
                {
                    if (AdditionalBuyCB != null)
                    {
                        AdditionalBuyCB(false);
                        AdditionalBuyCB = null;
                    }
                },
                1.25f);
            }
        });
    }

    private void SetPremium()
    {
        if (CyvavelSprite != null)
        {
            CyvavelSprite.SetActive(false);
        }

        if (CubesSprite != null)
        {
            CubesSprite.SetActive(true);
        }
    }

    private void OnFakePurchasesToggled(bool fake)
    {
        // Faking unlocks every item; with faking off, only a missing or still-locked shooter is
        // locked, while an unlocked one keeps its current state.
        if (fake)
        {
            SetAvailable();
        }
        else if (Shooter == null || !Shooter.IsUnlocked)
        {
            SetUnavailable();
        }
    }

    /// <summary>
    /// Lights the first compareval sprites in onColor and greys the rest; with 5 sprites and value
    /// 3, cells 0 to 2 are lit and 3 to 4 are grey, and zero or a negative value greys all. Null
    /// array slots are skipped.
    /// </summary>
    private void FillStatsHelper(UI2DSprite[] spritearray, Color32 onColor, int compareval)
    {
        if (spritearray != null)
        {
            for (int i = 0; i < spritearray.Length; i++)
            {
                UI2DSprite on = spritearray[i];

                Color32 use = SpeedChargeMassOffColor;

                if (i < compareval)
                {
                    use = onColor;
                }

                if (on != null)
                {
                    on.color = use;
                }
            }
        }
    }

    public void OnBuyPressed()
    {
        if (ms_PurchasePending)
        {
            return;
        }

        // While a forced purchase is set, any other shooter only gets a toast naming the wanted
        // shooter, or a generic hint if its id cannot be resolved.
        if (!string.IsNullOrEmpty(CBuyMore.Instance.ForceShooterBuy) && (Shooter.ItemId != CBuyMore.Instance.ForceShooterBuy))
        {
            string toastMsg = "Please purchase the Shooter the hand is over.";

            var wantedShooter = ShooterData.GetShooterFromID(CBuyMore.Instance.ForceShooterBuy);
            if (wantedShooter != null)
            {
                toastMsg = "Please purchase " + wantedShooter.Name + ".";
            }

            PopupManager.SpawnToast(toastMsg, null, null, 1.25f);
            return;
        }

        string cantAfford = Localization.Get("cantAfford");
        string currency = "Cyvavel";

        if (!Shooter.Premium)
        {
            // Equality passes: cost 500 with 500 Cyvavel buys. With 320, the template gets COST
            // 500 and AMOUNT 320.
            if (Shooter.Cost > User.Me.DarbleCount)
            {
                if (!string.IsNullOrEmpty(cantAfford))
                {
                    cantAfford = cantAfford.Replace("[ITEM]", "Shooter");
                    cantAfford = cantAfford.Replace("[COST]", Shooter.Cost.ToString());
                    cantAfford = cantAfford.Replace("[CURRENCY]", currency);
                    cantAfford = cantAfford.Replace("[COMMA]", ",");
                    cantAfford = cantAfford.Replace("[AMOUNT]", User.Me.DarbleCount.ToString());
                }

                // The dialog's button opens the Cyvavel shop and then returns to the shooter list;
                // closing the dialog reports false to the extra callback.
                PopupManager.SpawnDialog("cantAffordShooter", cantAfford, new KeyValuePair<string, Callback>("buyCyvavel", () =>
                {
                    CBuyMore.Instance.ForceOpenCyvavel();
                    CBuyMore.Instance.ForceBackToShooters();
                }), () =>
                {
                    if (AdditionalBuyCB != null)
                    {
                        AdditionalBuyCB(false);
                        AdditionalBuyCB = null;
                    }
                }, true, 20, 52);
            }
            else
            {
                BuyShooter();
            }
        }
        else
        {
            // The premium branch checks the cube balance instead, and substitutes a fixed text
            // when the localized template is empty.
            if (Shooter.Cost > User.Me.PremiumCount)
            {
                currency = "Cubes";

                if (!string.IsNullOrEmpty(cantAfford))
                {
                    cantAfford = cantAfford.Replace("[ITEM]", "Shooter");
                    cantAfford = cantAfford.Replace("[COST]", Shooter.Cost.ToString());
                    cantAfford = cantAfford.Replace("[CURRENCY]", currency);
                    cantAfford = cantAfford.Replace("[COMMA]", ",");
                    cantAfford = cantAfford.Replace("[AMOUNT]", User.Me.PremiumCount.ToString());
                }
                else
                {
                    cantAfford = "LOCALIZE THIS";
                }

                PopupManager.SpawnDialog("cantAffordShooter", cantAfford, new KeyValuePair<string, Callback>("buyCubes", () =>
                {
                    CBuyMore.Instance.ForceOpenCubes();
                    CBuyMore.Instance.ForceBackToShooters();
                }), () =>
                {
                    if (AdditionalBuyCB != null)
                    {
                        AdditionalBuyCB(false);
                        AdditionalBuyCB = null;
                    }
                }, true, 0, 52);
            }
            else
            {
                BuyShooter();
            }
        }
    }

    public void OnSuperInfoPressed()
    {
        // Same bounds check as vInitialize, so no window opens for an out-of-range special.
        if (Shooter != null && Shooter.SpecialIndex >= 0 && Shooter.SpecialIndex < Special.SpecialList.Count)
        {
            SuperDemonstrationWindow.Open(Special.SpecialList[Shooter.SpecialIndex], true);
        }
    }
}
