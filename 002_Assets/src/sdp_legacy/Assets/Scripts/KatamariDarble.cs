/*
 * Lets a darble absorb other darbles it touches, adding their value and mass to its own and
 * parenting them as stuck-on pieces. A fresh copy respawns at the recorded start position after
 * destruction. In multiplayer only the network sender runs the absorb and records flags that
 * describe it.
 */
using UnityEngine;

public class KatamariDarble :  CBaseComponent {

	Vector3 			m_StartPosn;
	
	/// <summary>
	/// Upper bound on this Rigidbody's mass, however many darbles are absorbed.
	/// </summary>
	float		m_MaxMass = 10.0f;

	void		Start() {
		m_StartPosn = transform.position;
	}

	void		OnDestroy() {
		if (GameManager.Instance != null) {
			// The respawn is deferred 0.1 s and skipped if the game has ended by then.
			GameManager.Instance.waitForTimeCo(0.1f, delegate () {
				if (!GameManager.Instance.GameOver()) {
					Respawn();
				}
			});
		}
		Darble.KnockedOutEvent -= DarbleKnockedOut;
	}

	void		OnCollisionEnter(Collision other) {
		if (other.gameObject.CompareTag("Darble")) {
			if (!GameManager.Instance.isMultiplayer() || NetworkRigidbodyManager.Instance.Sender)
				Absorb(other.gameObject, other.contacts[0].point);
		}
	}

	public void Absorb(GameObject darble, Vector3 contactPoint) {
		SoundManager.PlaySound(SoundManager.Sound.Katamari, 1, false);
		GetCachedComponent<Darble>().Required = true;
		Darble		darb = darble.GetComponent<Darble>();
		Rigidbody	darbRB = darble.GetComponent<Rigidbody>();
		NetworkRigidbody	netrb = darble.GetComponent<NetworkRigidbody>();
		
		GetCachedComponent<Darble>().Value += darb.Value;
		// Mass grows by the absorbed mass but is capped; e.g. 8 + 3 gives 10, not 11.
		GetCachedComponent<Rigidbody>().mass = Mathf.Min(GetCachedComponent<Rigidbody>().mass + darbRB.mass, m_MaxMass);
		if (GameManager.Instance.isMultiplayer() && NetworkRigidbodyManager.Instance.Sender) {
			// The recorded point is pulled 0.1 units from the contact toward this object's center,
			// so the piece sits slightly inside the surface.
			Vector3	penetration = (contactPoint - transform.position).normalized * 0.1f;
			Vector3	fakePos = contactPoint - penetration;
			NetworkRigidbody	netmine = GetComponent<NetworkRigidbody>();
			netmine.AddFlag("katamariAbsorb");
			netmine.AddFlag(netrb.ID.ToString());
			netmine.AddFlag(NumberExtensions.Round(fakePos.x, 0.001f).ToString());
			netmine.AddFlag(NumberExtensions.Round(fakePos.z, 0.001f).ToString());
		}

		// Removing the collider, Darble, NetworkRigidbody and Rigidbody leaves a plain child that
		// moves with this object instead of simulating on its own.
		Destroy(darble.GetComponent<Collider>());
		Destroy(darb);
		Destroy(netrb);
		Destroy(darbRB);
		
		darble.transform.position = contactPoint;
		darble.transform.parent = this.transform;
		
		GetComponent<Darble>().IgnoreCollision();
	}

	public void Respawn() {
		// The new instance is marked not required and registered with the GameManager.
		GameObject go = Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/Cyvavel/KatamariDarble")) as GameObject;
		go.transform.position = m_StartPosn;
		go.GetComponent<Darble>().Required = false;
		
		var list = new System.Collections.Generic.List<GameObject>();
		list.Add(go);
		GameManager.Instance.UpdateDarbles(list);
	}

	void		DarbleKnockedOut(Darble sender) {
		if (sender.gameObject == this.gameObject && GameManager.Instance != null && !GameManager.Instance.GameOver()) {
			if (!GameManager.Instance.isMultiplayer() || NetworkRigidbodyManager.Instance.Sender)
				Respawn();
		}
	}
}
