/*
 * Shows a window of per-star rewards for one tier. Open loads and instantiates the prefab, then
 * Initialize fills the RewardItems slots. One slot can go to a planet reward that another tier
 * lists under this tier's id in UnlockPlanetStars, and the other slots are filled in order from
 * the tier's Stars list through FillReward. Close fades the window out and destroys it once the
 * fade ends.
 */
using UnityEngine;

public class TierRewardWindow : CBaseComponent 
{
	public TweenAlpha AlphaTween;
	public GameObject NormalTitle;
	public GameObject OtherLangTitle;
	/// <summary>
	/// Slots are indexed by star, so a planet unlock value of N lands in slot N-1.
	/// </summary>
	public TierRewardItem[] RewardItems = new TierRewardItem[3];

	public static void Open(TierData tierData)
	{
		var prefab = Resources.Load<Object>("Prefabs/GUI/TierRewardWindow");
		if (prefab == null) {
			Debug.LogError("Could not find TierRewardWindow prefab at specified path: Prefabs/GUI/TierRewardWindow");
			return;
		}

		var tierRewardWindow = Instantiate(prefab) as GameObject;
		var tierWindowScript = tierRewardWindow.GetComponent<TierRewardWindow>();
		tierWindowScript.Initialize(tierData);
	}

	public void Initialize(TierData tierData)
	{
		if (tierData == null) {
			Debug.LogError("Invalid TierData!");
			return;
		}

		if (Localization.language != "English") {
			NormalTitle.SetActive(false);
			OtherLangTitle.SetActive(true);
		}

		AlphaTween.PlayForward();

		// check if user has unlocked a planet with this tier's shooter
		string tierId = tierData.ItemId;
		int planetStarIndex = -1;
		int numberPlanetReward = 0;
		for(int i=0; i<TierData.Tiers.Count; ++i) 
		{
			TierData nextTierData = TierData.Tiers[i];
			
			if (tierData.ItemId == nextTierData.ItemId) {
				continue;
			}
			
			// Only other tiers whose UnlockPlanetStars has this tier's id count. The stored star
			// number is one-based, so a value of 2 targets slot 1.
			if (!nextTierData.UnlockPlanetStars.ContainsKey(tierId)) 
			{
				continue;
			}
			
			planetStarIndex = (int)nextTierData.UnlockPlanetStars[tierId] - 1;
			
			if (numberPlanetReward == 0) 
			{
				RewardItems[planetStarIndex].Initialize(TierRewardItem.TierRewardType.Planet, nextTierData.TitleImgURL);
			} 
			else 
			{ // this should never get hit because there should only be one star reward per shooter, but just in case
				RewardItems[planetStarIndex].AddPlanet(nextTierData.TitleImgURL);
				break;
			}
			
			numberPlanetReward++;
		}

		// fill out rewards per star
		int rewardIterator = 0;
		int starIterator = 0;
		int userTierStars = 0;

		if (User.Me.Stars.ContainsKey(tierData.ItemId))
		{
			userTierStars = User.Me.Stars[tierData.ItemId];
		}

		// rewardIterator walks the slots and starIterator walks the star configs. With planet slot
		// 1 and two valid stars, star 0 fills slot 0, slot 1 is skipped, star 1 fills slot 2, and
		// then the star check ends the loop.
		while (true)
		{
			// set the star icon
			if (rewardIterator < RewardItems.Length) {
				RewardItems[rewardIterator].SetStars(userTierStars);
			}
			
			// skip over planet rewards since they will be filled in later
			if (rewardIterator == planetStarIndex)
			{
				rewardIterator++;
				continue;
			}
			
			if (starIterator >= tierData.Stars.Count)
			{
				break;
			}
			
			// skip over reward types that weren't filled in properly
			if (tierData.Stars[starIterator].starReward.rewardType == StarReward.RewardType.Nil)
			{
				starIterator++;
				
				// When a planet slot exists, an empty star entry leaves the current slot for the
				// next star instead of leaving it blank.
				if (planetStarIndex < 0) {
					rewardIterator++;
				}

				continue;
			}

			if (rewardIterator >= RewardItems.Length)
			{
				break;
			}

			FillReward(RewardItems[rewardIterator], tierData.Stars[starIterator]);
			starIterator++;
			rewardIterator++;
		}
	}

	private void FillReward(TierRewardItem	rewardItem, TierData.StarConfig starConfig)
	{
		var starReward = starConfig.starReward;

		// Reward types other than these three leave the item untouched.
		switch (starReward.rewardType)
		{
		case StarReward.RewardType.Gacha:
			GachaData gachaData = GachaData.GetGachaFromID(starReward.itemID);
			rewardItem.Initialize(TierRewardItem.TierRewardType.Pod, gachaData);
			break;

		case StarReward.RewardType.Cyvavel:
			rewardItem.Initialize(TierRewardItem.TierRewardType.Cyvavel, null, starReward.quantity);
			break;

		case StarReward.RewardType.Premium:
			rewardItem.Initialize(TierRewardItem.TierRewardType.Cubes, null, starReward.quantity);
			break;
		}
	}

	public void Close()
	{
		// A call made while the tween is still playing is ignored. The reverse fade's finish
		// callback destroys _gameobject.
		if (!AlphaTween.enabled) {
			AlphaTween.SetOnFinished(() => Destroy(_gameobject));
			AlphaTween.PlayReverse();
		}
	}
}
