/*
 * Spawns the drag hint from its prefab and places it through InitSpawned. It then turns the
 * animate tween into a position tween from the resting spot to that spot plus drag, and replays
 * the tween each time it finishes.
 */
using UnityEngine;

public sealed class TipHandDrag : TipHand
{
    private const string PREFAB_PATH = "Prefabs/GUI/TipHandDrag";


    public static TipHandDrag Spawn(Transform targetTransform, Vector2 offset, Vector2 drag, bool beginAutomatically = false, bool targetIsParent = false)
    {
        TipHandDrag hand = (TipHandDrag)Instantiate(Resources.Load<TipHandDrag>(PREFAB_PATH));
        if (hand == null)
        {
            Debug.LogError("TipHandDrag failed to instantiate prefab!");
            return null;
        }
        TipHand.InitSpawned(hand, targetTransform, offset, targetIsParent);

        // Setup animation drag.
        var tween = ((UITweener)hand.AnimateTweener) as TweenPosition;
        // Starts from the placed local position: resting (10, 20, 0) with drag (100, 0) moves to
        // (110, 20, 0).
        tween.from = hand.GetCachedComponent<Transform>().localPosition;
        tween.to = tween.from + (Vector3)drag;
        hand.AnimateTweener.SetOnFinished(hand.AnimateTweener.PlayForward);

        // Begin animation.
        if (beginAutomatically)
            hand.Enter(hand.Animate);

        // Done.
        return hand;
    }
}
