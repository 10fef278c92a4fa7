/*
 * Slides a turn message into view with a position tween and slides it back out. While the message
 * is shown, the bad-network toast stays suppressed. When a tween finishes at the up position, the
 * label hides itself after a 2 s delay unless it was asked to stay up. When it returns down, the
 * toast is allowed again.
 */
using UnityEngine;

public class PlayerTurnLabel : CBaseComponent
{
    public TweenPosition TweenPos;
    public UILabel Message;

    private bool m_StayUp;
    private float m_OrigDuration = 0.3f;
    private Vector3 m_OrigFrom = Vector3.zero;

    /// <summary>
    /// Caches the inspector tween settings so `Start(string, bool)` can restore the start position
    /// after changing it.
    /// </summary>
    void Start()
    {
        TweenPos.worldSpace = false;
        m_OrigDuration = TweenPos.duration;
        m_OrigFrom = TweenPos.from;
    }

    /// <summary>
    /// Re-enables the toast so destroying the label mid-display does not leave it suppressed.
    /// </summary>
    void OnDestroy()
    {
        BadNetworkToast.Suppressed = false;
    }

    bool IsUp { get { return transform.localPosition == TweenPos.to; } }

    public void Start(string text, bool stayUp)
    {
        BadNetworkToast.Suppressed = true;
        m_StayUp = stayUp;
        // When already up, the tween starts from its end position so the label does not jump; the
        // original start is restored right after.
        if (IsUp)
        {
            TweenPos.from = TweenPos.to;
        }

        TweenPos.delay = 0f;
        TweenPos.PlayForward();
        TweenPos.from = m_OrigFrom;

        SetText(text);
    }

    public void SetText(string text)
    {
        var locals = Message.GetComponent<UILocalize>();
        if (locals != null)
        {
            locals.key = text;
            locals.OnLocalize();
        }
        else
        {
            Message.text = Localization.Get(text);
            Debug.LogWarning("UILocalize component not found on Message! Setting text directly to localized string.");
        }
    }

    /// <summary>
    /// Non-immediate hiding waits 2 s before sliding back.
    /// </summary>
    public void End(bool immediate = false)
    {
        if (!immediate)
        {
            TweenPos.delay = 2f;
        }
        else
        {
            TweenPos.delay = 0f;
        }

        TweenPos.PlayReverse();
    }

    /// <summary>
    /// At the up position, the label hides itself unless it was asked to stay up. Back down, it
    /// clears the delay and allows the toast again.
    /// </summary>
    public void OnTurnTweenFinish()
    {
        if (IsUp)
        {
            if (!m_StayUp)
            {
                End();
            }
        }
        else
        {
            TweenPos.delay = 0f;
            BadNetworkToast.Suppressed = false;
        }
    }
}
