/*
 * Locks the object's rotation to its Awake value every frame, after updates.
 */
using UnityEngine;

public class NoRotation : MonoBehaviour
{
    private Quaternion rotation;

    private void Awake()
    {
        this.rotation = transform.rotation;
    }

	void LateUpdate ()
    {
        transform.rotation = this.rotation;
	}
}
