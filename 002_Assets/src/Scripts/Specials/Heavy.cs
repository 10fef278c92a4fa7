/*
 * Makes the player heavy until its next TurnStart. Trigger adds 50 to the Rigidbody mass, caps
 * MaxVelocityMagnitude at 11, forces the bot to max shots and, through HeavyTurns, registers an
 * invincibility grant with BoundsCheck. The next TurnStart undoes the mass, speed and bot changes
 * when HeavyTurns is 0, then counts it down to -1, which removes the grant. Cancel undoes the same
 * changes earlier.
 */
using UnityEngine;

public class Heavy : Special
{
    protected bool m_Remote;
    private const float AddMass = 50;
    private const float SetSpeed = 11;
    private float m_OldSpeed;

    private static readonly string INVINCIBILITY_KEY = "heavy";

    private int m_HeavyTurns = -1;
    /// <summary>
    /// Setting any value of 0 or above adds the grant under the key "heavy", and any negative value
    /// removes it, so every decrement in TurnStart also calls Remove.
    /// </summary>
    private int HeavyTurns
    {
        get { return m_HeavyTurns; }
        set {
            m_HeavyTurns = value;
            if (m_HeavyTurns >= 0) {
                this.GetCachedComponent<BoundsCheck>().AddInvincibilityGrantor(this, INVINCIBILITY_KEY);
            } else {
                this.GetCachedComponent<BoundsCheck>().RemoveInvincibilityGrantor(this, INVINCIBILITY_KEY);
            }
        }
    }

    private GameObject m_VFX;

    void Start()
    {
        DoneTurn = true;
        WaitTime = 1f;
        BannerColor = new Color(1f, 0.38f, 0f);
        m_ActivationFX = (GameObject) Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/shooter_super_spark"));
        m_ActivationFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_ActivationFX.SetActive(false);

        m_VFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/heavy"));
        m_VFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_VFX.SetActive(false);
    }

    void OnDestroy()
    {
        FinalClean();
    }

    public override void TurnStart(bool remote)
    {
        m_Remote = remote;

        // Trace: Trigger sets 0, the next TurnStart reverts here, and the decrement makes it -1,
        // removing the grant. Later turns go to -2, -3 and so on without reverting again.
        if (HeavyTurns == 0)
        {
            if (m_VFX)
            {
                m_VFX.SetActive(false);
            }
            if (GetCachedComponent<Rigidbody>() != null)
            {
                // The mass is restored by subtraction, so it has to match the single AddMass added
                // in Trigger.
                GetCachedComponent<Rigidbody>().mass -= AddMass;
                GetCachedComponent<Player>().MaxVelocityMagnitude = m_OldSpeed;
            }

			//brute-force disable the rubber shooter
			ShooterInputBot bot = this.GetCachedComponent<ShooterInputBot>();
			if(bot != null) {
				bot.ForceMaxShot = false;
			}
        }

        HeavyTurns--;

        if (m_ActivationFX != null && m_ActivationFX.activeSelf)
        {
            m_ActivationFX.SetActive(false);
        }

        base.TurnStart(remote);
    }

    public override void TurnEnd()
    {
        m_Remote = false;
        base.TurnEnd();
    }

    public override void Use(bool vfxOnly=false)
    {
        base.Use(vfxOnly);
        
        NetworkRigidbody nrb = GetCachedComponent<NetworkRigidbody>();
        if(nrb) {
            nrb.AddFlag("special_use");
            if(NetworkRigidbodyManager.Instance.Sender) {
                NetworkRigidbodyManager.Instance.SerializeRigidbodiesForFlags();
            }
        }

        // Use applies the effect at once, and does so even for a vfxOnly call, because Trigger is
        // always passed true.
        Trigger(true);
    }

    public override void TapUse()
    {

    }

    public override void Cancel()
    {
        // Cancel only acts while the effect is active. Setting -1 first removes the grant and also
        // keeps the next TurnStart from subtracting the mass a second time.
        if(HeavyTurns >= 0) {
			HeavyTurns = -1;

            if (m_VFX)
            {
                m_VFX.SetActive(false);
            }
            if (GetCachedComponent<Rigidbody>() != null)
            {
                GetCachedComponent<Rigidbody>().mass -= AddMass;
                GetCachedComponent<Player>().MaxVelocityMagnitude = m_OldSpeed;

				//brute-force disable the rubber shooter
				ShooterInputBot bot = this.GetCachedComponent<ShooterInputBot>();
				if(bot != null) {
					bot.ForceMaxShot = false;
				}
            }
			

		}
    }

    public override void Trigger(bool force=true)
    {
		base.Trigger(force);

        m_ActivationFX.SetActive(true);
        m_VFX.SetActive(true);

        SoundManager.PlaySound(SoundManager.Sound.SuperHeavy);

        // A trigger with force false shows the effects without changing mass, speed or
        // invincibility.
        if (force)
        {
            HeavyTurns = 0;
			this.GetComponent<Rigidbody>().mass += AddMass;
            // The speed cap in force beforehand is saved so TurnStart or Cancel can restore it.
            m_OldSpeed = GetCachedComponent<Player>().MaxVelocityMagnitude;
            GetCachedComponent<Player>().MaxVelocityMagnitude = SetSpeed;

			//brute-force re-enable the rubber shooter so it is max
			ShooterInputBot bot = this.GetCachedComponent<ShooterInputBot>();
			if(bot != null) {
				bot.ForceMaxShot = true;
			}
        }
    }
}
