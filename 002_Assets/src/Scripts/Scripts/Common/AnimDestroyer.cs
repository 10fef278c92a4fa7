/*
 * Removes a GameObject once the animation driving it has finished. Start switches the component
 * off when none of the three supported animation components is present; otherwise LateUpdate polls
 * them each frame, runs OnFinish and then destroys either this object or its parent.
 */
using UnityEngine;

public class AnimDestroyer : CBaseComponent {
    #region Fields
    public bool DestroyParent = false;
    public EventDelegate OnFinish;
    #endregion Fields

    #region Unity Overrides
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

        // A disabled component gets no LateUpdate calls, so an object without any animation
        // component is never destroyed by this script.
        enabled = false;
    }

    #endregion Unity Overrides

    #region Private Methods
    private void LateUpdate() {
        // On layer 0, normalizedTime passes 1 once the current state has played through one full
        // time. The Animator is tested first, so it decides the outcome when several animation
        // components are present.
        if(GetCachedComponent<Animator>() != null && GetCachedComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime > 1) {
            if(OnFinish != null) {
                OnFinish.Execute();
            }

            Destroy(DestroyParent ? transform.parent.gameObject : _gameobject);
        } else if(GetCachedComponent<Animation>() != null && GetCachedComponent<Animation>().isPlaying == false) {
            if(OnFinish != null) {
                OnFinish.Execute();
            }

            Destroy(DestroyParent ? transform.parent.gameObject : _gameobject);
        } else if(GetCachedComponent<UI2DSpriteAnimation>() != null && GetCachedComponent<UI2DSpriteAnimation>().isPlaying == false) {
            if(OnFinish != null) {
                OnFinish.Execute();
            }

            Destroy(DestroyParent ? transform.parent.gameObject : _gameobject);
        }
    }
    #endregion Private Methods
}
