/*
 * Shows one shooter inside a collection row: half-faded when not owned, with a buy banner when not
 * owned but its gacha is unlocked. A highlighted shooter registers its highlight with
 * NewInventory, waits until no fade popup is showing, and then fades itself in and pulses the
 * highlight. It then shows the collection's reward popups one after another. GachaPrompt offers
 * the purchase only when the buy banner would be shown.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class NewInventoryCollectionEntryShooter : CBaseComponent {
	public UIWidget MainWidget;

	public ShooterPortrait Portrait;
	public UIStretch Stretcher;

	public UIWidget Highlight;

	public GameObject BuyBanner;

	private string m_ShooterID;
	private bool m_Owned;
	private bool m_Unlocked;
	
	public void Initialize (string shooterId, bool owned, float scaling, bool highlight, string[] rewardShooters)
	{
		m_ShooterID = shooterId;
		m_Owned = owned;
		
		Portrait.GetComponent<UIWidget>().alpha = m_Owned ? 1 : 0.5f;
		
		var gachaData = GachaData.GetGachaFromShooterID(m_ShooterID);
		m_Unlocked = gachaData.IsUnlocked();
		
		BuyBanner.SetActive(!m_Owned && m_Unlocked);
		
		Stretcher.relativeSize = new Vector2(1, scaling);
		
		Portrait.Initialize(shooterId);
		
		Highlight.cachedGameObject.SetActive(highlight);
		
		// NewInventory finds this shooter by this name when it focuses it.
		name = ShooterData.GetShooterFromID(shooterId).InverseSortingName;

	    if (highlight)
	    {
            NewInventory.Instance.CollectionUnlockSprite = Highlight;
            StartCoroutine(WaitAndShowCollectionComplete(rewardShooters));
	    }
    }
	
	public void GachaPrompt()
	{
		if(!m_Owned && m_Unlocked)
			PopupManager.SpawnBuyGachaPopup(m_ShooterID);
	}

    private IEnumerator WaitAndShowCollectionComplete(string[] rewardShooters)
    {
        MainWidget.alpha = 0.25f;

        var ready = false;
        do
        {
            // Polls every 0.25 s until the transition manager or its fade popup is gone.
            ready |= LevelTransitionManager.Instance == null || LevelTransitionManager.Instance.fadePopup == null;
            yield return new WaitForSeconds(0.25f);
        } while (!ready);

        yield return new WaitForSeconds(0.25f);

        var mainTween = NGUITools.AddMissingComponent<TweenAlpha>(MainWidget.cachedGameObject);
        mainTween.from = 0.25f;
        mainTween.to = 1;
        mainTween.duration = 0.5f;
        mainTween.ResetToBeginning();
        mainTween.PlayForward();

        yield return new WaitForSeconds(0.5f);

        var highlightTween = NGUITools.AddMissingComponent<TweenAlpha>(Highlight.cachedGameObject);
        highlightTween.from = 0;
        highlightTween.to = 1;
        highlightTween.duration = 0.4f;
        highlightTween.style = UITweener.Style.PingPong;
        highlightTween.ResetToBeginning();
        highlightTween.PlayForward();

        yield return new WaitForSeconds(0.6f);

	    ShowReward(rewardShooters, 0);
    }

    private void ShowReward(string[] rewardShooters, int i)
    {
        // Each popup's close callback shows the next reward; closing the first also hides the
        // highlight. Two rewards give popup 0, then popup 1, then stop.
        PopupManager.CreatePopup<ShooterRewardPopup>().Initialize(rewardShooters[i], () =>
        {
            if (i == 0)
                Highlight.cachedGameObject.SetActive(false);
            i++;
            if (i < rewardShooters.Length)
                ShowReward(rewardShooters, i);
        });
    }
}
