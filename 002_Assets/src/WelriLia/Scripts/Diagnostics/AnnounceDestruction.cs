/*
 * Logs the GameObject's name at error level when this component is destroyed.
 */
using UnityEngine;

public class AnnounceDestruction : MonoBehaviour {

    void OnDestroy() {
        Debug.LogError("Object destroyed: " + gameObject.name);
    }
}
