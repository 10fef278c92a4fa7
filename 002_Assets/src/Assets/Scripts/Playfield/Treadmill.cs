/*
 * Pushes rigidbodies inside its trigger along its yaw-rotated forward direction, and cycles its
 * overlay objects to animate the belt.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Treadmill : CBaseComponent
{
	public GameObject[] Overlays;
	public float ForceMagnitude = 10;
	private List<Rigidbody> m_Rigidbodies = new List<Rigidbody>();

	private void Start()
	{
		foreach( GameObject go in Overlays )
		{
			go.SetActive( false );
		}

		if( Overlays.Length > 0 )
		{
			StartCoroutine( Flash() );
		}
	}

	private void FixedUpdate()
	{	
		// Walking backward lets RemoveAt drop destroyed bodies without skipping entries.
		for( int i = m_Rigidbodies.Count - 1; i >= 0; i-- )
		{
			if( m_Rigidbodies[i] == null )
			{
				m_Rigidbodies.RemoveAt( i );
			}
		}

		foreach( Rigidbody rb in m_Rigidbodies )
		{
			// VelocityChange adds ForceMagnitude to the velocity every physics step, so speed
			// keeps building while a body stays on.
			rb.AddForce( Quaternion.AngleAxis( transform.eulerAngles.y, Vector3.up ) * Vector3.forward * ForceMagnitude, ForceMode.VelocityChange );
		}
	}

	private void OnTriggerEnter( Collider other )
	{
		Rigidbody otherRB = other.GetComponent<Rigidbody>();
		if( otherRB != null )
		{
			m_Rigidbodies.Add( otherRB );
		}
	}

	private void OnTriggerExit( Collider other )
	{
		Rigidbody otherRB = other.GetComponent<Rigidbody>();
		if( otherRB != null )
		{
			m_Rigidbodies.Remove( otherRB );
		}
	}

	IEnumerator Flash()
	{
		int current = 0;
		int previous = 0;
		while( true )
		{
			Overlays[previous].SetActive( false );
			Overlays[current].SetActive( true );

			previous = current;
			// Shows one overlay at a time, advancing every 0.1 seconds and wrapping; the Length
			// check in Start keeps this modulo off zero.
			current = ( current + 1 ) % Overlays.Length;

			yield return new WaitForSeconds( 0.1f );
		} 
	}
}
