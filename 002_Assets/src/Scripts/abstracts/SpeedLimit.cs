/*
 * Caps the Rigidbody's speed at 50 on each physics step and, unless AllowY is on, limits upward
 * velocity. It turns itself off when there is no GameManager.
 */
using UnityEngine;

public class SpeedLimit : CBaseComponent
{
    public const float MaxVelocityMagnitude = 50f;
    float MaxYVelocity;
    bool m_AllowY = false;

    void Start()
    {
        if (GameManager.Instance == null)
        {
            enabled = false;
        }
    }

    void FixedUpdate()
    {
        Rigidbody rb = this.GetCachedComponent<Rigidbody>();
        if (rb != null)
        {

			if(rb.velocity.magnitude > MaxVelocityMagnitude)
			{
				rb.velocity = rb.velocity.normalized * MaxVelocityMagnitude;
			}
        }

        // Example, with MaxYVelocity at 0 since nothing here sets it: (3,4,0) gives diff 4 and
        // unit (0.6,0.8,0), so the result is (5.4,0,0) and the excess goes sideways.
        if (!m_AllowY && rb != null)
        {
            //do not exceed max y velocity
            if (rb.velocity.y > MaxYVelocity)
            {
                float diff = rb.velocity.y - MaxYVelocity;
                Vector3 newUnitVector = rb.velocity.normalized;
                Vector3 newXZ = new Vector3(newUnitVector.x * diff, 0, newUnitVector.z * diff);
                rb.velocity = new Vector3(rb.velocity.x, MaxYVelocity, rb.velocity.z) + newXZ;
            }
        }

    }

    void OnCollisionEnter(Collision other)
    {
        // Each collision while this is allowed schedules the flag to clear one second later.
        if (m_AllowY)
        {
            GameManager.Instance.waitForTimeCo(1f, delegate ()
            {
                m_AllowY = false;
            });
        }
    }

    public void AllowY()
    {
        m_AllowY = true;
    }
}
