/*
 * Runs the multifield editing scene. On start it finds or creates the playfield, reads the
 * "levelLoad" value that PlayfieldSelect stored in DataStore, and imports a board according to
 * that value's type. Each frame it handles editor hotkeys and periodically auto-saves the exported
 * board. Save writes the JSON to the local multifields folder first. When asked to prompt, it then
 * either reports board errors or offers to add the board to the multifields index.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace StandaloneEditor
{
	public class MultifieldEditor : CBaseComponent
	{
		public PlayfieldData Playfield = null;
		
		/// <summary>
		/// A value of zero or below turns auto-save off, because Update only checks the timer when
		/// this is greater than 0.
		/// </summary>
		public float AutoSaveTime = 5f; // minutes
		DateTime mLastSave = DateTime.UtcNow;
		
		// MonoBehaviour Lifecycle
		void Start()
		{
			GridDrawer.GridPlane = GridDrawer.Plane.XZ;

			// The playfield is looked up in the scene first, and the prefab is instantiated from
			// Resources only when no PlayfieldData exists.
			if (Playfield == null)
			{
				Playfield = GameObject.FindObjectOfType<PlayfieldData>();
			}
				
			if (Playfield == null)
			{
				Playfield = ((GameObject)Instantiate(Resources.Load("Prefabs/Playfield/PlayfieldRoot"))).GetComponent<PlayfieldData>();
			}
			
			var levelLoad = DataStore.Get<object>("levelLoad");
			
			// A null value is how PlayfieldSelect.OnNewPressed asks for a new board, which is
			// built by importing an empty JSON object.
			if (levelLoad == null)
			{
				Debug.Log("MultifieldEditor.Start() -> No playfield to load. New field.");
				Importer.ImportPlayfield(JSONObject.obj, ref Playfield);
			}
			else if (levelLoad is MultifieldData)
			{
				Debug.Log("MultifieldEditor.Start() -> Loading playfield from MultifieldData object.");
				
				// If this load returns null, nothing is imported and the playfield keeps whatever
				// the prefab contained.
				var json = EditorTools.LoadSingleFromData(("/" + ((MultifieldData)levelLoad).URL));
				if (json != null)
				{
					Importer.ImportPlayfield(json, ref Playfield);
				}
			}
			else if (levelLoad is JSONObject)
			{
				Debug.Log("MultifieldEditor.Start() -> Directly loading JSON:\n" + levelLoad);
				
				Importer.ImportPlayfield((JSONObject)levelLoad, ref Playfield);
			}
			else if (levelLoad is String)
			{
				Debug.Log("MultifieldEditor.Start() -> Loading playfield from ItemId: " + levelLoad);
				
				// A string is treated as an item id: "abc" becomes "/multifields/abc.json".
				var json = EditorTools.LoadSingleFromData(("/multifields/" + (String)levelLoad + ".json"));
				if (json != null)
				{
					Importer.ImportPlayfield(json, ref Playfield);
				}
			}
			else
			{
				Debug.LogWarning("Invalid data type of " + levelLoad.GetType() + " passed into MultifieldEditor!");
				Importer.ImportPlayfield(JSONObject.obj, ref Playfield);
			}
			
			Selectable.SetSelected(null);
			
			// Restarts the auto-save clock so the time spent loading does not count toward the
			// first save.
			mLastSave = DateTime.UtcNow;
		}
		
		// Update
		void Update()
		{
			// Because this is an else-if chain, at most one hotkey acts per frame, and the log
			// toggle takes priority over Delete and Space.
			if (EditorTools.LogManagerToggled())
			{
				Singleton<LogManager>.Instance.ManagerEnabled = !Singleton<LogManager>.Instance.ManagerEnabled;
			}
			else if (Input.GetKeyDown(KeyCode.Delete) && Selectable.Selected != null && EditorMenuBase.Current == null)
			{
				GameObject.FindObjectOfType<TrashButton>().ThrowAway(Selectable.Selected);
			}
			else if (Input.GetKeyDown(KeyCode.Space) && Selectable.Selected != null)
			{
				Selectable.SetSelected(null);
			}
			
			// Auto-save
			if (AutoSaveTime > 0f)
			{
				if ((DateTime.UtcNow - mLastSave).TotalMinutes > AutoSaveTime)
				{
					// The timestamp is updated before saving, so if Save throws, the next attempt
					// still waits a full interval instead of retrying every frame.
					mLastSave = DateTime.UtcNow;
					Save(LevelDataMenu.Data as MultifieldData, Exporter.ExportPlayfield(true), prompt: false);
				}
			}
		}
		
		// Save
		#region Save 
		public static void Save(MultifieldData data, JSONObject json, bool prompt=false, Callback onComplete=null)
		{
			// The file is written before any prompt, so the board is kept on disk even when errors
			// are reported afterwards. For item id "abc" the path is CyvavelDataPath +
			// "/multifields/abc.json".
			File.WriteAllText((EditorTools.CyvavelDataPath + "/multifields/" + data.ItemId + ".json"), json.ToString(true));
			
			if (prompt)
			{
				string errorList;
				// When errors are found, the index offer is skipped and onComplete runs from the
				// OKAY button.
				if (EditorTools.CheckHasErrors(out errorList))
				{
					PopupManager.SpawnDialog(
						title: "Errors on Board",
						body: "The board was saved successfully, but had the following error:\n\n" + errorList,
						button1: new KeyValuePair<string, Callback>("OKAY", onComplete)
					);
				}
				else
				{
					// Only YES updates the index. Both answers end in onComplete, which on YES
					// runs after the toast.
					PopupManager.SpawnConfirm(
						title: "Update Multifields Index?",
						approve: new KeyValuePair<string, Callback>("YES", delegate() {
							EditorTools.SaveToIndex("/data/multifields.json", data);
							
							PopupManager.SpawnToast("Index Updated Successfully", null, onComplete, 1.25f);
						}),
						deny: new KeyValuePair<string, Callback>("NO", onComplete)
					);
				}
			}
		}
		#endregion
	}
}
