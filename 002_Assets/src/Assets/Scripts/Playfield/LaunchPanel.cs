/*
 * Launches a shooter, or a darble when AffectsCyvavel is set, on entry: lifts its vertical speed
 * limit, optionally flags a life loss, and replaces its velocity.
 */
using UnityEngine;

public class LaunchPanel : CBaseComponent
{
	public bool AffectsCyvavel;
	public bool LoseLife = true;
	public Vector3 LaunchVector = Vector3.zero;
	
	private void OnTriggerEnter( Collider other )
	{
		if( other.CompareTag( "Shooter" ) || ( AffectsCyvavel && other.CompareTag( "Darble" ) ) )
		{
			SpeedLimit sl = other.GetComponent<SpeedLimit>();
			if( sl != null )
			{
				sl.AllowY();
			}

			Player player = other.GetComponent<Player>();
			if( player != null && LoseLife )
			{
				other.GetComponent<Player>().LoseLife = true;
			}

			Rigidbody otherRB = other.GetComponent<Rigidbody>();
			// Zeroing first makes the VelocityChange leave the velocity at exactly LaunchVector.
			otherRB.velocity = Vector3.zero;
			otherRB.AddForce( LaunchVector, ForceMode.VelocityChange );
		}
	}
}
