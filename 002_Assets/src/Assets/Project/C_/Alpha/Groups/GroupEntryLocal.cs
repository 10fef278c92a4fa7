/*
 * Stores a group id built from rounded GPS coordinates in the DataStore, then opens the GroupLocal
 * scene.
 */
using UnityEngine;

public class GroupEntryLocal : CBaseComponent 
{
	public void OnPlayPressed()
	{
		DataStore.Add("groupId", Mathf.RoundToInt(LocationService.Latitude * 1000.0f).ToString() + "*" + Mathf.RoundToInt(LocationService.Longitude * 1000.0f).ToString());
		Singleton<LevelTransitionManager>.Instance.LoadScene("GroupLocal", true, false);
	}
}
