/*
 * Offers to finish a shooter's repairs for a cost that RepairData gives by star count. PressButton
 * closes the popup, then opens the cube purchase window if premium units are short. Otherwise it
 * asks the server to repair and, on a non-null reply, shows RepairsCompletePopup with the stored
 * callback.
 */
using UnityEngine;

public class SpeedRepairsPopup : ToastPopup
{
  public UILabel ShooterNameLabel;
  public UILabel CostLabel;
  public ShooterPortrait Portrait;
  private ShooterData m_ShooterData;
  private ShooterInstance m_Instance;
  private RepairData m_RepairData;
  private Callback m_RepairsComplete;

  public void Initialize(ShooterData shooterData, ShooterInstance instance, Callback repairsComplete = null)
  {
    m_ShooterData = shooterData;
    m_Instance = instance;
    m_RepairsComplete = repairsComplete;
    m_RepairData = RepairData.GetRepairFromStars((int)m_ShooterData.Stars);

    Initialize(Localization.Get("speedRepairs"), Localization.Get("mostShootersRepair"));
    Initialize(false, null);
    SetCancelButton(false);

    ShooterNameLabel.text = m_ShooterData.Name.ToUpper();
    CostLabel.text = m_RepairData.Cost.ToString();
    Portrait.Initialize(m_ShooterData.ItemId);
  }

  public new void Start()
  {
    Portrait.SetCooldown(false);
  }

  public void PressButton()
  {
    Close();
    // When CheckCooldown returns false, no request is sent and the completion popup is shown at
    // once.
    if (Portrait.CheckCooldown())
    {
      //if not enough cubes, go to the marketplace
      if (User.Me.PremiumCount < (long)m_RepairData.Cost)
      {
        // Example: a cost of 10 with 7 owned opens the purchase window instead of repairing.
        CubePurchaseWindow window = ((GameObject)Instantiate(Resources.Load("Prefabs/GUI/CubePurchaseWindow"))).GetComponent<CubePurchaseWindow>();
        window.Initialize(null);
      }
      else
      {
        User.RepairShooter(m_Instance.InstanceID, delegate(NetworkException ex, JSONObject resp)
          {
            // A network exception ends the callback with no popup and no log.
            if (ex != null)
            {
              return;
            }
            if (resp == null)
            {
              Debug.LogError("response is null!");
              return;
            }
            PopupManager.SpawnRepairsCompletePopup(m_ShooterData, m_RepairsComplete);
 
          });
      }
    }
    else
      PopupManager.SpawnRepairsCompletePopup(m_ShooterData, m_RepairsComplete);
  }

  public void Cancel()
  {
    Close();
  }
}
