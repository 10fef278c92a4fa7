/*
 * Lists the multifield boards available to the editor by merging the boards on disk with the live
 * index. The user can open, create or remove entries and change the sort, filter and search
 * settings. Assigning a setting through its property reruns ApplyFilters, which updates the check
 * sprites, lets each entry filter itself and then repositions the grid. Opening or creating a
 * board stores the choice under "levelLoad" in DataStore and loads the "MultiEditor" scene, where
 * MultifieldEditor.Start reads it.
 */
using System.Collections.Generic;

using UnityEngine;

namespace StandaloneEditor
{
	public class PlayfieldSelect : CBaseComponent
	{
		public PlayfieldSelectEntry EntryPrefab = null;
		public UITable EntryGrid = null;
		public UI2DSprite SortCheck = null;
		public UI2DSprite FilterCheck = null;
		public UIButton SearchButton = null;
		public UIInput SearchInput = null;
		
		public static PlayfieldSelect Instance { get; private set; }
		
		/// <summary>
		/// Holds one entry per local board. Entries are matched by ItemId, so rerunning
		/// SetupMultifieldButtons updates existing entries rather than adding duplicates.
		/// </summary>
		readonly List<PlayfieldSelectEntry> mEntries = new List<PlayfieldSelectEntry>();
		
		public enum SortType
		{
			/// <summary>
			/// Nil (-1) means no sort is applied and is the starting value.
			/// </summary>
			Nil = -1,
			ItemId,
			Name,
			Cost,
			CostDesc,
			Prize,
			PrizeDesc,
			CostPrizeRatio,
			CostPrizeRatioDesc,
			Mode,
			Max
		}
		
		SortType mCurrentSort = SortType.Nil;
		public SortType CurrentSort
		{
			get { return mCurrentSort; }
			// Private setter: sorts change only through the sort menu, and every assignment
			// re-filters the list.
			private set 
			{ 
				mCurrentSort = value;
				ApplyFilters();
			}
		}
		
		public enum FilterType
		{
			/// <summary>
			/// Nil (-1) means no filter is applied and is the starting value.
			/// </summary>
			Nil = -1,
			Live,
			Local,
			Par,
			Timed,
			Max
		}
		
		FilterType mCurrentFilter = FilterType.Nil;
		public FilterType CurrentFilter
		{
			get { return mCurrentFilter; }
			private set 
			{ 
				mCurrentFilter = value;
				ApplyFilters();
			}
		}
		
		string mCurrentSearch = string.Empty;
		public string CurrentSearch
		{
			get { return mCurrentSearch; }
			private set 
			{ 
				mCurrentSearch = value;
				ApplyFilters();
			}
		}
		
		void Start()
		{
			// Instance is only assigned once Start runs, so it is null before then.
			Instance = this;
			
			// The search button stays hidden until the typed text differs from the search already
			// applied.
			SearchButton.gameObject.SetActive(false);
			
			SetupMultifieldButtons();
		}
		
		void Update()
		{
			if (EditorTools.LogManagerToggled())
			{
				Singleton<LogManager>.Instance.ManagerEnabled = !Singleton<LogManager>.Instance.ManagerEnabled;
			}
		}
		
		void SetupMultifieldButtons()
		{
			// When the root path is null or empty, no boards are loaded, but the template is still
			// hidden and filters still run.
			EditorTools.GetCyvavelDataPath(delegate(string rootPath) {
				if (!string.IsNullOrEmpty(rootPath))
				{
					var liveBoards = EditorTools.LoadFromIndex<MultifieldData>("/data/multifields.json");
					var localBoards = EditorTools.LoadFromData<MultifieldData>("/multifields/");
					
					Debug.Log("liveBoards = " + liveBoards.ToString(true));
					Debug.Log("localBoards = " + localBoards.ToString(true));
					
					foreach (var field in localBoards)
					{
						// A board counts as local-only when no live index entry shares its ItemId.
						// Live boards without a local file get no entry, since the loop runs over
						// local boards only.
						var isLocalOnly = (liveBoards.FindIndex(delegate(MultifieldData match) {
							return (match.ItemId == field.ItemId);
						}) < 0);
						
						var existingEntry = mEntries.Find(delegate(PlayfieldSelectEntry match) {
							return (match.Data.ItemId == field.ItemId);
						});
						
						if (existingEntry != null)
						{
							existingEntry.Initialize(field, isLocalOnly);
						}
						else
						{
							var newEntry = NGUITools.AddChild(EntryGrid.gameObject, EntryPrefab.gameObject).GetComponent<PlayfieldSelectEntry>();
							newEntry._gameobject.SetActive(true);
							
							newEntry.Initialize(field, isLocalOnly);
							
							mEntries.Add(newEntry);
						}
					}
				}
				
				// Hides the template so it does not appear among the real entries.
				EntryPrefab.gameObject.SetActive(false);
				
				ApplyFilters();
			});
		}
		
