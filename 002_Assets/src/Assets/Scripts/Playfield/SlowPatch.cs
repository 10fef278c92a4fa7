/*
 * Scales any entering rigidbody's velocity; the default 0.3 keeps 30 percent.
 */
using UnityEngine;

public class SlowPatch : CBaseComponent
{
	public float VelocityPercent = 0.3f;

	private void OnTriggerEnter( Collider other )
	{
		Rigidbody otherRB = other.GetComponent<Rigidbody>();
		if( otherRB )
		{
			otherRB.velocity *= VelocityPercent;
		}
	}
}
