/*
 * Redirects an entering shooter or darble along this object's backward direction at its yaw,
 * keeping speed; at yaw 90 a speed of 5 becomes (-5, 0, 0).
 */
using UnityEngine;

public class Spinner : CBaseComponent
{
	private void Start()
	{
	}
	
	private void Update()
	{
	}

	private void OnTriggerEnter( Collider other )
	{
		if( other.gameObject.tag == "Shooter" || other.gameObject.tag == "Darble" )
		{
			Rigidbody rb = other.GetComponent<Rigidbody>();
			float y = GetCachedComponent<Transform>().eulerAngles.y;
			rb.velocity = Quaternion.AngleAxis( y, Vector3.up ) * ( new Vector3( 0, 0, -1 ) * rb.velocity.magnitude );
		}
	}
}
