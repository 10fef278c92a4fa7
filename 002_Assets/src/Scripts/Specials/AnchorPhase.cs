using UnityEngine;

// Where the shooter stops it anchors in place as a ghost (Player.SetCollision(false): frozen, a trigger, the invisible
// model, out of reach of knock-outs) until its next turn, so the opponent's shots pass through it.
public class AnchorPhase : Special
{
    protected bool m_Remote;

    private bool m_Used;
    private bool m_KnockedOut;
    private int m_PhaseTurns = -1;
    private GameObject m_IndicatorFX;

    protected override bool SendOnTrigger { get { return true; } }

    void Awake()
    {
        DoneTurn = true;
        WaitTime = 0.5f;
        BannerColor = new Color(0.7f, 0.9f, 1f);
        m_ActivationFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/shooter_super_spark"));
        m_ActivationFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_ActivationFX.SetActive(false);

        m_IndicatorFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/super_used"));
        m_IndicatorFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.zero);
        m_IndicatorFX.SetActive(false);
    }

    void OnDestroy()
    {
        FinalClean();

        Player.MotionStoppedEvent -= HandleMotionStopped;
        Player.KnockedOutEvent -= HandleKnockedOutEvent;
    }

    public override void TurnStart(bool remote)
    {
        m_Remote = remote;
        m_Used = false;
        DoneTurn = true;
        m_KnockedOut = false;

        if (m_PhaseTurns == 0)
        {
            GetCachedComponent<Player>().SetCollision(true);
        }
        if (m_PhaseTurns >= 0)
        {
            m_PhaseTurns--;
        }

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

        if (!m_Used)
        {
            m_IndicatorFX.SetActive(true);
            if (!vfxOnly)
            {
                m_Used = true;
                DoneTurn = false;

                Player.MotionStoppedEvent += HandleMotionStopped;
                Player.KnockedOutEvent += HandleKnockedOutEvent;
            }
        }
    }

    public override void TapUse()
    {
        if (m_Used)
        {
            Trigger(true);
        }
    }

    public override void Cancel()
    {
        m_Used = false;
        m_IndicatorFX.SetActive(false);
    }

    public override void Trigger(bool force=true)
    {
        base.Trigger(force);

        m_IndicatorFX.SetActive(false);
        m_Used = false;

        m_ActivationFX.SetActive(true);
        DoneTurn = false;

        GetCachedComponent<Rigidbody>().velocity = Vector3.zero;
        GetCachedComponent<Rigidbody>().angularVelocity = Vector3.zero;

        NetworkRigidbody nrb = GetCachedComponent<NetworkRigidbody>();
        if(nrb) {
            nrb.AddFlag("special");
        }

        SoundManager.PlaySound(SoundManager.Sound.SuperInvisible);

        // Phased on every side, the remote copy too: the opponent's device simulates the next turn.
        m_PhaseTurns = 1;
        GetCachedComponent<Player>().SetCollision(false, delegate() {
            DoneTurn = true;
        });
    }

    private void HandleMotionStopped(Player sender)
    {
        if (sender.gameObject != this.gameObject)
        {
            return;
        }

        Player.MotionStoppedEvent -= HandleMotionStopped;

        if (m_Used && !m_KnockedOut)
        {
            Trigger(true);
        }
    }

    void HandleKnockedOutEvent(Player sender)
    {
        if(sender.gameObject == this.gameObject) {
            m_KnockedOut = true;
            DoneTurn = true;
            m_Used = false;
            m_IndicatorFX.SetActive(false);
        }
    }
}
