/*
 * Shows one bot opponent as a list row. Initialize fills in the name, portrait and the home tier's
 * prize. It then either marks the bot ready or starts a once-per-second Countdown coroutine that
 * lowers Data.TimeRemaining, in milliseconds, until it reaches zero. Data is the ReducedUser
 * passed in and is changed in place. The countdown, the focus handler and OnPlayPressed all read
 * and write that same TimeRemaining value.
 */
using UnityEngine;
using System;
using System.Collections;

public class BotEntry : CBaseComponent
{
    public ReducedUser Data { get; private set; }

    [Space(5f)]
    public UILabel NameLabel;

    public UITexture PortraitTexture;

    [Space(5f)]
    public UILabel PrizeValueLabel;
    public UILabel TimeRemainingLabel;

    public GameObject ReadyObj;
    public GameObject NotReadyObj;
    public UI2DSprite StatusIcon;
    private const string ONLINE_COLOR = "33F134FF";
    private const string OFFLINE_COLOR = "A0A0A0FF";

    /// <summary>
    /// Set when focus is lost and read when focus returns, so the time spent away is charged
    /// against the countdown.
    /// </summary>
    private DateTime m_SleepTime;

    private void OnApplicationFocus(bool focused)
    {
        if (focused)
        {
            // Only absences shorter than 30 seconds are subtracted here, cut to whole seconds
            // first: 12.7 s away removes 12000 ms. GroupManager reloads the whole screen after
            // longer absences unless it is waiting on a notification permission prompt.
            if (m_SleepTime.AddSeconds(30) > DateTime.UtcNow)
            {
                TimeSpan time = DateTime.UtcNow - m_SleepTime;
                Data.TimeRemaining -= (long)time.TotalSeconds * 1000;
            }
        }
        else
        {
            m_SleepTime = DateTime.UtcNow;
        }
    }

    public void Initialize(ReducedUser data)
    {
        Data = data;
        NameLabel.text = Data.Name;
        Data.GetPicture((Texture2D tex) =>
        {
            PortraitTexture.mainTexture = tex;
        });

        RewardType type;
        uint prize;
        TierData.GetHomeTier().GetReward(out type, out prize);
        PrizeValueLabel.text = prize.ToString();

        // A positive TimeRemaining means the bot is still resting, so the row shows the not-ready
        // state and counts down. Zero or less shows it as playable.
        if (Data.TimeRemaining > 0)
        {
            ReadyObj.SetActive(false);
            NotReadyObj.SetActive(true);
            StatusIcon.color = OFFLINE_COLOR.Parse(Color.grey);
            StartCoroutine(Countdown());
        }
        else
        {
            ReadyObj.SetActive(true);
            NotReadyObj.SetActive(false);
            StatusIcon.color = ONLINE_COLOR.Parse(Color.grey);
        }

        // The object name carries the remaining milliseconds, with a prefix that differs for ready
        // and resting bots.
        _gameobject.name = (Data.TimeRemaining <= 0 ? "BOT " : "XBOT ") + Data.TimeRemaining;
    }

    private IEnumerator Countdown()
    {
        const float INTERVAL = 1;

        // Stops once one interval or less is left. For example, 2500 ms shows 01s, then 00s at 500
        // ms, then the loop exits and the last partial second is set to zero below.
        while (Data.TimeRemaining > (INTERVAL * 1000))
        {
            Data.TimeRemaining -= (long)(INTERVAL * 1000);
            TimeSpan timeRemaining = TimeSpan.FromMilliseconds(Data.TimeRemaining);
            // TimeSpan.Hours leaves out whole days, so 25 hours shows as 01h.
            TimeRemainingLabel.text = string.Format("{0:D2}h:{1:D2}m:{2:D2}s",
                timeRemaining.Hours,
                timeRemaining.Minutes,
                timeRemaining.Seconds);

            yield return new WaitForSeconds(INTERVAL);
        }

        Data.TimeRemaining = 0;
        ReadyObj.SetActive(true);
        NotReadyObj.SetActive(false);
        StatusIcon.color = ONLINE_COLOR.Parse(Color.grey);
    }

    public virtual void OnPlayPressed()
    {
        // Ignored while the bot is still resting. Otherwise the bot game mode and bot id are left
        // in DataStore for the Playfield scene to read.
        if (Data.TimeRemaining > 0)
        {
            return;
        }

        SoundManager.PlaySound(SoundManager.Sound.ButtonClick);
        DataStore.Add("gamemode", GameManager.GameMode.BOT);
        DataStore.Add("botId", Data.UserID);

        Singleton<LevelTransitionManager>.Instance.LoadScene("Playfield",
                                                              addToHistory: true,
                                                              replayOverride: false,
                                                              callback: null,
                                                              closeLoad: true,
                                                              showFade: true,
                                                              showLoad: true,
                                                              closeFade: true);
    }
}
