/*
 * Teleports shooters and darbles between two Warp objects that share an ID, keeping their position
 * relative to the warp and turning their velocity to the exit's rotation. A warped object goes on
 * the exit's ignore list so the exit doesn't send it straight back. It leaves that list when it
 * exits the exit's trigger or after one second. Particle emission on it stays off until it leaves
 * the exit trigger.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class Warp : CBaseComponent
{
	public int ID;
	private Warp m_ExitWarp;
	private List<GameObject> m_Ignore = new List<GameObject>();
	private List<GameObject> m_RenablePS = new List<GameObject>();

	private void Start()
	{
		// If several other warps share the ID, the last one found becomes the exit.
		Warp[] warps = FindObjectsOfType<Warp>();
		foreach( Warp warp in warps )
		{
			if( warp != this )
			{
				if( warp.ID == ID )
				{
					m_ExitWarp = warp;
				}
			}
		}
	}

	private Vector3 RotatePointAroundPivot( Vector3 point, Vector3 pivot, Vector3 angles )
	{
		Vector3 dir = point - pivot;
		dir = Quaternion.Euler( angles ) * dir;
		point = dir + pivot;
		return point;
	}

	private void OnTriggerEnter( Collider other )
	{
		if( other.tag == "Shooter" || other.tag == "Darble" )
		{
			if( !m_Ignore.Contains( other.gameObject ) )
			{
				// Undoing the entrance rotation gives the vector from the object to the entrance
				// in the entrance's unrotated frame.
				Vector3 pivotedPos = RotatePointAroundPivot( other.transform.position, transform.position, -transform.eulerAngles );
				Vector3 relativePosition = transform.position - pivotedPos;
				m_ExitWarp.WarpTo( other.gameObject, relativePosition, -transform.eulerAngles.y );
			}
		}
	}

	private void OnTriggerStay( Collider other )
	{
		Rigidbody otherRB = other.gameObject.GetComponent<Rigidbody>();
		if( otherRB != null )
		{
			float safeSpeed = 1.0f;
			// Any rigidbody slower than 1 is set to speed 1, heading halfway between its course
			// and the world origin, so nothing stalls inside.
			if( otherRB.velocity.magnitude < safeSpeed )
			{
				Vector3 direction = ( ( Vector3.zero - otherRB.position ).normalized + otherRB.velocity.normalized ).normalized * safeSpeed;
				Darble darble = otherRB.GetComponent<Darble>();
				Player player = otherRB.GetComponent<Player>();
				if( darble != null )
				{
					darble.VelocityUpdate( direction );
				}
				
				if( player != null )
				{
					player.VelocityUpdate( direction );
				}
				
				otherRB.velocity = direction;
			}
		}
	}

	private void OnTriggerExit( Collider other )
	{
		if( other == null )
		{
			return;
		}

		if( m_Ignore.Contains( other.gameObject ) )
		{
			other.gameObject.GetComponent<BoundsCheck>().InBounds = true;
			m_Ignore.Remove( other.gameObject );
		}

		if( m_RenablePS.Contains( other.gameObject ) )
		{
			ParticleSystem[] children = other.gameObject.GetComponentsInChildren<ParticleSystem>();
			foreach( ParticleSystem child in children )
			{
				if( child != null )
				{
					child.enableEmission = true;
				}
			}

			m_RenablePS.Remove( other.gameObject );
		}
	}

	public void WarpTo( GameObject go, Vector3 offset, float angle )
	{
		if( m_Ignore.Contains( go ) )
		{
			return;
		}
		// An object 0.5 along z from an unrotated entrance arrives as offset (0,0,-0.5); flipped,
		// it lands 0.5 along z from an unrotated exit, one unit up.
		offset.z *= -1;
		offset = transform.position + offset;
		offset.y++;
		go.transform.position = RotatePointAroundPivot( offset, transform.position, transform.eulerAngles );

		Rigidbody rb = go.GetComponent<Rigidbody>();
		if( rb != null )
		{
			Vector3 velocity = Quaternion.AngleAxis( angle, Vector3.up ) * rb.velocity;
			velocity = Quaternion.AngleAxis( transform.eulerAngles.y, Vector3.up ) * velocity;
			// With both yaws 0, a velocity of (0,0,5) leaves as (0,0,-5), so horizontal direction
			// is reversed.
			velocity.x *= -1;
			velocity.z *= -1;
			rb.velocity = velocity;
		}

		m_Ignore.Add( go );
		StartCoroutine( CleanUp( go ) );

		bool renable = false;
		ParticleSystem[] children = go.GetComponentsInChildren<ParticleSystem>();
		foreach( ParticleSystem child in children )
		{
			if( child != null )
			{
				// Tracks whether any emitter was on, so OnTriggerExit restores emission only for
				// objects that had some.
				renable = ( renable || child.enableEmission );
				child.enableEmission = false;
			}
		}

		if( renable )
		{
			m_RenablePS.Add( go );
		}

		SoundManager.PlaySound( SoundManager.Sound.Warp );
	}

	IEnumerator CleanUp( GameObject go )
	{
		yield return new WaitForSeconds( 1 );
		if( m_Ignore.Contains( go ) )
		{
			m_Ignore.Remove( go );
		}
	}
}
