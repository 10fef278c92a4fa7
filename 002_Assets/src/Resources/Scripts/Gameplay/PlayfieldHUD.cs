/*
 * Drives the in-match HUD for the local and remote player. Initialize sets the prize icon and a
 * shortened prize amount once. UpdateLocal and UpdateRemote set score text and life widgets each
 * time they are called. When a player has exactly one life left, they also start a pulse on the
 * first life widget and a life glow. The glow's behaviour depends on whether that player leads in
 * GameManager.Scores. Only the local side also starts and stops the heartbeat loop on CPlayField.
 */
using UnityEngine;

public class PlayfieldHUD : CBaseComponent
{
    [Space(10)]
    public UILabel LocalScore;
    public UnisonAlphaTween LocalLeadGlow;
    public UnisonAlphaTween LocalLockedWinGlow;
    public UnisonAlphaTween LocalLifeGlow;
    public UIWidget[] LocalLives = new UIWidget[3];
    
    [Space(10)]
    public UILabel RemoteScore;
    public UnisonAlphaTween RemoteLeadGlow;
    public UnisonAlphaTween RemoteLockedWinGlow;
    public UnisonAlphaTween RemoteLifeGlow;
    public UIWidget[] RemoteLives = new UIWidget[3];

    [Space(10)]
    public UIWidget DarblePrize;
    public UIWidget CubePrize;
    public UILabel PrizeAmountLabel;
    
    [Space(10)]
    public UIWidget TauntButton;
    public GameObject RecordButton;
    public GameObject RecordingIndicator;

    public readonly Color32 LosingLabelColor = new Color32(118, 118, 118, 255);
    
    /// <summary>
    /// Values below 10000, including any negative value, are passed through Round(1d) and shown
    /// without a suffix. Larger values are divided down to thousands, millions or billions and get
    /// the matching localized suffix. They keep a 0.01 step under 10, a 0.1 step under 100 and
    /// whole units otherwise. For example, 1234567 becomes 1.234567, which takes the 0.01 branch
    /// with millionSuffix.
    /// </summary>
    public static string ShortenNumber(double number)
    {
        if (number < 10000)
        {
            return number.Round(1d).ToString();
        }

        if (number < 1000000)
        {
            double num = number/1000.0;
            
            if (num < 10.0)
            {
                return num.Round(0.01).ToString("G29") + Localization.Get("thousandSuffix");
            }
            else if (num < 100.0)
            {
                return num.Round(0.1).ToString("G29") + Localization.Get("thousandSuffix");
            }

            return num.Round(1d).ToString("G29") + Localization.Get("thousandSuffix");
        }
        else if (number < 1000000000)
        {
            double num = number/1000000.0;

            if (num < 10.0)
            {
                return num.Round(0.01).ToString("G29") + Localization.Get("millionSuffix");
            }
            else if (num < 100.0)
            {
                return num.Round(0.1).ToString("G29") + Localization.Get("millionSuffix");
            }

            return num.Round(1d).ToString("G29") + Localization.Get("millionSuffix");
        }
        else
        {
            double num = number/1000000000.0;

            if (num < 10.0)
            {
                return num.Round(0.01).ToString("G29") + Localization.Get("billionSuffix");
            }
            else if (num < 100.0)
            {
                return num.Round(0.1).ToString("G29") + Localization.Get("billionSuffix");
            }

            return num.Round(1d).ToString("G29") + Localization.Get("billionSuffix");
        }
    }
    
    public void Initialize(RewardType type, double amount)
    {
        // Only cyvavel and premium rewards show an icon; any other type leaves both icons hidden.
        DarblePrize.enabled = type == RewardType.cyvavel;
        CubePrize.enabled = type == RewardType.premium;
        PrizeAmountLabel.text = ShortenNumber(amount);
        
        RecordButton.SetActive(false);
        
        if (RecordButton.activeSelf)
        {
            TauntButton.cachedTransform.localPosition += Vector3.down*90f;
        }
    }
    
    public void UpdateLocal(uint score, uint lives)
    {
        LocalScore.text = score.ToString();
        
        for (var i = 0; i < LocalLives.Length; i++)
        {
            // Widget i is visible while i < lives. With lives 2, widgets 0 and 1 show and widget 2
            // is hidden; a count above the array length shows all of them.
            LocalLives[i].alpha = i < lives ? 1f : 0f;
        }

        // The first life widget's tween is the low-life pulse. Its enabled state also records
        // whether the warning is on, so the teardown below runs only once.
        UnisonAlphaTween illumination = LocalLives[0].GetComponent<UnisonAlphaTween>();
        
        if (lives == 1)
        {
            illumination.enabled = true;
            CPlayField.Instance.PlayHeartBeatLoop();

            var local = GameManager.Instance.LocalPlayer;
            // XOR with 1 swaps index 0 and index 1, which assumes exactly two players.
            var remote = local^1;
                
            // A player who leads strictly gets a steady, fully lit glow. A tied or trailing player
            // gets the animated tween instead.
            if (GameManager.Instance.Scores[local] > GameManager.Instance.Scores[remote])
            {
                LocalLifeGlow.Widget.alpha = 1f;
            }
            else
            {
                LocalLifeGlow.enabled = true;
            }
        }
        else if (illumination.enabled)
        {
            illumination.enabled = false;
            CPlayField.Instance.StopHeartBeatLoop();
            LocalLifeGlow.enabled = false;
            LocalLifeGlow.Widget.alpha = 0f;
        }
    }

    public void UpdateRemote(uint score, uint lives)
    {
        RemoteScore.text = score.ToString();
        
        for (var i = 0; i < RemoteLives.Length; i++)
        {
            RemoteLives[i].alpha = i < lives ? 1f : 0f;
        }

        UnisonAlphaTween illumination = RemoteLives[0].GetComponent<UnisonAlphaTween>();
        
        // Mirrors the local branch with the scores compared the other way round, and with no
        // heartbeat sound.
        if (lives == 1)
        {
            illumination.enabled = true;
            
            var local = GameManager.Instance.LocalPlayer;
            var remote = local^1;
                
            if (GameManager.Instance.Scores[remote] > GameManager.Instance.Scores[local])
            {
                RemoteLifeGlow.Widget.alpha = 1f;
            }
            else
            {
                RemoteLifeGlow.enabled = true;
            }
        }
        else if (illumination.enabled)
        {
            illumination.enabled = false;
            RemoteLifeGlow.enabled = false;
            RemoteLifeGlow.Widget.alpha = 0f;
        }
    }
    
    public void OnRecordPressed()
    {
    }
}
