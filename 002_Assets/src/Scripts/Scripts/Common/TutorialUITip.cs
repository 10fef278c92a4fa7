/*
 * Shows tutorial tip panels one at a time through the static TipQueue. Open creates the prefab and
 * calls Initialize, which parks the panel off screen to the right and enqueues it; only the tip at
 * the head of the queue slides in. OnOKClicked leads to PanelExit, which slides the panel out to
 * the left. That tween's finish callback dequeues and destroys the tip, then starts the next tip's
 * entry.
 */
using UnityEngine;
using System.Collections.Generic;

public class TutorialUITip : CBaseComponent {
    private const string PREFAB_PATH = "Prefabs/GUI/TutorialUITip";

    protected const int LargeArceeCutoff = 276;

    #region Fields

    public UIWidget Anchor;
    public UILabel Body;
    public TweenPosition MoverTween;
    public UIWidget TipPanel;
    public TweenAlpha Dimmer;
    public UIButton OKButton;
    public TweenAlpha BodyTween;
    public UIWidget SmallArcee;
    public UIWidget LargeArcee;
    
    public UIWidget Arrow;
    public TweenPosition ArrowTween;
    public float ArrowTweenDistance = 10;

    protected bool ExitOnPress = true;
    protected Vector2 m_Offset = Vector2.zero;

    /// <summary>
    /// Shared by every tip; the head is the tip on screen. PanelExit always dequeues the head, so
    /// only the head tip should exit.
    /// </summary>
    public static Queue<TutorialUITip> TipQueue = new Queue<TutorialUITip>();

    #endregion Fields

    #region Static Methods

    public static TutorialUITip Create() {
        GameObject t_Result = (GameObject)GameObject.Instantiate(Resources.Load(PREFAB_PATH));
        TutorialUITip t_Tip = t_Result.GetComponent<TutorialUITip>();
        // When the prefab lacks this script, the new instance is destroyed so it does not stay in
        // the scene, and null is returned.
        if(t_Tip == null) {
            GameObject.Destroy(t_Result);
            Debug.LogError("TutorialUITip::Create -> TutorialUITip script not attached to prefab!");
            return null;
        }

        return t_Tip;
    }

    public static TutorialUITip Open(string body, EventDelegate.Callback onClick = null, bool exitOnPress = true) {
        TutorialUITip t_Tip = TutorialUITip.Create();

        t_Tip.Initialize(body, Vector2.zero, onClick, exitOnPress);

        return t_Tip;
    }

    public static TutorialUITip Open(string body, Vector2 offset, EventDelegate.Callback onClick = null, bool exitOnPress = true) {
        TutorialUITip t_Tip = TutorialUITip.Create();

        t_Tip.Initialize(body, offset, onClick, exitOnPress);

        return t_Tip;
    }

    #endregion Static Methods

    #region Public Methods

    public void Initialize(string body, Vector2 offset, EventDelegate.Callback onClick = null, bool exitOnPress = true) {
        MoverTween.worldSpace = false;
        ExitOnPress = exitOnPress;

        // The body argument is a localization key, not display text.
        Body.text = Localization.Get(body);
        SmallArcee.cachedGameObject.SetActive(true);
        LargeArcee.cachedGameObject.SetActive(false);

        if(onClick != null) {
            // The handler is added, not set, so handlers already on the button stay and run
            // alongside it.
            EventDelegate.Add(OKButton.onClick, onClick);
        }

        // Clear out destroyed tips, they should never be null, but check anyway.
        while(TipQueue.Count > 0 && TipQueue.Peek() == null) {
            // Unity objects compare equal to null once destroyed, so this drops tips that were
            // destroyed without going through PanelExit.
            TipQueue.Dequeue();
        }

        TipQueue.Enqueue(this);
        m_Offset = offset; // Store off the offset in case we need it later.

        // move the tip off screen.
        Anchor.Update();
        // Anchor.Update() refreshes the anchor's width so that x = Anchor.width puts the panel
        // past the right edge. The offset's y is applied here once, and PanelEnter keeps it.
        MoverTween.cachedTransform.localPosition = new Vector3(Anchor.width, MoverTween.cachedTransform.localPosition.y + m_Offset.y, MoverTween.cachedTransform.localPosition.z);

        // Need to tween in if queue count <= 1 due to us adding ourselves before this check
        if(TipQueue.Count <= 1) {
            PanelEnter();
        }
    }

    public void ShowNewMessage(string body, bool exitOnPress, EventDelegate.Callback onClick = null) {
        BodyTween.SetOnFinished(
        () => {
            Body.text = Localization.Get(body);
            BodyTween.SetOnFinished(() => { });
            BodyTween.PlayReverse();
        });
        BodyTween.PlayForward();

        // Set replaces every handler with OnOKClicked, dropping callbacks from earlier messages,
        // before the new callback is added.
        EventDelegate.Set(OKButton.onClick, OnOKClicked);
        if(onClick != null) {
            EventDelegate.Add(OKButton.onClick, onClick);
        }

        ExitOnPress = exitOnPress;
    }

