/*
 * Explodes the player the moment the special is used. Trigger locks shooter input, freezes the
 * body, plays the model transform and, if forced, pushes nearby shooters and darbles away. When
 * the transform finishes, it unlocks input, waits one physics step, marks the special done and
 * skips the player's turn, so using it ends the turn.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

public class InstaBoom : Special
{
    private const float RADIUS = 7;
    private const float FORCE = 9;

    protected bool m_Remote;

    private GameObject m_VFX;

    /// <summary>
    /// As in Explosion360, this makes the base Trigger raise SpecialFiredEvent with sendOnTrigger
    /// true.
    /// </summary>
    protected override bool SendOnTrigger { get { return true; } }

    void Awake()
    {
        DoneTurn = true;
        WaitTime = 0.5f;
        BannerColor = new Color(0, 0.8f, 1);
        m_ActivationFX = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/shooter_super_spark"));
        m_ActivationFX.GetComponent<Follow>().SetFollow(this.gameObject, Vector3.up);
        m_ActivationFX.SetActive(false);

        m_VFX = (GameObject) Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/instaboom"));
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
        // There is no arming step: Use fires straight away, with force, even on a vfxOnly call.
        Trigger(true);
    }

    public override void TapUse()
    {

    }

    public override void Cancel()
    {

    }

    public override void Trigger(bool force=true)
    {
		base.Trigger(force);
        // InputLocked is static, so all shooter input stays locked until the second TransformModel
        // callback clears it.
        ShooterInput.InputLocked = true;
        m_ActivationFX.SetActive(true);
        DoneTurn = false;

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
                // Within RADIUS 7, each Shooter or Darble rigidbody gets a VelocityChange push of
                // up to 9. With force false only the VFX shows.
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
            StartCoroutine(WaitAndDone());
            ShooterInput.InputLocked = false;
        });
    }

    private IEnumerator WaitAndDone()
    {
        // Waiting one fixed update lets a physics step pass before the turn is marked done and
        // skipped.
        yield return new WaitForFixedUpdate();
        DoneTurn = true;
        GetComponent<Player>().SkipTurn();
    }
}
