using UnityEngine;
using System.Collections;

// Where the shooter stops it anchors in place and, until its next turn, bounces away whatever hits it.
public class AnchorBumper : Special
{
    private const float FORCE = 4f;
    protected bool m_Remote;

    private bool m_Used;
    private bool m_KnockedOut;
    private int m_AnchorTurns = -1;
    private GameObject m_VFX;
    private GameObject m_IndicatorFX;

    protected override bool SendOnTrigger { get { return true; } }

    void Awake()
    {
        DoneTurn = true;
        WaitTime = 0.5f;
        BannerColor = new Color(1f, 0.85f, 0f);
        m_ActivationFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/shooter_super_spark"));
        m_ActivationFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_ActivationFX.SetActive(false);

        m_VFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/bumper"));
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

    void OnCollisionEnter(Collision collision)
    {
        if (m_AnchorTurns < 0 || (GameManager.Instance.isMultiplayer() && !NetworkRigidbodyManager.Instance.Sender))
        {
            return;
        }

        Rigidbody rb = collision.rigidbody;
        if (rb != null && (rb.CompareTag("Shooter") || rb.CompareTag("Darble")))
        {
            Vector3 direction = rb.transform.position - transform.position;
            direction.y = 0f;
            direction = direction.normalized * (FORCE + rb.velocity.magnitude);

            Darble darble = rb.GetComponent<Darble>();
            if (darble != null)
            {
                darble.VelocityUpdate(direction);
            }
            Player player = rb.GetComponent<Player>();
            if (player != null)
            {
                player.VelocityUpdate(direction);
            }

            rb.velocity = direction;
            SoundManager.PlaySound(SoundManager.Sound.Bumper);
        }
    }

    public override void TurnStart(bool remote)
    {
        m_Remote = remote;
        m_Used = false;
        DoneTurn = true;
        m_KnockedOut = false;

        if (m_AnchorTurns == 0)
        {
            m_VFX.SetActive(false);
            GetCachedComponent<Rigidbody>().constraints = RigidbodyConstraints.None;
        }
        if (m_AnchorTurns >= 0)
        {
            m_AnchorTurns--;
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

    // Knocked out: the exile keeps the body frozen, so only the bumper's own state is dropped.
    public override void Cancel()
    {
        m_Used = false;
        m_AnchorTurns = -1;
        m_VFX.SetActive(false);
        m_IndicatorFX.SetActive(false);
    }

    public override void Trigger(bool force=true)
    {
        base.Trigger(force);

        m_IndicatorFX.SetActive(false);
        m_Used = false;

        m_ActivationFX.SetActive(true);
        m_VFX.SetActive(true);
        DoneTurn = false;

        // Anchored on every side, the remote copy too: the opponent's device simulates the next turn.
        Rigidbody rb = GetCachedComponent<Rigidbody>();
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        rb.constraints = RigidbodyConstraints.FreezeAll;
        m_AnchorTurns = 1;

        NetworkRigidbody nrb = GetCachedComponent<NetworkRigidbody>();
        if(nrb) {
            nrb.AddFlag("special");
        }

        SoundManager.PlaySound(SoundManager.Sound.Bumper);

        StartCoroutine(WaitAndDone());
    }

    protected IEnumerator WaitAndDone()
    {
        yield return new WaitForFixedUpdate();
        DoneTurn = true;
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
