using UnityEngine;

/// <summary>
/// The fade is driven by Time.time, so every instance shares the same phase.
/// </summary>
public class UnisonAlphaTween : CBaseComponent
{
    private const float Rate = 2f;

    private UIWidget m_Widget;

    /// <summary> Convenience function for caching our widget </summary>
    public UIWidget Widget
    {
        get
        {
            if (m_Widget == null)
            {
                m_Widget = GetCachedComponent<UIWidget>();
            }
            return m_Widget;
        }
    }

    private void Start() { }

    private void Update()
    {
        Widget.alpha = GetAlpha();
    }

    private float GetAlpha()
    {
        //  Number of "cycles" elapsed
        float elapsedCycles = Time.time * Rate;

        // Check if we are on an "off" cycle, so we can reverse direction of the alpha
        bool offCycle = ((int)Mathf.Floor(elapsedCycles) % 2 == 0);    // If even, it's off cycle, else it's "on"

        // Get the sawtooth value of the "cycle", which ranges from 0-1
        float currCycle = elapsedCycles - Mathf.Floor(elapsedCycles);

        // Reverse the sawtooth on the "off" cycle
        if (!offCycle)
        {
            currCycle = 1f - currCycle;

            if (Mathf.Approximately(currCycle, 0))
            {
                return 1f;
            }
        }

        return Mathf.Lerp(0, 1, currCycle);
    }
}
