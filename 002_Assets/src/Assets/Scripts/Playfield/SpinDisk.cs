/*
 * Rotates a disk about its up axis and carries along rigidbodies inside its trigger, plus
 * Obstacle-tagged objects inside its sphere collider. Rigidbodies join on trigger entry and leave
 * on exit with their velocity turned 22.5 degrees. Obstacles are gathered once, a second after
 * start, and not at all in the editor.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SpinDisk : CBaseComponent
{
	public float SpinSpeed = 90;
	private List<Rigidbody> m_Rigidbodies = new List<Rigidbody>();
	private List<Transform> m_OwnedObstacles = new List<Transform>();

	private void Start()
	{
		if( !StandaloneEditor.EditorTools.IsInEditor() )
		{
			StartCoroutine( WaitAndCheck() );
		}
	}

	IEnumerator WaitAndCheck()
	{
		//this ensure that when we call OverlapSphere, it doesn't include the ring itself
		yield return new WaitForSeconds(1f);

		// The search sphere sits at the position plus the collider's center and uses the
		// collider's radius as is.
		Collider[] hitColliders = Physics.OverlapSphere( transform.position + GetComponent<SphereCollider>().center, GetComponent<SphereCollider>().radius );
		foreach( Collider col in hitColliders )
		{
			if( col.gameObject.tag == "Obstacle" && col.gameObject != this.gameObject )
			{
				m_OwnedObstacles.Add( col.transform );
			}
		}
	}

	private void FixedUpdate()
	{
		Transform t = GetCachedComponent<Transform>();
		t.RotateAround( t.position, transform.up, Time.deltaTime * SpinSpeed );

		foreach( Rigidbody rb in m_Rigidbodies )
		{
			// Bodies destroyed while on the disk stay in the list and are skipped here.
			if( rb != null )
			{
				rb.transform.RotateAround( t.position, transform.up, Time.deltaTime * SpinSpeed );
			}
		}

		foreach( Transform t2 in m_OwnedObstacles )
		{
			t2.RotateAround( t.position, transform.up, Time.deltaTime * SpinSpeed );
		}
	}

	private void OnTriggerEnter( Collider other )
	{
		Rigidbody otherRB = other.GetComponent<Rigidbody>();
		if( otherRB )
		{
			m_Rigidbodies.Add( otherRB );
		}
	}

	private void OnTriggerExit( Collider other )
	{
		Rigidbody otherRB = other.GetComponent<Rigidbody>();
		if( otherRB )
		{
			otherRB.velocity = Quaternion.AngleAxis( 22.5f, Vector3.up ) * otherRB.velocity;
			m_Rigidbodies.Remove( otherRB );
		}
	}
}
