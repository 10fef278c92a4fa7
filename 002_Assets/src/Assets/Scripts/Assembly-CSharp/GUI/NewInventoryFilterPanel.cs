/*
 * Builds a list of filter choices for the inventory and turns the chosen one into a per-entry
 * callback on NewInventory. SetupFilterList runs once from Start. It clones one label and one
 * spacer per choice into FilterTable and records, in lookup tables keyed by the label, each
 * label's filter type and, for supers, its special index. The prev and next buttons step a shared
 * index around the label list, and tapping a label in the drop-down jumps straight to it. All
 * three paths end in HandleFilterChanged, which installs a new FilterMethod and asks the inventory
 * to refilter. The drop-down opens and closes by toggling the height and alpha tweeners together.
 */
using UnityEngine;
using System.Collections.Generic;

public class NewInventoryFilterPanel : CBaseComponent
{
	public enum FilterType
	{
		All = 0,
		Recent,
		Speed,
		Mass,
		Charges,
		Special,
		Max,
		
		Nil = -1
	}

	private const string ALL_OWNED_KEY = "inventoryAllOwned";
	private const string RECENT_KEY = "inventoryRecent";
	private const string CHARGES_KEY = "charges";
	private const string MASS_KEY = "mass";
	private const string SPEED_KEY = "speed";
	
	/// <summary>
	/// Labels in creation order; m_CurrentFilterIndex indexes this list, so it must be filled
	/// before HandleFilterChanged first runs.
	/// </summary>
	private readonly List<UILabel> m_FilterLabels = new List<UILabel>();
	private readonly Dictionary<UILabel, FilterType> m_FilterTypes = new Dictionary<UILabel, FilterType>();
	private readonly Dictionary<UILabel, int> m_FilterSpecialIndices = new Dictionary<UILabel, int>();
	/// <summary>
	/// Order in which the super filters appear, between RECENT and CHARGES; each value also indexes
	/// Special.SpecialList for its name.
	/// </summary>
	private readonly Special.SpecialType[] m_SpecialDisplayOrder = {
		Special.SpecialType.LaserShield,
		Special.SpecialType.Heavy,
		Special.SpecialType.Instaboom,
		Special.SpecialType.BlackHole,
		Special.SpecialType.Devour,
		Special.SpecialType.Rollaboom,
		Special.SpecialType.Ghost,
		Special.SpecialType.Bumper
	};


	public UIButton PrevFilterButton;
	public UIButton NextFilterButton;
	public UILabel CurrentFilterLabel;


    [Header("<< Filter Panel >>"), Space(10)] 
	public UIPanel FilterPanel;
	public UITable FilterTable;

    [Space(10), Header("<< Component Pieces >>")]
	public UILabel FilterTypePrefab;
	public UIWidget SpacerPrefab;

	[Space(10), Header("<< Tweeners >>")]
	public TweenHeight PanelHeightTweener;
	public TweenAlpha PanelAlphaTweener;

	private int m_CurrentFilterIndex;
	
	/// <summary>
	/// The panel counts as open when its height is above 100, so the step buttons collapse it only
	/// when it is expanded.
	/// </summary>
	private bool mIsPanelOpen { get { return FilterPanel.height > 100; } }
	
	// Use this for initialization
	private void Start()
	{
		SetupFilterList();
	}


