/*
 * Drives a computer-controlled shooter. Once input becomes active, Update starts the AimAndShoot
 * coroutine. It waits, asks Aim for a direction and strength, sweeps the reticle toward that aim
 * and fires through Launch. LargestLine, FindClearLine and PlayerShot each score directions with
 * sphere casts, and the first two fall back to FindClearLine when nothing qualifies. Server aim
 * messages for the current game only move the reticle.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public partial class ShooterInputBot : ShooterInput
{
	public enum BotAimLogic
	{
		Standard = 0,
		TargetCyvavel = 1,
		TargetShooter = 2,
		Random = 3
	}

	public enum BotSpecialLogic
	{
		Disabled = 0,
		Always = 1,
		Optimal = 2,
		Random = 3
	}
	
	/// <summary>
	/// Set when AimAndShoot starts and cleared by Fire or Skip, so Update starts at most one aim
	/// coroutine per activation.
	/// </summary>
	private bool m_Aiming = false;
	private Coroutine m_AimRoutine = null;
	public BotAimLogic AimLogic = BotAimLogic.Standard;
	public BotSpecialLogic SpecialLogic = BotSpecialLogic.Optimal;
	public bool ForceMaxShot = false;

	public float MaxShotForce = 1.0f;
	
//	Unity methods

	void Awake()
	{
		// These are static events, so the matching removals in OnDestroy keep them from holding
		// this component after it is destroyed.
		Player.MotionStoppedEvent += HandleMotionStoppedEvent;
		SocketManager.AimResponseEvent += HandleReceivedAim;
	}

	protected override void Start()
	{
		base.Start();
	}

	void Update()
	{
		m_Reticle.gameObject.SetActive(InputActive);
		
		if( InputActive && !m_Aiming )
		{
			m_Aiming = true;
			m_AimRoutine = StartCoroutine( AimAndShoot() );
		}
	}
	public void Fire( Vector3 force )
	{
		m_Aiming = false;
		InputActive = false;
		m_forceVector = force;
		Launch( true );
	}

	public void Skip()
	{
		m_PreviousAngle = float.MaxValue;
		if ( m_AimRoutine != null )
		{
			StopCoroutine( m_AimRoutine );
			m_AimRoutine = null;
		}
		m_Aiming = false;
		// A launch happens here only while input is still active, and it uses a zero force; if
		// Fire already ran, nothing is launched twice.
		if ( InputActive )
		{
			InputActive = false;
			m_Reticle.gameObject.SetActive(false);
			m_forceVector = Vector3.zero;
			Launch( true );
		}
	}

	void OnDestroy()
	{
		Player.MotionStoppedEvent -= HandleMotionStoppedEvent;
		SocketManager.AimResponseEvent -= HandleReceivedAim;
	}

	public bool ShouldUseSpecial()
	{
		// With TurnCount 0 or 1 the special is never used, whatever SpecialLogic says.
		if( CPlayField.Instance.TurnCount < 2 )
			return false;

		switch ( SpecialLogic )
		{
			case BotSpecialLogic.Disabled:
				return false;
			case BotSpecialLogic.Always:
				return true;
			// Optimal and Random behave the same here: true only when CRandomizer.nRollD3 is 3.
			case BotSpecialLogic.Optimal:
			case BotSpecialLogic.Random:
				return ( CRandomizer.nRollD3 == 3 );
		}
		return false;
	}
	
//	Core logic

	IEnumerator AimAndShoot()
	{
		// Strength from Aim is a fraction scaled by MaxShotForce, or replaced by MaxShotForce
		// under ForceMaxShot; the final force multiplies it again by MaxVelocityMagnitude.
		m_PreviousAngle = float.MaxValue;
		yield return new WaitForSeconds( 2.0f );
		Vector3 aimDirection;
		float aimStrength;
		Aim( out aimDirection, out aimStrength );
		aimStrength *= MaxShotForce;
		if ( ForceMaxShot )
		{
			aimStrength = MaxShotForce;
		}

		float duration = CRandomizer.rRandomInRange( 3.0f, 6.0f );
		float startAngle = CRandomizer.rRandomInRange(0, 360);
		// Same -atan2 - 90 convention as ShooterInputLocal, turned a further 180. Example:
		// aimDirection (1,0,0) gives 0 - 90 - 180 = -270.
		float targetAngle = (-Mathf.Atan2(aimDirection.z, aimDirection.x) * Mathf.Rad2Deg) - 90 - 180;
		float elapsed = 0;
		// elapsed grows by POLL_FREQUENCY per frame, not by real time, so the sweep takes duration
		// / POLL_FREQUENCY frames whatever the frame rate.
		while ( elapsed <= duration )
		{
			// LerpAngle goes the short way round, so the random start wraps toward the target.
			float angle = Mathf.LerpAngle(startAngle, targetAngle, (elapsed/duration));
			float percent = Mathf.Lerp( 0, aimStrength, (elapsed/duration) );

			m_Reticle.UpdateReticle( percent );
			m_Reticle.UpdateRotation( angle );
			m_Reticle.UpdatePosition( transform.position );
			
			DrawLine( angle );
			
			yield return null;
			elapsed += POLL_FREQUENCY;
		}

		yield return new WaitForSeconds(1.0f);
		// Fire clears m_Aiming and input, so Update does not restart aiming until input is
		// reactivated.
		Fire( aimDirection * ( aimStrength * GetComponent<Player>().MaxVelocityMagnitude ) );
		yield break;
	}

	void LargestLine( out Vector3 aimDirection, out float aimStrength )
	{
		aimDirection = Vector3.zero;
		aimStrength = 0;
		// Starting at int.MinValue lets the first qualifying direction win even with an obstacle
		// penalty.
		int highestScore = int.MinValue;
		// Tries 144 directions, i = 0 to 357.5 in steps of 2.5, each a 0.25-radius sphere cast 10
		// units long.
		for ( float i = 0; i < 360; i += 2.5f )
		{
			Vector3 v = new Vector3( Mathf.Cos( i ), 0, Mathf.Sin( i ) );
			List<RaycastHit> hits = new List<RaycastHit>( Physics.SphereCastAll( transform.position, 0.25f, v, 10.0f ) );
			if (hits.Count == 0 )
			{
				continue;
			}

			// Nearest-first order lets the scan stop at the first obstacle and ignore anything
			// behind it.
			hits.QSort( (a, b) => a.distance.CompareTo( b.distance ) );
			int score = 0;
			bool foundCyvavel = false;
			bool hitShooter = false;
			foreach ( RaycastHit hit in hits )
			{
				// 0 when the hit normal points straight back along v (head-on); larger means more
				// glancing.
				float angle = Mathf.Abs( 180.0f - Vector3.Angle( hit.normal, v ) );
				bool isCyvavel = hit.transform.GetComponent<Darble>() != null;
				Player player = hit.transform.GetComponent<Player>();
				bool isShooter = player != null && player.gameObject != gameObject;
				if ( isCyvavel && angle < 15 )
				{
					score ++;
					foundCyvavel = true;
				}
				if ( isShooter && angle < 5 )
				{
					// Another player is worth 5, or only 1 under TargetCyvavel, so Darble hits
					// dominate in that mode.
					score += (AimLogic == BotAimLogic.TargetCyvavel ) ? 1 : 5;
					hitShooter = true;
				}
				if ( hit.transform.CompareTag( "Obstacle" ) )
				{
					if ( hitShooter )
					{
						score -= 4;
					}
					// An obstacle costs 50, plus 4 more if a shooter lies in front of it.
					score -= 50;
					break;
				}
			}

			// Directions hitting neither a Darble nor a player are dropped; a score equal to the
			// best replaces it, so ties go to the later angle.
			if ( !foundCyvavel && !hitShooter )
			{
				Debug.DrawRay( transform.position, 10 * v, Color.red, 3.0f );
				continue;
			}
			else if ( score < highestScore )
			{
				Debug.DrawRay( transform.position, 10 * v, Color.yellow, 3.0f );
				continue;
			}
			Debug.DrawRay( transform.position, 10 * v, Color.white, 3.0f );

			highestScore = score;
			// Distance to the nearest hit over 5, clamped to at least 0.9 with a shooter hit, else
			// 0.6. Example: 2 units gives 0.4, raised to 0.6 or 0.9; 6 units gives 1.2, capped at
			// 1.
			aimStrength = Mathf.Clamp( Vector3.Distance( transform.position, hits[0].transform.position) / 5f, hitShooter ? 0.9f : 0.6f, 1.0f );
			aimDirection = v;
		}
		if ( highestScore != int.MinValue )
		{
			Debug.DrawRay( transform.position, 10 * aimDirection, Color.green, 3.0f );
		}
		else
		{
			FindClearLine( out aimDirection, out aimStrength );
		}
	}
	void FindClearLine( out Vector3 aimDirection, out float aimStrength )
	{
		// If every direction is skipped or scores int.MaxValue, these zeros are returned.
		aimDirection = Vector3.zero;
		
		aimStrength = 0;
		int lowestScore = int.MaxValue;
		for ( float i = 0; i < 360; i += 2.5f )
		{
			
			Vector3 v = new Vector3( Mathf.Cos( i ), 0, Mathf.Sin( i ) );
			
			// farthestPt is measured from the world origin. On each axis where the bot is
			// off-centre, a direction is skipped when this point lies farther out on the bot's
			// side than the bot. Example: at z = -3, v.z = -0.5 gives -5 < -3, skipped.
			Vector3 farthestPt = v * 10;
			if (transform.position.z < 0)
			{
				if (farthestPt.z < transform.position.z)
				{
					continue;
				}
			}
			if (transform.position.z > 0)
			{
				if (farthestPt.z > transform.position.z)
				{
					continue;
				}
			}
			
			if (transform.position.x < 0)
			{
				if (farthestPt.x < transform.position.x)
				{
					continue;
				}
			}
			if (transform.position.x > 0)
			{
				if (farthestPt.x > transform.position.x)
				{
					continue;
				}
			}
						
			
			List<RaycastHit> hits = new List<RaycastHit>( Physics.SphereCastAll( transform.position, 0.25f, v, 10.0f ) );
			hits.QSort( (a, b) => a.distance.CompareTo( b.distance ) );
			int score = 0;
			foreach ( RaycastHit hit in hits )
			{
				if ( hit.transform.CompareTag( "Obstacle" ) )
				{
					score ++;
				}

				//	If we have no obstacles, and we hit the playfield first, it's the clear directio
				//	This happens often, and it would make sense that if we're aiming in the direction of playfield
				//	that there DARE probably isn't much in the way
				if ( score == 0 && hit.transform.GetComponent<PlayfieldBoundsAlt>() != null )
				{
					// int.MaxValue can never be below lowestScore, so a bounds hit before any
					// obstacle rules this direction out.
					score = int.MaxValue;
					break;
				}
			}
			// Fewest obstacles wins; the strict test keeps the earlier angle on ties.
			if ( score < lowestScore )
			{
				lowestScore = score;
				aimStrength = CRandomizer.rRandomInRange( 0.5f, 0.8f );
				aimDirection = v;
			}
		}
	}
	void PlayerShot( out Vector3 aimDirection, out float aimStrength )
	{
		Player rival = GameManager.Instance.GetRivalPlayer( GetComponent<Player>() );
		Vector3 rivAngles = Quaternion.LookRotation(rival.transform.position - transform.position, Vector3.up).eulerAngles;
		float distance = Vector3.Distance( rival.transform.position, transform.position );

		Debug.DrawLine( rival.transform.position, transform.position, Color.green, 5.0f);

		aimStrength = CRandomizer.rRandomInRange( 0.8f, 1.0f );
		// Tries 11 yaws around the rival's bearing, -7.5 to +7.5 degrees in 1.5-degree steps, cast
		// only as far as the rival.
		for ( float angle = (rivAngles.y - 7.5f); angle <= (rivAngles.y + 7.5f); angle += 1.5f )
		{
			aimDirection = Quaternion.AngleAxis( angle, Vector3.up ) * Vector3.forward;
			List<RaycastHit> hits = new List<RaycastHit>( Physics.SphereCastAll( transform.position, 0.25f, aimDirection, distance ) );
			if (hits.Count == 0 )
			{
				continue;
			}

			hits.QSort( (a, b) => a.distance.CompareTo( b.distance ) );
			bool found = false;
			bool hitNonTarget = false;
			foreach ( RaycastHit hit in hits )
			{
				// Once an obstacle shows up in nearest-first order, this angle fails.
				hitNonTarget |= hit.transform.CompareTag( "Obstacle" );
				if ( hitNonTarget )
					break;
					
				float a = Mathf.Abs( 180.0f - Vector3.Angle( hit.normal, aimDirection ) );
				// Accepts a player other than this one hit within 15 degrees of head-on.
				found |= ( hit.transform.GetComponent<Player>() != null && (hit.collider.gameObject != gameObject) && a < 15 );

			}
			if ( found && !hitNonTarget )
			{
				Debug.DrawRay( transform.position, aimDirection * distance, Color.green, 3.0f );
				return;
			}
			Debug.DrawRay( transform.position, aimDirection * distance, Color.red, 3.0f );
		}
		// Reached only when no angle was clear; overwrites both outputs.
		FindClearLine( out aimDirection, out aimStrength );
	}

	void HandleMotionStoppedEvent(Player sender)
	{
	}

	void HandleReceivedAim(string gameID, float percent, float angle)
	{
		// Messages for another game ID are logged and dropped.
		if ( gameID != GameManager.Instance.GameID )
		{
			Debug.LogError( "darturn.aim ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		m_Reticle.UpdatePosition( transform.position );
		m_Reticle.UpdateReticle( percent );
		m_Reticle.UpdateRotation( angle );
		m_Reticle._gameobject.SetActive(true);
	}
}
