/*
 * Uses the same polling as AnimDestroyer, but a finished animation deactivates this GameObject
 * instead of destroying it. No callback runs.
 */
using UnityEngine;

public class AnimDisabler : CBaseComponent {
    private void Start() {
        if(GetCachedComponent<Animator>() != null) {
            return;
        }

        if(GetCachedComponent<Animation>() != null) {
            return;
        }

        if(GetCachedComponent<UI2DSpriteAnimation>() != null) {
            return;
        }

        enabled = false;
    }

    private void LateUpdate() {
        if(GetCachedComponent<Animator>() != null && GetCachedComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime > 1) {
            // An inactive object gets no LateUpdate calls, so polling stops until the object is
            // activated again.
            _gameobject.SetActive(false);
        } else if(GetCachedComponent<Animation>() != null && GetCachedComponent<Animation>().isPlaying == false) {
            _gameobject.SetActive(false);
        } else if(GetCachedComponent<UI2DSpriteAnimation>() != null && GetCachedComponent<UI2DSpriteAnimation>().isPlaying == false) {
            _gameobject.SetActive(false);
        }
    }
}