    public void OnPrevFilterTapped()
	{
		if (mIsPanelOpen)
		{
			PanelHeightTweener.Toggle();
			PanelAlphaTweener.Toggle();
		}

		// Mathf.Repeat wraps the index: with the 13 labels SetupFilterList builds, stepping back
		// from 0 gives Repeat(-1, 13) = 12, the SPEED label.
		m_CurrentFilterIndex = (int)(Mathf.Repeat(m_CurrentFilterIndex - 1, m_FilterLabels.Count));
		HandleFilterChanged();
	}
	
	
	public void OnNextFilterTapped()
	{
		if (mIsPanelOpen)
		{
			PanelHeightTweener.Toggle();
			PanelAlphaTweener.Toggle();
		}

		// Wraps forward, so stepping on from index 12 of 13 returns to 0, ALL OWNED.
		m_CurrentFilterIndex = (int)(Mathf.Repeat(m_CurrentFilterIndex + 1, m_FilterLabels.Count));
		HandleFilterChanged();
	}
	
	
	public void OnSelectFilterTapped()
	{
		PanelHeightTweener.Toggle();
		PanelAlphaTweener.Toggle();
	}
	
	
	public void OnFilterTypeSelected()
	{
		// The label that raised the event identifies the choice; its position in m_FilterLabels
		// becomes the current index.
		UILabel curLabel = UIEventTrigger.current.GetComponent<UILabel>();

		PanelHeightTweener.Toggle();
		PanelAlphaTweener.Toggle();

		m_CurrentFilterIndex = m_FilterLabels.IndexOf(curLabel);
		HandleFilterChanged();
	}
	

	// Private methods =========================================================================
	private void SetupFilterList()
	{
		// Running counter that gives each label and spacer pair a distinct, increasing name
		// prefix.
		uint sortingNum = 0;

		UILabel filterLabel = CreateLabelAndSpacer(sortingNum++, "ALL OWNED");
		filterLabel.text = Localization.Get(ALL_OWNED_KEY).ToUpper();
		m_FilterLabels.Add(filterLabel);
		m_FilterTypes.Add(filterLabel, FilterType.All);

		filterLabel = CreateLabelAndSpacer(sortingNum++, "RECENT");
		filterLabel.text = Localization.Get(RECENT_KEY).ToUpper();
		m_FilterLabels.Add(filterLabel);
		m_FilterTypes.Add(filterLabel, FilterType.Recent);

		for (uint i = 0; i < m_SpecialDisplayOrder.Length; ++i)
		{
			var specialType = m_SpecialDisplayOrder[i];
			var specialInfo = Special.SpecialList[(int)specialType];
			
			filterLabel = CreateLabelAndSpacer(sortingNum++, specialInfo.Name);
			filterLabel.text = specialInfo.Name;
			m_FilterLabels.Add(filterLabel);
			m_FilterTypes.Add(filterLabel, FilterType.Special);
			m_FilterSpecialIndices.Add(filterLabel, (int)specialType);
		}

		filterLabel = CreateLabelAndSpacer(sortingNum++, "CHARGES");
		filterLabel.text = Localization.Get(CHARGES_KEY).ToUpper();
		m_FilterLabels.Add(filterLabel);
		m_FilterTypes.Add(filterLabel, FilterType.Charges);

		filterLabel = CreateLabelAndSpacer(sortingNum++, "MASS");
		filterLabel.text = Localization.Get(MASS_KEY).ToUpper();
		m_FilterLabels.Add(filterLabel);
		m_FilterTypes.Add(filterLabel, FilterType.Mass);

		filterLabel = CreateLabelAndSpacer(sortingNum++, "SPEED");
		filterLabel.text = Localization.Get(SPEED_KEY).ToUpper();
		m_FilterLabels.Add(filterLabel);
		m_FilterTypes.Add(filterLabel, FilterType.Speed);

		// Asks the table to lay out the newly added children.
		FilterTable.repositionNow = true;

		// Starts on ALL OWNED and installs its filter at once, so the inventory has a FilterMethod
		// from the start.
		m_CurrentFilterIndex = 0;
		HandleFilterChanged();
	}
	
	private UILabel CreateLabelAndSpacer(uint sortingNum, string sortingName = null)
	{
		GameObject curLabel = (GameObject)NGUITools.AddChild(FilterTable.gameObject, FilterTypePrefab.cachedGameObject);
		GameObject curSpacer = (GameObject)NGUITools.AddChild(FilterTable.gameObject, SpacerPrefab.cachedGameObject);
		// Label and spacer share the zero-padded prefix, e.g. 1 gives "001 RECENT" and "001x
		// RECENT", so in name order each spacer sits right after its own label.
		curLabel.name = sortingNum.ToString().PadLeft(3, '0') + " " + sortingName;
		curSpacer.name = sortingNum.ToString().PadLeft(3, '0') + "x " + sortingName;
		curLabel.gameObject.SetActive(true);
		curSpacer.gameObject.SetActive(true);

		return curLabel.GetComponent<UILabel>();
	}

