/*
 * Displays one group as a swipeable row. Initialize writes the name, last message, a date or time
 * stamp, an activity color and the unread badge from GroupData. The main widget can be dragged
 * left up to LeaveOffsetWidth to reveal a leave button: OnDragWidget moves it, OnDragRelease snaps
 * it fully open or closed, and OnClickWidget closes it. All three gesture handlers do nothing
 * while MainWidgetTweener is enabled. Play stores the group in DataStore and opens GroupChat,
 * while delete is handed to GroupManager, which asks for confirmation.
 */
using UnityEngine;
using System;

public class GroupEntry : CBaseComponent
{
    public GroupData Data { get; private set; }

    public UIWidget MainWidget;
    public TweenPosition MainWidgetTweener;

    [Space(5f)]
    public UILabel NameLabel;
    public UILabel MessageLabel;

    [Space(5f)]
    public UILabel DateLabel;

    [Space(5f)]
    public UI2DSprite StatusIcon;
    public UILabel StatusLabel;

    [Space(5f)]
    public UIEventTrigger PlayButton;
    public UIEventTrigger LeaveGroupButton;

    [Space(5f)]
    public UI2DSprite NotificationSprite;
    public UILabel NotificationLabel;

    /// <summary>
    /// How far left, in local units, the row slides to expose the leave button. Drags are held to
    /// the range from -LeaveOffsetWidth to 0.
    /// </summary>
    [Space(10f)]
    public float LeaveOffsetWidth = 200.0f;
    /// <summary>
    /// Distance from the fully open position within which a release snaps the row open instead of
    /// closed.
    /// </summary>
    public float OpenSnapArea = 50.0f;

    private const string ACTIVE_COLOR = "33F134FF";
    private const string INACTIVE_COLOR = "A0A0A0FF";

    public void Initialize(GroupData data, uint notificationCount = 0)
    {
        Data = data;
        NameLabel.text = Data.Name;
        MessageLabel.text = Data.Message;
        // Updates older than one day use the standard "m" month-day pattern. Newer ones show a
        // 12-hour clock time. Both are converted to local time.
        DateLabel.text = Data.LastUpdate.ToLocalTime().ToString((DateTime.UtcNow - Data.LastUpdate).TotalDays > 1 ? "m" : "hh:mm tt");
        _gameobject.name = (DateTime.UtcNow - Data.LastUpdate).ToString();

        // Groups updated more than five minutes ago get the inactive grey tint instead of the
        // active green.
        StatusIcon.color = (((DateTime.UtcNow - Data.LastUpdate).TotalMinutes > 5) ? INACTIVE_COLOR : ACTIVE_COLOR).Parse(Color.grey);

        NotificationLabel.text = notificationCount.ToString();
        // A zero count hides the badge sprite through its alpha, in the same way
        // SetNotificationCount does later.
        NotificationSprite.alpha = notificationCount == 0 ? 0.0f : 1.0f;
    }

    public void SetNotificationCount(uint count)
    {
        NotificationLabel.text = count.ToString();
        NotificationSprite.alpha = count == 0 ? 0.0f : 1.0f;
    }

    public virtual void OnPlayPressed()
    {
        DataStore.Add("groupId", Data.GroupId);
        DataStore.Add("groupName", Data.Name);

        Singleton<LevelTransitionManager>.Instance.LoadScene("GroupChat",
                                                              addToHistory: true,
                                                              replayOverride: false,
                                                              callback: null,
                                                              closeLoad: true,
                                                              showFade: true,
                                                              showLoad: true,
                                                              closeFade: true);
    }

    public void OnDeletePressed()
    {
        // Removal is not done here: GroupManager shows a confirmation first and destroys this row
        // only if the player agrees.
        GroupManager.Instance.DeleteGroup(this);
    }

    public void OnClickWidget()
    {
        if (MainWidgetTweener.enabled)
            return;

        // Tapping an opened row snaps it shut at once, without a tween. A row already at rest
        // ignores the tap.
        if (MainWidget.cachedTransform.localPosition == Vector3.zero)
            return;

        MainWidget.cachedTransform.localPosition = Vector3.zero;
    }

    public void OnDragWidget()
    {
        if (MainWidgetTweener.enabled)
            return;

        // Check x-axis swipe only.
        Vector2 dragDelta = (Vector2)UIEventTrigger.currentValue;
        // Drags that are more vertical than horizontal are ignored, so the row only follows
        // horizontal swipes.
        if (Mathf.Abs(dragDelta.y) > Mathf.Abs(dragDelta.x))
            return;

        Vector3 position = MainWidget.cachedTransform.localPosition;
        // Positions outside the range are clamped back, and that frame's delta is dropped.
        if (position.x < -LeaveOffsetWidth)
        {
            position.x = -LeaveOffsetWidth;
        }
        else if (position.x > 0)
        {
            position.x = 0;
        }
        else // position is within bound ( can move anywhere ) //
        {
            // Within range, only exactly -LeaveOffsetWidth or exactly 0 can meet these checks,
            // which stop a drag pushing past either stop.
            if (dragDelta.x < 0 && position.x <= -LeaveOffsetWidth)
            {
                return;
            }

            if (dragDelta.x > 0 && position.x >= 0)
            {
                return;
            }

            // The row moves twice the pointer delta. With LeaveOffsetWidth 200, x = -150 and a
            // delta of -40, it lands at -230, and the next drag or release clamps it to -200.
            position.x += dragDelta.x * 2;
        }

        MainWidget.cachedTransform.localPosition = position;
    }

    public void OnDragRelease()
    {
        if (MainWidgetTweener.enabled)
            return;

        /* Snip and Snap. */

        Vector3 position = MainWidget.cachedTransform.localPosition;

        if (position.x < -LeaveOffsetWidth)
        {
            position.x = -LeaveOffsetWidth;
            MainWidget.cachedTransform.localPosition = position;
        }
        else if (position.x > 0)
        {
            position.x = 0;
            MainWidget.cachedTransform.localPosition = position;
        }
        else
        {
            // Snaps open only near the open stop. With LeaveOffsetWidth 200 and OpenSnapArea 50, x
            // = -160 is 40 away and opens to -200, while x = -140 is 60 away and closes to 0.
            if (Mathf.Abs(position.x + LeaveOffsetWidth) > OpenSnapArea)
            {
                position = Vector3.zero;
            }
            else
            {
                position = new Vector3(-LeaveOffsetWidth, 0.0f, 0.0f);
            }

            MainWidget.cachedTransform.localPosition = position;

        }
    }
}
