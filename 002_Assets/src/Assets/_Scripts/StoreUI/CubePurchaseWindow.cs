/*
 * Lists the store's cube packs as purchasable entries in a scrolling grid and fades out on close.
 * Packs already fully initialized get entries at once. For the rest, product data is requested and
 * entries are added when that request calls back, marked unavailable if the pack is still not
 * initialized. Purchase results pass through a wrapper that sets Bought on success before
 * forwarding to the caller's callback.
 */
using System.Linq;
using UnityEngine;

public class CubePurchaseWindow : CBaseComponent
{
    public UILabel TitleLabel;
    public UILabel SecondaryTitle;

    public TweenAlpha AlphaTween;

    public Sprite[] CubeSprites = new Sprite[0];

    public BuyItemCube CubePrefab;
    public UIGrid CubeGrid;

    public bool Bought { get; protected set; }
    private Callback OnFinish;
    private Callback OnPurchaseStart;
    private Callback<bool> OnPurchaseEnd;

    public void Initialize(Callback onFinish = null, Callback onPurchaseStart = null, Callback<bool> onPurchaseEnd = null)
    {
        // AddCubeEntry copies OnPurchaseStart and OnPurchaseEnd into each entry when it is
        // created, so entries built during this call get whatever values these fields hold at that
        // moment.
        InitializeCubes();

        OnFinish = onFinish;
        OnPurchaseStart = onPurchaseStart;

        if (onPurchaseEnd == null)
        {
            OnPurchaseEnd = (bool success) =>
            {
                if (success)
                {
                    Bought = true;
                }
            };
        }
        else
        {
            OnPurchaseEnd = (bool success) =>
            {
                if (success)
                {
                    Bought = true;
                }
                onPurchaseEnd(success);
            };
        }

        // Any language other than English swaps the main title for the secondary one.
        if (Localization.language != Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
        {
            TitleLabel.cachedGameObject.SetActive(false);
            SecondaryTitle.cachedGameObject.SetActive(true);
        }
    }

    void InitializeCubes()
    {
        var uninitializedCubePacks = StoreData.CubePacks.FindAll(pack => !pack.FullyInitialized);
        if (uninitializedCubePacks.Count != 0)
        {
            CyvavelStoreManager.RequestProductData((bool result) =>
            {
                if (uninitializedCubePacks != null && CubeGrid != null)
                {
                    //Add non initialized PFs that were yet to be added to the store.
                    uninitializedCubePacks.ForEach(pack =>
                    {
                        if (pack != null)
                        {
                            BuyItemCube temp = AddCubeEntry();
                            // The sprite index is the pack's position in StoreData.CubePacks
                            // clamped to the last sprite: with 4 sprites, the pack at index 5 uses
                            // sprite 3.
                            temp.Initialize(pack, CubeSprites[Mathf.Min(StoreData.CubePacks.IndexOf(pack), CubeSprites.Length - 1)]);
                            if (!pack.FullyInitialized)
                            {
                                temp.SetUnavailable();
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
            });
        }

        var initializedCubePacks = StoreData.CubePacks.FindAll(pack => pack.FullyInitialized);
        foreach (CubePack pack in initializedCubePacks)
        {
            BuyItemCube temp = AddCubeEntry();
            temp.Initialize(pack, CubeSprites[Mathf.Min(StoreData.CubePacks.IndexOf(pack), CubeSprites.Length - 1)]);
        }

        // The grid repositions on its next update, and the scroll view returns to its start.
        CubeGrid.repositionNow = true;
        CubeGrid.GetComponent<UIScrollView>().ResetPosition();
    }

    BuyItemCube AddCubeEntry()
    {
        BuyItemCube item = NGUITools.AddChild(CubeGrid.gameObject, CubePrefab._gameobject).GetComponent<BuyItemCube>();
        item.m_OnPurchaseStart = OnPurchaseStart;
        item.m_OnPurchaseEnd = OnPurchaseEnd;
        // Entries take the window's layer so the same UI camera renders them.
        NGUITools.SetLayer(item._gameobject, _gameobject.layer);
        item._gameobject.SetActive(true);
        item.GetCachedComponent<UIWidget>().width = 1000;
        return item;
    }

    public void Close()
    {
        // Close reverses the alpha tween, and only when it finishes are OnFinish run and the
        // window destroyed.
        AlphaTween.SetOnFinished(() =>
        {
            if (OnFinish != null)
            {
                OnFinish();
            }
            Destroy(_gameobject);
        });

        AlphaTween.PlayReverse();
    }
}
