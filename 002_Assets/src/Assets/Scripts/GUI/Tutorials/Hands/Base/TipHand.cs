/*
 * Base for tutorial hand pointers: a spawn helper pins the hand on screen over a target, Enter
 * fades it in, Animate runs its motion tween, and Exit fades it out and destroys it. InitSpawned
 * reads the target's viewport position through the target's own camera and rebuilds it in the UI
 * camera, so the hand lines up even when another camera draws the target.
 */
using UnityEngine;

public abstract class TipHand : CBaseComponent
{
    public UI2DSprite Hand;
    public TweenAlpha FadeTweener;
    public UITweener AnimateTweener;

    protected static void InitSpawned(TipHand hand, Transform targetTransform, Vector2 offset, bool targetIsParent)
    {
        // With no UI camera it logs and returns, leaving the hand unplaced; Spawn still returns
        // it.
        UICamera myCamera = CTools.FindTopmostCameraForLayer(hand._gameobject.layer);
        if (myCamera == null)
        {
            Debug.LogError("TipHand failed to find UICamera!");
            return;
        }

        Camera targetCamera = NGUITools.FindCameraForLayer(targetTransform.gameObject.layer);
        Vector3 viewportPos = targetCamera.WorldToViewportPoint(targetTransform.position);

        // Parent is set before position, so the local position read next and the offset are in the
        // new parent's units; e.g. offset (0, 40) lifts the hand 40 units above the target.
        hand.GetCachedComponent<Transform>().parent = targetIsParent ? targetTransform : myCamera.transform;
        hand.GetCachedComponent<Transform>().position = myCamera.cachedCamera.ViewportToWorldPoint(viewportPos);
        var handLocalPos = hand.GetCachedComponent<Transform>().localPosition;
        handLocalPos.x += offset.x;
        handLocalPos.y += offset.y;
        handLocalPos.z = 0;
        hand.GetCachedComponent<Transform>().localPosition = handLocalPos;
        // Both tweeners stay off until Enter or Animate starts them.
        hand.FadeTweener.enabled = false;
        hand.AnimateTweener.enabled = false;
        hand.GetCachedComponent<Transform>().localScale = Vector3.one;
    }


    public float FadeDuration
    {
        get { return FadeTweener.duration; }
        set { FadeTweener.duration = value; }
    }

    public float AnimationDuration
    {
        get { return AnimateTweener.duration; }
        set { AnimateTweener.duration = value; }
    }

    public void Enter(Callback onDone)
    {
        // The handler clears itself so onDone runs once per fade.
        FadeTweener.SetOnFinished(() => {
                FadeTweener.ClearOnFinished();
                if (onDone != null) onDone();
            });
        FadeTweener.PlayForward();
    }

    public void Animate()
    {
        AnimateTweener.ResetToBeginning();
        AnimateTweener.PlayForward();
    }

    /// <summary>
    /// Immediate exit destroys at once and calls onDone right away; otherwise the fade plays in
    /// reverse and onDone runs just before the object is destroyed.
    /// </summary>
    public void Exit(Callback onDone, bool immediate = false)
    {
        if (immediate)
        {
            Destroy(_gameobject);
            if (onDone != null) onDone();
        }
        else
        {
            FadeTweener.SetOnFinished(() => {
                    FadeTweener.ClearOnFinished();
                    if (onDone != null) onDone();
                    Destroy(_gameobject);
                });
            FadeTweener.PlayReverse();
        }
    }
}
