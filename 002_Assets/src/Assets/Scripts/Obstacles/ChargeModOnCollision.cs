/*
 * When an object with a Charge component collides, changes its charge by ChargeValue, in single
 * player or on the multiplayer sending client only.
 */
using UnityEngine;

public class ChargeModOnCollision : CBaseComponent
{
    public int ChargeValue = -15;

    private void OnCollisionEnter(Collision collision)
    {
        Charge charge = collision.gameObject.GetComponent<Charge>();

        if (charge != null)
        {
            if (!GameManager.Instance.isMultiplayer() || NetworkRigidbodyManager.Instance.Sender)
            {
                charge.ModifyCharge(ChargeValue);
            }
        }
    }
}
