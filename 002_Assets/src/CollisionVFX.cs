/*
 * Shows a UI impact sprite when a Darble- or Shooter-tagged collider separates from this object.
 * OnCollisionEnter remembers the collision. OnCollisionExit checks that the same collider is
 * leaving at 1 unit per second or more and picks a contact point. CreateImpactEffect then sizes
 * and tints the effect, and ShowEffect spawns it under the NGUI camera and records it as network
 * flags. Start must find the parent and load the prefab, or every exit returns early.
 */
using UnityEngine;

public class CollisionVFX : CBaseComponent
{
	public enum CollisionObject
	{
		Regular,
		Super,
		Katamari
	}

	// What magnitude of impact considered 'low velocity' (min. scale)
	private const float VelocityThreshold = 1.0f;

	// Impact effect scale
	private const float MinScale = 0.5f;
	private const float MaxScale = 2.0f;
	/// <summary>
	/// Set in Start from the NGUI camera's object.
	/// </summary>
	private GameObject ImpactEffectParent = null;
	/// <summary>
	/// Shared by all instances and loaded by the first Start that finds it still null.
	/// </summary>
	private static GameObject ImpactEffectPrefab = null;
	/// <summary>
	/// Last qualifying collision from OnCollisionEnter. It is not cleared on exit.
	/// </summary>
	Collision m_Collision;

	/// <summary>
	/// Start replaces this default with 50.
	/// </summary>
	private float m_MaxVelocityMagnitude = 1.5f;

	/// <summary>
	/// Shows the effect.
	/// </summary>
	/// <param name="collisionObject">Collision object.</param>
	/// <param name="scale">Scale.</param>
	/// <param name="position">Position.</param>

	public void ShowEffect(CollisionObject collisionObject, 
		float scale, 
		Vector3 position ) {
		


		// Convert world position to a UI position

		Vector3 screenPosition = UIFollow3DObj.GetScreenWorldPos ( CPlayField.Instance.CameraBoard, CPlayField.Instance.CameraNGUI, position );
		
		// Creates the effect as a child of the NGUI camera object.
		GameObject impactEffectObj = NGUITools.AddChild(ImpactEffectParent, ImpactEffectPrefab);

		// Takes x and y from the converted screen position and keeps the prefab's z.
		impactEffectObj.transform.position = new Vector3 ( screenPosition.x, screenPosition.y, impactEffectObj.transform.position.z );
		
		impactEffectObj.transform.localScale = new Vector3 ( scale, scale, scale); 
		
		// Regular has no case here, so it keeps the prefab's color.
		switch ( collisionObject ) {
			
		case CollisionVFX.CollisionObject.Super: 	impactEffectObj.GetComponent<UI2DSprite>().color = new Color32 (255, 164, 0, 255); break;
		case CollisionVFX.CollisionObject.Katamari: impactEffectObj.GetComponent<UI2DSprite>().color = new Color32 (104, 0, 255, 255); break;

		}

		UI2DSpriteAnimation animation = impactEffectObj.GetComponent<UI2DSpriteAnimation>();
		animation.ResetToBeginning();
		animation.Play();

		// Queues five flags in order: a marker, the kind, the scale, and the x and z of the world
		// position. No y is sent.
		GetCachedComponent<NetworkRigidbody>().AddFlag("collisionVFX");
		GetCachedComponent<NetworkRigidbody>().AddFlag( ((int)collisionObject).ToString() );
		GetCachedComponent<NetworkRigidbody>().AddFlag( scale.Round(0.001f).ToString() );
		GetCachedComponent<NetworkRigidbody>().AddFlag( position.x.Round(0.001f).ToString() );
		GetCachedComponent<NetworkRigidbody>().AddFlag( position.z.Round(0.001f).ToString() );
	}


	/// <summary>
	/// Scales for velocity.
	/// </summary>
	/// <returns>The for velocity.</returns>
	/// <param name="velocity">Velocity.</param>

	float ScaleForVelocity ( float velocity ) {

		// y = ax + b; solve for a and b, given limits from x1 = 1 to x2 = m_MaxVelocityMagnitude

		float a = (MaxScale - MinScale) / ( m_MaxVelocityMagnitude - 1 );
		// Makes the line pass through (1, MinScale) and (max velocity, MaxScale). With a max of
		// 50, a is about 0.0306 and b about 0.469, so speed 25 gives a scale of about 1.24.
		float b = -(a * 1) + MinScale;

		return a * velocity + b;

	}

	private void CreateImpactEffect(Vector3 point, GameObject other) {
		if (CPlayField.Instance != null && other != null && ImpactEffectParent != null && ImpactEffectPrefab != null) {
			
			// Uses the other object's own speed, not the relative velocity of the impact.
			float velocity = other.GetComponent<Rigidbody> ().velocity.magnitude;
			
			float scale = Mathf.Clamp (ScaleForVelocity (velocity), MinScale, MaxScale);
			
			CollisionObject collisionObject = CollisionObject.Regular;
			
			// Super is tested first, so an object carrying both components counts as Super.
			if (other.GetComponent<SuperDarble> () != null) {
				collisionObject = CollisionObject.Super;
			} else if (other.GetComponent<KatamariDarble> () != null) {
				collisionObject = CollisionObject.Katamari;
			} 
			
			ShowEffect (collisionObject, scale, point);
			
		}

	}

	void Start() {
		if (CPlayField.Instance != null) {
			ImpactEffectParent = CPlayField.Instance.CameraNGUI.gameObject;
			if(ImpactEffectPrefab == null) {
				ImpactEffectPrefab = Resources.Load<GameObject>("Prefabs/Playfield/ImpactEffect");
			}
		}

		m_MaxVelocityMagnitude = 50f;
	}


    private void OnCollisionEnter(Collision other)
    {
        if (other.gameObject.CompareTag("Darble") == true || other.gameObject.CompareTag("Shooter") == true)
        {
            m_Collision = other;
        }
    }

    private void OnCollisionExit(Collision other)
	{
		if ( m_Collision == null || other == null) { return; }

		if ( m_Collision.collider == null || other.collider == null ) { return; }

		if ( ImpactEffectParent == null || ImpactEffectPrefab == null ) { return; }

		// Only an exit by the collider remembered at entry produces an effect.
		if ( other.collider != m_Collision.collider ) { return; }
        
		float velocity = other.collider.GetComponent<Rigidbody>().velocity.magnitude;

		if ( velocity < VelocityThreshold ) { return; }

		Vector3 point = Vector3.zero;

		// Prefers the contact from the entering collision. If neither collision has contacts, the
		// effect is placed at the zero vector after a warning.
		if ( m_Collision.contacts.Length > 0 )
		{
			point = m_Collision.contacts[0].point;
		}
		else if ( other.contacts.Length > 0 )
		{
			point = other.contacts[0].point;
		}
		else 
		{
			Debug.LogWarning ("CollisionVFX::OnCollisionExit -> Neither \"m_Collision\" nor \"other\" contains contact points!");
		}

		CreateImpactEffect(point, other.gameObject);
			
	}	
}
