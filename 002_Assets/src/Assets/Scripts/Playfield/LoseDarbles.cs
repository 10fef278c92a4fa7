/*
 * Knocks darbles out of a shooter that collides with it. The player's score loses MaxAmount
 * darbles, and the same number spawn in a ring around this object and fly outward. Only
 * single-player games or the network sender handle the collision. The sender also tags its
 * NetworkRigidbody with "damage" and the collided body's ID.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class LoseDarbles : CBaseComponent
{
	public int MaxAmount = 6;
	public int ForceMagnitude = 4;
	private GameObject m_Darble;

	private void Start()
	{
		m_Darble = Resources.Load<GameObject>( "Prefabs/Playfield/Cyvavel/Darble" );
	}

	private void OnCollisionEnter( Collision collision )
	{
		if( !GameManager.Instance.isMultiplayer() || NetworkRigidbodyManager.Instance.Sender  )
		{
			Lose( collision.gameObject );
		}
	}

	public void Lose( GameObject collided )
	{
		Rigidbody rb = collided.GetComponent<Rigidbody>();
		if( rb.tag == "Shooter" )
		{
			Player player = rb.GetComponent<Player>();
			int PlayerIndex = 0;
			for( ; PlayerIndex < GameManager.Instance.Players.Length; PlayerIndex++ )
			{
				if( GameManager.Instance.Players[PlayerIndex] == player )
				{
					break;
				}
			}

			int cyvavel = MaxAmount;
			if( cyvavel <= 0 )
				return;
			GameManager.Instance.LoseScoreDarbles( PlayerIndex, cyvavel );

			List<GameObject> darbles = new List<GameObject>();
			float angle = 0;
			// Integer division: with the default 6 the step is 60, placing darbles at 0, 60 … 300
			// degrees on a unit circle, one unit above this object.
			float anglestep = 360 /cyvavel;
			float radius = 1;
			for( int i = 0; i < cyvavel; i++ )
			{
				float angleRad = angle * Mathf.PI /180;
				float x = radius * Mathf.Cos( angleRad );
				float z = radius * Mathf.Sin( angleRad );
				darbles.Add( (GameObject)Instantiate( m_Darble, transform.position + new Vector3( x, 1, z ), UnityEngine.Random.rotation ) );
				angle += anglestep;
			}

			GameManager.Instance.UpdateDarbles( darbles );

			foreach( GameObject darble in darbles )
			{
				// Each darble is pushed straight out from this object's center at ForceMagnitude
				// as an immediate velocity change.
				Vector3 direction = ( darble.transform.position - transform.position ).normalized * ForceMagnitude;
				darble.GetComponent<Darble>().VelocityUpdate( direction );
				darble.GetComponent<Rigidbody>().AddForce( direction, ForceMode.VelocityChange );
				SoundManager.PlaySound( SoundManager.Sound.Bumper );
			}
		}

		// This runs for any collided object, not only shooters.
		if( GameManager.Instance.isMultiplayer() && NetworkRigidbodyManager.Instance.Sender )
		{
			NetworkRigidbody nrb = this.GetCachedComponent<NetworkRigidbody>();
			nrb.AddFlag( "damage" );
			nrb.AddFlag( collided.GetComponent<NetworkRigidbody>().ID.ToString() );
		}
	}
}