	private void HandleFilterChanged()
	{
		UILabel currentLabel = m_FilterLabels[m_CurrentFilterIndex];
		FilterType currentFilter = m_FilterTypes[currentLabel];
		// The chosen label's text doubles as the current filter caption.
		CurrentFilterLabel.text = currentLabel.text;

		switch(currentFilter)
		{
		case FilterType.Charges:
			// Every entry stays visible, and its name becomes 99 minus its charges followed by the
			// default sort name, e.g. 5 charges gives "94 " plus that name, so the prefix shrinks
			// as charges grow.
			NewInventory.Instance.FilterMethod = delegate(NewInventoryEntry entry)
			{
				entry.Visible = true;
				entry.name = (99 - entry.Data.ChargesAvailable) + " " + entry.GetDefaultSortName();
			};
			break;
		case FilterType.Mass:
			// Same 99-minus prefix scheme, applied to mass.
			NewInventory.Instance.FilterMethod = delegate(NewInventoryEntry entry)
			{
				entry.Visible = true;
				entry.name = (99 - entry.Data.Mass) + " " + entry.GetDefaultSortName();
			};
			break;
		case FilterType.Speed:
			// Same 99-minus prefix scheme, applied to max speed.
			NewInventory.Instance.FilterMethod = delegate (NewInventoryEntry entry)
			{
				entry.Visible = true;
				entry.name = (99 - entry.Data.MaxSpeed) + " " + entry.GetDefaultSortName();
			};
			break;
		case FilterType.Special:
			// The index is copied into a local so the delegate keeps this filter's special instead
			// of reading the dictionary later.
			int specialIndex = m_FilterSpecialIndices[currentLabel];
			NewInventory.Instance.FilterMethod = delegate (NewInventoryEntry entry)
			{
				// Only entries with the matching special are shown, each under its default sort
				// name.
				entry.Visible = entry.Data.SpecialIndex == specialIndex;
				entry.name = entry.GetDefaultSortName();
			};
			break;
		case FilterType.Recent:
			// The equipped shooter gets the name "*****". Every other shooter gets its minutes
			// since last use, padded to ten digits, then its default name. A shooter with no
			// recorded use falls back to a fixed constant time stamp.
			NewInventory.Instance.FilterMethod = delegate (NewInventoryEntry entry)
			{
				string sortName = null;

				// Can it be used?
				if(User.Me.EquippedShooter.ShooterID == entry.Data.ItemId)
				{
					// If it's equipped, put it crazy top!
					sortName = "*****";
				}
				else
				{
					// Holds the current time stamp; below, the stored use time is subtracted from
					// it.
					long timeLastUsed = DateTimeExtensions.TimeStamp();
					long timeCurrent = User.Me.RecentlyUsedShooters.ContainsKey(entry.Data.ItemId) ? User.Me.RecentlyUsedShooters[entry.Data.ItemId] : 1448928000000L;

					// Dividing by 60000 turns the millisecond gap into rounded minutes, e.g. a gap
					// of 120000 gives "0000000002 " plus the default name; padding keeps text
					// order in line with numeric order.
					sortName = Mathf.RoundToInt((timeLastUsed - timeCurrent) / 60000f).ToString().PadLeft(10, '0') + " " + entry.GetDefaultSortName();
				}

				entry.Visible = true;
				entry.name = sortName;
			};
			break;
		default:
			// ALL OWNED, and any type not handled above, shows every entry under its default sort
			// name.
			NewInventory.Instance.FilterMethod = delegate(NewInventoryEntry entry)
			{
				entry.Visible = true;
				entry.name = entry.GetDefaultSortName();
			};
			break;
		}
		
		// Makes the inventory apply the FilterMethod just installed.
		NewInventory.Instance.ReFilterInventory();
	}
}
