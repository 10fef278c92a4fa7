/*
 * Fires animator triggers for a shooter model and queues completion callbacks in two
 * first-in-first-out lists. The forward animations share one list and the reverse transform has
 * its own. AnimationDone and AnimationDoneReverse each run and remove the oldest callback in their
 * list, so callbacks fire in the order the animations were requested. The speed-changing variants
 * restore the earlier animator speed only when their callback runs.
 */
using UnityEngine;
using System.Collections.Generic;

public class OpenShooterController : CBaseComponent
{
    private Animator m_Animator;
    private readonly List<Callback> m_AnimationDone = new List<Callback>();
    private readonly List<Callback> m_AnimationDoneReverse = new List<Callback>();
    private Callback m_OnLand;

    /// <summary>
    /// Checks only base layer 0, so states on other layers are not seen.
    /// </summary>
    public bool IsInIdle
    {
        get
        {
            var state = m_Animator.GetCurrentAnimatorStateInfo(0);
            return state.IsName("Idle");
        }
    }

    public void PlayIdle(Callback onFinish = null)
    {
        m_Animator.SetTrigger("Idle");
        if(onFinish != null)
            m_AnimationDone.Add(onFinish);
    }

    public void PlayTransform(Callback onFinish = null, bool immediate = false)
    {
        m_Animator.SetTrigger("Transform");
        Callback cb = null;
        float oldSpeed = m_Animator.speed;
        if (immediate)
        {
            // The very high speed makes the transform finish almost at once, and the queued
            // callback restores the earlier speed; no sound plays on this path.
            m_Animator.speed = 5000;
            cb = () =>
            {
                m_Animator.speed = oldSpeed;
                if (onFinish != null)
                    onFinish();
            };
        }
        else
        {
            SoundManager.PlaySound(SoundManager.Sound.Transform, 1);
        }

        if (cb != null)
            m_AnimationDone.Add(cb);
        else if (onFinish != null)
            m_AnimationDone.Add(onFinish);
    }

    public void PlayTransform(float speed, bool sound = true, Callback onFinish = null)
    {
        m_Animator.SetTrigger("Transform");
        float oldSpeed = m_Animator.speed;
        m_Animator.speed = speed;

        Callback cb = () =>
        {
            m_Animator.speed = oldSpeed;
            if(onFinish != null)
                onFinish();
        };

        if(sound) SoundManager.PlaySound(SoundManager.Sound.Transform, 1);
        // Queued even without onFinish, because this callback is what restores the speed; calling
        // ClearCallbacks before it runs leaves the speed changed.
        m_AnimationDone.Add(cb);
    }

    public void PlayReverseTransform(float speed, bool sound = true, Callback onFinish = null)
    {
        m_Animator.SetTrigger("ReverseTransform");
        float oldSpeed = m_Animator.speed;
        m_Animator.speed = speed;

        Callback cb = () =>
        {
            m_Animator.speed = oldSpeed;
            if (onFinish != null)
                onFinish();
        };

        if(sound) SoundManager.PlaySound(SoundManager.Sound.Transform, 1);
        // Goes to the reverse list, so only AnimationDoneReverse restores this speed.
        m_AnimationDoneReverse.Add(cb);
    }

    public void PlayReverseTransform(Callback onFinish = null)
    {
        m_Animator.SetTrigger("ReverseTransform");
        SoundManager.PlaySound(SoundManager.Sound.Transform, 1);
        if (onFinish != null)
            m_AnimationDoneReverse.Add(onFinish);
    }

    public void PlayVictory(Callback onFinish = null)
    {
        m_Animator.SetTrigger("Victory");
        if(onFinish != null)
            m_AnimationDone.Add(onFinish);
    }

    public void PlayLanding(Callback onLand = null, Callback onFinish = null)
    {
        m_Animator.SetTrigger("Landing");
        if (onLand != null)
            m_OnLand = onLand;

        if (onFinish != null)
            m_AnimationDone.Add(onFinish);
    }

    public void PlayLandFX()
    {
            var go = (GameObject)Instantiate(Resources.Load<GameObject>("Prefabs/Playfield/LandFX"));
            // Puts the effect at ground height y = 0 under the model, then fires the landing
            // callback once.
            go.transform.position = new Vector3(transform.position.x, 0, transform.position.z);
        if(m_OnLand != null)
        {
            m_OnLand();
            m_OnLand = null;
        }
    }

    public void ClearCallbacks()
    {
        // m_OnLand is left as it is.
        m_AnimationDone.Clear();
        m_AnimationDoneReverse.Clear();
    }

    void Awake()
    {
        // Every Play method and IsInIdle use this cached Animator, so none may run before Awake.
        m_Animator = this.GetCachedComponent<Animator>();
    }

    public void ShowModel(bool show = true)
    {
        // GetComponentsInChildren without arguments skips inactive children, so their renderers
        // keep their state.
        var renderers = _gameobject.GetComponentsInChildren<Renderer>();
        foreach(var renderer in renderers)
        {
            renderer.enabled = show;
        }
    }

    #region Animation Events

    public void AnimationDone()
    {
        if(m_AnimationDone.Count > 0)
        {
            // The callback runs before the removal, so any callback it queues goes to the end of
            // the list and is not the one removed.
            m_AnimationDone[0]();
            m_AnimationDone.RemoveAt(0);
        }
    }

    public void AnimationDoneReverse()
    {
        if(m_AnimationDoneReverse.Count > 0)
        {
            m_AnimationDoneReverse[0]();
            m_AnimationDoneReverse.RemoveAt(0);
        }
    }

    #endregion
}
