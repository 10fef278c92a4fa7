/*
 * Shows a single "bad network" toast under the topmost NGUI root while NetworkManager reports bad
 * latency, slides it in, keeps it up for three seconds, then slides it out and destroys it. Three
 * static values control when a new toast may appear: Showing, Suppressed and PrevCooldown.
 * ShowBadNetworkToast spawns the prefab and starts its instance coroutines, while
 * HideBadNetworkToast reverses whichever instance is current. When a toast is destroyed while
 * still marked as showing, OnDestroy starts a sixty-second cooldown.
 */
using UnityEngine;
using System.Collections;

public class BadNetworkToast : MonoBehaviour
{
    /// <summary>
    /// The widget that slides in and out; its anchors are used once for layout and then cleared so
    /// the tween can move it.
    /// </summary>
    public UIWidget Popup;

    /// <summary>
    /// Delegates to the static hide, so it acts on the current ToastInstance, which is not
    /// necessarily this component.
    /// </summary>
    public void Hide()
    {
        HideBadNetworkToast();
    }

    private const float UP_TIME = 3f;
    /// <summary>
    /// Seconds that must pass after a toast is destroyed on its own before ShowBadNetworkToast will
    /// spawn another.
    /// </summary>
    private const float COOLDOWN = 60f;

    private static BadNetworkToast ToastInstance = null;

    private static bool Showing;
    private static bool m_Suppressed;
    /// <summary>
    /// Setting this to true zeroes the cooldown and hides any current toast, so once it is set back
    /// to false a toast can show at once; setting it to false has no other effect.
    /// </summary>
    public static bool Suppressed
    {
        get
        {
            return m_Suppressed;
        }
        set
        {
            m_Suppressed = value;
            if(m_Suppressed)
            {
                PrevCooldown = 0f;
                HideBadNetworkToast();
            }
        }
    }
    /// <summary>
    /// The Time.time value until which new toasts are refused. For example, a toast destroyed at
    /// time 100 sets it to 160, so a call at 150 returns early.
    /// </summary>
    private static float PrevCooldown;

    public static void ShowBadNetworkToast()
    {
        // A toast appears only if every gate passes: not suppressed, none already up, latency
        // currently bad, and the cooldown has run out.
        if(Suppressed || Showing || !NetworkManager.BadLatency || Time.time < PrevCooldown)
        {
            return;
        }
        
        UIRoot topRoot = null;
        // Prefers the object tagged "True Root", then falls back to the first UIRoot on the "UI"
        // layer; if neither exists, nothing is shown.
        GameObject trueRootObj = GameObject.FindGameObjectWithTag("True Root");

        if(trueRootObj != null)
        {
            topRoot = trueRootObj.GetComponent<UIRoot>();
        }
        else
        {
            UIRoot[] rootList = Object.FindObjectsOfType<UIRoot>();

            foreach(UIRoot root in rootList)
            {
                if(LayerMask.LayerToName(root.gameObject.layer) == "UI")
                {
                    topRoot = root;
                    break;
                }
            }
        }

        if(topRoot == null)
        {
            Debug.LogError("Could not find a UIRoot to anchor onto!");
            return;
        }

        // The prefab must carry this component, a UIPanel, and a TweenPosition in its children,
        // because WaitAndShow fetches all three.
        GameObject tempPopup = NGUITools.AddChild(topRoot.gameObject, Resources.Load<GameObject>("Prefabs/GUI/BadNetworkToastPanel"));

        ToastInstance = tempPopup.GetComponent<BadNetworkToast>();
        ToastInstance.Show(topRoot);
        // Showing is set here, so later calls are blocked until a hide or OnDestroy clears it.
        Showing = true;
    }

    private void Show(UIRoot root)
    {
        StartCoroutine(WaitAndShow(root));
    }

    private IEnumerator WaitAndShow(UIRoot root)
    {
        UIPanel panel = GetComponent<UIPanel>();
        TweenPosition tweenPos = GetComponentInChildren<TweenPosition>();
        
        tweenPos.worldSpace = false;

        // Stretches the panel over the whole root; Update applies the anchors now, so the popup
        // can be laid out against the panel's final size in the same frame.
        panel.bottomAnchor.Set(root.transform, 0f, 0f);
        panel.topAnchor.Set(root.transform, 1f, 0f);
        panel.leftAnchor.Set(root.transform, 0f, 0f);
        panel.rightAnchor.Set(root.transform, 1f, 0f);
        panel.Update();

        // Anchors the popup to the panel and updates it once, so its laid-out local y can be read
        // for the tween target.
        Popup.bottomAnchor.Set(panel.cachedTransform, 0f, 0f);
        Popup.topAnchor.Set(panel.cachedTransform, 0f, 0f);
        Popup.leftAnchor.Set(panel.cachedTransform, 0f, 0f);
        Popup.rightAnchor.Set(panel.transform, 1f, 0);
        Popup.Update();
        
        // The slide ends at x 0 on the laid-out row; the start point is the tween's own from
        // value.
        tweenPos.to = new Vector3(0f, Popup.cachedTransform.localPosition.y, 0f);

        // Clearing the anchor targets stops the anchors from repositioning the popup, leaving its
        // position to the tween; the popup is then placed at the start point.
        Popup.bottomAnchor.target = Popup.topAnchor.target = Popup.leftAnchor.target = Popup.rightAnchor.target = null;
        Popup.cachedTransform.localPosition = tweenPos.from;
        
        yield return new WaitForEndOfFrame();

        tweenPos.PlayForward();

        yield return new WaitForSeconds(UP_TIME);
        StartCoroutine(WaitAndHide());
    }

    /// <summary>
    /// Returns at once if the tween is already running in reverse, so a second hide request neither
    /// restarts the slide nor destroys the object twice. Otherwise it reverses the slide and
    /// destroys the object after one tween duration.
    /// </summary>
    private IEnumerator WaitAndHide()
    {
        TweenPosition tweenPos = GetComponentInChildren<TweenPosition>();

        if(tweenPos.enabled && tweenPos.direction == AnimationOrTween.Direction.Reverse)
        {
            yield break;
        }

        tweenPos.PlayReverse();
        yield return new WaitForSeconds(tweenPos.duration);
        Destroy(gameObject);
    }

    /// <summary>
    /// Clears Showing immediately, even when no toast exists. A destroyed ToastInstance compares
    /// equal to null under Unity's overloaded equality, so the hide is skipped for it.
    /// </summary>
    public static void HideBadNetworkToast()
    {
        if(ToastInstance != null)
        {
            ToastInstance.StartCoroutine(ToastInstance.WaitAndHide());
        }
        Showing = false;
    }


    /// <summary>
    /// Showing is still true only when the toast ends without HideBadNetworkToast, such as after
    /// the normal three-second timeout or on scene teardown. Only those endings start the cooldown;
    /// an explicit hide has already cleared Showing, so no cooldown follows it.
    /// </summary>
    private void OnDestroy()
    {
        if(Showing)
        {
            Showing = false;
            if(!Suppressed)
            {
                PrevCooldown = Time.time + COOLDOWN;
            }
        }
    }
}
