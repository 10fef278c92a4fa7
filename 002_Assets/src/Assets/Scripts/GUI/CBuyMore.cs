/*
 * Builds and drives a shop screen with four tabbed sections: cube packs, Cyvavel packs, gacha orbs
 * and taunts. Awake and Start wire the back handlers, set up the tweens and start Initialize.
 * Initialize fills each grid from StoreData, TauntData and GachaData, then waits for three flags
 * before closing the loading screen and opening the tab requested through DataStore. After that,
 * the tab methods share m_PrevTween so only one section tween is played forward at a time.
 * OnShopBackPressed chooses between leaving the scene, running a stored return callback and
 * returning to the main panel.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

#endregion

public sealed class CBuyMore : CBaseComponent
{
    #region CONST
    /// <summary>
    /// DataStore key read once in Awake into ForceShooterBuy and removed again in OnDestroy.
    /// </summary>
    public const string ForcedPurchaseStore = "forceShooterPurchase";
    public const string TargetShooter = "targetShooter";
    /// <summary>
    /// DataStore key removed by the first OnFadeEnd and again in OnDestroy.
    /// </summary>
    public const string ShopTip = "shopTip";

    private const float m_TweenTime = 0.15f;
    /// <summary>
    /// Threshold for TrackPurchasedShooter: once MAX_SHOOTERS_GRID + 1 = 5 distinct shooter ids are
    /// tracked, the loaded assets are cleaned up.
    /// </summary>
    private const int MAX_SHOOTERS_GRID = 4;
    #endregion

    #region Public Variables
    public CHeaderBar Header;

    /// <summary>
    /// Colliders switched together by EnableDisableColliders.
    /// </summary>
    public List<BoxCollider> ForcedDisableColliders = new List<BoxCollider>();
    [Space(10)]
    [Header("- - Other Settings - -")]
    public string NextSceneBack = string.Empty;

    public TweenAlpha MainAlpha;
    public TweenAlpha InfoAlpha;
    public TweenPosition InfoTweenPos;

    #region Cubes
    [Space(10)]
    [Header("- - Cubes - -")]
    public UILabel CubeLabel;
    public TweenAlpha CubeToggle;
    public UIScrollView CubePanel;
    public UIGrid CubeGrid;
    public BuyItemCube CubePrefab;

    /// <summary>
    /// Sprites picked by a pack's index in StoreData.CubePacks, capped at the last entry.
    /// </summary>
    public Sprite[] CubeSprites = new Sprite[] { };
    #endregion

    #region Cyvavel
    [Header("- - Cyvavel - -")]
    [Space(10)]
    public UILabel CyvavelLabel;
    public TweenAlpha CyvavelToggle;
    public UIScrollView CyvavelPanel;
    public UIGrid CyvavelGrid;
    public BuyItemCyvavel CyvavelPrefab;

    /// <summary>
    /// Sprites picked by a pack's index in StoreData.DarblePacks, capped at the last entry.
    /// </summary>
    public Sprite[] CyvavelSprites = new Sprite[] { };
    #endregion

    #region Shooters
    [Header("- - Gacha - -")]
    [Space(10)]
    public UILabel ShootersLabel;
    public TweenAlpha ShootersToggle;
    public UIGrid RandomShootersGrid;

    public BuyRandomShooter RandomShootersPrefab;
    public OrbPackDisplay OrbDisplay;
    #endregion

    #region Taunts
    [Header("- - Taunts - -")]
    [Space(10)]
    public UILabel TauntsLabel;
    public TweenAlpha TauntToggle;

    public UITable TauntGrid;
    public UITable PremiumTauntGrid;
    public BuyItemTaunt TauntPrefab;

    public UILabel StandardLabel;
    public UILabel PremiumLabel;
    #endregion

    #region Other Settings
    [HideInInspector]
    public string ForceShooterBuy = string.Empty;
    #endregion
    #endregion

    #region Private Variables

    public UILabel engTitle;
    public GameObject otherLangTitle;

    /// <summary>
    /// Local positions the info panel slides between; InfoNextLoc is 100 units below InfoStartLoc.
    /// </summary>
    private Vector3 InfoStartLoc = Vector3.zero;
    private Vector3 InfoNextLoc = Vector3.zero;

    /// <summary>
    /// Set by OpenShopItemMenu only when a known tab key was found; it decides whether back leaves
    /// the shop or returns to the main panel.
    /// </summary>
    bool m_EnteredOtherScene = false;
    /// <summary>
    /// One-shot action run by the next qualifying back press, then cleared.
    /// </summary>
    private Callback m_PrevBackCallback = null;
    /// <summary>
    /// Section tween currently shown; PlayTween reverses it before showing another, and
    /// OpenMainPanel clears it.
    /// </summary>
    private TweenAlpha m_PrevTween = null;

    /// <summary>
    /// Completion flags polled each frame by WaitForAllInit.
    /// </summary>
    private bool m_DarblesCubesInit = false;
    private bool m_TauntsInit = false;
    private bool m_OrbsInit = false;

    private GachaScreen m_GachaAnimation = null;
    /// <summary>
    /// Used as a set of shooter item ids (key and value are the same id) for TrackPurchasedShooter.
    /// </summary>
    private readonly Dictionary<string, string> mLoadedEntries = new Dictionary<string, string>();
    #endregion

    /// <summary>
    /// Set in Awake and cleared in OnDestroy, so it is null whenever no shop is alive.
    /// </summary>
    public static CBuyMore Instance { get; private set; }

    void Awake()
    {
        // Stores the forced purchase id before anything else; if the key is missing, the
        // empty-string default keeps normal back handling.
        Instance = this;
        ForceShooterBuy = DataStore.Get<string>(ForcedPurchaseStore, string.Empty);

        // Runs in Awake so label sizes are final before Start and the grids lay out.
        AdjustLocalizedLabels();

        // Both the global back event and the header back button go to the same handler; the global
        // event and OnFadeEnd are detached in OnDestroy.
        LevelTransitionManager.OnFadeEnd += OnFadeEnd;
        CGlobals.backButtonPressedEvent += OnShopBackPressed;
        EventDelegate.Set(Header.BackButton.GetComponent<UIEventTrigger>().onPress, OnShopBackPressed);

        UpdateWidth();
    }

    void Start()
    {
        // Set the info panel's next tween location.
        InfoStartLoc = InfoAlpha.transform.localPosition;
        // Taunts use a lower info panel position than the other tabs; ForceOpenTaunts plays toward
        // InfoNextLoc and the other ForceOpen methods reverse toward InfoStartLoc.
        InfoNextLoc = InfoStartLoc - new Vector3(0, 100, 0);

        InfoTweenPos.worldSpace = false;
        InfoTweenPos.from = InfoStartLoc;
        InfoTweenPos.to = InfoNextLoc;
        // Puts the position tween at InfoStartLoc without playing it.
        InfoTweenPos.ResetToBeginning();

        // Sets us up to start with the Cyvavel open (make sure this tween doesn't play).
        m_PrevTween = CyvavelToggle;

        // Set the default duration for the tweens.
        CubeToggle.duration = CyvavelToggle.duration = ShootersToggle.duration = TauntToggle.duration = m_TweenTime;

        // Grid sorting is assigned before Initialize adds children, so the first reposition
        // already uses these orders.
        TauntGrid.onCustomSort = TauntGridSort;
        PremiumTauntGrid.onCustomSort = TauntGridSort;
        RandomShootersGrid.onCustomSort = OrbGridSort;

        CubePanel.ResetPosition();
        CyvavelPanel.ResetPosition();

        UIScrollView sv1 = TauntGrid.GetComponent<UIScrollView>();
        UIScrollView sv2 = PremiumTauntGrid.GetComponent<UIScrollView>();

        // The taunt tables may lack a scroll view, so each one is reset only if found.
        if (sv1 != null)
        {
            sv1.ResetPosition();
        }
        if (sv2 != null)
        {
            sv2.ResetPosition();
        }

        // An empty language preference counts as English and shows the English title label.
        if (UserPreferences.Lang == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH] ||
            string.IsNullOrEmpty(UserPreferences.Lang))
        {
            engTitle.enabled = true;
            otherLangTitle.SetActive(false);
        }
        else
        {
            engTitle.enabled = false;
            otherLangTitle.SetActive(true);
        }

        // Initialize everything!
        Initialize();
    }

    public void OnDestroy()
    {
        // Unsubscribes from the static events so the destroyed component is not called later.
        LevelTransitionManager.OnFadeEnd -= OnFadeEnd;
        CGlobals.backButtonPressedEvent -= OnShopBackPressed;

        Instance = null;

        // Make sure the datastore is clean.
        DataStore.Remove(ForcedPurchaseStore);
        DataStore.Remove(ShopTip);

        // Cancels any pending shooter or taunt purchase left open when the screen goes away.
        CancelShopPurchases();
    }

    public void OnFadeEnd()
    {
        // Clears the shop tip on the first finished fade and then unsubscribes, so later fades
        // leave DataStore alone.
        if (DataStore.Has(ShopTip))
        {
            DataStore.Remove(ShopTip);
        }

        LevelTransitionManager.OnFadeEnd -= OnFadeEnd;
    }

    /// <summary>
    /// Opens the shop item menu.
    /// </summary>
    /// <param name="otherscene">Whether the shop was entered from another scene.</param>
    public void OpenShopItemMenu(bool otherscene = true)
    {
        // The "targetShop" key is consumed here, so a later call without a new key opens nothing.
        string ShopKey = null;
        if (DataStore.Has("targetShop"))
        {
            // check menu to open
            ShopKey = DataStore.Get<string>("targetShop");
            DataStore.Remove("targetShop");
        }

        // A null or unknown key falls to default; no tab opens and m_EnteredOtherScene keeps its
        // value.
        switch (ShopKey)
        {
            case "Cubes":
                ForceOpenCubes();
                m_EnteredOtherScene = otherscene;
                break;

            case "Shooters":
                ForceOpenShooters();
                m_EnteredOtherScene = otherscene;
                break;

            case "Taunts":
                ForceOpenTaunts();
                m_EnteredOtherScene = otherscene;
                break;

            case "Cyvavel":
                ForceOpenCyvavel();
                m_EnteredOtherScene = otherscene;
                break;

            default: // do nothing
                break;
        }
    }

    /// <summary>
    /// Sets the same enabled state on every collider in ForcedDisableColliders; an empty list does
    /// nothing.
    /// </summary>
    public void EnableDisableColliders(bool enable)
    {
        for (int i = 0; i < ForcedDisableColliders.Count; i++)
        {
            ForcedDisableColliders[i].enabled = enable;
        }
    }

    /// <summary>
    /// Counts distinct shooter ids and, on the fifth, clears them all and unloads unused assets
    /// before calling cb. An empty or already tracked id only calls cb. Example: ids A, B, C, D
    /// call cb at once; E starts ClearLoadedShooters, and cb runs after the unload finishes.
    /// </summary>
    public void TrackPurchasedShooter(string itemid, Callback cb = null)
    {
        if (string.IsNullOrEmpty(itemid) || mLoadedEntries.ContainsKey(itemid))
        {
            if (cb != null)
            {
                cb();
            }
            return;
        }

        mLoadedEntries.Add(itemid, itemid);
        if (mLoadedEntries.Count >= MAX_SHOOTERS_GRID + 1)
        {
            // start clean up
            StartCoroutine(ClearLoadedShooters(itemid, cb));
        }
        else
        {
            if (cb != null)
            {
                cb();
            }
        }
    }

    /// <summary>
    /// Static, so it can be called without an instance; OnDestroy uses it to cancel both kinds of
    /// purchase.
    /// </summary>
    public static void CancelShopPurchases()
    {
        BuyItemShooter.CancelPurchase();
        BuyItemTaunt.CancelPurchase();
    }

    /// <summary>
    /// For Chinese, Taiwanese Chinese, Korean and Japanese, enlarges the four tab labels from
    /// ShootersLabel's current size. Example with size 40: Chinese 40 + (int)14 = 54, Korean 40 +
    /// 16 = 56, Japanese 40 + 12 = 52. Other languages keep the scene sizes.
    /// </summary>
    private void AdjustLocalizedLabels()
    {
        if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.CHINESE] ||
            Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.CHINESETAIWAN] ||
            Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.KOREAN] ||
            Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.JAPANESE])
        {
            // Keeps the unscaled size so the Chinese branch can restore it on CyvavelLabel.
            int fontsizeChanged = ShootersLabel.fontSize;
            int fontSizeStandard = ShootersLabel.fontSize;

            if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.CHINESE] ||
               Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.CHINESETAIWAN])
            {
                fontSizeStandard += (int)((float)fontSizeStandard * 0.35f);
            }
            else if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.KOREAN])
            {
                fontSizeStandard += (int)((float)fontSizeStandard * 0.4f);
            }
            else if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.JAPANESE])
            {
                fontSizeStandard += (int)((float)fontSizeStandard * 0.3f);
            }

            ShootersLabel.fontSize = CyvavelLabel.fontSize = CubeLabel.fontSize = TauntsLabel.fontSize = fontSizeStandard;

            if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.CHINESE] ||
               Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.CHINESETAIWAN])
            {
                CyvavelLabel.fontSize = fontsizeChanged;
            }

            // Standard and premium taunt labels get a fixed size of 55 and bold text in these
            // languages, whatever their base size.
            StandardLabel.fontSize = PremiumLabel.fontSize = 55;

            StandardLabel.fontStyle = PremiumLabel.fontStyle = FontStyle.Bold;
        }
    }

    /// <summary>
    /// Clears the tracked id set first, so counting starts over. It then frees the given shooter's
    /// materials and polls UnloadUnusedAssets once per frame before calling cb.
    /// </summary>
    private IEnumerator ClearLoadedShooters(string itemid, Callback cb)
    {
        Debug.Log("CBuyMore::ClearLoadedShooters -> Starting cleanup!");

        mLoadedEntries.Clear();

        ShooterData.ClearMaterials(itemid);
        AsyncOperation aop = Resources.UnloadUnusedAssets();
        while (!aop.isDone)
        {
            yield return null;
        }

        Debug.Log("CBuyMore::ClearLoadedShooters -> Finished cleanup!");

        if (cb != null)
        {
            cb();
        }
    }

    #region Shop Initialization
    /// <summary>
    /// The three Init calls run synchronously in this order; WaitForAllInit then checks their flags
    /// before opening a tab.
    /// </summary>
    private void Initialize()
    {
        InitDarblesCubes();
        InitTaunts();
        InitOrbs();

        StartCoroutine(WaitForAllInit());
    }

    /// <summary>
    /// Packs already holding store data are added at once. Packs without it are added only inside
    /// the RequestProductData callback, so the cube flag does not wait for that callback.
    /// </summary>
    private void InitDarblesCubes()
    {
        List<CubePack> uninitializedCubePacks = StoreData.CubePacks.FindAll(pack => !pack.FullyInitialized);
        List<CyvavelPack> uninitializedDarblePacks = StoreData.DarblePacks.FindAll(pack => !pack.FullyInitialized);
        if (uninitializedCubePacks.Count > 0 || uninitializedDarblePacks.Count > 0)
        {
            Debug.Log("CBuyMore() -> " + uninitializedCubePacks.Count + " uninitialized CubePacks found!\n");
            Debug.Log("CBuyMore() -> " + uninitializedDarblePacks.Count + " uninitialized DarblePacks found!\n");

            // The callback works on the lists captured before the request. It checks each pack
            // again and marks any still lacking data as unavailable instead of dropping it.
            CyvavelStoreManager.RequestProductData((bool result) =>
            {
                if (uninitializedCubePacks != null && CubeGrid != null)
                {
                    uninitializedCubePacks.ForEach(pack =>
                    {
                        if (pack != null)
                        {
                            // By the time this callback runs, the prefab may already be
                            // deactivated below; clones copy that inactive state, so each item is
                            // activated explicitly.
                            GameObject go = NGUITools.AddChild(CubeGrid.gameObject, CubePrefab.gameObject);

                            BuyItemCube bpi = go.GetComponent<BuyItemCube>();
                            bpi.gameObject.SetActive(true);
                            // Index capped at the last sprite: for example, the pack at index 5
                            // with three sprites uses sprite 2.
                            bpi.Initialize(pack, CubeSprites[Mathf.Min(StoreData.CubePacks.IndexOf(pack), (CubeSprites.Length - 1))]);

                            if (!pack.FullyInitialized)
                            {
                                bpi.SetUnavailable();
                                Debug.LogWarning("Could not retrieve IAP info for this cube pack!");
                            }
                            else
                            {
                                Debug.Log("Loaded uninitialized cube pack: " + pack.ItemId);
                            }
                        }
                    });

                    CubeGrid.repositionNow = true;
                }

                if (uninitializedDarblePacks != null && CyvavelGrid != null)
                {
                    uninitializedDarblePacks.ForEach(pack =>
                    {
                        if (pack != null)
                        {
                            GameObject go = NGUITools.AddChild(CyvavelGrid.gameObject, CyvavelPrefab.gameObject);

                            BuyItemCyvavel bpi = go.GetComponent<BuyItemCyvavel>();
                            bpi.gameObject.SetActive(true);
                            bpi.Initialize(pack, CyvavelSprites[Mathf.Min(StoreData.DarblePacks.IndexOf(pack), (CyvavelSprites.Length - 1))]);

                            if (!pack.FullyInitialized)
                            {
                                bpi.SetUnavailable();
                                Debug.LogWarning("Could not retrieve IAP info for this darble pack!");
                            }
                            else
                            {
                                Debug.Log("Loaded uninitialized cube pack: " + pack.ItemId);
                            }
                        }
                    });

                    CyvavelGrid.repositionNow = true;
                }
            });
        }

        // These clones are made while the prefab is still active, so they need no SetActive call.
        List<CubePack> initializedCubePacks = StoreData.CubePacks.FindAll(pack => pack.FullyInitialized);
        Debug.Log("Loaded initialized cubes!");
        foreach (var pack in initializedCubePacks)
        {
            GameObject go = NGUITools.AddChild(CubeGrid.gameObject, CubePrefab.gameObject);

            BuyItemCube purchaseItem = go.GetComponent<BuyItemCube>();
            purchaseItem.Initialize(pack, CubeSprites[Mathf.Min(StoreData.CubePacks.IndexOf(pack), (CubeSprites.Length - 1))]);
        }
        // The template is hidden only after the first clones are made, so it does not appear as an
        // extra item.
        CubePrefab.gameObject.SetActive(false);
        CubeGrid.repositionNow = true;

        List<CyvavelPack> initializedDarblePacks = StoreData.DarblePacks.FindAll(pack => pack.FullyInitialized);
        Debug.Log("Loaded initialized darbles!");
        foreach (var pack in initializedDarblePacks)
        {
            GameObject go = NGUITools.AddChild(CyvavelGrid.gameObject, CyvavelPrefab.gameObject);

            BuyItemCyvavel purchaseItem = go.GetComponent<BuyItemCyvavel>();
            purchaseItem.Initialize(pack, CyvavelSprites[Mathf.Min(StoreData.DarblePacks.IndexOf(pack), (CyvavelSprites.Length - 1))]);
        }
        CyvavelPrefab.gameObject.SetActive(false);
        CyvavelGrid.repositionNow = true;

        m_DarblesCubesInit = true;
    }

    /// <summary>
    /// Only taunts whose ItemId is listed in StoreData.ShopTaunts are shown; premium ones go to the
    /// premium table and all others to the standard table.
    /// </summary>
    private void InitTaunts()
    {
        Debug.Log("TAUNTS: " + TauntData.Taunts.Count);

        foreach (TauntData taunt in TauntData.Taunts)
        {
            if (!StoreData.ShopTaunts.Contains(taunt.ItemId))
            {
                Debug.LogWarning("Taunt Pack \"" + taunt.ItemId + "\" is not in the store.list");
                continue;
            }

            GameObject gridObj = TauntGrid.gameObject;

            if (taunt.Premium)
            {
                gridObj = PremiumTauntGrid.gameObject;
            }

            GameObject go = NGUITools.AddChild(gridObj, TauntPrefab.gameObject);
            BuyItemTaunt bit = go.GetComponent<BuyItemTaunt>();
            bit.vInitialize(taunt);
        }

        // Disable this now that it serves no further purpose.
        TauntPrefab.gameObject.SetActive(false);

        m_TauntsInit = true;
    }

    private void InitOrbs()
    {
        // Hides the template first; each clone is activated after Initialize.
        RandomShootersPrefab._gameobject.SetActive(false);

        bool FirstTime = true;
        foreach (GachaData gachaPack in GachaData.Gachas)
        {
            // Negative DisplayOrder hides a pack, so OrbGridSort only sees zero or positive
            // orders.
            if (gachaPack.DisplayOrder < 0) //negatives are hidden
            {
                continue;
            }

            if (RandomShootersGrid != null && RandomShootersPrefab != null)
            {
                GameObject go = NGUITools.AddChild(RandomShootersGrid.gameObject, RandomShootersPrefab.gameObject);

                BuyRandomShooter brs = go.GetComponent<BuyRandomShooter>();
                // A prefab without BuyRandomShooter destroys the clone and leaves the method,
                // skipping the grid reset, the offset restore and the flag below.
                if (brs == null)
                {
                    Debug.LogWarning("CBuyMore::InitOrbs -> RandomShootersPrefab does not contain a BuyRandomShooter component!");
                    Destroy(go);
                    return;
                }

                brs.Initialize(gachaPack);
                brs._gameobject.SetActive(true);

                if (FirstTime == true)
                {
                    FirstTime = false;

                    // get height for grid based on first element
                    UI2DSprite pMain = brs.GetCachedComponent<UI2DSprite>();
                    if (pMain != null)
                    {
                        pMain.Update();
                        RandomShootersGrid.cellHeight = pMain.height;
                    }
                }
            }
        }

        RandomShootersGrid.repositionNow = true;

        UIScrollView sv = RandomShootersGrid.GetComponent<UIScrollView>();
        if (sv)
        {
            sv.ResetPosition();
        }

        // A saved scroll offset is used once and removed; it sets the grid's world-space y, not
        // its local position.
        if (DataStore.Has<float>("gachaScrollOffset"))
        {
            float offset = DataStore.Get<float>("gachaScrollOffset");
            DataStore.Remove("gachaScrollOffset");
            Vector3 temp = RandomShootersGrid.transform.position;
            temp.y = offset;
            RandomShootersGrid.transform.position = temp;
        }

        m_OrbsInit = true;
    }

    /// <summary>
    /// Searches the grid's direct children in order and returns the first BuyItemShooter whose
    /// Shooter has the given ItemId, or null when there is no match or the input is null or empty.
    /// </summary>
    private BuyItemShooter FindShooterWithinGrid(UIGrid grid, string itemId)
    {
        if (grid == null || string.IsNullOrEmpty(itemId))
        {
            return null;
        }

        Transform thisT = grid.transform;
        for (int i = 0; i < thisT.childCount; i++)
        {
            Transform child = thisT.GetChild(i);
            if (child != null)
            {
                BuyItemShooter shootItem = child.GetComponent<BuyItemShooter>();
                if (shootItem != null && shootItem.Shooter != null && shootItem.Shooter.ItemId == itemId)
                {
                    return shootItem;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Polls once per frame until all three Init flags are true, then closes the loading screen and
    /// opens the tab requested through DataStore.
    /// </summary>
    private IEnumerator WaitForAllInit()
    {
        while (!(m_DarblesCubesInit && m_TauntsInit && m_OrbsInit))
        {
            yield return null;
        }

        Debug.Log("All initialized!");
        Singleton<LevelTransitionManager>.Instance.CloseLoad(true);

        OpenShopItemMenu();

        StartCoroutine(WaitThenRepositionTaunts());
    }

    /// <summary>
    /// Repositions both taunt tables 0.1 s later, after this frame's layout, so they use the final
    /// item sizes.
    /// </summary>
    private IEnumerator WaitThenRepositionTaunts()
    {
        yield return new WaitForSeconds(0.1f);
        TauntGrid.Reposition();
        PremiumTauntGrid.Reposition();
    }

    /// <summary>
    /// Centers on the target after 0.2 s, skipping the call if either object was destroyed
    /// meanwhile.
    /// </summary>
    private IEnumerator WaitThenCenter(UICenterOnChild child, Transform shootercenter)
    {
        yield return new WaitForSeconds(0.2f);
        if (child != null && shootercenter != null)
        {
            child.CenterOn(shootercenter);
        }
    }

    /// <summary>
    /// Orders null transforms and items without BuyItemTaunt first, then unowned before owned
    /// taunts, and by ascending Cost within each group. Example: unowned 100, owned 10, unowned 50
    /// sort as 50, 100, 10.
    /// </summary>
    private int TauntGridSort(Transform tauntone, Transform taunttwo)
    {
        if (tauntone == null)
        {
            if (taunttwo == null)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }
        else if (taunttwo == null)
        {
            return 1;
        }


        BuyItemTaunt trOne = tauntone.GetComponent<BuyItemTaunt>();
        BuyItemTaunt trTwo = taunttwo.GetComponent<BuyItemTaunt>();

        if (trOne == null)
        {
            if (trTwo == null)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }
        else if (trTwo == null)
        {
            return 1;
        }

        if (trOne.IsOwned)
        {
            if (trTwo.IsOwned)//both owned
            {
                if (trOne.Cost < trTwo.Cost)
                {
                    return -1;
                }
                else if (trOne.Cost > trTwo.Cost)
                {
                    return 1;
                }

                return 0;//equal for whatever reason
            }
            else//one owned but not the other
            {
                return 1;
            }

        }
        else if (trTwo.IsOwned)
        {
            return -1;
        }
        //not owned, just price check
        else if (trOne.Cost < trTwo.Cost)
        {
            return -1;
        }
        else if (trOne.Cost > trTwo.Cost)
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Shows or hides a grid only by panel alpha, 1 or 0; the panel stays active.
    /// </summary>
    private void SelectGrid(UIPanel panel, bool on)
    {
        if (panel != null)
        {
            float bOn = on ? 1.0f : 0.0f;
            panel.alpha = bOn;
        }
        else
        {
            Debug.LogWarning("CBuyMore::SelectGrid -> panel is NULL!");
        }
    }

    /// <summary>
    /// Null transforms and items without BuyRandomShooter come first; the rest sort by ascending
    /// DisplayOrder, so 0 is placed above 3.
    /// </summary>
    int OrbGridSort(Transform orbone, Transform orbtwo)
    {
        if (orbone == null)
        {
            if (orbtwo == null)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }
        else if (orbtwo == null)
        {
            return 1;
        }

        BuyRandomShooter orbTrOne = orbone.GetComponent<BuyRandomShooter>();
        BuyRandomShooter orbTrTwo = orbtwo.GetComponent<BuyRandomShooter>();

        if (orbTrOne == null)
        {
            if (orbTrTwo == null)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }
        else if (orbTrTwo == null)
        {
            return 1;
        }

        if (orbTrOne.Data.DisplayOrder < orbTrTwo.Data.DisplayOrder) //lower number at top
        {
            return -1;
        }
        else if (orbTrOne.Data.DisplayOrder > orbTrTwo.Data.DisplayOrder)
        {
            return 1;
        }

        return 0;
    }

    #endregion

    #region Button Support
    private void UpdateWidth()
    {
        // Example: at 16:9 landscape, (1.778 - 0.5625) / 0.1875 is about 6.48, clamped to 1, so
        // the info widget is narrowed by 150 on each side. At 9:16 the value is 0 and the anchors
        // stay the same. The change applies once the ratio exceeds about 0.668.
        float MaximumAspect = 0.5625f;
        float samrtVar = (((float)Screen.width / (float)Screen.height) - MaximumAspect) / 0.1875f;
        samrtVar = Mathf.Clamp01(samrtVar);

        UIWidget WidgetTheBigOne = InfoAlpha.GetCachedComponent<UIWidget>();

        if(samrtVar > MaximumAspect) {
            WidgetTheBigOne.leftAnchor.absolute = WidgetTheBigOne.leftAnchor.absolute + 150;
            WidgetTheBigOne.rightAnchor.absolute = WidgetTheBigOne.rightAnchor.absolute - 150;
            WidgetTheBigOne.Update();
        }
    }

    /// <summary>
    /// True only when MainAlpha's value has reached at least 1.
    /// </summary>
    private bool IsMainPanelOpen { get { return MainAlpha.value >= 1; } }

    /// <summary>
    /// Hides the current section by reversing its tween, shows the main info panel, and clears
    /// m_PrevTween so the next PlayTween has nothing to reverse.
    /// </summary>
    public void OpenMainPanel()
    {
        SoundManager.PlaySound(SoundManager.Sound.BackButton, 1);
        
        if (m_PrevTween != null && m_PrevTween.value >= 0)
        {
            m_PrevTween.PlayReverse();
        }

        ChangeMainInfoAlpha(false);
        m_PrevTween = null;
    }

    /// <summary>
    /// Acts only when MainAlpha is not already at the end being asked for: closing needs a value
    /// above 0 and opening needs a value below 1. Each call replaces the finish handlers.
    /// </summary>
    private void ChangeMainInfoAlpha(bool close)
    {
        if (close && (MainAlpha.value > 0) || !close && (MainAlpha.value < 1))
        {
            InfoAlpha.Play(close);

            if (!close)
            {
                // When opening, MainAlpha reverses after InfoAlpha finishes. If the info panel is
                // at its lowered position, it first slides back, and the position tween's own
                // handler reverses MainAlpha.
                InfoAlpha.SetOnFinished(() =>
                {
                    if (InfoTweenPos.value == InfoTweenPos.to)
                    {
                        InfoTweenPos.PlayReverse();
                    }
                    else
                    {
                        MainAlpha.Play(false);                           
                    }
                });
                InfoTweenPos.SetOnFinished(() =>
                {
                    MainAlpha.Play(false);
                });
            }
            else
            {
                MainAlpha.Play(true);
                // The empty handlers replace the opening ones, so a close does not start MainAlpha
                // again when these tweens finish.
                InfoAlpha.SetOnFinished(() =>
                {
                });
                InfoTweenPos.SetOnFinished(() =>
                {
                });
            }
        }
    }

    /// <summary>
    /// Reverses the previously shown section, then plays the new one forward and records it as the
    /// current section.
    /// </summary>
    private void PlayTween(TweenAlpha ta)
    {
        if (m_PrevTween != null && m_PrevTween.value >= 0.0f)
        {
            m_PrevTween.PlayReverse();
        }

        m_PrevTween = ta;
        m_PrevTween.PlayForward();
    }

    public void ForceOpenCubes()
    {
        // Each ForceOpen method moves the info panel, switches the section tween and closes the
        // main info panel. Cubes, Cyvavel and Shooters slide the panel back toward InfoStartLoc.
        InfoTweenPos.PlayReverse();
        PlayTween(CubeToggle);
        ChangeMainInfoAlpha(true);
    }

    public void ForceOpenCyvavel()
    {
        InfoTweenPos.PlayReverse();
        PlayTween(CyvavelToggle);
        ChangeMainInfoAlpha(true);
    }

    public void ForceOpenShooters()
    {
        InfoTweenPos.PlayReverse();
        PlayTween(ShootersToggle);
        ChangeMainInfoAlpha(true);
    }

    public void ForceOpenTaunts()
    {
        // The zero duration is set only around this PlayForward call; m_TweenTime is restored so
        // later plays keep 0.15 s.
        InfoTweenPos.duration = 0.0f;
        InfoTweenPos.PlayForward();
        InfoTweenPos.duration = m_TweenTime;

        PlayTween(TauntToggle);
        ChangeMainInfoAlpha(true);
    }

    /// <summary>
    /// Stores a return path for the next back press: reopen Shooters and replay the info slide from
    /// InfoStartLoc.
    /// </summary>
    public void ForceBackToShooters()
    {
        m_PrevBackCallback = () =>
        {
            ForceOpenShooters();
            InfoTweenPos.ResetToBeginning();
            InfoTweenPos.PlayForward();
        };
    }

    /// <summary>
    /// Same as ForceBackToShooters but reopens the taunt section.
    /// </summary>
    public void ForceBackToTaunts()
    {
        m_PrevBackCallback = () =>
        {
            ForceOpenTaunts();
            InfoTweenPos.ResetToBeginning();
            InfoTweenPos.PlayForward();
        };
    }

    #region Tab Click Sounds
    /// <summary>
    /// Tab click handlers only play the click sound.
    /// </summary>
    public void OnCubesClick()
    {
        SoundManager.PlaySound(SoundManager.Sound.TabClick, 1);
    }

    public void OnCyvavelClick()
    {
        SoundManager.PlaySound(SoundManager.Sound.TabClick, 1);
    }

    public void OnShootersClick()
    {
        SoundManager.PlaySound(SoundManager.Sound.TabClick, 1);
    }

    public void OnBoostsClick()
    {
        SoundManager.PlaySound(SoundManager.Sound.TabClick, 1);
    }

    public void OnTauntsClick()
    {
        SoundManager.PlaySound(SoundManager.Sound.TabClick, 1);
    }

    public void OnTauntsNormalClick()
    {
        // UIToggle.current fires both when the toggle turns on and when it turns off; only the on
        // event switches grids. The drag area is pointed at the shown table's scroll view so drags
        // move it.
        if (UIToggle.current.value)//ON
        {
            TauntToggle.GetComponent<UIDragScrollView>().scrollView = TauntGrid.GetComponent<UIScrollView>();
            SoundManager.PlaySound(SoundManager.Sound.TabClick, 1);
            SelectGrid(TauntGrid.GetComponent<UIPanel>(), true);
            SelectGrid(PremiumTauntGrid.GetComponent<UIPanel>(), false);
        }
    }

    public void OnTauntsPremiumClick()
    {
        if (UIToggle.current.value)//ON
        {
            TauntToggle.GetComponent<UIDragScrollView>().scrollView = PremiumTauntGrid.GetComponent<UIScrollView>();
            SoundManager.PlaySound(SoundManager.Sound.TabClick, 1);
            SelectGrid(TauntGrid.GetComponent<UIPanel>(), false);
            SelectGrid(PremiumTauntGrid.GetComponent<UIPanel>(), true);
        }
    }
    #endregion

    /// <summary>
    /// Example: with the main panel closed, no forced purchase and a tab opened from DataStore, a
    /// stored callback runs once and is cleared; without one, the header's back action runs. If no
    /// tab was opened that way, the main panel opens instead.
    /// </summary>
    public void OnShopBackPressed()
    {
        if (IsMainPanelOpen)
        {
            Header.OnBackPressed();
        }
        else if (string.IsNullOrEmpty(ForceShooterBuy))
        {
            if (m_EnteredOtherScene)
            {
                if (m_PrevBackCallback != null)
                {
                    m_PrevBackCallback();
                    m_PrevBackCallback = null;
                }
                else
                {
                    Header.OnBackPressed();
                }
            }
            else
            {
                OpenMainPanel();
            }
        }
    }
    #endregion
}
