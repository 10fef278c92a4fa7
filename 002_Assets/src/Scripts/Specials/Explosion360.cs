/*
 * Arms a delayed radial blast on the player. Use shows the indicator and, unless the call is
 * visual-only, subscribes to the player's motion-stopped and knocked-out events. When this player
 * stops moving, or the user taps, Trigger freezes the body, plays the model transform and, if
 * forced, pushes nearby shooters and darbles outward. A knock-out disarms it instead, and
 * TurnStart, TurnEnd and OnDestroy clear the arming and the static event subscriptions so an armed
 * blast does not carry over.
 */
using UnityEngine;

public class Explosion360 : Special
{
    private const float RADIUS = 4;
	private const float FORCE = 12;
    protected bool m_Remote;

    private bool m_Used;
	private bool m_KnockedOut;
    private GameObject m_VFX;
    private GameObject m_IndicatorFX;

    /// <summary>
    /// True makes the base Trigger raise SpecialFiredEvent with sendOnTrigger set.
    /// </summary>
    protected override bool SendOnTrigger { get { return true; } }

    void Awake()
    {
        DoneTurn = true;
        WaitTime = 0.5f;
        BannerColor = new Color(0, 0.8f, 1);
        // The three effect objects are created once here, follow this player, and stay hidden
        // until Use or Trigger turns them on.
        m_ActivationFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/shooter_super_spark"));
        m_ActivationFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_ActivationFX.SetActive(false);

        m_VFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/360"));
        m_VFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_VFX.SetActive(false);

        m_IndicatorFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/super_used"));
        m_IndicatorFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.zero);
        m_IndicatorFX.SetActive(false);
    }

    void OnDestroy()
    {
        FinalClean();

        // The player events are static, so these handlers must be removed or they would keep
        // running for this destroyed component.
        Player.MotionStoppedEvent -= HandleMotionStopped;
		Player.KnockedOutEvent -= HandleKnockedOutEvent;
    }

    public override void TurnStart(bool remote)
    {
        m_Remote = remote;
        // Clearing m_Used here means an arming left from a previous turn cannot fire in this one.
        m_Used = false;
        DoneTurn = true;
		m_KnockedOut = false;

        if (m_ActivationFX != null && m_ActivationFX.activeSelf)
        {
            m_ActivationFX.SetActive(false);
        }
        if (m_IndicatorFX != null && m_IndicatorFX.activeSelf)
        {
            m_IndicatorFX.SetActive(false);
        }

        base.TurnStart(remote);
    }

    public override void TurnEnd()
    {
        m_Remote = false;

        // Unsubscribing at turn end stops a stop event in a later turn from firing a blast armed
        // in this one.
        Player.MotionStoppedEvent -= HandleMotionStopped;
		Player.KnockedOutEvent -= HandleKnockedOutEvent;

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

        // Only the first Use per arming acts, and a second Use while m_Used is set changes nothing
        // here. A vfxOnly call, such as a queued one from the base, only shows the indicator and
        // leaves the blast unarmed.
        if (!m_Used)
        {
            m_IndicatorFX.SetActive(true);
            if (!vfxOnly)
            {
                m_Used = true;
                // DoneTurn stays false from arming until the second TransformModel callback in
                // Trigger sets it back.
                DoneTurn = false;

                Player.MotionStoppedEvent += HandleMotionStopped;
				Player.KnockedOutEvent += HandleKnockedOutEvent;

            }
        }
    }

    public override void TapUse()
    {
        // Tapping while armed detonates at once instead of waiting for the player to stop.
        if (m_Used)
        {
            Trigger(true);
        }
    }

    public override void Cancel()
    {

    }

    public override void Trigger(bool force=true)
    {
        base.Trigger(force);

        m_IndicatorFX.SetActive(false);
        // Disarming first means the still-subscribed motion-stopped handler later finds m_Used
        // false and does not fire a second blast.
        m_Used = false;

        m_ActivationFX.SetActive(true);
        DoneTurn = false;
        
        // The player is frozen so the blast centre is where it went off.
        GetCachedComponent<Rigidbody>().velocity = Vector3.zero;
        GetCachedComponent<Rigidbody>().angularVelocity = Vector3.zero;

        NetworkRigidbody nrb = GetCachedComponent<NetworkRigidbody>();
        if(nrb) {
            nrb.AddFlag("special");
        }

        SoundManager.PlaySound(SoundManager.Sound.SuperExplosion);

        GetCachedComponent<Player>().TransformModel(delegate()
        {
            m_VFX.SetActive(true);

            if (force)
            {
                // With force false only the visuals play. Each collider within RADIUS 4 whose
                // Rigidbody is tagged Shooter or Darble gets an instant VelocityChange push of up
                // to 12 away from the centre, scaled down with distance by AddExplosionForce.
                Collider[] colliders = Physics.OverlapSphere(transform.position, RADIUS);
                foreach (Collider col in colliders)
                {
                    Rigidbody rb = col.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        if (rb.CompareTag("Shooter") || rb.CompareTag("Darble"))
                        {
							rb.AddExplosionForce(FORCE, transform.position, RADIUS, 0f, ForceMode.VelocityChange);
                            
                        }
                    }
                }
            }

        }, delegate() {
            DoneTurn = true;    
        });
    }

    private void HandleMotionStopped(Player sender)
    {
        // Motion events come from every player, so only this player's stop counts, and the handler
        // then unsubscribes so it handles one stop.
        if (sender.gameObject != this.gameObject)
        {
            return;
        }

        Player.MotionStoppedEvent -= HandleMotionStopped;

        // m_KnockedOut also blocks the blast, even if a stop arrives afterwards.
        if (m_Used && !m_KnockedOut)
        {
            Trigger(true);
        }
    }

	void HandleKnockedOutEvent (Player sender)
	{
		// A knocked-out player disarms: the indicator hides and DoneTurn is released, so no blast
		// follows.
		if(sender.gameObject == this.gameObject) {
			m_KnockedOut = true;
            DoneTurn = true;    
            m_Used = false;
            m_IndicatorFX.SetActive(false);
		}
	}
}
