/*
 * Plays an impact sound for 3D and 2D collisions, with volume scaled by relative speed. When a
 * NetworkRigidbody is present, it also queues flags describing the sound.
 */
using UnityEngine;

public class CollisionSound : CBaseComponent
{
    public enum Sound : int
    {
        Hard,
        Soft
    }

    public CollisionSound()
    { }

    private void OnCollisionEnter(Collision collision)
    {
        // Above 8 units per second counts as hard. Volume is 0.6 plus (speed - 8) / 20, capped at
        // 0.8, so speed 10 gives 0.7 and speed 12 or more gives 0.8.
        if (collision.relativeVelocity.magnitude > 8.0f)
        {
            float sizzle = (collision.relativeVelocity.magnitude - 8.0f) / 20.0f;
            float volume = Mathf.Min(0.6f + sizzle, 0.8f);
            PlaySFX(Sound.Hard, volume);
        }
        else if (collision.relativeVelocity.magnitude > 2.0f)
        {
            // Between 2 and 8 the volume is speed / 8, so speed 4 gives 0.5. At 2 or below,
            // nothing plays.
            float volume = collision.relativeVelocity.magnitude / 8.0f;
            PlaySFX(Sound.Soft, volume);
        }
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision.relativeVelocity.magnitude > 8.0f)
        {
            float sizzle = (collision.relativeVelocity.magnitude - 8.0f) / 20.0f;
            float volume = Mathf.Min(0.6f + sizzle, 0.8f);
            PlaySFX(Sound.Hard, volume);
        }
        else if (collision.relativeVelocity.magnitude > 2.0f)
        {
            float volume = collision.relativeVelocity.magnitude / 8.0f;
            PlaySFX(Sound.Soft, volume);
        }
    }

    public void PlaySFX(Sound kind, float volume)
    {
        // The clip depends on whether this object has a Player component. The kind argument only
        // goes into the network flags.
        SoundManager.PlaySound(GetComponent<Player>() ? SoundManager.Sound.ShooterCollision : SoundManager.Sound.DarbleCollision, volume);
        if (GetCachedComponent<NetworkRigidbody>() != null)
        {
            // Queues three flags in order: a marker, the kind as a number, and the volume passed
            // through Round(0.001f).
            GetCachedComponent<NetworkRigidbody>().AddFlag("collisionSFX");
            GetCachedComponent<NetworkRigidbody>().AddFlag(((int)kind).ToString());
            GetCachedComponent<NetworkRigidbody>().AddFlag(volume.Round(0.001f).ToString());
        }
    }
}
