/*
 * Confirmation window for selling copies of one shooter back to the store. Open reads the owned
 * count and unit cost, resets the amount to one and fades the window in. Plus and minus keep the
 * amount between one and the owned count and redraw the total price. OnSellPressed asks for
 * confirmation, then posts a store.sell request; on success it refreshes player info, reports the
 * sale in a toast, redraws the counts when the toast ends and raises OnShooterSell. Failures show
 * an error popup, and a failed request also closes the window.
 */
using UnityEngine;
using System.Collections.Generic;

public class SellShooterWindow : MonoBehaviour {
    public delegate void OnSell();
    /// <summary>
    /// Static event raised after each successful sale, once player info has been refreshed.
    /// </summary>
    public static event OnSell OnShooterSell;

    #region << member definitions >>
    public UI2DSprite ShooterImage;
    public UILabel ShooterName;
    public UILabel QuantityOwned;
    public UILabel QuantitySelling;
    public UILabel BigQuantitySelling;
    public UILabel QuantityOwnedValue;
    public UILabel QuantitySellingValue;
    public UIButton SubtractButton;
    public UIButton AddButton;

    public UI2DSprite DarbleSprite;
    public UI2DSprite CubeSprite;

    private TweenAlpha m_TweenAlpha;
    private int m_ShooterCost;
    private int m_AmtOwned = 1;
    private int m_AmtSelling = 1;
    private ShooterData m_ShooterSelling;
    #endregion

    #region << button functions >>
    //functions to handle clicks/other input
    void Start()
    {
        // A 0.1 second debounce keeps rapid taps on the amount buttons from counting twice.
        AddButton.debounce = SubtractButton.debounce = true;
        AddButton.debounceDelay = SubtractButton.debounceDelay = 0.1f;
    }

