/*
 * Pulls rigidbodies within Radius toward its center, or pushes them away when Attract is false,
 * and sizes its child "Sphere" to match that radius.
 */
using UnityEngine;

public class Magnet : CBaseComponent
{
	public bool Attract = true;
	public float Radius = 1.5f;
	public float Force = 10f;
	private float m_MinVelocity = 0.01f;

	public void Start()
	{
		Transform go = transform.FindChild( "Sphere" );
		go.position = transform.position;
		float diameter = Radius * 2.0f;
		go.localScale = new Vector3( diameter, diameter, diameter );
	}

	public void FixedUpdate()
	{
		foreach( Collider col in Physics.OverlapSphere( transform.position, Radius ) )
		{
			Vector3 distance = ( transform.position - col.transform.position );
			if( !Attract )
			{
				distance *= -1;
			}
			Rigidbody rb = col.GetComponent<Rigidbody>();
			if( rb != null )
			{
				// Bodies at rest are left alone, and the force doesn't fall off with distance.
				if( rb.velocity.magnitude > m_MinVelocity )
				{
					rb.AddForce( distance.normalized * Force * Time.fixedDeltaTime );
				}
			}
		}
	}
}
