/*
 * Runs Google Play in-app billing for darble and cube packs. Initialize subscribes to the billing
 * plugin's events once and starts setup, queuing callers until onBillingSupported or
 * onBillingNotSupported answers them all. RequestProductData queries the SKUs and copies each
 * returned product onto the pack with the same Google id, retrying failed queries after a delay. A
 * purchase runs purchaseProduct, then a consume on success, then a store.redeemIap request
 * carrying the receipt, and only that reply reaches the caller. One purchase may run at a time,
 * tracked by IsPurchasePending and the two purchase callback fields.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;


public static class CyvavelStoreManager
{
    private const string ANDROID_STORE_KEY = "YOUR_GOOGLE_PLAY_LICENSE_KEY";
    /// <summary>
    /// Query attempts allowed before onQueryInventoryFailed gives up and reports failure.
    /// </summary>
    private const int MAX_REQUEST_ATTEMPTS = 3;

    /// <summary>
    /// Counted up per inventory query in RequestProductData and reset to zero on success or after
    /// giving up; ConnectDelay scales with it.
    /// </summary>
    private static int m_ConnectAttempts = 0;
    /// <summary>
    /// Keeps the plugin handlers from being added twice, which would run each handler twice per
    /// event.
    /// </summary>
    private static bool m_CallbacksSetup = false;

    /// <summary>
    /// A non-empty list means setup is under way. The first caller's entry is added even when null,
    /// so later callers queue behind it instead of starting setup again.
    /// </summary>
    private static readonly List<Callback<bool, string>> mInitCallbacks = new List<Callback<bool, string>>();
    /// <summary>
    /// Same rule for inventory queries: a non-empty list means a query is in flight.
    /// </summary>
    private static readonly List<Callback<bool>> mRequestCallbacks = new List<Callback<bool>>();

    /// <summary>
    /// At most one of the two is set, since both purchase methods refuse while either is set;
    /// handlers check the darble callback first.
    /// </summary>
    private static Callback<bool, string> mPurchaseCyvavelCallback = null;
    private static Callback<bool, string> mPurchaseCubesCallback = null;

    public static bool IsBillingSupported { get; private set; }
    public static bool IsPurchasePending { get; private set; }


    /// <summary>
    /// Three seconds per attempt, capped at ten. After attempts 1 and 2 the retry waits 3 s and 6
    /// s; the cap only matters past three attempts.
    /// </summary>
    static float ConnectDelay()
    {
        return Mathf.Min(m_ConnectAttempts * 3f, 10f);
    }

    static public void Initialize(Callback<bool, string> callback = null)
    {
        Debug.Log("CyvavelStoreManager.Initialize()");

        // Once billing is known to work, callers get an immediate true.
        if (IsBillingSupported)
        {
            if (callback != null)
                callback(true, "Already initialized.");

            return;
        }

        // Setup is already running, so this caller joins the queue; a null callback is simply
        // dropped.
        if (mInitCallbacks.Count > 0)
        {
            if (callback != null)
                mInitCallbacks.Add(callback);

            return;
        }

        mInitCallbacks.Add(callback);

        // A fresh setup starts with no purchase marked pending.
        IsPurchasePending = false;

        SetupCallbacks();

        List<string> skus = new List<string>();
        skus.AddRange(StoreData.GetDarblePackSKUs());
        skus.AddRange(StoreData.GetCubePackSKUs());

        // The answer comes back through onBillingSupported or onBillingNotSupported, which drain
        // mInitCallbacks.
        GoogleIAB.init(ANDROID_STORE_KEY);
    }

    static public void RequestProductData(Callback<bool> callback = null)
    {
        Debug.Log("CyvavelStoreManager.RequestProductData()");

        // We don't have billing set up yet, call init.
        if (!IsBillingSupported)
        {
            // Without billing, setup runs first and this method is re-entered on success; on
            // failure the caller gets false.
            Initialize((bool result, string msg) =>
                {
                    if (result == true)       RequestProductData(callback);
                    else if (callback != null) callback(false);
                });
            return;
        }

        // A query is in flight, so this caller shares its result.
        if (mRequestCallbacks.Count > 0)
        {
            if (callback != null)
                mRequestCallbacks.Add(callback);

            return;
        }

        mRequestCallbacks.Add(callback);

        // Counted before the query so the failure handler sees this attempt.
        m_ConnectAttempts++;

        List<string> skus = new List<string>();
        skus.AddRange(StoreData.GetDarblePackSKUs());
        skus.AddRange(StoreData.GetCubePackSKUs());

        Debug.Log("CyvavelStoreManager.RequestProductData() -> \n" + skus.ToString(true));

        GoogleIAB.queryInventory(skus.ToArray());
    }

    /// <summary>
    /// Checks run in this order: a null pack, billing setup (re-entering on success), a product id
    /// loaded by the inventory query, and no other purchase in flight.
    /// </summary>
    static public void PurchaseCubePack(CubePack pack, Callback<bool, string> callback = null)
    {
        if (pack == null)
        {
            if (callback != null)
                callback(false, "Invalid Product Data Provided");

            return;
        }

        Debug.Log("CyvavelStoreManager.PurchaseCubePack() -> " + pack.ItemId);

        if (!IsBillingSupported)
        {
            Initialize((bool result, string msg) =>
            {
                if (result == true)       PurchaseCubePack(pack, callback);
                else if (callback != null) callback(false, "Failed to initialize IAP manager.");
            });
            return;
        }

        if (string.IsNullOrEmpty(pack.Product.productId))
        {
            if (callback != null)
                callback(false, "Invalid ProductID in pack.");

            return;
        }

        // A pending purchase of either kind blocks both kinds.
        if (IsPurchasePending || mPurchaseCubesCallback != null || mPurchaseCyvavelCallback != null)
        {
            if (callback != null)
                callback(false, "IAP purchase already pending.");

            return;
        }

        // Stored before the plugin call so the purchase, consume and redeem handlers can find it.
        mPurchaseCubesCallback = callback;
        IsPurchasePending = true;

        GoogleIAB.purchaseProduct(pack.Product.productId);
    }

    /// <summary>
    /// Mirrors PurchaseCubePack but stores the caller in the darble callback field.
    /// </summary>
    static public void PurchaseDarblePack(CyvavelPack pack, Callback<bool, string> callback = null)
    {
        if (pack == null)
        {
            if (callback != null)
                callback(false, "Invalid Product Data Provided");

            return;
        }

        Debug.Log("CyvavelStoreManager.PurchaseDarblePack() -> " + pack.ItemId);

        if (!IsBillingSupported)
        {
            Initialize((bool result, string msg) =>
            {
                if (result == true)       PurchaseDarblePack(pack, callback);
                else if (callback != null) callback(false, "Failed to initialize IAP manager.");
            });
            return;
        }

        if (string.IsNullOrEmpty(pack.Product.productId))
        {
            if (callback != null)
                callback(false, "Invalid ProductID in pack.");

            return;
        }

        if (IsPurchasePending || mPurchaseCubesCallback != null || mPurchaseCyvavelCallback != null)
        {
            if (callback != null)
                callback(false, "IAP purchase already pending.");

            return;
        }

        mPurchaseCyvavelCallback = callback;
        IsPurchasePending = true;

        GoogleIAB.purchaseProduct(pack.Product.productId);
    }

    /// <summary>
    /// Parses the product's price string as currency, using its currency code as the currency
    /// symbol, and only logs the result. If parsing fails, TryParse leaves cur at zero, so zero is
    /// logged; {0:C} formats the price with the current culture.
    /// </summary>
    public static void LogAdjustIAPEvent(IAPData m_IAPData, string eventName)
    {
        NumberFormatInfo nfi = new NumberFormatInfo { CurrencySymbol = m_IAPData.Product.currencyCode };

        string price = m_IAPData.Product.price;
        decimal cur;
        decimal.TryParse(price, NumberStyles.Currency, nfi, out cur);

        double doublePrice = (double)cur;

        Debug.Log("Event: " + eventName);
        Debug.Log("Price: " + string.Format("{0:C}", cur));
        Debug.Log("Currency Code: " + m_IAPData.Product.currencyCode);
        Debug.Log("Product ID: " + m_IAPData.Product.productId);
    }

    #region Callback Setup / Teardown.

    /// <summary>
    /// Undoes SetupCallbacks and clears the flag so a later Initialize can subscribe again.
    /// </summary>
    public static void TearDownCallbacks()
    {
        if (!m_CallbacksSetup)
            return;

        m_CallbacksSetup = false;

        GoogleIABManager.billingSupportedEvent                  -= onBillingSupported;
        GoogleIABManager.billingNotSupportedEvent               -= onBillingNotSupported;
        GoogleIABManager.queryInventorySucceededEvent           -= onQueryInventorySuccess;
        GoogleIABManager.queryInventoryFailedEvent              -= onQueryInventoryFailed;
        GoogleIABManager.purchaseCompleteAwaitingVerificationEvent -= onPurchaseAwaitingVerification;
        GoogleIABManager.purchaseSucceededEvent                 -= onPurchaseSuccessful;
        GoogleIABManager.purchaseFailedEvent                    -= onPurchaseFailed;
        GoogleIABManager.consumePurchaseSucceededEvent          -= onConsumeSuccess;
        GoogleIABManager.consumePurchaseFailedEvent             -= onConsumeFailed;
    }

    private static void SetupCallbacks()
    {
        if (m_CallbacksSetup)
            return;

        m_CallbacksSetup = true;

        GoogleIABManager.billingSupportedEvent                  += onBillingSupported;
        GoogleIABManager.billingNotSupportedEvent               += onBillingNotSupported;
        GoogleIABManager.queryInventorySucceededEvent           += onQueryInventorySuccess;
        GoogleIABManager.queryInventoryFailedEvent              += onQueryInventoryFailed;
        GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += onPurchaseAwaitingVerification;
        GoogleIABManager.purchaseSucceededEvent                 += onPurchaseSuccessful;
        GoogleIABManager.purchaseFailedEvent                    += onPurchaseFailed;
        GoogleIABManager.consumePurchaseSucceededEvent          += onConsumeSuccess;
        GoogleIABManager.consumePurchaseFailedEvent             += onConsumeFailed;
    }

    #endregion

    /// <summary>
    /// Ends a redeemed purchase: a null or JSON-null reply counts as failure and anything else as
    /// success, and the one stored purchase callback is called and then cleared.
    /// </summary>
    private static void CheckAndGiveCyvavel(JSONObject response)
    {
        IsPurchasePending = false;

        if (response == null || response.IsNull)
        {
            if (mPurchaseCyvavelCallback != null)
            {
                mPurchaseCyvavelCallback(false, "No response from verification server.");
                mPurchaseCyvavelCallback = null;
            }
            else if (mPurchaseCubesCallback != null)
            {
                mPurchaseCubesCallback(false, "No response from verification server.");
                mPurchaseCubesCallback = null;
            }
            return;
        }

        Debug.Log("CheckAndGiveCyvavel() -> response = " + response);

        if (mPurchaseCyvavelCallback != null)
        {
            mPurchaseCyvavelCallback(true, null);
            mPurchaseCyvavelCallback = null;
        }
        else if (mPurchaseCubesCallback != null)
        {
            mPurchaseCubesCallback(true, null);
            mPurchaseCubesCallback = null;
        }
    }

    #region IAP Event Callbacks.

    /// <summary>
    /// Turns off the plugin's own signature check, since the receipt goes to the server in
    /// onConsumeSuccess. It loads products right away, then answers every queued Initialize caller
    /// with true.
    /// </summary>
    private static void onBillingSupported()
    {
        IsBillingSupported = true;
        GoogleIAB.setAutoVerifySignatures(false);

        List<string> skus = new List<string>();
        skus.AddRange(StoreData.GetDarblePackSKUs());
        skus.AddRange(StoreData.GetCubePackSKUs());
        // Unlike RequestProductData, this query neither raises m_ConnectAttempts nor queues a
        // request callback.
        GoogleIAB.queryInventory(skus.ToArray());

        mInitCallbacks.ForEach(cb => { if (cb != null) cb(true, null); });
        mInitCallbacks.Clear();
    }

    private static void onBillingNotSupported(string error)
    {
        // Left false, so the next Initialize starts setup again.
        IsBillingSupported = false;
        Debug.LogError("onBillingNotSupported() -> error: " + error);

        mInitCallbacks.ForEach(cb => { if (cb != null) cb(false, error); });
        mInitCallbacks.Clear();
    }

    /// <summary>
    /// Each returned SKU is wrapped in an IAPProduct and set on the first darble pack with that
    /// Google id, or failing that on the first cube pack. SKUs that match neither are skipped, and
    /// the purchases list is only logged.
    /// </summary>
    private static void onQueryInventorySuccess(List<GooglePurchase> purchases, List<GoogleSkuInfo> items)
    {
        Debug.Log("onQueryInventorySuccess() -> purchases: " + purchases.ToString(true) + "\n items: " + items.ToString(true));


        if (items != null)
        {
            foreach (GoogleSkuInfo item in items)
            {
                var newProduct = new IAPProduct(item);
                bool foundCyvavelPack = false;
                foreach (CyvavelPack darblePack in StoreData.DarblePacks)
                {
                    if (newProduct.productId == darblePack.GoogleId)
                    {
                        darblePack.SetProduct(newProduct);
                        foundCyvavelPack = true;
                        break;
                    }
                }

                if (foundCyvavelPack == false)
                {
                    foreach (CubePack cubePack in StoreData.CubePacks)
                    {
                        if (newProduct.productId == cubePack.GoogleId)
                        {
                            cubePack.SetProduct(newProduct);
                            break;
                        }
                    }
                }
            }
        }

        // Reset so the next failure cycle starts again from the shortest delay.
        m_ConnectAttempts = 0;

        mRequestCallbacks.ForEach(cb => { if (cb != null) cb(true); });
        mRequestCallbacks.Clear();
    }

    private static void onQueryInventoryFailed(string error)
    {
        Debug.LogError("onQueryInventoryFailed() -> error: " + error);

        // Example: attempt 1 fails and retries after 3 s, attempt 2 fails and retries after 6 s,
        // and attempt 3 reaches the limit, so every waiting caller gets false.
        if (m_ConnectAttempts < MAX_REQUEST_ATTEMPTS)
        {
            // Wait and retry, keeping the pending callbacks.
            CoroutineSlave.Delay(() =>
            {
                // Copied and cleared before re-requesting, because RequestProductData only queues
                // when the list is non-empty. The first re-entry starts a new query and the rest
                // join it; with no waiters a bare query is sent.
                List<Callback<bool>> pending = new List<Callback<bool>>(mRequestCallbacks);
                mRequestCallbacks.Clear();
                if (pending.Count == 0) RequestProductData();
                else pending.ForEach(cb => RequestProductData(cb));
            }, ConnectDelay());
        }
        else
        {
            mRequestCallbacks.ForEach(cb => { if (cb != null) cb(false); });
            mRequestCallbacks.Clear();

            Debug.LogError("ANDROID IAP INVENTORY COULD NOT BE LOADED AFTER " + m_ConnectAttempts + " TRIES. IAP WILL NOT BE AVAILABLE.");
            m_ConnectAttempts = 0;
        }
    }

    /// <summary>
    /// Only logged; the flow continues in onPurchaseSuccessful.
    /// </summary>
    private static void onPurchaseAwaitingVerification(string purchaseData, string signature)
    {
        Debug.Log("onPurchaseAwaitingVerification() -> purchaseData: " + purchaseData + ", signature: " + signature);
    }

    /// <summary>
    /// Consumed at once so the pack can be bought again; the caller still waits for the consume
    /// result and the server redemption.
    /// </summary>
    private static void onPurchaseSuccessful(GooglePurchase purchase)
    {
        Debug.Log("onPurchaseSuccessful() -> purchase: " + purchase);
        GoogleIAB.consumeProduct(purchase.productId);
    }

    /// <summary>
    /// A failed purchase ends the pending state and passes the plugin error to whichever purchase
    /// callback is set.
    /// </summary>
    private static void onPurchaseFailed(string error, int response)
    {
        IsPurchasePending = false;
        Debug.LogError("onPurchaseFailed() -> error: " + error + ", response: " + response);

        if (mPurchaseCyvavelCallback != null)
        {
            mPurchaseCyvavelCallback(false, error);
            mPurchaseCyvavelCallback = null;
        }
        else if (mPurchaseCubesCallback != null)
        {
            mPurchaseCubesCallback(false, error);
            mPurchaseCubesCallback = null;
        }
    }

    private static void onConsumeSuccess(GooglePurchase purchase)
    {
        Debug.Log("onConsumeSuccess() -> purchase: " + purchase);

        // The receipt sent to the server holds the purchase token, order id and product id, with
        // platform and fake given as strings.
        JSONObject data = new JSONObject();
        data.AddField("receipt", purchase.purchaseToken);
        data.AddField("platform", "google");
        data.AddField("transactionId", purchase.orderId);
        data.AddField("itemId", purchase.productId);
        data.AddField("fake", "false");

        // Status 400 is passed in WriteHTTP's error code list.
        List<int> errCodes = new List<int> {400};

        NetworkManager.WriteHTTP("store.redeemIap", data, new Callback<NetworkException, JSONObject>((ex, json) =>
        {
            // On a request error the purchase ends with the exception message; otherwise the reply
            // goes to CheckAndGiveCyvavel.
            if (ex != null)
            {
                IsPurchasePending = false;
                Debug.LogError("onConsumeSuccess() -> Verification failure!\n" + ex);

                if (mPurchaseCyvavelCallback != null)
                {
                    mPurchaseCyvavelCallback(false, ex.Message);
                    mPurchaseCyvavelCallback = null;
                }
                else if (mPurchaseCubesCallback != null)
                {
                    mPurchaseCubesCallback(false, ex.Message);
                    mPurchaseCubesCallback = null;
                }
            }
            else CheckAndGiveCyvavel(json);
        }), null, errCodes);
    }

    /// <summary>
    /// A failed consume ends the purchase without contacting the server.
    /// </summary>
    private static void onConsumeFailed(string error)
    {
        IsPurchasePending = false;

        Debug.LogError("onConsumeFailed() -> error: " + error);

        if (mPurchaseCyvavelCallback != null)
        {
            mPurchaseCyvavelCallback(false, error);
            mPurchaseCyvavelCallback = null;
        }
        else if (mPurchaseCubesCallback != null)
        {
            mPurchaseCubesCallback(false, error);
            mPurchaseCubesCallback = null;
        }
    }

    #endregion
}