    public enum ArrowDirection {
        Up = 0,
        Left = 1,
        Down = 2,
        Right = 3,
    }
    public void AddArrow(Transform target, ArrowDirection direction, Vector2 offset, bool tween = true) {
        float rotation = 90 * (int)direction;
        // Gives the pulse direction: Left gives (1, 0), Right (-1, 0), Up (0, 1) and Down (0, -1).
        // With rotation = 90 * direction, Left turns the arrow 90 degrees.
        Vector2 directionVector = new Vector2(direction == ArrowDirection.Left || direction == ArrowDirection.Right ? (direction == ArrowDirection.Left ? 1 : -1) : 0,
            (int)direction == 0 || direction == ArrowDirection.Down ? ((int)direction == 0 ? 1 : -1) : 0);

        UICamera myCamera = CTools.FindTopmostCameraForLayer(this._gameobject.layer);

        Camera cam = NGUITools.FindCameraForLayer(target.gameObject.layer);
        // The target is projected to viewport coordinates with its own layer's camera, then back
        // to world space with the topmost UI camera. This places the arrow over the target on
        // screen even when the two cameras differ.
        Vector3 viewpos = cam.WorldToViewportPoint(target.position);

        // Arrows should always be on the topmost layer
        Arrow.cachedTransform.position = myCamera.cachedCamera.ViewportToWorldPoint(viewpos);

        // Rotate arrow to point at target
        Arrow.cachedTransform.rotation = Quaternion.Euler(0f, 0f, rotation);

        // Insure arrow is the correct relative distance from target
        Vector3 position = Arrow.cachedTransform.localPosition;
        position.x += offset.x;
        position.y += offset.y;
        position.z = 0;
        Arrow.cachedTransform.localPosition = position;

        // It was invisible from the start, fade it in when we add it so it doesnt slide in before the tip panel
        if(Mathf.Approximately(Arrow.alpha, 0f)) {
            TweenAlpha.Begin(Arrow.cachedGameObject, MoverTween.duration, 1);
        }

        // Make the arrow pulse towards and away from the target
        if(tween) {
            ArrowTween.style = UITweener.Style.PingPong;
            ArrowTween.from = Arrow.cachedTransform.localPosition;
            // With the default distance of 10 and direction Left, the arrow ping-pongs between its
            // placed position and a point 10 units further along +x.
            ArrowTween.to = ArrowTween.from + (Vector3)directionVector * ArrowTweenDistance;
            ArrowTween.enabled = true;
        } else {
            ArrowTween.enabled = false;
        }
    }

    #endregion Public Methods

    #region Private Methods

    private void PanelEnter() {
        Dimmer.PlayForward();

        // Fire Panel tween
        MoverTween.from = new Vector3(Anchor.width, MoverTween.cachedTransform.localPosition.y, MoverTween.cachedTransform.localPosition.z);
        // Slides in from the off-screen x to m_Offset.x, keeping the y that Initialize set.
        MoverTween.to = new Vector3(m_Offset.x, MoverTween.from.y, MoverTween.from.z);
        MoverTween.ResetToBeginning();
        MoverTween.PlayForward();
    }

    private void PanelExit() {
        Dimmer.PlayReverse();

        // Fade arrow out
        if(!Mathf.Approximately(Arrow.alpha, 0f)) {
            TweenAlpha.Begin(Arrow.cachedGameObject, MoverTween.duration, 0);
        }

        // Fire Panel Tween
        MoverTween.from = new Vector3(m_Offset.x, MoverTween.from.y, MoverTween.from.z);
        MoverTween.to = new Vector3(-Anchor.width, MoverTween.cachedTransform.localPosition.y, MoverTween.cachedTransform.localPosition.z);
        MoverTween.ResetToBeginning();
        MoverTween.SetOnFinished(() => {
            // The next tip, if any, starts its entry only after this one has left, so tips appear
            // in the order they were opened.
            TipQueue.Dequeue();
            GameObject.Destroy(this.gameObject);
            if(TipQueue.Count > 0) {
                TipQueue.Peek().PanelEnter();
            }
        });
        MoverTween.PlayForward();
    }

    #endregion Private Methods

    #region Events

    public void OnOKClicked() {
        // With ExitOnPress false, a click leaves the tip on screen until a later ShowNewMessage
        // sets it back to true.
        if(ExitOnPress) {
            PanelExit();
        }
    }
    #endregion Events
}
