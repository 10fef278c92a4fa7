/*
 * Makes a darble grow each time it hits a shooter or another darble, until its value reaches
 * MaxValue; in multiplayer only the network sender grows it and marks the growth with a flag.
 */
using UnityEngine;

public class SuperDarble : CBaseComponent {

    public float        GrowthFactor = 1.1f;
    public float        MassGain = 10;
    public int          MaxValue = 10;
    private Darble      m_Darble;
    void Awake()
    {
        m_Darble = GetCachedComponent<Darble>();
    }
    void OnCollisionEnter(Collision other)
    {
        if (GameManager.Instance == null)
        {
            return;
        }
        if (NetworkRigidbodyManager.Instance == null)
        {
            return;
        }
        if (m_Darble.Value >= MaxValue)
        {
            return;
        }
        if (other.gameObject.CompareTag("Shooter") || other.gameObject.CompareTag("Darble"))
        {
            if (GameManager.Instance != null && !GameManager.Instance.isMultiplayer() || NetworkRigidbodyManager.Instance.Sender)
            {
                Grow();
                GetCachedComponent<NetworkRigidbody>().AddFlag("superdarble_grow");
            }
        }
    }
    public void Grow()
    {
        // Scale compounds per hit, so with the default factor three grows give 1.1^3, about 1.33
        // times the size, while mass rises by a flat MassGain each time.
        transform.localScale *= GrowthFactor;
        GetCachedComponent<Rigidbody>().mass += MassGain;
        m_Darble.Value++;
        SoundManager.PlaySound(SoundManager.Sound.DarbleGrow, 1.0f, false);
    }
}
