/*
 * Builds a grid of the user's owned shooters, tracks which one the player checks, and equips it
 * when confirmed. Start runs LoadInventory, which creates or reuses one entry per known shooter ID
 * and then fades the popup in. Toggle callbacks record the selection. RunEquipped either offers a
 * speed-repair popup for a shooter still cooling down, or fades out and equips the chosen
 * shooter's lowest-cooldown instance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class InventoryPopup : CBaseComponent
{
	public UILabel ShooterInfo;
	public GameObject Title, SecondaryTitle;

	public UIPanel ShootersPanel;
	public UIGrid ShootersGrid;

	public NewInventoryEntry ShooterEntryPrefab;

	/// <summary>
	/// Entries are looked up by item ID, so a shooter ID already in the list is reinitialized
	/// instead of being added a second time.
	/// </summary>
	private readonly List<NewInventoryEntry> m_ShooterEntries = new List<NewInventoryEntry>();
	public ShooterData CurrentShooter { get; private set; }

	public void Start()
	{
		StartCoroutine(LoadInventory());
	}

	public void Awake()
	{
		// Title is shown only when the language is English and Title is assigned; in every other
		// case, SecondaryTitle is shown instead if it is assigned.
		if(Title && Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
		{
			Title.SetActive(true);

			if(SecondaryTitle)
			{
				SecondaryTitle.SetActive(false);
			}
		}
		else if(SecondaryTitle)
		{
			SecondaryTitle.SetActive(true);

			if(Title)
			{
				Title.SetActive(false);
			}
		}
	}

	IEnumerator LoadInventory()
	{
		foreach(KeyValuePair<string, List<ShooterInstance>> pair in User.Me.ShooterInventory)
		{
			// Shooter IDs with no instances, an empty key or no matching data get no entry.
			if(pair.Value == null || pair.Value.Count == 0)
			{
				continue;
			}

			if(string.IsNullOrEmpty(pair.Key))
			{
				continue;
			}

			ShooterData data = ShooterData.GetShooterFromID(pair.Key);
			if(data == null)
			{
				Debug.LogWarning("Unknown shooterId of \"" + pair.Key + "\" found in inventory. Skipping.");
				continue;
			}

			NewInventoryEntry shooterEntry = m_ShooterEntries.Find(match => match.Data.ItemId == pair.Key);

			if(shooterEntry == null)
			{
				shooterEntry = NGUITools.AddChild<NewInventoryEntry>(ShootersGrid.gameObject, ShooterEntryPrefab._gameobject);
				shooterEntry._gameobject.SetActive(true);
				shooterEntry.name = data.DefaultSortingName;
				m_ShooterEntries.Add(shooterEntry);
			}

			// The count is the number of owned instances, and the flag marks the entry of the
			// currently equipped shooter.
			shooterEntry.Initialize(data, pair.Value.Count, User.Me.EquippedShooter != null && User.Me.EquippedShooter.ShooterID == pair.Key);
		}

		ShootersGrid.repositionNow = true;

		//gives grid time to recompute children
		yield return new WaitForEndOfFrame();

		GetComponent<TweenAlpha>().PlayForward();
	}

	public void ShooterSelected()
	{
		// Toggles also fire when they are switched off, so only the newly checked toggle updates
		// the selection.
		if(!UIToggle.current.value)
		{
			return;
		}

		UIToggle currentToggle = UIToggle.current;
		NewInventoryEntry entry = m_ShooterEntries.Find(match => match.SelectedToggle == currentToggle);

		if(entry == null)
		{
			return;
		}

		ShooterInfo.text = entry.Data.Name + ": [3DD6ECFF]" + entry.Data.GetSpecial.Name + "[-] ";
		CurrentShooter = entry.Data;
	}

	public void EquipPressed()
	{
		StartCoroutine(RunEquipped());
	}

	public void Cancel()
	{
		GetComponent<TweenAlpha>().PlayReverse();
	}

	private IEnumerator RunEquipped()
	{
		// The entry is picked by its toggle state, not by CurrentShooter.
		NewInventoryEntry selectedEntry = m_ShooterEntries.Find(match => match.SelectedToggle.value);

		if(selectedEntry != null)
		{
			// For a shooter other than the equipped one, a ready time still in the future offers a
			// speed-repair popup (if the portrait's cooldown check passes) and keeps this popup
			// open; otherwise the popup fades out and then the shooter is equipped.
			if(User.Me.EquippedShooter == null || selectedEntry.Data.ItemId != User.Me.EquippedShooter.ShooterID)
			{
				if(DateTimeExtensions.uTimeStamp() < User.Me.ReadyAtForShooter(selectedEntry.Data.ItemId))
				{
					if(selectedEntry.Portrait.CheckCooldown())
					{
						PopupManager.SpawnSpeedRepairsPopup(selectedEntry.Data, User.Me.LowestCooldownInstance(selectedEntry.Data.ItemId), new Callback( () =>
						{
							// Refreshes player info after repairs, then clears the portrait's
							// cooldown display.
							User.GetPlayerInfo( new Callback<User>( _user => { selectedEntry.Portrait.ClearCooldown(); } ), null );
						} ));
					}
				}
				else
				{
					GetComponent<TweenAlpha>().PlayReverse();
					
					yield return new WaitForSeconds(GetComponent<TweenAlpha>().duration);

					User.SetEquippedShooters(User.Me.LowestCooldownInstance(selectedEntry.Data.ItemId), null);
				}

				yield break;
			}
		}

		// Reached when nothing is selected or the equipped shooter is selected: the popup fades
		// out, and the equip call is re-sent only if an entry is selected.
		GetComponent<TweenAlpha>().PlayReverse();

		yield return new WaitForSeconds(GetComponent<TweenAlpha> ().duration);

		if(selectedEntry != null)
		{
			User.SetEquippedShooters(User.Me.LowestCooldownInstance(selectedEntry.Data.ItemId), null);
		}
	}
}
