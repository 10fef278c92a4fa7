/*
 * Spawns the press hint from its prefab and places it over the target through InitSpawned. With
 * beginAutomatically it fades in and then plays its animate tween once, since no finish handler is
 * set on that tween here.
 */
using UnityEngine;

public sealed class TipHandPress : TipHand
{
    private const string PREFAB_PATH = "Prefabs/GUI/TipHandPress";


    public static TipHandPress Spawn(Transform targetTransform, Vector2 offset, bool beginAutomatically = false, bool targetIsParent = false)
    {
        TipHandPress hand = (TipHandPress)Instantiate(Resources.Load<TipHandPress>(PREFAB_PATH));
        if (hand == null)
        {
            Debug.LogError("TipHandPress failed to instantiate prefab!");
            return null;
        }

        TipHand.InitSpawned(hand, targetTransform, offset, targetIsParent);
        
        // Begin animation.
        if (beginAutomatically)
            hand.Enter(hand.Animate);

        // Done.
        return hand;
    }
}