		#region Top Buttons
		public void LoadPlayfield(PlayfieldSelectEntry selectEntry)
		{
			DataStore.Add("levelLoad", selectEntry.Data);
			Singleton<LevelTransitionManager>.Instance.LoadScene("MultiEditor");
		}
		
		public void DeletePlayfield(PlayfieldSelectEntry selectEntry)
		{
			// Removes the entry from the list and destroys its object. This method writes no file.
			mEntries.Remove(selectEntry);
			Destroy(selectEntry._gameobject);
			// The flag asks the grid to lay out the remaining entries again.
			EntryGrid.repositionNow = true;
		}
			
		public void OnBackPressed()
		{
			Application.LoadLevel("EditorSplash");
		}
		
		public void OnZoneEditorPressed()
		{
			Application.LoadLevel("ZoneEditor");
		}
		
		public void OnNewPressed()
		{
			// Null tells MultifieldEditor.Start to build a new empty board.
			DataStore.Add("levelLoad", null);
			Singleton<LevelTransitionManager>.Instance.LoadScene("MultiEditor");
		}
		#endregion	
		
		#region Sub Menus
		#region Sort Menu
		public void OnSortPressed()
		{
			// The popup is anchored to the button that was pressed.
			ContextMenuPopup.Open(GetSortOptions(), UIButton.current.transform);
		}
		
		Dictionary<string, Callback> GetSortOptions()
		{
			var options = new Dictionary<string, Callback>();
			
			// The menu offers three choices: None, ItemId and Name. Each goes through CurrentSort,
			// so picking one re-filters the list.
			options.Add("None", new Callback(()=> {
				CurrentSort = SortType.Nil;
			}));
			
			options.Add(SortType.ItemId.ToString(), new Callback(()=> {
				CurrentSort = SortType.ItemId;
			}));
			
			options.Add(SortType.Name.ToString(), new Callback(()=> {
				CurrentSort = SortType.Name;
			}));
			return options;
		}
		#endregion
		
		#region Filter Menu
		public void OnFilterPressed()
		{
			ContextMenuPopup.Open(GetFilterOptions(), UIButton.current.transform);
		}
		
		Dictionary<string, Callback> GetFilterOptions()
		{
			var options = new Dictionary<string, Callback>();
			
			options.Add("None", new Callback(()=> {
				CurrentFilter = FilterType.Nil;
			}));

			options.Add(FilterType.Live.ToString(), new Callback(()=> {
				CurrentFilter = FilterType.Live;
			}));

			options.Add(FilterType.Local.ToString(), new Callback(()=> {
				CurrentFilter = FilterType.Local;
			}));
			
			return options;
		}
		#endregion
		
		#region Search Menu
		public void OnSearchUpdated()
		{
			// Compares the typed text with the applied search, not with the input's previous text.
			// For example, typing "ab" and then deleting back to the applied text hides the button
			// again.
			SearchButton.gameObject.SetActive(UIInput.current.value != mCurrentSearch);
		}
		
		public void OnSearchPressed()
		{
			// Assigns the field directly, bypassing the CurrentSearch setter, and then calls
			// ApplyFilters once itself.
			mCurrentSearch = SearchInput.value;
			SearchButton.gameObject.SetActive(false);
			ApplyFilters();
		}
		#endregion
		#endregion
		
		#region Filter
		void ApplyFilters()
		{
			// The check sprites show only whether a sort or filter is active. The search text has
			// no indicator.
			SortCheck.enabled = (CurrentSort != SortType.Nil);
			FilterCheck.enabled = (CurrentFilter != FilterType.Nil);
			
			foreach(var entry in mEntries)
			{
				// Each entry decides its own visibility, and the grid is then laid out once for
				// all of them.
				entry.ApplyFilters();
			}
			EntryGrid.Reposition();
		}
		#endregion
	}
}
