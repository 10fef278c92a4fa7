/*
 * Turns an entering shooter's or darble's velocity by up to 22.5 degrees either way, keeping
 * speed.
 */
using UnityEngine;

public class OilSlick : CBaseComponent
{
	private void OnTriggerEnter( Collider other )
	{
		Rigidbody rb = other.GetComponent<Rigidbody>();
		if( rb.tag == "Shooter" || rb.tag == "Darble" )
		{
			rb.velocity = Quaternion.AngleAxis( UnityEngine.Random.Range( -22.5f, 22.5f ), Vector3.up ) * rb.velocity;
		}
	}
}