    public void Close()
    {
        // Before the first Open there is no tween, so Close does nothing.
        if (m_TweenAlpha != null)
        { 
            m_TweenAlpha.PlayReverse();
        }
    }
    #region << public interface >>
    public void OnPlusClicked()
    {
        // Clamped to the owned count, e.g. owning 3 with 3 already chosen, plus leaves it at 3;
        // the total is amount times unit cost.
        m_AmtSelling = Mathf.Min(m_AmtSelling + 1, m_AmtOwned);
        BigQuantitySelling.text = QuantitySelling.text = m_AmtSelling.ToString();
        QuantitySellingValue.text = (m_AmtSelling*m_ShooterCost).ToString();
    }
    public void OnMinusClicked()
    {
        // The amount never drops below one.
        m_AmtSelling = Mathf.Max(m_AmtSelling-1, 1);
        BigQuantitySelling.text = QuantitySelling.text = m_AmtSelling.ToString();
        QuantitySellingValue.text = (m_AmtSelling * m_ShooterCost).ToString();
    }
    public void OnSellPressed()
    {
        // Runs only if the player confirms, sending the item id and the amount chosen at that
        // moment.
        Callback execute = () =>
        {
            JSONObject JSONmsg = new JSONObject();
            JSONmsg.AddField("itemId", m_ShooterSelling.ItemId);
            JSONmsg.AddField("quantity", m_AmtSelling);
            List<int> HttpPermission = new List<int>() { 400 };
            NetworkManager.WriteHTTP("store.sell", JSONmsg, delegate (NetworkException ex, JSONObject buyResult)
            {
				if (ex == null && buyResult != null)
				{
					User.GetPlayerInfo(y =>
					{
                        //if the window was torn down in the meantime, stop here
                        if (m_ShooterSelling == null ||
                         ShooterName == null ||
                         QuantityOwned == null ||
                         QuantityOwnedValue == null ||
                         QuantitySelling == null ||
                         QuantitySellingValue == null ||
                         BigQuantitySelling == null)
                        {
                            return;
                        }
                        // The owned count is re-read from the refreshed player data and the amount
                        // reset to one.
                        m_AmtOwned = (int)User.Me.GetShooterCount(m_ShooterSelling.ItemId);
                        m_AmtSelling = 1;

                        // Premium shooters are priced in cubes, all others in the other currency
                        // name.
                        string soldUnit = "Cyvavel";
						if (m_ShooterSelling.Premium)
						{
							soldUnit = "Cubes";
						}
						string soldShooterMsg = Localization.Get("soldShooter");
						soldShooterMsg = soldShooterMsg.Replace("[SHOOTER]", ShooterName.text);
						// The total label still shows the price of the amount just sold here,
						// because the labels are redrawn only in the toast callback below.
						soldShooterMsg = soldShooterMsg.Replace("[PRICE]", QuantitySellingValue.text);
						soldShooterMsg = soldShooterMsg.Replace("[CURRENCY]", soldUnit);
						PopupManager.SpawnToast(soldShooterMsg, null, delegate
						{
                            QuantityOwned.text = m_AmtOwned.ToString();
                            QuantityOwnedValue.text = (m_ShooterCost * m_AmtOwned).ToString();
                            BigQuantitySelling.text = QuantitySelling.text = m_AmtSelling.ToString();
                            QuantitySellingValue.text = m_ShooterCost.ToString();
                            // Selling the last copy closes the window.
                            if (m_AmtOwned <= 0)
                            {
                                Close();
                            }

                        });

                        if (OnShooterSell != null)
                        {
                            OnShooterSell();
                        }

                    }
					
					, (error) => {
						string errorCode = error.Code;
						PopupManager.SpawnError("unrecoverableError", null, 2, errorCode);
					});
				}
				else
				{
                    Close();
					// The error code is the exception's type name, or a fixed text when the
					// response is missing.
					string errorCode = ex != null ? ex.GetType().ToString() : "null response";
					PopupManager.SpawnError("unrecoverableError", null, 2, errorCode);
				}
			}, null, HttpPermission);
        };
        string unit = "Cyvavel";
        if (m_ShooterSelling.Premium)
        {
            unit = "Cubes";
        }
        string sellShooterFor = Localization.Get("sellShooterFor");
        sellShooterFor = sellShooterFor.Replace("[SHOOTER]", ShooterName.text);
        sellShooterFor = sellShooterFor.Replace("[PRICE]", QuantitySellingValue.text);
        sellShooterFor = sellShooterFor.Replace("[CURRENCY]", unit);

        // Confirm popup with the execute callback on one button and no action on the other.
        PopupManager.SpawnConfirm(sellShooterFor, new KeyValuePair<string, Callback>(null, execute), new KeyValuePair<string, Callback>(null, null));
    }
    //main function
    public void Open(ShooterData shooterdata)
    {
        // Stored before the null check, so opening with null also drops the previous shooter.
        m_ShooterSelling = shooterdata;
        if(shooterdata == null)
        {
            Debug.LogWarning("Cannot open SellShooterWindow with invalid shooter data!");
            return;
        }

        //populate the write data
        ShooterName.text = shooterdata.Name;
        m_ShooterCost = (int)shooterdata.Cost;
        m_AmtOwned = (int)User.Me.GetShooterCount(shooterdata.ItemId);

        QuantityOwned.text = m_AmtOwned.ToString();
        QuantityOwnedValue.text = (m_AmtOwned * m_ShooterCost).ToString();
        m_AmtSelling = 1;
        BigQuantitySelling.text = QuantitySelling.text = m_AmtSelling.ToString();
        QuantitySellingValue.text = m_ShooterCost.ToString();
        // With none owned, an error is shown and the window is not faded in, though the labels
        // were already filled.
        if (m_AmtOwned < 1)
        {
            PopupManager.SpawnError("cantSellNone", null, 2, "m_AmtOwned < 1");
            return;
        }
        //populate the graphical data
        if (m_ShooterSelling.Premium)
        {
            DarbleSprite.gameObject.SetActive(false);
            CubeSprite.gameObject.SetActive(true);
        } else
        {
            DarbleSprite.gameObject.SetActive(true);
            CubeSprite.gameObject.SetActive(false);
        }
        shooterdata.GetClosedSprite(sprite =>
        {
            ShooterImage.sprite2D = sprite;
        });
        //activate the tween
        if (m_TweenAlpha == null)
        {
            m_TweenAlpha = GetComponent<TweenAlpha>();
        }
        m_TweenAlpha.PlayForward();
    }
    #endregion
    #endregion
}
