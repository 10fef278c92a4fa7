/*
 * Makes a pip progress bar clickable. After the base class collects and sorts the foreground pips,
 * Awake collects the background pips in the same left-to-right order and attaches press listeners
 * to both sets. A press sets Value to the pressed pip's position, which redraws the pips and fires
 * onChange through the base setter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sorted List of Pips to fill in.
/// </summary>
[AddComponentMenu("NGUI/Interaction/Pip Slider")]
public class PipSlider : PipProgressBar
{
    protected readonly List<UIWidget> m_BackPips = new List<UIWidget>();

    protected override void Awake()
    {
        // The base Awake must run first because it fills m_ForePips, which the listener loop below
        // relies on.
        base.Awake();

        m_BackPips.Clear();
        if(BackgroundParent != null)
        { 
            foreach (Transform child in BackgroundParent)
            {
                UIWidget pip = child.GetComponent<UIWidget>();
                if(pip == null)
                    continue;
                m_BackPips.Add(pip);
            }
        }

        // Sorting by local x makes a pip's index in the list match its on-screen position from
        // left to right.
        m_BackPips.Sort((UIWidget left, UIWidget right) =>
        {
            return (int)(left.cachedTransform.localPosition.x - right.cachedTransform.localPosition.x);
        });

        foreach (UIWidget pip in m_BackPips)
        {
            UIEventListener eventListener = UIEventListener.Get(pip.cachedGameObject);
            eventListener.onPress += OnBackPressed;
        }

        foreach (UIWidget pip in m_ForePips)
        {
            UIEventListener eventListener = UIEventListener.Get(pip.cachedGameObject);
            eventListener.onPress += OnForePressed;
        }
    }

    private void OnBackPressed(GameObject go, bool pressed)
    {
        if (!pressed) { return; }

        UIWidget targetPip = go.GetComponent<UIWidget>();
        if (targetPip == null) { return; }

        int index = m_BackPips.IndexOf(targetPip);
        if (index < 0) { return; }

        // Indices are zero-based, so pressing the leftmost pip gives Value 1 and lights exactly
        // one pip.
        Value = (uint)index + 1;
    }

    private void OnForePressed(GameObject go, bool pressed)
    {
        if (!pressed) { return; }

        UIWidget targetPip = go.GetComponent<UIWidget>();
        if (targetPip == null) { return; }

        int index = m_ForePips.IndexOf(targetPip);
        if (index < 0) { return; }

        Value = (uint)index + 1;
    }
}
