/*
 * Gives a darble a hit counter driven by wall collisions. A collision with a PlayfieldBoundsAlt is
 * remembered, and once BoundsCheck reports the darble out of bounds, the next physics step counts
 * a hit along that contact's normal. Hits below the limit knock it back; the fifth freezes it,
 * sprays twenty new darbles and destroys it along with its effect object. In multiplayer the
 * network sender records each hit as flags.
 */
using UnityEngine;

public class PartyDarble : CBaseComponent {

	GameObject					m_Darble;
	int							m_MaxHits = 5;
	int							m_Hits;
	GameObject					m_VFX;
	
	Collision					m_LastCollision = null;
	
	void		Awake() {
		m_Darble = Resources.Load<GameObject>("Prefabs/Playfield/Cyvavel/Darble");
		
		// The effect instance follows this darble one unit above it through its Follow component
		// and is destroyed with it in WaitAndBoom.
		m_VFX = Instantiate(Resources.Load<GameObject>("Prefabs/PlayField/invincible")) as GameObject;
		m_VFX.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
        m_VFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
	}
	
	void		FixedUpdate() {
		if (this.GetCachedComponent<BoundsCheck>() != null && !this.GetCachedComponent<BoundsCheck>().InBounds && m_LastCollision != null) {
			Damage(m_LastCollision.contacts[0].normal);
			// Clearing the stored collision makes one wall contact count at most once.
			m_LastCollision = null;
		}
	}
	
	void		OnCollisionEnter(Collision other) {
		if (GameManager.Instance == null) {
			return;
		}
		if (NetworkRigidbodyManager.Instance == null) {
			return;
		}

		PlayfieldBoundsAlt	wall = other.gameObject.GetComponent<PlayfieldBoundsAlt>();
		if (wall != null) {
			m_LastCollision = other;
		}
	}

	public void Damage(Vector3 normal) {
		SoundManager.PlaySound(SoundManager.Sound.DarbleGrow, 1, false);
		m_Hits++;
		if (m_Hits >= m_MaxHits) {
			GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotationX
													| RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
			StartCoroutine(WaitAndBoom(normal));
		} else {
			Knockback(normal);
		}
		if (GameManager.Instance.isMultiplayer() && NetworkRigidbodyManager.Instance.Sender) {
			NetworkRigidbody	mypnetrb = GetComponent<NetworkRigidbody>();
			string	recordPrefix = "partyDamage";
			mypnetrb.AddFlag(recordPrefix);
			mypnetrb.AddFlag(NumberExtensions.Round(normal.x, 0.001f).ToString());
			mypnetrb.AddFlag(NumberExtensions.Round(normal.z, 0.001f).ToString());
		}
	}
	
	public void Knockback(Vector3 normal) {
		// LookRotation turns forward into the normal's direction, so a normal of (1,0,0) gives
		// (10,0,0) before the random swing of up to 15 degrees either way around the vertical.
		Vector3 velocity = Quaternion.LookRotation(normal) * (new Vector3(0, 0, 1) * 10);
		velocity = Quaternion.AngleAxis(Random.Range(-15.0f, 15.0f), Vector3.up) * velocity;
		GetComponent<Darble>().VelocityUpdate(velocity);
		GetComponent<Rigidbody>().AddForce(velocity, ForceMode.VelocityChange);
	}
	
	System.Collections.IEnumerator	WaitAndBoom(Vector3 normal) {
		if ((GameManager.Instance.isMultiplayer() && NetworkRigidbodyManager.Instance.Sender) || !GameManager.Instance.isMultiplayer()) {
			// Twenty spawns 0.05 s apart take about one second; only single player or the network
			// sender spawns them, but every peer destroys the object afterwards.
			int	amount = 20;
			for (int i=0; i<amount; i++) {
				var go = Instantiate(m_Darble, this.transform.position + Quaternion.LookRotation(normal) * new Vector3(0, 0, 1), Random.rotation) as GameObject;
				var darble = go.GetComponent<Darble>();
				
				Vector3 velocity = Quaternion.LookRotation(normal) * (new Vector3(0, 0, 1) * 5);
				velocity = Quaternion.AngleAxis(Random.Range(-15.0f, 15.0f), Vector3.up) * velocity;
				darble.VelocityUpdate(velocity);
				
				go.GetComponent<Rigidbody>().AddForce(velocity, ForceMode.VelocityChange);
				
				GameManager.Instance.UpdateDarbles(darble);
				yield return new WaitForSeconds(0.05f);
				transform.Rotate(new Vector3(10, 10, 10));
			}
		}
		Destroy(m_VFX);
		Destroy(this.gameObject);
	}
}
