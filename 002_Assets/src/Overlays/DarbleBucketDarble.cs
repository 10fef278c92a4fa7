/*
 * Returns each spawned darble to the pool when it falls below MinY, or freezes it once it has
 * stayed nearly still for longer than SleepTime. The speed limits are divided by local scale: at
 * scale 0.5, a MaxHorizontal of 0.1 becomes 0.2.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class DarbleBucketDarble : MonoBehaviour
{
    public bool ShowDebug = false;
    public float MinY = -1.25f;
    public float MaxHorizontal = .1f;
    public float MaxVertical = .1f;
    public float SleepTime = .1f;

    private float m_ModMaxHor = .1f;
    private float m_ModMaxVer = .1f;

    private float mTimer = 0f;
    private Transform mTran;
    private Rigidbody2D mRigid;

    /// <summary>
    /// This field is static and set only on the first Init, so every darble despawns into the first
    /// bucket that called Init.
    /// </summary>
    private static DarbleBucket mBucket = null;

    public void Init(DarbleBucket bucket, Vector2 velocity)
    {
        if (mBucket == null)
        {
            mBucket = bucket;
        }

        mTran = GetComponent<Transform>();
        mRigid = GetComponent<Rigidbody2D>();
        gameObject.SetActive(true);
        mRigid.AddForce(velocity, ForceMode2D.Impulse);
    }

    private void Start()
    {
        OnEnable();
    }

    private void OnEnable()
    {
        // Runs again on every reactivation. SpawnDarble sets the scale before Init activates the
        // object, so a reused darble gets limits for its new scale.
        m_ModMaxHor = MaxHorizontal / mTran.localScale.x;
        m_ModMaxVer = MaxVertical / mTran.localScale.y;
    }

    private void Update()
    {
        // despawn outliers
        if (mTran.localPosition.y < MinY)
        {
            if (mBucket)
            {
                mBucket.DespawnDarble(this);
            }
            return;
        }

        // check timer
        if (Mathf.Abs(mRigid.velocity.x) >= m_ModMaxHor)
        {
            if (ShowDebug) Debug.Log("X Velocity too high: " + Mathf.Abs(mRigid.velocity.x) + " >= " + m_ModMaxHor);
            mTimer = 0f;
        }
        else if (mRigid.velocity.y > 0f)
        {
            if (ShowDebug) Debug.Log("Y Velocity too high: " + mRigid.velocity.y + " > 0");
            mTimer = 0f;
        }
        else if (mRigid.velocity.y <= -m_ModMaxVer)
        {
            if (ShowDebug) Debug.Log("Y Velocity too low: " + mRigid.velocity.y + " <= " + -m_ModMaxVer);
            mTimer = 0f;
        }
        else
        {
            // Adds the fixed step once per rendered frame.
            mTimer += Time.fixedDeltaTime;
            if (ShowDebug) Debug.LogWarning("Timer advancing: " + mTimer);
        }

        // if timer, put to sleep and destroy
        if (mTimer > SleepTime)
        {
            mRigid.isKinematic = true;
            Destroy(this);
        }
    }
}
