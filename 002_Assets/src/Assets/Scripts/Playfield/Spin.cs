/*
 * Rotates this object about its own up axis by SpinSpeed degrees per second.
 */
using UnityEngine;

public class Spin : CBaseComponent
{
	public float SpinSpeed = 90;

	private void FixedUpdate()
	{
		Transform t = GetCachedComponent<Transform>();
		t.RotateAround( t.position, transform.up, Time.deltaTime * SpinSpeed );
	}
}
