/*
 * Base for player specials. AddSpecialForType attaches the subclass chosen by an index and names
 * it from SpecialList. Use charges the special's Cost when this player's shooter next launches,
 * and QueueUse defers a visual-only Use until TurnStart marks the turn active. Trigger leaves a
 * multiplayer breadcrumb and raises the static SpecialFiredEvent. Most subclasses call these base
 * methods and FinalClean, which keeps this bookkeeping running.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class Special : CBaseComponent
{
    public enum SpecialType
    {
        /// <summary>
        /// The values from Basic upward match the indexes of SpecialList, and Max equals its entry
        /// count of 9.
        /// </summary>
        Nil = -1,
        Basic,
        Rollaboom,
        BlackHole,
        Heavy,
        LaserShield,
        Bumper,
        Ghost,
        Instaboom,
        Devour,
        Max
    }

    /// <summary>
    /// Holds localization keys, not text, in index order. AddSpecialForType falls back to entry 0
    /// for an index outside the list.
    /// </summary>
    public static readonly List<SpecialInfo> SpecialList = new List<SpecialInfo>() {
        new SpecialInfo("basic", "basicDescription", "basicTrigger"),
        new SpecialInfo("rollaboom", "rollaboomDescription", "rollaboomTrigger"),
        new SpecialInfo("blackHole", "blackHoleDescription", "blackHoleTrigger"),
        new SpecialInfo("heavy", "heavyDescription", "heavyTrigger"),
        new SpecialInfo("laserShield", "laserShieldDescription", "heavyTrigger"),
        new SpecialInfo("bumper", "bumperDescription", "rollaboomTrigger"),
        new SpecialInfo("ghost", "ghostDescription", "rollaboomTrigger"),
		new SpecialInfo("instaboom", "instaboomDescription", "instaboomTrigger"),
		new SpecialInfo("devour", "devourDescription", "heavyTrigger")
    };

    public struct SpecialInfo
    {
        private readonly string _Name;
        /// <summary>
        /// Each read looks the key up again through Localization.Get rather than caching the text.
        /// </summary>
        public string Name { get { return Localization.Get(_Name); } }
        public string UnlocalizedName { get { return _Name; } }
        private readonly string _Description;
        public string Description {
            get {
                string r = Localization.Get(_Description);
                if(!System.String.IsNullOrEmpty(r)) {
                    // Localized text uses the [COMMA] token in place of commas, and it is swapped
                    // back here. Null or empty results are returned unchanged.
                    r = r.Replace("[COMMA]",",");
                }
                return r;
            }
        }
        private readonly string _TriggerDescription;
        public string TriggerDescription {
            get {
                string r = Localization.Get(_TriggerDescription);
                if(!System.String.IsNullOrEmpty(r)) {
                    r = r.Replace("[COMMA]",",");
                }
                return r;
            }
        }

        public SpecialInfo(string name, string description, string triggerdescription)
        {
            this._Name = name;
            this._Description = description;
            this._TriggerDescription = triggerdescription;
        }
    }

    public int Cost { get; protected set;  }
    public float WaitTime { get; protected set; }
    public Color BannerColor { get; protected set; }
    public string DisplayName { get; protected set; }

    protected GameObject m_ActivationFX;

    /// <summary>
    /// Subclasses set this false while their effect is still playing out and true again once it has
    /// finished.
    /// </summary>
    public bool DoneTurn = true;

    private bool m_QueuedUse;
    private bool m_TurnActive;

    /// <summary>
    /// Counts the live ShooterLaunchedEvent subscriptions made by Use, so FinalClean can remove
    /// that many.
    /// </summary>
    private int m_Triggered = 0;

    protected virtual bool SendOnTrigger { get { return false; } }

    public static Special AddSpecialForType(GameObject player, int index)
    {
        Special special = null;
        switch (index)
        {
            // Index 0, negative indexes and anything above 8 all get None. Example: index 3 adds
            // Heavy named from the "heavy" key, and index 12 adds None named from "basic".
            default:    special = player.AddComponent<None>();                                      break;
            case 1:     special = player.AddComponent<Explosion360>();                              break;
            case 2:     special = player.AddComponent<BlackHole>();                                 break;
            case 3:     special = player.AddComponent<Heavy>();                                     break;
            case 4:     special = player.AddComponent<Invincibility>();                             break;
            case 5:     special = player.AddComponent<AnchorBumper>();                              break;
            case 6:     special = player.AddComponent<AnchorPhase>();                               break;
            case 7:     special = player.AddComponent<InstaBoom>();                                 break;
            case 8:     special = player.AddComponent<Devour>();                                    break;
        }

        special.DisplayName = SpecialList[(index >= 0 && index < SpecialList.Count) ? index : (int)SpecialType.Basic].Name;

        return special;
    }

    public void SetCost(uint cost)
    {
        // Outside a checked context this cast wraps, so a cost above int.MaxValue becomes
        // negative.
        Cost = (int)cost;
    }

    public virtual void TurnStart(bool remote)
    {
        m_TurnActive = true;

        // A Use queued while no turn was active runs here, visual-only, as soon as the turn
        // starts.
        if (m_QueuedUse)
        {
            m_QueuedUse = false;
            Use(true);
        }
    }

    public virtual void TurnEnd()
    {
        m_TurnActive = false;
    }

    public virtual void Use(bool vfxOnly=false)
    {
        if (!vfxOnly)
        {
            // Each non-visual Use adds one more subscription, so the Cost is deducted at the next
            // shooter launch rather than now.
            ShooterInput.ShooterLaunchedEvent += ShooterInput_ShooterLaunchedEvent;
            m_Triggered++;
        }
    }

    public delegate void SpecialFired(bool sendOnTrigger);
    public static event SpecialFired SpecialFiredEvent = null;


    public virtual void Trigger(bool force=true)
    {
        // The breadcrumb is only left in multiplayer when ActivePlayer is a valid index into the
        // player list.
        if(GameManager.Instance != null && GameManager.Instance.isMultiplayer() && GameManager.Instance.Game.players != null &&
            GameManager.Instance.ActivePlayer >= 0 && GameManager.Instance.ActivePlayer < GameManager.Instance.Game.players.Count) {
            string id = GameManager.Instance.Game.players[GameManager.Instance.ActivePlayer].id;
            CrittercismManager.LeaveBreadcrumb("Super Fired by: "+id+" with shooter: "+GameManager.Instance.GetActivePlayer().m_Shooter.ItemId);
        }
        if (SpecialFiredEvent != null) {
            // Listeners are told, through SendOnTrigger, whether this subclass wants the trigger
            // sent.
            SpecialFiredEvent(SendOnTrigger);
        }
    }

    public void QueueUse()
    {
        // Outside an active turn the Use is stored and replayed by TurnStart. Repeated calls still
        // queue only one.
        if (m_TurnActive)
        {
            Use(true);
        }
        else
        {
            m_QueuedUse = true;
        }
    }

    public abstract void TapUse();

    public abstract void Cancel();

    private void ShooterInput_ShooterLaunchedEvent(ShooterInput sender, Vector3 launchVector)
    {
        // Any launch consumes one subscription, but only a launch by this player's own shooter
        // reduces its Charge by Cost.
        if (sender.gameObject == this.gameObject)
        {
            GetCachedComponent<Charge>().ModifyCharge(-Cost);
        }
        ShooterInput.ShooterLaunchedEvent -= ShooterInput_ShooterLaunchedEvent;
        m_Triggered--;
    }

    protected void FinalClean()
    {
        // Removes every subscription still counted, so the static event no longer calls a
        // destroyed component.
        for(int i = 0; i < m_Triggered; i++) {
            ShooterInput.ShooterLaunchedEvent -= ShooterInput_ShooterLaunchedEvent;
        }
    }
}
