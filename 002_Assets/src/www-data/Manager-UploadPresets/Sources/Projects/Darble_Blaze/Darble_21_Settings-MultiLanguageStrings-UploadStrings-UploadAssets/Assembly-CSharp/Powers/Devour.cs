/*
 * A special power that, once triggered, lets the owning object absorb any colliding object tagged
 * "Darble" by freezing it, marking it out of bounds and slowing itself. Trigger sets both turn
 * counters to zero and TurnStart decrements them, so absorbing lasts until the next TurnStart,
 * which also hides the head effect and trail. The trail emits only when this object's own shooter
 * launches while that window is open.
 */
using UnityEngine;
using System.Collections;

public class Devour : Special
{
	/// <summary>
	/// Used only as the forward offset of the head effect in Start.
	/// </summary>
	private	const float DAMPING_FACTOR = 0.2f;
	
	protected bool m_Remote;
	private GameObject m_VFX;
	private ParticleSystem m_ParticleSystem;
	
	/// <summary>
	/// -1 means inactive; Trigger sets 0, and the next TurnStart drops it back below zero.
	/// </summary>
	int m_DevourTurns = -1;
	int m_VFXTurns = -1;

	void Start()
	{
		DoneTurn = true;
		WaitTime = 1.0f;
		
		BannerColor = (new Color(0.37f, 0f, 1f));
		
		m_ActivationFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/shooter_super_spark"));
        m_ActivationFX.GetComponent<Follow>().SetFollow(gameObject, Vector3.up);
        m_ActivationFX.SetActive(false);
        
    	m_VFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/devour_head_blink"));
    	m_VFX.GetComponent<Follow>().SetFollow(gameObject, new Vector3(0, 1, DAMPING_FACTOR));
    	m_VFX.GetComponent<Follow>().SetRotateFollow(true);
    	m_VFX.SetActive(false);
    	
     	GameObject trail = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/devour_trail"));
     	m_ParticleSystem = trail.GetComponentInChildren<ParticleSystem>();
    	trail.GetComponent<Follow>().SetFollow(gameObject, Vector3.zero);
    	trail.GetComponent<Follow>().SetRotateFollow(true);
    	m_ParticleSystem.enableEmission = false;

		ShooterInput.ShooterLaunchedEvent += ShooterLaunched;
	}
	
	void OnDestroy()
	{
		FinalClean();
		ShooterInput.ShooterLaunchedEvent -= ShooterLaunched;
	}

	public override void TurnStart(bool remote)
	{
		m_Remote = remote;

		// Checked before the decrement: zero here means Trigger ran last turn, so the visuals are
		// switched off now.
		if (m_VFXTurns == 0)
		{
			if (m_VFX)
		    	m_VFX.SetActive(false);
		    m_ParticleSystem.enableEmission = false;
		}
		
		m_DevourTurns--;
		m_VFXTurns--;

		if (m_ActivationFX != null)
		{
			if (m_ActivationFX.activeSelf)
            {
                m_ActivationFX.SetActive(false);
            }
        }
        
        base.TurnStart(remote);
	}
	
	public override void TurnEnd()
	{
		m_Remote = false;
		base.TurnEnd();
	}

	public override void Use(bool vfxOnly = false)
	{
		base.Use(vfxOnly);
		NetworkRigidbody networkRigidbody = GetCachedComponent<NetworkRigidbody>();
		if (networkRigidbody)
		{
			networkRigidbody.AddFlag("special_use");
			// Only the sending side serializes, so the flag goes out right away.
			if (NetworkRigidbodyManager.Instance.Sender)
			{
				NetworkRigidbodyManager.Instance.SerializeRigidbodiesForFlags();
			}
		}
		// A visuals-only use passes force false, which leaves m_DevourTurns untouched, so nothing
		// is absorbed.
		Trigger(!vfxOnly);
	}

	public override void TapUse()
	{
	}

	public override void Cancel()
	{
	}
	
	public override void Trigger(bool force = true)
	{
		base.Trigger(force);
		
		m_ActivationFX.SetActive(true);
		
		m_VFX.SetActive(true);
		m_VFX.GetComponent<Follow>().ReadyRotation();
		
		if (force)
			m_DevourTurns = 0;
		m_VFXTurns = 0;
		DoneTurn = false;

		SoundManager.PlaySound(SoundManager.Sound.SuperInvisible, 1f, false);

		// DoneTurn stays false for one physics step before WaitAndDone restores it.
		StartCoroutine(WaitAndDone());
	}
	
	protected IEnumerator WaitAndDone()
	{
		yield return new WaitForFixedUpdate();
		DoneTurn = true;
	}

	private void Consume(Collision other)
	{
		// Enter and stay both call this, so speed is scaled by 0.8 on every call during contact;
		// two calls leave 0.64 of it.
		if ((m_DevourTurns >= 0) && other.gameObject.CompareTag("Darble"))
		{
			other.gameObject.GetComponent<BoundsCheck>().InBounds = false;
			other.gameObject.GetComponent<Rigidbody>().constraints = (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ);
			other.gameObject.GetComponent<Darble>().Twinkle();
			GetComponent<Player>().IgnoreCollision();
			
			Rigidbody body = GetCachedComponent<Rigidbody>();
			body.velocity *= 0.8f;
			body.angularVelocity *= 0.8f;
			
			GetCachedComponent<Player>().VelocityUpdate(body.velocity);
		}
	}

	void OnCollisionEnter(Collision other)
	{
		Consume(other);
	}

	void OnCollisionStay(Collision other)
	{
		Consume(other);
	}

	private void ShooterLaunched(ShooterInput sender, Vector3 launchVector)
	{
		if (sender.gameObject == gameObject)
		{
			// True only between Trigger and the next TurnStart.
			if (m_VFXTurns >= 0)
				m_ParticleSystem.enableEmission = true;
		}
	}
}
