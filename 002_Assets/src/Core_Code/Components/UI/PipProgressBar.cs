using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sorted List of Pips to fill in.
/// </summary>
[AddComponentMenu("NGUI/Interaction/Pip Progress Bar")]
public class PipProgressBar : CBaseComponent
{
    /// <summary>
    /// Pips are ordered left to right by local x. Pip i is lit when Value is greater than i.
    /// </summary>
    protected readonly List<UIWidget> m_ForePips = new List<UIWidget>();

    public Transform BackgroundParent;
    public Transform ForegroundParent;
    public List<EventDelegate> onChange = new List<EventDelegate>();

    protected uint m_Value = 0;

    /// <summary> Convenience function. </summary>
    static public PipProgressBar current = null;

    // The below CANNOT be serialized.

    /// <summary> Convenience function. </summary>
    public float Percent
    {
        // With no pips, this divides by zero and returns NaN or infinity.
        get
        {
            return (float)m_Value / m_ForePips.Count;
        }
        set
        {
            // The value is clamped to 0..1 and then rounded. For example, 0.6 with 4 pips gives
            // 2.4, which becomes 2.
            Value = (uint)Mathf.RoundToInt(Mathf.Clamp01(value) * m_ForePips.Count);
        }
    }

    /// <summary> Convenience function that retrieves / sets the value of the progress bar. </summary>
    public uint Value
    {
        get
        {
            return m_Value;
        }
        set
        {
            // Value is not clamped. Anything at or above the pip count lights every pip and makes
            // Percent exceed 1.
            m_Value = value;
            UpdatePips();
            // The current guard stops onChange handlers that set Value from firing onChange again.
            // Inactive bars never fire it.
            if (current == null && NGUITools.GetActive(this) && EventDelegate.IsValid(onChange))
            {
                current = this;
                EventDelegate.Execute(onChange);
                current = null;
            }
        }
    }

    /// <summary>
    /// Find all the pips, and sort with respect to it's current anchor.
    /// </summary>
    public virtual void FindPips()
    {
        m_ForePips.Clear();
        if(ForegroundParent != null)
        { 
            foreach (Transform child in ForegroundParent)
            {
                UIWidget pip = child.GetComponent<UIWidget>();
                if(pip == null)
                    continue;
                m_ForePips.Add(pip);
            }
        }

        m_ForePips.Sort((UIWidget left, UIWidget right) =>
        {
            // The x difference is truncated to int, so pips less than one unit apart compare as
            // equal and their order is not guaranteed.
            return (int)(left.cachedTransform.localPosition.x - right.cachedTransform.localPosition.x);
        });

        // Only foreground pips are refreshed. PipSlider collects background pips separately.
        UpdatePips();
    }

    protected virtual void Awake()
    {
        FindPips();
    }

    private void UpdatePips()
    {
        for (int i = 0; i < m_ForePips.Count; ++i)
        {
            m_ForePips[i].alpha = m_Value > i ? 1f : 0;
        }
    }
}
