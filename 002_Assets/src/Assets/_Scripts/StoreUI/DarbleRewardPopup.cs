/*
 * Shows a reward toast for a darble prize and turns on a reward effect once the entry animation
 * ends. The title key fills both title labels, and only English shows the primary one.
 */
using UnityEngine;

public class DarbleRewardPopup : ToastPopup
{
    public GameObject RewardVFX;

    public void Initialize(string title, string body, uint prize, Callback onFinish = null)
    {
        // Both the three-argument base setup and the two-argument Initialize overload run, in this
        // order.
        base.Initialize(title, body, onFinish);

        Initialize(false, onFinish);

        TitleLabel.text = Localization.Get(title);
        SecondaryTitleLabel.text = Localization.Get(title);

        if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
        {
            TitleLabel.gameObject.SetActive(true);
            SecondaryTitleLabel.gameObject.SetActive(false);
        }
        else
        {
            TitleLabel.gameObject.SetActive(false);
            SecondaryTitleLabel.gameObject.SetActive(true);
        }

        string bodyText = Localization.Get(body);
        // With no body key, the darbleReward text is used with [COUNT] replaced, so a prize of 50
        // writes 50 in its place.
        if (string.IsNullOrEmpty(body))
        {
            bodyText = Localization.Get("darbleReward");
            if (!string.IsNullOrEmpty(bodyText))
            {
                bodyText = bodyText.Replace("[COUNT]", prize.ToString());
            }
        }
        BodyLabel.text = bodyText;

        if (EntryTweeners != null && EntryTweeners.Length > 0)
        {
            // The effect waits for the first entry tweener to finish; with none, it is enabled at
            // once.
            EntryTweeners[0].AddOnFinished(PlayOnFinish);
        }
        else
        {
            RewardVFX.SetActive(true);
        }
    }

    void PlayOnFinish()
    {
        if (RewardVFX != null)
        {
            RewardVFX.SetActive(true);
        }
        else
        {
            Debug.LogWarning("RewardVFX is null!");
        }
    }

    public void OnOkayPressed()
    {
        Close();
    }
}
