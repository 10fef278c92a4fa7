/*
 * Destroys its GameObject on the first frame its UI2DSpriteAnimation is missing or no longer
 * playing.
 */
using UnityEngine;

public class UI2DAnimEndDestroy : MonoBehaviour
{
    UI2DSpriteAnimation SpriteAnim;

    // Use this for initialization
    void Start ()
    {
        SpriteAnim = GetComponent<UI2DSpriteAnimation>();
	}

    void Update ()
    {
        if (SpriteAnim == null || !SpriteAnim.isPlaying)
            Destroy(gameObject);
	}
}
