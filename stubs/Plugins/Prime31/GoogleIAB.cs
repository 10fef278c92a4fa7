// Stand-in for Prime31's Google billing plugin (GoogleIAB, GoogleIABManager, GooglePurchase, GoogleSkuInfo, IAPProduct): billing is available and offers the store's packs at their prices, but answers every purchase unpaid (cancelled); only a test's AllowPurchase lets one purchase of a pack succeed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GoogleSkuInfo
{
	public string productId { get; private set; }
	public string price { get; private set; }
	public string priceCurrencyCode { get; private set; }

	public GoogleSkuInfo(string productId, string price, string priceCurrencyCode)
	{
		this.productId = productId;
		this.price = price;
		this.priceCurrencyCode = priceCurrencyCode;
	}

	public override string ToString()
	{
		return string.Format("<GoogleSkuInfo> productId: {0}, price: {1}, priceCurrencyCode: {2}", productId, price, priceCurrencyCode);
	}
}

public class GooglePurchase
{
	public string productId { get; private set; }
	public string orderId { get; private set; }
	public string purchaseToken { get; private set; }

	public GooglePurchase(string productId, string orderId, string purchaseToken)
	{
		this.productId = productId;
		this.orderId = orderId;
		this.purchaseToken = purchaseToken;
	}

	public override string ToString()
	{
		return string.Format("<GooglePurchase> productId: {0}, orderId: {1}, purchaseToken: {2}", productId, orderId, purchaseToken);
	}
}

public class IAPProduct
{
	public string productId;
	public string price;
	public string currencyCode;

	public IAPProduct(GoogleSkuInfo product)
	{
		productId = product.productId;
		price = product.price;
		currencyCode = product.priceCurrencyCode;
	}

	public override string ToString()
	{
		return string.Format("<IAPProduct> productId: {0}, price: {1}, currencyCode: {2}", productId, price, currencyCode);
	}
}

public class GoogleIABManager
{
	public static event Action billingSupportedEvent;
	public static event Action<string> billingNotSupportedEvent;
	public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static event Action<string> queryInventoryFailedEvent;
	public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
	public static event Action<GooglePurchase> purchaseSucceededEvent;
	public static event Action<string, int> purchaseFailedEvent;
	public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
	public static event Action<string> consumePurchaseFailedEvent;

	internal static void BillingSupported() { billingSupportedEvent?.Invoke(); }

	internal static void QueryInventorySucceeded(List<GoogleSkuInfo> items) { queryInventorySucceededEvent?.Invoke(new List<GooglePurchase>(), items); }
	internal static void PurchaseSucceeded(GooglePurchase purchase) { purchaseSucceededEvent?.Invoke(purchase); }
	internal static void PurchaseFailed(string error, int response) { purchaseFailedEvent?.Invoke(error, response); }
	internal static void ConsumePurchaseSucceeded(GooglePurchase purchase) { consumePurchaseSucceededEvent?.Invoke(purchase); }
	internal static void ConsumePurchaseFailed(string error) { consumePurchaseFailedEvent?.Invoke(error); }
}

public class GoogleIAB
{
	const int BILLING_RESPONSE_RESULT_USER_CANCELED = 1;

	// The packs the game's store listing offers (store.json's googleId), at their prices (its costUSD).
	static readonly Dictionary<string, GoogleSkuInfo> s_Catalog = new[]
	{
		new GoogleSkuInfo("com.darbles.cubes.small", "$0.99", "USD"),
		new GoogleSkuInfo("com.darbles.cubes.large", "$4.99", "USD"),
		new GoogleSkuInfo("com.darbles.cyvavel.small", "$0.99", "USD"),
		new GoogleSkuInfo("com.darbles.cyvavel.large", "$4.99", "USD")
	}.ToDictionary(product => product.productId);
	static readonly HashSet<string> s_Allowed = new HashSet<string>();
	static readonly Dictionary<string, GooglePurchase> s_Owned = new Dictionary<string, GooglePurchase>();
	static int s_Orders;

	/// <summary>Only tests call this: lets the next purchase of the product succeed, as if paid.</summary>
	public static void AllowPurchase(string productId)
	{
		s_Allowed.Add(productId);
	}

	public static void init(string publicKey)
	{
		PlayerLoop.RunOnMainThread(() => GoogleIABManager.BillingSupported());
	}

	public static void setAutoVerifySignatures(bool shouldVerify)
	{
	}

	public static void queryInventory(string[] skus)
	{
		List<GoogleSkuInfo> items = skus.Where(s_Catalog.ContainsKey).Select(sku => s_Catalog[sku]).ToList();
		PlayerLoop.RunOnMainThread(() => GoogleIABManager.QueryInventorySucceeded(items));
	}

	public static void purchaseProduct(string sku)
	{
		if (!s_Allowed.Remove(sku))
		{
			PlayerLoop.RunOnMainThread(() => GoogleIABManager.PurchaseFailed("User canceled.", BILLING_RESPONSE_RESULT_USER_CANCELED));
			return;
		}
		s_Orders++;
		var purchase = new GooglePurchase(sku, "GPA.0000-0000-0000-" + s_Orders.ToString("D5"), Guid.NewGuid().ToString("N"));
		s_Owned[sku] = purchase;
		PlayerLoop.RunOnMainThread(() => GoogleIABManager.PurchaseSucceeded(purchase));
	}

	public static void consumeProduct(string sku)
	{
		GooglePurchase purchase;
		if (s_Owned.TryGetValue(sku, out purchase))
		{
			s_Owned.Remove(sku);
			PlayerLoop.RunOnMainThread(() => GoogleIABManager.ConsumePurchaseSucceeded(purchase));
		}
		else
			PlayerLoop.RunOnMainThread(() => GoogleIABManager.ConsumePurchaseFailed("Item not owned: " + sku));
	}
}
