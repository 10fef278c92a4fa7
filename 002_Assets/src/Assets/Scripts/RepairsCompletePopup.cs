/*
 * Tells the player a shooter's repairs are done, showing the name in the body, the name
 * upper-cased in a label, and the portrait. Cancel closes the popup and then runs the optional
 * callback.
 */
using UnityEngine;

public class RepairsCompletePopup : ToastPopup
{
  public UILabel ShooterNameLabel;
  public ShooterPortrait Portrait;
  private ShooterData m_ShooterData;
  private Callback m_RepairsComplete;

  public void Initialize(ShooterData shooterData, Callback repairsComplete = null)
  {
    m_ShooterData = shooterData;
    m_RepairsComplete = repairsComplete;

    Initialize(Localization.Get("repairsComplete"), Localization.Get("shooterRepaired").Replace("[SHOOTER]", m_ShooterData.Name));
    Initialize(false, null);
    SetCancelButton(false);

    ShooterNameLabel.text = m_ShooterData.Name.ToUpper();
    Portrait.Initialize(m_ShooterData.ItemId);
  }

  public void Cancel()
  {
    Close();
    if (m_RepairsComplete != null)
      m_RepairsComplete();
  }
}
