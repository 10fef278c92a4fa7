/*
 * Shows one quest card with icon, title, description, progress bar, reward and a completed state.
 * Start loads the quest named by QuestID, or hides the card when QuestID is empty. Initialize
 * fills every widget from QuestData and the player's entry in User.Me.QuestProgress. OnClicked
 * redeems the reward once progress reaches MaxProgress and opens an invite popup otherwise. After
 * a successful redeem, the card redraws itself for repeatable quests and hides for the rest.
 */
using UnityEngine;

public class QuestDisplay : CBaseComponent
{
    public UIWidget MainWidget;

    [Space(10f)]
    public UITexture IconTexture;
    public UIProgressBar ProgressBar;
    public UILabel TitleLabel;
    public UILabel DescriptionLabel;

    [Space(10f)]
    public UI2DSprite CyvavelIconSprite;
    public UI2DSprite CubezIconSprite;
    public UILabel RewardLabel;
    public UILabel GoButtonLabel;

    [Space(10f)]
    public UIWidget CompleteWidget;
    public UILabel CompleteLabel;

    [Space(15f)]
    public string QuestID;

    /// <summary>
    /// Read from User.Me on each Initialize; OnClicked compares it with MaxProgress.
    /// </summary>
    private int m_Progress;

    public QuestData Data { get; private set; }

    private void Start()
    {
        if (!string.IsNullOrEmpty(QuestID))
        {
            Initialize(QuestData.GetQuestFromID(QuestID));
        }
        else
        {
            MainWidget.alpha = 0;
        }
    }

    public void Initialize(QuestData quest)
    {
        // A null quest hides the card and leaves Data as it was.
        if (quest == null)
        {
            Debug.LogWarning("QuestDisplay initialized will NULL data.");
            MainWidget.alpha = 0;
            return;
        }
        Data = quest;
        // A quest with no entry counts as zero progress.
        if (!User.Me.QuestProgress.TryGetValue(quest.ItemId, out m_Progress))
        {
            m_Progress = 0;
        }

        // setup completed behaviours
        CompleteLabel.GetComponent<UILocalize>().OnLocalize();
        CompleteLabel.text = CompleteLabel.text.Replace("[AMOUNT]", Data.Reward.quantity.ToString());
        CompleteWidget.alpha = m_Progress >= Data.MaxProgress ? 1 : 0;

        // setup content
        MainWidget.alpha = Data.Enabled ? 1 : 0;
        Data.GetIcon((Texture2D tex) =>
        {
            IconTexture.mainTexture = tex;
        });
        TitleLabel.text = Localization.Get(Data.TitleKey);
        DescriptionLabel.text = Localization.Get(Data.DescriptionKey);
        ProgressBar.value = (float)m_Progress / (float)Data.MaxProgress;
        // Takes 5 points off the font size for each character beyond three, kept between 32 and
        // 82: 3 characters give 82, 8 give 57, and 13 or more give 32.
        GoButtonLabel.fontSize = Mathf.RoundToInt(Mathf.Clamp(82f - 50f * ((GoButtonLabel.text.Length - 3) / 10f), 32f, 82f));

        CyvavelIconSprite.enabled = Data.Reward.rewardType == StarReward.RewardType.Cyvavel;
        CubezIconSprite.enabled = Data.Reward.rewardType == StarReward.RewardType.Premium;

        // Cyvavel and Premium rewards show the amount, as in "+50". Shooter and Gacha rewards show
        // the item's name. Any other type leaves the label as it was.
        switch (Data.Reward.rewardType)
        {
            case StarReward.RewardType.Cyvavel:
            case StarReward.RewardType.Premium:
                RewardLabel.text = "+" + Data.Reward.quantity;
                break;
            case StarReward.RewardType.Shooter:
                RewardLabel.text = ShooterData.GetShooterFromID(Data.Reward.itemID).Name;
                break;
            case StarReward.RewardType.Gacha:
                RewardLabel.text = GachaData.GetGachaFromID(Data.Reward.itemID).Name;
                break;
        }
    }

    private void OnGo()
    {
        User.Me.GetInviteMessage((msg, lnk) =>
        {
            PopupManager.CreatePopup<FriendQuestPopup>().Initialize(msg, lnk, false);
        });
    }

    private void OnComplete()
    {
        User.Me.RedeemQuest(Data.ItemId, (ex, json) =>
        {
            // Only a non-null json counts as success, whatever ex holds; the error popup names the
            // quest id.
            if (json != null)
            {
                PopupManager.SpawnDarbleReward(
                    Localization.Get("questRewardTitle"),
                    Localization.Get("questRewardCyvavel").Replace("[AMOUNT]", Data.Reward.quantity.ToString()),
                    (uint)Data.Reward.quantity,
                    () =>
                    {
                        // Runs when the reward popup finishes. For a repeatable quest, Initialize
                        // rereads progress and redraws the card.
                        if (Data.Repeatable)
                        {
                            Initialize(Data);
                        }
                        else
                        {
                            MainWidget.alpha = 0;
                        }
                    });
            }
            else
            {
                Debug.LogError("Error redeeming quest reward: "+ex);
                PopupManager.SpawnError(Localization.Get("errorRedeemQuest").Replace("[QUESTID]", Data.ItemId), null, 2, "json == NULL");
            }
        });
    }

    public void OnClicked()
    {
        if (m_Progress >= Data.MaxProgress)
        {
            OnComplete();
        }
        else
        {
            OnGo();
        }
    }
}
