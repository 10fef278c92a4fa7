/*
 * Shows a list entry for a two-person rival group. After the base setup it checks that the group
 * id contains '|' and this user's id, hiding itself if not. It then fetches users from the split
 * id and shows the other user's name and portrait. Pressing play stores the group id and a display
 * name, then opens GroupRival.
 */
using UnityEngine;

public class GroupEntryRival : GroupEntry
{
	[Space(10f)]
	public UITexture RivalTexture;

	/// <summary>
	/// Declared with new, so it hides the base Initialize and runs only when called through a
	/// GroupEntryRival reference.
	/// </summary>
	public new void Initialize(GroupData data, uint notifCount = 0)
	{
		base.Initialize(data, notifCount);

		if (!data.GroupId.Contains("|") || !data.GroupId.Contains(User.Me.Uid))
		{
			Debug.LogError("GROUP \"" + data.GroupId + "\" IS NOT A RIVAL GROUP OR DOES NOT CONTAIN USER \"" + User.Me.Uid + "\"");
			_gameobject.SetActive(false);
			return;
		}

		GroupManager.GetUsers(data.GroupId.Split('|'), (users) =>
		{
			Debug.Log(users.ToString(true));

			//	Grab our rival from this rival group.
			var rival = users.Find((match) => match.UserID != User.Me.Uid);
			if (rival == null)
			{
				Debug.LogError("Rival user couldn't be parsed from groupId \"" + data.GroupId + "\"");
				_gameobject.SetActive(false);
				GroupManager.Instance.EntryGrid.repositionNow = true;
				return;
			}
				
			NameLabel.text = rival.Name;
			rival.GetPicture((port) => RivalTexture.mainTexture = port);
		});
	}

	public override void OnPlayPressed()
	{
		DataStore.Add("groupId", this.Data.GroupId);
		DataStore.Add("groupName", "You vs" + NameLabel.text);
		LevelTransitionManager.Instance.LoadScene("GroupRival");
	}
}
