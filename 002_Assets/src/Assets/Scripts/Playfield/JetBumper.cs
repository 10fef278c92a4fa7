/*
 * Bounces colliding rigidbodies away from the bumper's center at their incoming speed plus
 * ForceMagnitude. Each hit adds random jitter to the push center: up to 0.4 on each horizontal
 * axis once five hits have built up, and this clears every three seconds.
 */
using UnityEngine;

public class JetBumper : CBaseComponent
{
	public GameObject BumperVFX;
	public float ForceMagnitude = 4f;
	private int m_Bounces;
	private float m_Elapsed;
	
	private void Start()
	{
	}

	private void OnCollisionEnter( Collision collision )
	{
		Rigidbody rb = collision.rigidbody;
		Vector3 center = GetCachedComponent<Transform>().position;
		center += new Vector3( Random.Range( 0, m_Bounces ) * 0.1f, 0, Random.Range( 0, m_Bounces ) * 0.1f );

		if( rb != null )
		{
			// A ball arriving at speed 6 with the default ForceMagnitude of 4 leaves at speed 10.
			float magnitude = ForceMagnitude + rb.velocity.magnitude;
			Vector3 direction = ( rb.transform.position - center ).normalized * magnitude;
			Darble darble = rb.GetComponent<Darble>();
			Player player = rb.GetComponent<Player>();
			if( darble != null )
			{
				darble.VelocityUpdate( direction );
			}
			
			if( player != null )
			{
				player.VelocityUpdate( direction );
			}
			
			rb.velocity = direction;
			SoundManager.PlaySound( SoundManager.Sound.Bumper );
		}

		if( m_Bounces < 5 )
			m_Bounces++;

		if( BumperVFX != null )
		{
			BumperVFX.SetActive( true );
		}
	}

	private void FixedUpdate()
	{
		m_Elapsed += Time.fixedDeltaTime;

		// The window resets on a fixed timer, not three seconds after the last hit.
		if( m_Elapsed >= 3 )
		{
			m_Elapsed = 0;
			m_Bounces = 0;
		}
	}
}
