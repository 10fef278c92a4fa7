/*
 * Knocks objects out of bounds when they touch this collider and plays a spark effect where they
 * hit. Every instance tags itself "KnockOut". The two spark prefabs sit in static fields shared by
 * all instances, and a live-instance count clears them when the last instance is destroyed. On
 * collision enter or stay, Contact clears BoundsCheck.InBounds and starts a coroutine that waits
 * one physics step and spawns sparks only if the object is still out of bounds. Contact also
 * records the spark data as flags on the object's NetworkRigidbody. ForceSparks spawns the same
 * effect directly from those values, with no in-bounds check.
 */
using System.Collections;
using UnityEngine;

public class PlayfieldBoundsAlt : CBaseComponent
{
    public static GameObject Sparks = null;
    public static GameObject DarbleSparks;
    private static uint BoundsCount = 0;
    
    private void Awake()
    {
        // The count goes up here and down in OnDestroy, so it tracks how many instances exist.
        ++BoundsCount;
        gameObject.tag = "KnockOut";
        
        if (Sparks == null)
        {
            Sparks = Resources.Load<GameObject>("Prefabs/Playfield/orange_spark");
        }
        
        if (DarbleSparks == null)
        {
            DarbleSparks = Resources.Load<GameObject>("Prefabs/Playfield/purple_spark");
        }
    }

    private void OnDestroy()
    {
        --BoundsCount;

        // Once the last instance is gone the prefab references are dropped, so the next Awake
        // loads them again.
        if (BoundsCount == 0)
        {
            Sparks = null;
            DarbleSparks = null;
        }
    }

    private void OnCollisionEnter(Collision other)
    {
        Contact(other);
    }

    private void OnCollisionStay(Collision other)
    {
        Contact(other);
    }

    private void Contact(Collision other)
    {
        if (!GameManager.Instance) return;
        
        // In multiplayer, only the peer whose NetworkRigidbodyManager is the Sender handles
        // contacts.
        if (GameManager.Instance.isMultiplayer() && !NetworkRigidbodyManager.Instance.Sender) return;
        
        BoundsCheck components = other.gameObject.GetComponent<BoundsCheck>();

        // Objects without a BoundsCheck, or with Invincible set, are ignored and keep their
        // InBounds state.
        if (components == null || components.Invincible) return;
        
        components.InBounds = false;

        if (other.contacts.Length > 0)
        {
            // The spark is placed at the first contact point raised by one unit, and it faces
            // along that contact's normal.
            Vector3 position = other.contacts[0].point + Vector3.up * 1f;
            Vector3 eulerAngles = Quaternion.LookRotation(other.contacts[0].normal).eulerAngles;
            // The coroutine starts before the rigidbody check, so local sparks still play when the
            // NetworkRigidbody is missing.
            StartCoroutine(WaitAndSparks(components, position, eulerAngles));
            NetworkRigidbody rigidbody = other.gameObject.GetComponent<NetworkRigidbody>();

            if (rigidbody == null)
            {
                Debug.LogError("No NetworkRigidbody found in PlayfieldBoundsAlt!");
                return;
            }
            
            // There are five flags in a fixed order: the "sparks" marker, "t" for a Shooter-tagged
            // object or "f" otherwise, then position x, position z and yaw. Height is not sent.
            rigidbody.AddFlag("sparks");
            rigidbody.AddFlag(other.gameObject.CompareTag("Shooter") ? "t" : "f");
            rigidbody.AddFlag( position.x.Round(0.001f).ToString() );
            rigidbody.AddFlag( position.z.Round(0.001f).ToString() );
            rigidbody.AddFlag( eulerAngles.y.Round(0.001f).ToString() );
        }
    }

    /// <summary>
    /// Uses Sparks for a shooter and DarbleSparks otherwise, and logs and returns if that prefab is
    /// not loaded. The instance is destroyed one second later through GameManager.waitForTimeCo,
    /// and the null check covers an effect that was already destroyed.
    /// </summary>
    public static void ForceSparks(bool shooter, Vector3 point, Vector3 rotation)
    {
        if ((shooter && !Sparks) || (!shooter && !DarbleSparks))
        {
            Debug.LogError("Sparks or DarbleSparks are null!");
            return;
        }
        
        var sparks = UnityEngine.Object.Instantiate(shooter ? Sparks : DarbleSparks, point, Quaternion.Euler(rotation)) as GameObject;
        
        GameManager.Instance.waitForTimeCo(1f, () =>
        {
            if (sparks != null)
            {
                Destroy(sparks);
            }
        });
    }

    private IEnumerator WaitAndSparks(BoundsCheck bc, Vector3 point, Vector3 rotation)
    {
        // Waiting one fixed step means that an object whose InBounds is set back to true in the
        // meantime gets no sparks.
        yield return new WaitForFixedUpdate();
        
        // The null test also catches a BoundsCheck whose object has been destroyed during the
        // wait, through Unity's null comparison.
        if (bc != null && !bc.InBounds)
        {
            var matchestag = bc.gameObject.CompareTag("Shooter");
            
            if ((matchestag && !Sparks) || (!matchestag) && !DarbleSparks)
            {
                Debug.LogError("Sparks or DarbleSparks are null!");
                yield break;
            }
            
            var sparks = UnityEngine.Object.Instantiate(bc.gameObject.CompareTag("Shooter") ? Sparks : DarbleSparks, point, Quaternion.Euler(rotation)) as GameObject;
            
            GameManager.Instance.waitForTimeCo(1f, () =>
            {
                if (sparks != null)
                {
                    Destroy(sparks);
                }
            });
        }
    }
}
