using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StandaloneEditor
{
	public class PlayfieldSelectEntry : SelectEntryBase<LevelData>
	{
		// Name is LevelData.Name

		[UnityEngine.Space( 5f )]
		public UITexture PreviewTexture;
		public UITweener PreviewTween;

		protected LevelPreview mPreview;

		public JSONObject Layout { get; private set; }

		private string mLayoutPath // Local path for layout
		{
			get
			{
				return EditorTools.CyvavelDataPath + "/multifields/" + Data.ItemId + ".json";
			}
		}

		//! Replaces the Layout with the stored one
		public override void Initialize( LevelData data, bool local )
		{
			base.Initialize( data, local ); // Sets Data, Local, text, and buttons to defaults

			// Cleared so a reused entry shows no earlier preview; OnPreviewPressed rebuilds only
			// while this is null.
			PreviewTexture.mainTexture = null;

			if( File.Exists( mLayoutPath ) )
			{
				// If the file is missing, Layout keeps whatever it held before.
				Layout = new JSONObject( File.ReadAllText( mLayoutPath ) );
			}
			else
			{
				Debug.LogError( "Couldn't load Playfield layout from " + mLayoutPath );
			}

			ApplyFilters();
		}

		/// <summary>
		/// Names the object by the current sort key and shows it only if the search is empty or an
		/// ordinal, case-sensitive substring of ItemId or Name, and the filter matches Local.
		/// </summary>
		public virtual void ApplyFilters()
		{
			// Filter should of been called before
			// this was initialized and every time something in it might change
			PlayfieldSelect.SortType sortType = PlayfieldSelect.Instance.CurrentSort;
			PlayfieldSelect.FilterType filterType = PlayfieldSelect.Instance.CurrentFilter;
			string search = PlayfieldSelect.Instance.CurrentSearch;

			// Rename sorting name
			switch( sortType )
			{
				// Nil sorts the same as ItemId.
				case PlayfieldSelect.SortType.Nil:
				case PlayfieldSelect.SortType.ItemId:
					gameObject.name = Data.ItemId;
					break;
				case PlayfieldSelect.SortType.Name:
					gameObject.name = Data.Name;
					break;
			}

			// Go through all filters, turnoff if any is unmet
			gameObject.SetActive
			(
				// No Filter
				(string.IsNullOrEmpty( search )
				// Any ID or Name Matches
				|| Data.ItemId.Contains( search )
				|| Data.Name.Contains( search )) &&
				// Filter types:
				(filterType == PlayfieldSelect.FilterType.Nil // “Display All”
				// “Not Local”
				|| (filterType == PlayfieldSelect.FilterType.Live && !Local)
				|| (filterType == PlayfieldSelect.FilterType.Local && Local))
			);
		}

		public void OnLoadPressed()
		{
			PlayfieldSelect.Instance.LoadPlayfield( this );
		}

		//! Delete after prompting user
		public void OnDeletePressed()
		{
			// Prompt
			PopupManager.SpawnConfirm(
				"Delete " + Data.Name + "?",
				new KeyValuePair<string, Callback>( "YES", delegate
				{
					if( File.Exists( mLayoutPath ) )
					{
						// Remove layout
						File.Delete( mLayoutPath );
					}

					// Local entries skip this; only non-local ones are removed from the shared
					// index.
					if( !Local ) // Fully remove index record
					{
						EditorTools.RemoveFromIndex<MultifieldData>(
							"/data/multifields.json", Data as MultifieldData );
					}

					PlayfieldSelect.Instance.DeletePlayfield( this );
				} ),
				new KeyValuePair<string, Callback>( "NO", null )
			);
		}

		public void OnPreviewPressed()
		{
			// A y scale of zero means the preview is closed, so this press opens it.
			if( UnityEngine.Mathf.Approximately( PreviewTween.transform.localScale.y, 0f ) )
			{
				if( PreviewTexture.mainTexture == null )
				{
					mPreview = ( (UnityEngine.GameObject)Instantiate( UnityEngine.Resources.Load( LevelPreview.PREFAB_PATH ) ) ).GetComponent<LevelPreview>();
					mPreview.SetupBoard( Layout );
					PreviewTexture.mainTexture = mPreview.GetRenderTexture;
				}
				PreviewTween.PlayForward();
			}
			else
			{
				PreviewTween.PlayReverse();
			}
		}

		//! Scroll Closed Texture 
		public void OnPreviewTweenFinished()
		{
			// If closed
			if( UnityEngine.Mathf.Approximately( PreviewTween.transform.localScale.y, 0f ) )
			{
				if( mPreview != null )
				{
					Destroy( mPreview.gameObject );
					// Clearing the texture makes the next open build a fresh preview from Layout.
					mPreview = null;

					// Close is also a substitution for clearing the texture
					PreviewTexture.mainTexture = null;
				}
			}
		}
	}
}
