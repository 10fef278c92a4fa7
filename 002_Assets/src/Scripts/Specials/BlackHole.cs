using UnityEngine;

public class BlackHole : Special
{
    private const float RADIUS = 5;
    private const float FORCE = 12;
    protected bool m_Remote;

    private bool m_Used;
    private bool m_Pulling;
    private bool m_KnockedOut;
    private GameObject m_VFX;
    private GameObject m_IndicatorFX;

    protected override bool SendOnTrigger { get { return true; } }

    void Awake()
    {
        DoneTurn = true;
        WaitTime = 2f;
        BannerColor = new Color(0.5f, 0f, 0.8f);
        m_ActivationFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/shooter_super_spark"));
        m_ActivationFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_ActivationFX.SetActive(false);

        m_VFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/blackhole"));
        m_VFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_VFX.SetActive(false);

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

    // While the hole is open, darbles and shooters in reach are drawn toward it.
    void FixedUpdate()
    {
        if (!m_Pulling)
        {
            return;
        }

        foreach (Collider col in Physics.OverlapSphere(transform.position, RADIUS))
        {
            Rigidbody rb = col.GetComponent<Rigidbody>();
            if (rb != null && rb.gameObject != this.gameObject && (rb.CompareTag("Shooter") || rb.CompareTag("Darble")))
            {
                Vector3 pull = transform.position - rb.transform.position;
                pull.y = 0f;
                rb.AddForce(pull.normalized * FORCE * Time.fixedDeltaTime, ForceMode.VelocityChange);
            }
        }
    }

    public override void TurnStart(bool remote)
    {
        m_Remote = remote;
        m_Used = false;
        m_Pulling = false;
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

    }

    public override void Cancel()
    {
        m_Used = false;
        m_Pulling = false;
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

        SoundManager.PlaySound(SoundManager.Sound.Warp);

        // The hole stays open for WaitTime, while the shooter is opened.
        GetCachedComponent<Player>().TransformModel(delegate()
        {
            m_VFX.SetActive(true);
            m_Pulling = force;
        }, delegate() {
            m_Pulling = false;
            m_VFX.SetActive(false);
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
