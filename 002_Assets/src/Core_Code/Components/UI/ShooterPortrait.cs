/*
 * Portrait for one shooter, looked up by ID. Initialize fills the star count and loads the opened
 * sprite asynchronously. SetCooldown compares the current millisecond timestamp with the user's
 * ready time. While the shooter is cooling down, it grays the sprites and runs a once-per-second
 * countdown that ends in ClearCooldown. Focus changes deduct time spent in the background from the
 * remaining time.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

public sealed class ShooterPortrait : CBaseComponent
{
    public UI2DSprite ShooterImage;
    public GameObject StarPrefab;

    public GameObject CooldownObj;

    private bool m_Initialized = false;
    private UILabel m_CooldownLabel;
    private DateTime m_SleepTime;
    private TimeSpan m_TimeRemaining;

    public UILabel StarLabel;
    public string ShooterID { get; private set; }
    public bool Initialized { get { return m_Initialized; } }

    private ShooterData m_ShooterData;

    public void Initialize(string shooterID)
    {
        // Initialized stays false until the sprite callback runs. An unknown ID destroys the
        // portrait and returns early.
        m_Initialized = false;

        ShooterID = shooterID;

        m_ShooterData = ShooterData.GetShooterFromID(ShooterID);
        if (m_ShooterData == null)
        {
            Debug.LogError("ShooterPortrait::Initialize -> ShooterData for \"" + ShooterID + "\" cannot be found!");
            Destroy(gameObject);
            return;
        }

        if (StarLabel != null)
            StarLabel.text = m_ShooterData.Stars.ToString();

        m_ShooterData.GetOpenedSprite(delegate (Sprite tex)
        {
            if (ShooterImage == null)
            {
                Debug.LogError("ShooterImage is null!");
                return;
            }

            ShooterImage.sprite2D = tex;
            _gameobject.SetActive(true);
            m_Initialized = true;
        });
    }

    public void SetCooldown(bool gray = true)
    {
        if (CooldownObj == null)
            return;

        ulong ourTimeInMS = DateTimeExtensions.uTimeStamp();
        ulong cooldownDoneTime = User.Me.ReadyAtForShooter(ShooterID);

        // The comparison guarantees that the unsigned subtraction passed to Countdown is positive.
        if (ourTimeInMS < cooldownDoneTime)
        {
            if (gray)
            {
                foreach (UI2DSprite spr in GetComponentsInChildren<UI2DSprite>())
                {
                    spr.color = Color.gray;
                }
            }
            CooldownObj.SetActive(true);
            m_CooldownLabel = CooldownObj.GetComponentInChildren<UILabel>();

            StartCoroutine(Countdown(cooldownDoneTime - ourTimeInMS));
        }
    }

    private IEnumerator Countdown(ulong milliseconds)
    {
        m_TimeRemaining = TimeSpan.FromMilliseconds(milliseconds);

        // Example with 3500 ms: the label shows 00:02, then 00:01, then 00:00, each after a
        // one-second wait. Once 0.5 s remains, the loop ends and the cooldown is cleared.
        while (m_TimeRemaining.TotalSeconds > 1.0)
        {
            m_TimeRemaining = m_TimeRemaining.Subtract(TimeSpan.FromSeconds(1));
            m_CooldownLabel.text = string.Format("{0:D2}:{1:D2}", m_TimeRemaining.Minutes, m_TimeRemaining.Seconds);
            yield return new WaitForSeconds(1f);
        }

        m_TimeRemaining = TimeSpan.Zero;
        ClearCooldown();
    }

    public void ClearCooldown()
    {
        foreach (UI2DSprite spr in GetComponentsInChildren<UI2DSprite>())
        {
            spr.color = Color.white;
        }
        CooldownObj.SetActive(false);
    }

    public bool CheckCooldown()
    {
        ulong ourTimeInMS = DateTimeExtensions.uTimeStamp();
        ulong cooldownDoneTime = User.Me.ReadyAtForShooter(ShooterID);

        return ourTimeInMS < cooldownDoneTime;
    }

    private void OnApplicationFocus(bool focused)
    {
        if (focused)
        {
            // The time away is measured from the unfocus timestamp. If it covers the remainder,
            // the cooldown is cleared at once.
            if (m_TimeRemaining > TimeSpan.Zero)
            {
                m_TimeRemaining -= DateTime.UtcNow - m_SleepTime;
                if (m_TimeRemaining <= TimeSpan.Zero)
                {
                    m_TimeRemaining = TimeSpan.Zero;
                    ClearCooldown();
                }
            }
        }
        else
        {
            m_SleepTime = DateTime.UtcNow;
        }
    }
}
