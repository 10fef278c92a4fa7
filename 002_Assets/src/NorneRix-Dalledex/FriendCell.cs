/*
 * Fills one friend leaderboard row from a FriendData: the rank, the score with a unit suffix, and
 * a downloaded portrait. Pressing battle fetches the friend's rival group, stores the tier, a
 * random level, the rival and the group in DataStore, and then loads the PlayField scene.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class FriendCell : MonoBehaviour
{
	public void Initialize(FriendData data)
	{
		this.m_Data = data;
		this.rank.text = data.Rank;
		this.score.text = data.Score;
		// SECS and SHOTS append fixed English suffixes, while WINS appends a space and the
		// localized "wins" text; for example, "12" with WINS becomes "12 " plus that text.
		switch (data.ScoreMeasurement)
		{
		case FriendData.MeasureType.SECS:
			this.score.GetComponent<UILabel>().text += " Secs";
			break;
		case FriendData.MeasureType.SHOTS:
			this.score.GetComponent<UILabel>().text += " Shots";
			break;
		case FriendData.MeasureType.WINS:
		{
			UILabel label;
			(label = this.score).text = label.text + " " + Localization.Get("wins");
			break;
		}
		}
		this.SetPortrait(data.PortraitURL);
	}

	public void SetPortrait(string pic)
	{
		// A null or empty URL leaves the current portrait in place, and so does a failed download
		// that returns null.
		if (string.IsNullOrEmpty(pic))
		{
			return;
		}
		AssetCacheManager.DownloadAndCacheImage(pic, delegate(Texture2D pict)
		{
			if (pict != null)
			{
				this.portrait.mainTexture = pict;
				// The widget is turned off and on again so that it goes through its enable
				// handling with the new texture.
				this.portrait.enabled = false;
				this.portrait.enabled = true;
			}
		});
	}

	public void OnBattleFriendPress()
	{
		if (this.m_Data != null)
		{
			// Pressing your own row does nothing, and a missing home tier also aborts without a
			// message.
			if (this.m_Data.FBId == User.Me.FacebookId)
			{
				return;
			}
			TierData homeTier = TierData.GetHomeTier();
			if (homeTier == null)
			{
				return;
			}
			GroupNet.GetRivalGroup(this.m_Data.Uid, delegate(GroupData rivalGroup)
			{
				if (rivalGroup == null)
				{
					Debug.LogError("OnBattleFriendPress() -> RivalGroup was NULL.");
					PopupManager.SpawnError(Localization.Get("failedToSendChallenge"), null, 2f, "rivalGroup == NULL");
					return;
				}
				// All six keys are written before LoadScene is called; the level is one randomly
				// chosen entry from homeTier.Fields.
				DataStore.Add("tier", homeTier.ItemId);
				DataStore.Add("level", CRandomizer.GetRandom<string>(homeTier.Fields));
				DataStore.Add("rivalId", this.m_Data.Uid);
				DataStore.Add("rivalName", this.m_Data.Name);
				DataStore.Add("groupId", rivalGroup.GroupId);
				DataStore.Add("groupName", rivalGroup.Name);
				Singleton<LevelTransitionManager>.Instance.LoadScene("PlayField", true, false, null, true, true, true, true);
			});
			return;
		}
		Debug.LogWarning("FriendData m_Data is null");
	}

	public UITexture portrait;

	public UILabel rank;

	public UILabel score;

	private FriendData m_Data;
}
