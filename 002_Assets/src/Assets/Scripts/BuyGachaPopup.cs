/*
 * Offers to buy the gacha pod that holds a given shooter, then either sends the player to the shop
 * or buys the pod from the server. Initialize must run first, because it sets m_GachaData and
 * m_ShooterID, which PressButton and SavePlace read. PressButton closes the popup and checks the
 * balance of the pod's currency: premium pods use PremiumCount and others use DarbleCount. A
 * shortfall opens a dialog whose action saves the shooter focus and loads the Buy scene. Otherwise
 * it posts the purchase, and a reply with a won shooter loads the Gacha scene.
 */
using UnityEngine;
using System.Collections.Generic;

public class BuyGachaPopup : ToastPopup
{
  public UITexture ImageSprite;
  public UILabel CostLabel;
  public UI2DSprite PremiumSprite;
  public UI2DSprite CyvavelSprite;
  private GachaData m_GachaData;
  private string m_ShooterID;

  public void Initialize(string shooterID )
  {
    m_ShooterID = shooterID;
    m_GachaData = GachaData.GetGachaFromShooterID(m_ShooterID);

    // The [SHOOTER] and [GACHA] placeholders are replaced with the shooter's name and the pod's
    // name.
    string body = Localization.Get("shooterInGacha");
    body = body.Replace("[SHOOTER]",ShooterData.GetShooterFromID(m_ShooterID).Name);
    body = body.Replace("[GACHA]",m_GachaData.Name);

    Initialize(m_GachaData.Name, body);
    Initialize(true, null);
    SetCancelButton(true);

    CostLabel.text = m_GachaData.Cost.ToString();

    // Exactly one currency sprite is shown, matching the pod's Premium flag.
    PremiumSprite.gameObject.SetActive(m_GachaData.Premium);
    CyvavelSprite.gameObject.SetActive(!m_GachaData.Premium);

    // The pod image arrives asynchronously; a null download only logs a warning and leaves the
    // texture as it was.
    AssetCacheManager.DownloadAndCacheImage(m_GachaData.PodUrl, tex => 
    {
      if (tex == null)
        Debug.LogWarning("tex downloaded for image is null!");
      else
        ImageSprite.mainTexture = tex;
    });
  }

  public void PressButton()
  {
    Close();
    // The currency name is a localization key for the message and also the value stored under
    // targetShop: "Cubes" for premium pods and "Cyvavel" otherwise.
    string currency = "Cyvavel";
    if (m_GachaData.Premium)
      currency = "Cubes";

    if(m_GachaData.Premium){
      if (User.Me.PremiumCount < m_GachaData.Cost)
      {
        string getMore = Localization.Get("getMore");
        string cantAfford = Localization.Get("cantAfford");

        cantAfford = cantAfford.Replace("[ITEM]", Localization.Get("pod"));
        cantAfford = cantAfford.Replace("[COST]", m_GachaData.Cost.ToString());
        cantAfford = cantAfford.Replace("[CURRENCY]", Localization.Get(currency));
        cantAfford = cantAfford.Replace("[COMMA]", ",");
        cantAfford = cantAfford.Replace("[AMOUNT]", User.Me.PremiumCount.ToString());

        string getMoreCurrency = Localization.Get("getMoreCurrency");
        getMoreCurrency = getMoreCurrency.Replace("[CURRENCY]", currency);

        PopupManager.SpawnDialog(getMore, cantAfford, new KeyValuePair<string, Callback>(getMoreCurrency,new Callback(() =>
        {
          SavePlace();
          DataStore.Add("targetShop", currency);
          Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
        })),null,true,200);
        return;
      }
    }else if (User.Me.DarbleCount < m_GachaData.Cost)
    {
      string getMore = Localization.Get("getMore");
      string cantAfford = Localization.Get("cantAfford");

      cantAfford = cantAfford.Replace("[ITEM]", Localization.Get("pod"));
      cantAfford = cantAfford.Replace("[COST]", m_GachaData.Cost.ToString());
      cantAfford = cantAfford.Replace("[CURRENCY]", Localization.Get(currency));
      cantAfford = cantAfford.Replace("[COMMA]", ",");
      cantAfford = cantAfford.Replace("[AMOUNT]", User.Me.DarbleCount.ToString());

      string getMoreCurrency = Localization.Get("getMoreCurrency");
      getMoreCurrency = getMoreCurrency.Replace("[CURRENCY]", currency);

      PopupManager.SpawnNotEnoughCyvavelPopup(getMore, cantAfford, new KeyValuePair<string, Callback> (getMoreCurrency,new Callback(() =>
      {
        SavePlace();
        DataStore.Add("targetShop", currency);
        Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
      })),null,true,200);
      return;
    }

    JSONObject request = new JSONObject();
    request.AddField("gachaId", m_GachaData.ItemId);
    CrittercismManager.LeaveBreadcrumb("Purchasing pack: " + m_GachaData.ItemId);

    NetworkManager.WriteHTTP("gacha.buyGacha", request, (ex, response) =>
    {
      // A failed request, or a reply without wonShooter, does nothing more; the popup was already
      // closed at the top of PressButton.
      if (ex == null && response != null && response.HasField("wonShooter"))
      {
        AnalyticsManager.LogEvent((m_GachaData.Premium ? "CUBE.LOSE" : "DARBLE.LOSE"), new Dictionary<string, object>() {
          { "lose", m_GachaData.Cost },
          { "type", "SALE.POD" }});
        
        AnalyticsManager.LogEvent("SALE.POD", new Dictionary<string, object>() { 
          { "itemId"  , m_GachaData.ItemId        }, 
          { "price"    , m_GachaData.Cost         },  
          { "premium"  , m_GachaData.Premium } });

        string shooterId = new ShooterInstance(response.GetField("wonShooter")).ShooterID;
        CrittercismManager.LeaveBreadcrumb("Won shooter: " + shooterId);

        SavePlace();

        // The pod and the won shooter are handed over through DataStore under gachaInitData before
        // the scene load starts.
        DataStore.Add("gachaInitData", new GachaScreen.InitData(m_GachaData, shooterId));
        Singleton<LevelTransitionManager>.Instance.LoadScene("Gacha");
      }
    });
  }

  public void Cancel()
  {
    Close();
  }

  /// <summary>
  /// Stores the shooter ID under focusShooter before each scene change this popup starts.
  /// </summary>
  private void SavePlace()
  {
    DataStore.Add("focusShooter", m_ShooterID);
  }

}
