/*
 * Grants the player invincibility and a higher speed cap until its next TurnStart. Trigger
 * registers a BoundsCheck grant under "invincibility", saves MaxVelocityMagnitude and sets it to
 * 20, and forces the bot to max shots. TurnStart restores the speed and the bot flag when
 * InvincibleTurns is 0, then decrements it, which drops the grant. DoneTurn is released one
 * physics step after triggering.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

public class Invincibility : Special
{
    protected bool m_Remote;
    private const float SET_SPEED = 20;
    private float m_OldSpeed;

    private static readonly string INVINCIBILITY_KEY = "invincibility";

    private int m_InvincibleTurns = -1;
    /// <summary>
    /// Values of 0 or above add the BoundsCheck grant and negatives remove it. Trigger sets 0, the
    /// next TurnStart reverts and moves it to -1, and later turns keep decrementing without
    /// reverting.
    /// </summary>
    private int InvincibleTurns
    {
        get { return m_InvincibleTurns; }
        set
        {
            m_InvincibleTurns = value;
            if (m_InvincibleTurns >= 0) {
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
        BannerColor = new Color(0.37f, 0f, 1f);
        m_ActivationFX = (GameObject) Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/shooter_super_spark"));
        m_ActivationFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_ActivationFX.SetActive(false);

        m_VFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/invincible"));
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

        if (InvincibleTurns == 0)
        {
            if (m_VFX)
            {
                m_VFX.SetActive(false);
            }

            // Unlike Heavy, the mass is untouched here; only the saved speed is put back.
            GetCachedComponent<Player>().MaxVelocityMagnitude = m_OldSpeed;

			//brute-force disable the rubber shooter
			ShooterInputBot bot = this.GetCachedComponent<ShooterInputBot>();
			if(bot != null) {
				bot.ForceMaxShot = false;
			}
        }

        InvincibleTurns--;

        if (m_ActivationFX != null && m_ActivationFX.activeSelf) {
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

        // Use has no arming step and triggers with force even when vfxOnly is true.
        Trigger(true);
    }

    public override void TapUse()
    {

    }

    /// <summary>
    /// Cancel does nothing, so once triggered the effect lasts until the next TurnStart.
    /// </summary>
    public override void Cancel()
    {

    }

    public override void Trigger(bool force=true)
    {
		base.Trigger(force);
        m_ActivationFX.SetActive(true);
        m_VFX.SetActive(true);

        // The visuals play either way; only a forced trigger changes speed, invincibility and the
        // bot.
        if (force)
        {
            InvincibleTurns = 0;
            m_OldSpeed = GetCachedComponent<Player>().MaxVelocityMagnitude;
            GetCachedComponent<Player>().MaxVelocityMagnitude = SET_SPEED;

			//brute-force enable the rubber shooter so it is max
			ShooterInputBot bot = this.GetCachedComponent<ShooterInputBot>();
			if(bot != null) {
				bot.ForceMaxShot = true;
			}
        }
        DoneTurn = false;

        SoundManager.PlaySound(SoundManager.Sound.SuperInvincible);

        // DoneTurn is held false for one fixed update and then released by WaitAndDone.
        StartCoroutine(WaitAndDone());
    }

    protected IEnumerator WaitAndDone()
    {
        yield return new WaitForFixedUpdate();
        DoneTurn = true;
    }
}
