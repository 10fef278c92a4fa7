/*
 * When this object is destroyed, it takes 99 from the active player's Charge if that charge is
 * positive, and the result is clamped at zero. This happens only in single-player or on the
 * network sender side.
 */
using UnityEngine;


public class ChargeDarble : CBaseComponent
{
	public int ChargeValue = 15;

	public void OnDestroy()
	{
		if (!GameManager.Instance)
			return;

		if (!GameManager.Instance.isMultiplayer() || NetworkRigidbodyManager.Instance.Sender)
		{
			if (GameManager.Instance.GetActivePlayer() != null)
			{
				Charge charge = GameManager.Instance.GetActivePlayer().GetCachedComponent<Charge>();
				if (charge != null && charge.ChargeValue > 0)
				{
					charge.ModifyCharge(-99);
				}
			}
		}
	}
}
