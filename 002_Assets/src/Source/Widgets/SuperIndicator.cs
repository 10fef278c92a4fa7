/*
 * Keeps an indicator on a followed object's position and destroys itself once that object's charge
 * drops below its maximum or its shooter launches. Initialize sets the followed object and caches
 * the Charge component that LateUpdate reads. The launch subscription is made in Awake and removed
 * in OnDestroy, so destruction by any path unhooks it.
 */
using UnityEngine;

public class SuperIndicator : CBaseComponent
{
    private GameObject m_Follow;
    private Charge m_Charge;

    public void Initialize(GameObject follow)
    {
        this.m_Follow = follow;
        this.m_Charge = this.m_Follow.GetComponent<Charge>();
    }

    private void Awake()
    {
        ShooterInput.ShooterLaunchedEvent += this.ShooterLaunched;
    }

    private void LateUpdate() {
        if (this.m_Follow != null) {
            this.GetCachedComponent<Transform>().position = this.m_Follow.transform.position;

            if (this.m_Charge.ChargeValue < this.m_Charge.ChargeMax) {
                Object.Destroy(this.gameObject);
            }
        }
    }

    private void OnDestroy()
    {
        ShooterInput.ShooterLaunchedEvent -= this.ShooterLaunched;
    }

    public void Hide() {
        Object.Destroy(this.gameObject);
    }

    #region EventHandlers
    private void ShooterLaunched(ShooterInput sender, Vector3 launchVector)
    {
        if (sender.gameObject == this.m_Follow) {
            this.Hide();
        }
    }
    #endregion
}
