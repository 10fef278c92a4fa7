/*
 * Holds a charge value with a maximum. ModifyCharge clamps the result to the range 0 to ChargeMax,
 * while Initialize stores both uint inputs as ints without clamping.
 */
using UnityEngine;


public class Charge : MonoBehaviour
{
	public int ChargeValue{ get; private set; }
	public int ChargeMax{ get; private set; }


	public void Initialize( uint value, uint chargeMax)
	{
		ChargeMax = (int) chargeMax;
		ChargeValue = (int) value;
	}

	public void ModifyCharge( int delta)
	{
		ChargeValue = Mathf.Clamp( ChargeValue + delta, 0, ChargeMax);
	}

	public void Clear()
	{
		ChargeValue = 0;
	}
}
