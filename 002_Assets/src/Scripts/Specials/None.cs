/*
 * A special with no effect. Its TurnStart skips the base, so the turn is never marked active and
 * QueueUse only queues.
 */
using UnityEngine;

public class None : Special
{
    void Awake()
    {
        DoneTurn = true;
    }

    public override void TurnStart(bool remote)
    {

    }

    public override void TurnEnd()
    {

    }

    public override void Use(bool vfxOnly=false)
    {

    }

    public override void TapUse()
    {
    }

    public override void Cancel()
    {
    }

    public override void Trigger(bool force=true)
    {
        base.Trigger(force);

    }
}
