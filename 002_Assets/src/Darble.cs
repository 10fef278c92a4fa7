/*
 * Handles a single Darble's play. FixedUpdate spins the model by the distance it moved, sets
 * DoneTurn from the sleep and bounds state, knocks out a ball that leaves bounds, and stores its
 * velocity so Obstacle hits can reflect it. Collision handlers hand a combo baton counter to
 * touched players and darbles; in multiplayer they run only on the sender side. A knockout sets
 * the scored flag once, raises KnockedOutEvent unless the game is over, and either destroys the
 * ball or defers destruction to the network rigidbody.
 */
using UnityEngine;

/// <summary>
/// Darble wait for turn components.
/// </summary>

public class Darble : CBaseComponent
{
    public delegate void KnockedOut(Darble sender);

    /// <summary>
    /// Recomputed every FixedUpdate: true only while the network rigidbody sleeps and the ball is
    /// in bounds.
    /// </summary>
    public bool DoneTurn = true;
    public int Value = 1;
    public bool Required = true;

    public bool Invincible;
    public bool HadComboBaton;
    /// <summary>
    /// Baton count. Passing it gives the receiver this value plus one and resets this one to zero.
    /// </summary>
    public int ComboBaton;
    public uint StoredBanks;
    // Called when a darble is knocked out
    public static event KnockedOut KnockedOutEvent = null;

    /// <summary>
    /// Starts at the zero vector, so the first FixedUpdate rotates by the ball's whole distance
    /// from the origin.
    /// </summary>
    private Vector3 m_PreviousPosn;
    /// <summary>
    /// Velocity from the last FixedUpdate, used as the pre-collision velocity when reflecting or
    /// restoring.
    /// </summary>
    private Vector3 m_OldVelocity;
    private bool m_SkipVelocityUpdate;
    private Rigidbody m_Rigidbody;
    private NetworkRigidbody m_NetworkRigidbody;
    private BoundsCheck m_BoundsCheck;
    private bool m_Scored;
    private GameObject m_Shadow;

    private static GameObject s_TwinklePrefab;
    private static GameObject TwinklePrefab
    {
        get
        {
            // Loads on first use. The Unity null test also triggers a reload if the loaded object
            // has been destroyed.
            if (!s_TwinklePrefab)
            {
                s_TwinklePrefab = Resources.Load<GameObject>("Prefabs/PlayField/DarbleTwinkle");
            }
            return s_TwinklePrefab;
        }
    }

    public bool IsScored
    {
        get { return m_Scored; }
    }

    void Awake()
    {
        m_Rigidbody = GetCachedComponent<Rigidbody>();
        m_NetworkRigidbody = GetCachedComponent<NetworkRigidbody>();
        m_BoundsCheck = GetCachedComponent<BoundsCheck>();
        // Starts true, so FixedUpdate does not knock the ball out until something sets it false.
        m_BoundsCheck.InBounds = true;
    }

    void Start ()
    {

        // Disabling stops FixedUpdate, but the rest of Start still sets the shader.
        if (GameManager.Instance == null)
            // Do nothing if we're loading the test scene
            enabled = false;

        // SpecialDarbles shader read override

        Material mat = GetCachedComponent<Renderer>().sharedMaterial;

        // Changes the shader on the shared material, which affects every renderer using that
        // material.
        switch (DeviceQualityManager.GetShaderQuality)
        {
            case DeviceQualityManager.Quality.Medium:
                mat.shader = Shader.Find("Darble/DarbleMedium");
                break;
            case DeviceQualityManager.Quality.Low:
                mat.shader = Shader.Find("Darble/DarbleLow");
                break;
            case DeviceQualityManager.Quality.High:
            default:
                mat.shader = Shader.Find("Darble/Darble");
                break;
        }
    }

    void OnDestroy()
    {
        if (m_Shadow)
        {
            Destroy(m_Shadow);
        }
    }

    void FixedUpdate()
    {
        Vector3 delta = (transform.position - m_PreviousPosn);
        // Rotates about the axis perpendicular to the motion. A move of +0.01 in x gives a -1
        // degree turn about z, so the ball appears to roll.
        transform.Rotate(new Vector3(delta.z, 0.0f, -delta.x) * 100.0f, Space.World);
        m_PreviousPosn = this.transform.position;

        DoneTurn = m_NetworkRigidbody.IsSleeping && m_BoundsCheck.InBounds;
        if (!m_BoundsCheck.InBounds && !Invincible)
        {
            // Invincible balls can leave bounds without being knocked out.
            KnockOut();
        }

        // Remember last velocity unless collision explicitly said to skip
        if (m_Rigidbody != null && !m_SkipVelocityUpdate)
        {
            // VelocityUpdate and IgnoreCollision set the skip flag so the velocity they stored
            // survives this step.
            m_OldVelocity = m_Rigidbody.velocity;
        }

        // We must allow exactly one update to skip in order to replace velocity
        m_SkipVelocityUpdate = false;
    }


	void OnCollisionEnter (Collision other) {

        // In multiplayer, only the sender changes velocities and batons.
        if (GameManager.Instance.isMultiplayer() && !NetworkRigidbodyManager.Instance.Sender) {
            return;
        }

        if (other.gameObject.CompareTag ("Obstacle") && other.contacts.Length >= 1) {
            var contact = other.contacts[0];
            // Replaces the physics result with the stored pre-collision velocity mirrored about
            // the contact normal. For example, (3,0,0) against a normal of (-1,0,0) becomes
            // (-3,0,0).
            m_Rigidbody.velocity = Vector3.Reflect (m_OldVelocity, contact.normal);
        }

		// Check for baton pass
		BatonPass(other);
    }

