/*
 * Builds the inventory screen's two tabs: a grid of owned shooters that can be filtered and
 * previewed, and a table of collection entries. Awake registers the singleton, hooks layout events
 * and picks the starting tab from DataStore keys. Start then creates both lists, where
 * LoadCollections consumes those same keys to focus one collection. DelayedStart runs 0.25 s later
 * to lay everything out and close the loading screen. Layout callbacks and m_CenterOnEntry link
 * the two passes: LoadCollections names the entry to scroll to, and OnTableReposition scrolls
 * there once and clears it. Header buttons pass through HeaderHijacker, which may ask to equip the
 * selected shooter first.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class NewInventory : CBaseComponent
{
	public static NewInventory Instance { get; private set; }

	public CHeaderBar HeaderBar;
	[Header("<< Header >>")]
	[Space(10)]
    public UILabel PrimaryHeader;
    public UILabel SecondaryHeader;

    [Space(10)]
    [Header("<< Toggles >>")]
    public UIToggle EquipToggle;
    public UIToggle CollectToggle;

    public UIPanel ShootersPanel;
	public UIGrid ShootersGrid;
    public NewInventoryEntry ShooterEntryPrefab;
	[Header("<< Shooter Grid >>")]
    [Space(10)]
    public int IdealGridSize = 230;

    [Space(10)]
	[Header("<< Collection Grid >>")]
    public UIPanel CollectionsPanel;
	public UITable CollectionsTable;
    public NewInventoryCollectionEntry CollectionEntryPrefab;
    public UILabel CollectActiveLabel;
    public UILabel CollectInActiveLabel;
    public UILabel EquipActiveLabel;
    public UILabel EquipInActiveLabel;

	public NewInventoryShooterPreview PreviewPanel;

	public NewInventoryFilterPanel FilterPanel;

    /// <summary>
    /// One entry per shooter ID, kept so filters, selection lookups and HeaderHijacker can walk the
    /// grid without querying children.
    /// </summary>
    private readonly List<NewInventoryEntry> m_ShooterEntries = new List<NewInventoryEntry>();
    private readonly List<NewInventoryCollectionEntry> m_CollectionEntries = new List<NewInventoryCollectionEntry>();

    /// <summary>
    /// Set by LoadCollections and consumed by the first OnTableReposition, so the table scrolls to
    /// it only once.
    /// </summary>
    private NewInventoryCollectionEntry m_CenterOnEntry = null;

    /// <summary>
    /// Applied to every shooter entry by ReFilterInventory; when null it is replaced by a filter
    /// that shows all entries under their default sort names.
    /// </summary>
    public System.Action<NewInventoryEntry> FilterMethod { get; set; }
    /// <summary>
    /// The highlight widget of a just-completed collection shooter, registered by that shooter's
    /// Initialize; hidden while the table lays out and shown again afterwards.
    /// </summary>
    public UIWidget CollectionUnlockSprite { get; set; }

    private void Awake()
    {
        Instance = this;

        if (Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.JAPANESE] ||
            Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.KOREAN] ||
            Localization.language == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.RUSSIAN])
        {
            CollectActiveLabel.fontSize = 50;
            CollectInActiveLabel.fontSize = 50;
            EquipActiveLabel.fontSize = 50;
            EquipInActiveLabel.fontSize = 50;
        }

        // These handlers are removed again in OnDestroy.
        ShootersGrid.onPreReposition += OnGridPreReposition;

        CollectionsTable.onPreReposition += OnTablePreReposition;
        CollectionsTable.onReposition += OnTableReposition;

        //Special language overrides
        if(Localization.language != Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
        {
            PrimaryHeader.enabled = false;
            SecondaryHeader.cachedGameObject.SetActive(true);
        }
	
		// collectionCompleteShooter and focusShooter are only checked here and are removed later
		// by LoadCollections, which still needs them in Start; forceCollection is read nowhere
		// else, so it is removed immediately.
		if(DataStore.Has<string>("collectionCompleteShooter"))
		{
 			EquipToggle.startsActive = false;
            CollectToggle.startsActive = true;
		}
		else if (DataStore.Has<string>("focusShooter"))
		{
			EquipToggle.startsActive = false;
			CollectToggle.startsActive = true;
		}
		else if (DataStore.Has<bool>("forceCollection"))
		{
			DataStore.Remove("forceCollection");
			EquipToggle.startsActive = false;
			CollectToggle.startsActive = true;
		}
		else
		{
			EquipToggle.startsActive = true;
			CollectToggle.startsActive = false;
		}
		
	}


    private void Start ()
    {
		LoadInventory();
		LoadCollections();

		EquipToggle.enabled = CollectToggle.enabled = true;

        StartCoroutine(DelayedStart());
	}

    void OnDestroy()
    {
        ShootersGrid.onPreReposition -= OnGridPreReposition;

        CollectionsTable.onPreReposition -= OnTablePreReposition;
        CollectionsTable.onReposition -= OnTableReposition;
    }

    void OnApplicationPause(bool pauseStatus)
    {
        if (!pauseStatus)
        {
            // Runs only on resume, when pauseStatus is false, and reloads this scene so the
            // inventory is rebuilt.
            LevelTransitionManager.Instance.LoadScene("InventoryNew", false, true, null, true, true, true, true);
        }
    }


    public void ReFilterInventory()
    {
        if (FilterMethod == null)
        {
            // The default stays assigned, so later calls reuse it until another filter is set.
            FilterMethod = (entry) =>
            {
                entry.Visible = true;
                entry.name = entry.GetDefaultSortName();
            };
        }

        m_ShooterEntries.ForEach(FilterMethod);

        // Requests a grid layout, which runs OnGridPreReposition before placing the cells.
        ShootersGrid.repositionNow = true;
	}

	public void EnableDisableToggles(bool Enabled)
	{
		// Expects every direct child of the grid to carry a UIToggle.
		Transform tempCenterObject = ShootersGrid.transform;
		
		foreach(Transform item in tempCenterObject)
		{
			item.GetComponent<UIToggle>().enabled = Enabled;	
		}
	}
    
    private void OnGridPreReposition()
    {
        // Fits as many columns of at least IdealGridSize as the panel allows and spreads the
        // leftover width among them: a width of 1000 with 230 gives 4 columns of 250.
        var maxColumns = ShootersPanel.width / IdealGridSize;
        var colWidth = ShootersPanel.width / Mathf.Floor(maxColumns);
        ShootersGrid.cellWidth = colWidth;
        ShootersGrid.maxPerLine = Mathf.FloorToInt(maxColumns);

        // Resets the scroll view to a fixed position on every layout.
        ShootersPanel.cachedTransform.localPosition = new Vector3(0, -140, 0);
        ShootersPanel.clipOffset = new Vector2(0, 107);
    }

	public void ShooterSelected()
	{
		// UIToggle.current is the toggle whose change fired this call; switching off is ignored,
		// so only the newly selected entry updates the preview.
		if (!UIToggle.current.value)
        {
			return;
        }

		var element = UIToggle.current;
		var tempInventoryEntry = m_ShooterEntries.Find(match => match.SelectedToggle == element);
		if (tempInventoryEntry == null)
			return;

		PreviewPanel.PreviewShooter = tempInventoryEntry.Data;
	}

    public void OnEquipTabSelected()
    {
        EquipToggle.activeSprite.cachedGameObject.SetActive(true);
        // Clearing this tab's own fade callback stops an earlier hide from switching its sprite
        // off. The other tab's sprite is hidden only once its fade ends, and Set replaces any
        // callback it had.
        EquipToggle.activeSprite.GetComponent<TweenAlpha>().onFinished.Clear();
        EventDelegate.Set(CollectToggle.activeSprite.GetComponent<TweenAlpha>().onFinished, () =>
        {
            CollectToggle.activeSprite.cachedGameObject.SetActive(false);
        });
    }

    public void OnCollectTabSelected()
    {
        CollectToggle.activeSprite.cachedGameObject.SetActive(true);
        CollectToggle.activeSprite.GetComponent<TweenAlpha>().onFinished.Clear();
        EventDelegate.Set(EquipToggle.activeSprite.GetComponent<TweenAlpha>().onFinished, () =>
        {
            EquipToggle.activeSprite.cachedGameObject.SetActive(false);
        });
    }

	public void OnCyvavelPressedOverride()
	{
		HeaderHijacker(HeaderBar.OnDarblesPressed);
	}

	public void OnCubezPressedOverride()
	{
		HeaderHijacker(HeaderBar.OnCubesPressed);
	}

	public void OnShootersPressedOverride()
	{
		HeaderHijacker(HeaderBar.OnShootersPressed);
	}

	public void OnBackPressedOverride()
	{
		HeaderHijacker(HeaderBar.OnBackPressed);
	}




    void OnTablePreReposition()
    {
        if (CollectionUnlockSprite == null)
            return;
        CollectionUnlockSprite.enabled = false;
    }

    void OnTableReposition()
    {
        // Restores the highlight hidden by OnTablePreReposition.
        if (CollectionUnlockSprite != null)
            CollectionUnlockSprite.enabled = true;

        if (m_CenterOnEntry != null)
        {
            // Scrolls so the entry sits at the collection offset: an entry at y -600 with offset
            // -10 gives 590. The panel moves up by that amount and the clip offset moves down by
            // the same, so the shown region follows the entry.
            var yPosition = Mathf.Abs(m_CenterOnEntry.transform.localPosition.y) + GetCollectionOffset();
            CollectionsPanel.cachedTransform.localPosition = new Vector3(0, yPosition, 0);
            CollectionsPanel.clipOffset = new Vector2(0, -yPosition);
            m_CenterOnEntry = null;
        }
    }





    private void LoadInventory()
    {
		foreach (var kvp in User.Me.ShooterInventory)
        {
            // Entries with no instances, empty IDs or IDs with no shooter data are skipped.
            if (kvp.Value == null || kvp.Value.Count == 0)
                continue;

            if (string.IsNullOrEmpty(kvp.Key))
                continue;

			var shooter = ShooterData.GetShooterFromID(kvp.Key);
			if (shooter == null)
			{
				Debug.LogWarning("Unknown shooterId of \"" + kvp.Key + "\" found in inventory. Skipping.");
				continue;
			}
	
			// An existing entry for the ID is reused, so running this again updates counts instead
			// of duplicating cells.
			var entry = m_ShooterEntries.Find(match => match.Data.ItemId == kvp.Key);
            if (entry == null)
            {
                entry = NGUITools.AddChild<NewInventoryEntry>(ShootersGrid.gameObject, ShooterEntryPrefab._gameobject);
                entry._gameobject.SetActive(true);

                m_ShooterEntries.Add(entry);
			}
	
            // The entry starts selected only when it is the equipped shooter.
            entry.Initialize(shooter, kvp.Value.Count, User.Me.EquippedShooter != null && User.Me.EquippedShooter.ShooterID == kvp.Key);
        }
    }

    private void LoadCollections()
    {
        foreach (var collection in CollectionData.Collections)
        {
            if (collection == null)
                continue;

            var entry = NGUITools.AddChild<NewInventoryCollectionEntry>(CollectionsTable.gameObject, CollectionEntryPrefab._gameobject);
            entry._gameobject.SetActive(true);
            entry.Initialize(collection);
            m_CollectionEntries.Add(entry);
		}

		// The entries above read collectionCompleteShooter while initializing to pick their
		// highlighted shooter, so the key is removed only after the loop. Removal here keeps the
		// focus from repeating on a later load.
		if(DataStore.Has<string>("collectionCompleteShooter"))
		{
			string completeShooterId = DataStore.Get<string>("collectionCompleteShooter");
			DataStore.Remove("collectionCompleteShooter");

			var collectionWithShooter = m_CollectionEntries.Find(match => match.Data.Shooters.Contains(completeShooterId));
			if (collectionWithShooter != null)
			{
				m_CenterOnEntry = collectionWithShooter;
				// The first collection containing the shooter becomes the scroll target, and its
				// onClick handlers run as if it had been tapped.
				EventDelegate.Execute(collectionWithShooter.GetComponent<UIEventTrigger>().onClick);
			}
		}
		else if (DataStore.Has<string>("focusShooter"))
		{
			string completeShooterId = DataStore.Get<string>("focusShooter");
			DataStore.Remove("focusShooter");
			bool suppressPrompt = DataStore.Get<bool>("suppressPrompt");
			DataStore.Remove("suppressPrompt");

			var collectionWithShooter = m_CollectionEntries.Find(match => match.Data.Shooters.Contains(completeShooterId));
			if (collectionWithShooter != null)
			{
				m_CenterOnEntry = collectionWithShooter;
				EventDelegate.Execute(collectionWithShooter.GetComponent<UIEventTrigger>().onClick);
				if (!suppressPrompt)
					collectionWithShooter.ShootersGrid.transform.FindChild(ShooterData.GetShooterFromID(completeShooterId).InverseSortingName).GetComponent<NewInventoryCollectionEntryShooter>().GachaPrompt();
			}
		}



	}

	/// <summary>
	/// Stands in for a header button: when a selected shooter is not the equipped one and is off
	/// cooldown, it asks whether to equip it. It then hands the button's action to the popup
	/// instead of running it. In every other case the action runs at once.
	/// </summary>
	private void HeaderHijacker(Callback methodCB)
	{
        //Get the Shooter "Selected"
		var selectedEntry = m_ShooterEntries.Find(match => match.SelectedToggle.value);


        //If We have someone selected no need to assume we don't
		if (selectedEntry != null)
        {
            //If no one is Equipped, or the selected Shooter won't change the state
            if( User.Me.EquippedShooter == null || selectedEntry.Data.ItemId != User.Me.EquippedShooter.ShooterID )
            {
                //If it is on Cooldown, then Equip Doesn't work, so don't intersect this.
                if (!selectedEntry.Portrait.CheckCooldown())
                {
                    PopupManager.SpawnArceeMessageConfirm(Localization.Get("equip").ToUpperInvariant() + "?",
                                      Localization.Get("confirmShooterEquip").Replace("[SHOOTER]", selectedEntry.Data.Name),
                                      new KeyValuePair<string, Callback>(null, () =>
                                      {
                                          // Equips whichever owned instance of the shooter has the
                                          // lowest cooldown.
                                          User.SetEquippedShooters(User.Me.LowestCooldownInstance(selectedEntry.Data.ItemId));
                                      }),
                        new KeyValuePair<string, Callback>(null, null),
                        methodCB);

                    return;
                }
            }
        }

        methodCB.Invoke();
	}
	

    private IEnumerator DelayedStart ()
    {
        yield return new WaitForSeconds(0.25f);

        // Only a panel still at y -10, the lowest value GetCollectionOffset can return, is moved
        // to the offset for the current screen shape.
        if (Mathf.Approximately(CollectionsPanel.GetComponent<Transform>().localPosition.y, -10f))
        {
            CollectionsPanel.GetComponent<Transform>().localPosition = new Vector3(0, GetCollectionOffset(), 0);
        }

        ReFilterInventory();

        CollectionsTable.Reposition();

		// Hides the sprite of the tab that did not start active; the tab handlers show it again
		// when it is selected.
		if (!EquipToggle.value)
		{
			EquipToggle.activeSprite.cachedGameObject.SetActive(false);
		}

		if (!CollectToggle.value)
		{
			CollectToggle.activeSprite.cachedGameObject.SetActive(false);
		}


        LevelTransitionManager.Instance.CloseLoad(false);
	}

	private float GetCollectionOffset()
	{
		// The width/height ratio is mapped onto 0..1 between 0.5625 and 0.75, giving an offset
		// from -10 down to -40. A 1080x1920 screen (0.5625) gives -10, and 1080x1440 (0.75) gives
		// -40.
		float widthRatio = Mathf.Clamp01((((float)Screen.width/(float)Screen.height) - 0.5625f) / 0.1875f);
		
		//nudge the inventory based on these ratios
		float Temp = -10f - (30f * widthRatio);

		return Temp;
	}
}