	void OnCollisionExit ( Collision other ) {
		
		// Check for baton pass
		BatonPass(other);
	}

	/// <summary>
	/// Runs on both collision enter and exit.
	/// </summary>
	private void BatonPass(Collision other) {

        if (GameManager.Instance.isMultiplayer() && !NetworkRigidbodyManager.Instance.Sender) {
            return;
        }

		if (other.gameObject.CompareTag("Player") || other.gameObject.CompareTag("Darble")) {
			if(other.contacts.Length >= 1) {
				if(ComboBaton > 0) {
					Player player = other.gameObject.GetComponent<Player>();
					Darble darble = other.gameObject.GetComponent<Darble>();
					if(player != null && !player.HadComboBaton) {
						// The HadComboBaton flag means each player or darble can receive the baton
						// only once. A holder with 2 gives its target 3 and drops to 0.
						player.ComboBaton = ComboBaton + 1;
						player.HadComboBaton = true;
						ComboBaton = 0;
					}
					if(darble != null && !darble.HadComboBaton) {
						darble.ComboBaton = ComboBaton + 1;
						darble.HadComboBaton = true;
						ComboBaton = 0;
					}
				}
			}
		} else if(other.gameObject.CompareTag("Obstacle")) {
			// An Obstacle hit wipes a baton of 2 or less; a count of 3 or more survives.
			if(ComboBaton <= 2) {
				ComboBaton = 0;
			}
		}
	}

	/// <summary>
	/// Updates velocity for head on collisions with otheres.
	/// </summary>
	/// <param name="velocity">Velocity.</param>
	
	public void VelocityUpdate ( Vector3 velocity ) {
		// Stores a velocity to use as the pre-collision value and protects it from the next
		// FixedUpdate overwrite.
		m_OldVelocity = velocity;
		m_SkipVelocityUpdate = true;
	}

	/// <summary>
	/// Ignores collisions.
	/// </summary>

	public void IgnoreCollision()
	{
		// sets us back to the velocity of where we were.

		m_Rigidbody.velocity = m_OldVelocity;
		// Restores the pre-collision velocity and keeps it through the next FixedUpdate.
		m_SkipVelocityUpdate = true;
	}


	/// <summary>
	/// Raises the collision stay event.
	/// </summary>
	/// <param name="other">Other.</param>
	
	void OnCollisionStay(Collision other) {

        if (GameManager.Instance.isMultiplayer() && !NetworkRigidbodyManager.Instance.Sender) {
            return;
        }

        if (other.gameObject.CompareTag("Obstacle") && other.contacts.Length >= 1)
        {
            var contact = other.contacts[0];
            // If we're going super slow because of some inexpliciable reason, try to unstick us
            if (m_OldVelocity.magnitude < 0.1f)
            {
                // Only when the stored speed is under 0.1: adds a 0.1 velocity change along the
                // contact normal.
                m_Rigidbody.AddForce(contact.normal*0.1f, ForceMode.VelocityChange);
            }
        }
    }

    private void KnockOut()
    {
        // Only single-player or the sender scores. The flag makes later knockouts log a warning
        // and return.
        if (!GameManager.Instance.isMultiplayer() || NetworkRigidbodyManager.Instance.Sender)
        {
            if (m_Scored)
            {
                Debug.LogWarning("Darble::KnockOut -> Darble already scored!");
                return;
            }
            m_Scored = true;
            Scored();
        }
    }

    /// <summary>
    /// Called directly, this skips KnockOut's once-only guard.
    /// </summary>
    public void Scored()
    {

        if (KnockedOutEvent != null)
        {
            // The event is raised only when there are subscribers and the game is not over.
            if (!GameManager.Instance.CheckOver())
            {
                KnockedOutEvent(this);
            }
            else
            {
                Debug.LogWarning("Darble knocked out past end of game. Does not cout.");
            }
        }

        if (GameManager.Instance.isMultiplayer())
        {
            if (NetworkRigidbodyManager.Instance.Sender)
            {
                // Queues a "scored" flag and the baton count, sends the rigidbodies at once, and
                // then destroys the ball.
                m_NetworkRigidbody.AddFlag("scored");
                m_NetworkRigidbody.AddFlag(ComboBaton.ToString());
                NetworkRigidbodyManager.Instance.SerializeRigidbodies(true);
                Destroy(gameObject);
            }
            else
            {
                // The receiver side defers destruction to the network rigidbody.
                m_NetworkRigidbody.DestroyWhenEmpty();
            }
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void LoadShadow()
    {
        m_Shadow = Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/Shadow")) as GameObject;
        // The shadow follows at a -0.13 z offset with its ShooterShadow child hidden. OnDestroy
        // removes the shadow along with the ball.
        m_Shadow.GetComponent<Follow>().SetFollow(gameObject, new Vector3(0f, 0f, -0.13f));
        m_Shadow.transform.Find("ShooterShadow").gameObject.SetActive(false);
    }

    public void Twinkle()
    {
        GameObject fx = Instantiate(TwinklePrefab) as GameObject;
        // Spawned one unit above the ball. Only the authoritative side queues the twinkle flag.
        fx.transform.position = gameObject.transform.position + Vector3.up;

        if (!GameManager.Instance.isMultiplayer() || NetworkRigidbodyManager.Instance.Sender)
        {
            m_NetworkRigidbody.AddFlag("darble_twinkle");
        }
    }
}
