/*
 * Runs a standalone editor screen for creating and editing one shooter record. It loads the
 * shooter handed over through DataStore, either as a ShooterData object or as an item id read from
 * JSON, then fills the stats, material, icon and portrait widgets and spawns one preview model per
 * entry of PreviewRenders, using the index as the quality level. Edits live in the ShooterData
 * held by the singleton Instance, and working copies of the sprites sit in a per-shooter staging
 * folder under the temporary cache. Save writes the record's JSON, by hand or on a timer, while
 * OnSaveAssetsPressed writes the material files, copies the sprites and builds a full-size and a
 * downscaled zip.
 */
using StandaloneEditor;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StandaloneEditor
{
	public class ShooterEditor : CBaseComponent
	{
		#region Static Context
		/// <summary>
		/// Set in Awake, so the static StagingArea and the other static members read the most
		/// recently awakened editor.
		/// </summary>
		public static ShooterEditor Instance { get; protected set; }
		public static FileBrowserComponent FileBrowser { get; protected set; }
		/// <summary>
		/// Only usable once Instance.Shooter is set; for an ItemId of "shoot-abc" it yields the
		/// cache path followed by /AssetStaging/shoot-abc/.
		/// </summary>
		public static string StagingArea { get { return Application.temporaryCachePath + "/AssetStaging/" + Instance.Shooter.ItemId + "/"; } }
		#endregion

		#region Editor Variables
		/// <summary>
		/// Measured in minutes, because Update compares it with TotalMinutes; zero or less turns
		/// auto-save off.
		/// </summary>
		public float AutoSaveTime = 5f;
		[Space(5f)]
		public OpenShooterRender[] PreviewRenders = new OpenShooterRender[3];
		[Space(10f)]
		public float RotationSpeed = 1f;
		public float ScrollSpeed = 1f;
		/// <summary>
		/// These bounds clamp the preview parents' local z position in OnPreviewScroll, not their
		/// transform scale.
		/// </summary>
		public float MinimumScale = 0.1f;
		public float MaximumScale = 5f;
		/// <summary>
		/// A toggle's index in this array becomes the PreviewQuality value in
		/// OnPreviewQualityChanged.
		/// </summary>
		public UIToggle[] PreviewQualityToggles = new UIToggle[3];

		[Space(10f)]
		public UIInput ItemIdInput;
		public UIPopupList ModelSelectList;
		public UIWidget PreviewRenderRoot;
		[Space(10f)]
		public ShooterMaterialWindow OpenedMatWindow;
		public ShooterMaterialWindow ClosedMatWindow;
		[Space(10f)]
		public UITexture IconTexture;
		public UITexture PortraitTexture;
		[Space(10f)]
		public UIButton SaveDataButton;
		public UIButton SaveAssetsButton;
		[Space(10f)]
		public ShooterDataWindow StatsWindow;
		#endregion

		#region Instance Variables
		public ShooterData Shooter { get; private set; }
		public static DeviceQualityManager.Quality PreviewQuality { get; private set; }
		
		/// <summary>
		/// The auto-save timer counts from this value; Start and Save both reset it.
		/// </summary>
		private DateTime mLastSave = DateTime.UtcNow;

		/// <summary>
		/// Point at the sprite.png and sprite_open.png working copies in the staging folder, and
		/// stay null until the ConfirmAssets callback in InitializeFields runs.
		/// </summary>
		private TextureRef m_IconTex;
		private TextureRef m_PortraitTex;
		#endregion

		#region Monobehaviour
		void Awake ()
		{
			Instance = this;

			FileBrowser = FileBrowserComponent.SpawnBrowser();
			// Stays disabled until a shooter exists, so a model cannot be picked for a null
			// Shooter.
			ModelSelectList.enabled = false;
			// Each ShooterStagingInfo under this Resources folder adds its object name as a model
			// option, and InitializeFields later loads the prefab by that same name from the same
			// folder.
			ShooterStagingInfo[] infos = Resources.LoadAll<ShooterStagingInfo>("Models/OpenShooters/");
			for(int i = 0; i < infos.Length; ++i)
			{
				ModelSelectList.AddItem(infos[i].name);
			}

			#region Reset the Staging Area
			// Deleting the whole AssetStaging root removes sprite copies left by earlier sessions;
			// InitializeFields recreates the folder for the current shooter.
			if(Directory.Exists(Application.temporaryCachePath + "/AssetStaging/"))
				Directory.Delete(Application.temporaryCachePath + "/AssetStaging/", true);
			#endregion
		}

		void Start ()
		{
			// All loading waits for this callback, because the JSON path and the later saves are
			// built from the data path it resolves.
			EditorTools.GetCyvavelDataPath(delegate(string path) {
				// The value is either a ShooterData ready to edit or an item id string naming a
				// JSON file; any other type, or null, leaves the editor empty.
				object o = DataStore.Get<object>("loadShooter");
				if(o is ShooterData)
				{
					Debug.Log("ShooterEditor.Start() -> Loading shooter from ShooterData object.");
					Shooter = o as ShooterData;
					ModelSelectList.value = Shooter.ModelName;
					ModelSelectList.enabled = true;
					InitializeFields();
				}
				else if(o is string)
				{
					Debug.Log("ShooterEditor.Star() -> Loading shooter from ItemId: " + o);
					// The id becomes a file name, so "shoot-abc" reads /shooters/shoot-abc.json
					// under the data path.
					Shooter = EditorTools.LoadSingleFromData<ShooterData>("/shooters/" + (o as string) + ".json");
					if(Shooter == null)
					{
						// With no shooter, every panel is hidden and only the item id input stays
						// usable; OnItemIdSubmit can then create a new record.
						ModelSelectList.enabled = false;
						StatsWindow._gameobject.SetActive(false);
						IconTexture.cachedGameObject.SetActive(false);
						PortraitTexture.cachedGameObject.SetActive(false);
						OpenedMatWindow._gameobject.SetActive(false);
						ClosedMatWindow._gameobject.SetActive(false);
						PreviewRenderRoot.cachedGameObject.SetActive(false);
					}
					else
					{
						ModelSelectList.value = Shooter.ModelName;
						ModelSelectList.enabled = true;
						InitializeFields();
					}
				}
				else
				{
					Debug.LogWarning("Invalid data type of " + (o == null ? "NULL" : o.GetType().ToString()) + " passed into ShooterEditor!");
					ModelSelectList.enabled = false;
					StatsWindow._gameobject.SetActive(false);
					IconTexture.cachedGameObject.SetActive(false);
					PortraitTexture.cachedGameObject.SetActive(false);
					OpenedMatWindow._gameobject.SetActive(false);
					ClosedMatWindow._gameobject.SetActive(false);
					PreviewRenderRoot.cachedGameObject.SetActive(false);
				}
				// Resetting here makes auto-save count from the end of loading rather than from
				// when the component was created.
				mLastSave = DateTime.UtcNow;
				StartCoroutine(coUpdate(1f));
			});
		}

		protected override void vSlowUpdate ()
		{
			base.vSlowUpdate();

			// Saving the record needs a model, a name, an id and at least one star, so a shooter
			// with Stars of 0 keeps the button disabled.
			SaveDataButton.isEnabled = Shooter != null
				&& !string.IsNullOrEmpty(Shooter.ModelName)
				&& !string.IsNullOrEmpty(Shooter.Name)
				&& !string.IsNullOrEmpty(Shooter.ItemId)
				&& Shooter.Stars > 0;
			// Saving assets needs both material sets complete and both staged sprite files on
			// disk, because OnSaveAssetsPressed reads every one of those files.
			SaveAssetsButton.isEnabled = Shooter != null
				&& !string.IsNullOrEmpty(Shooter.ModelName)
				&& OpenedMatWindow.MaterialData.Complete
				&& ClosedMatWindow.MaterialData.Complete
				&& File.Exists(m_IconTex.Path)
				&& File.Exists(m_PortraitTex.Path);
		}

		void Update ()
		{
			if(EditorTools.LogManagerToggled())
			{
				LogManager.Instance.ManagerEnabled = !LogManager.Instance.ManagerEnabled;
			}

			// Auto-Save
			if(AutoSaveTime > 0f)
			{
				// With AutoSaveTime 5, a frame that runs more than five minutes after the last
				// save calls Save(false) with no prompt; Save resets mLastSave, so this repeats
				// about every five minutes.
				if((DateTime.UtcNow - mLastSave).TotalMinutes > AutoSaveTime)
				{
					Save(false);
				}
			}
		}
		#endregion

		public void Save (bool prompt = true)
		{
			// The timestamp is reset before the write, so an auto-save whose write throws is not
			// attempted again on every frame.
			mLastSave = DateTime.UtcNow;
			JSONObject jsonShooter = Shooter.ToJSON();
			Debug.LogError(jsonShooter.print(true));
			// Overwrites the JSON file named after ItemId under the data path's shooters folder.
			File.WriteAllText(EditorTools.CyvavelDataPath + "/shooters/" + Shooter.ItemId + ".json", jsonShooter.ToString(true));

			// Only manual saves offer to add the record to the shared index, so auto-save never
			// touches the index file.
			if(prompt)
			{
				PopupManager.SpawnConfirm("Update Shooters Index?", new KeyValuePair<string, Callback>("YES", delegate() {
					EditorTools.SaveToIndex<ShooterData>("/data/shooters.json", Shooter);
					PopupManager.SpawnToast("Index Updated Successfully");
				}), new KeyValuePair<string, Callback>("NO", null));
			}
		}

		#region Event Listeners
		public void OnItemIdSubmit ()
		{
			// Ids always carry the prefix: "abc" becomes "shoot-abc", and "shoot-abc" stays as it
			// is.
			string key = UIInput.current.value;
			if(!key.StartsWith("shoot-"))
				key = "shoot-" + key;

			if(Shooter == null)
			{
				// A new record starts from an empty JSON object; the panels stay hidden until a
				// model is chosen, which calls InitializeFields.
				Shooter = new ShooterData();
				Shooter.Initialize(JSONObject.obj);
				Shooter.ItemId = key;

				ModelSelectList.value = string.Empty;
				ModelSelectList.enabled = true;
			}
			else
			{
				// Renaming changes where later saves write and where StagingArea points.
				Shooter.ItemId = key;
			}
		}

		public void OnShooterModelChanged ()
		{
			// Index 0 of the list is the placeholder entry, so picking it returns without changing
			// the record.
			string shooterModel = UIPopupList.current.value;

			// The 0th index is the default value, so don't do anything
			if(UIPopupList.current.items.IndexOf(shooterModel) == 0)
				return;

			// Re-picking the current model does nothing; a different name rebuilds the fields and
			// preview renders.
			if(Shooter.ModelName != shooterModel)
			{
				Shooter.ModelName = shooterModel;
				InitializeFields();
			}
		}

		public void OnBackPressed ()
		{
			LevelTransitionManager.Instance.PopScene();
		}

		public void OnSaveDataPressed ()
		{
			Save();
		}

		/// <summary>
		/// Runs in four stages: material JSON, sprite copies, HD zip, then SD zip. A failure in any
		/// stage after the material files shows an error and returns, so later stages are skipped
		/// while earlier outputs stay on disk.
		/// </summary>
		public void OnSaveAssetsPressed ()
		{
			// First, write the material files
			ShooterMaterialWindow.MatData opened = OpenedMatWindow.MaterialData;
			opened.WriteJSON();
			ShooterMaterialWindow.MatData closed = ClosedMatWindow.MaterialData;
			closed.WriteJSON();

			// Also, copy the shooter sprites over
			try
			{
				// The icon becomes ItemId.png and the portrait ItemId_open.png in the shooters
				// folder, overwriting any earlier files.
				File.Copy(m_IconTex.Path, EditorTools.CyvavelDataPath + "/shooters/" + Shooter.ItemId + ".png", true);
				File.Copy(m_PortraitTex.Path, EditorTools.CyvavelDataPath + "/shooters/" + Shooter.ItemId + "_open.png", true);
			}
			catch(Exception e)
			{
				Debug.LogException(e);
				PopupManager.SpawnError("Error Saving Sprites\n" + e.Message, null, 2f, e.GetType().ToString());
				return;
			}

			// Next, create the HD archive
			try
			{
				// The HD archive stores the eight source files byte for byte under fixed entry
				// names.
				using(Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
				{
					// Add opened entries
					zip.AddEntry("opened-mat.json", File.ReadAllBytes(OpenedMatWindow.MaterialData.JSON.Path));
					zip.AddEntry("opened_texture.jpg", File.ReadAllBytes(OpenedMatWindow.MaterialData.Main.Path));
					zip.AddEntry("opened_height.jpg", File.ReadAllBytes(OpenedMatWindow.MaterialData.Height.Path));
					zip.AddEntry("opened_emission.jpg", File.ReadAllBytes(OpenedMatWindow.MaterialData.Emission.Path));
					// Add closed entries
					zip.AddEntry("closed-mat.json", File.ReadAllBytes(ClosedMatWindow.MaterialData.JSON.Path));
					zip.AddEntry("closed_texture.jpg", File.ReadAllBytes(ClosedMatWindow.MaterialData.Main.Path));
					zip.AddEntry("closed_height.jpg", File.ReadAllBytes(ClosedMatWindow.MaterialData.Height.Path));
					zip.AddEntry("closed_emission.jpg", File.ReadAllBytes(ClosedMatWindow.MaterialData.Emission.Path));
					// Save
					zip.Save(EditorTools.CyvavelDataPath + "/shooters/" + Shooter.ItemId + ".zip");
				}
			}
			catch(Exception e)
			{
				Debug.LogException(e);
				PopupManager.SpawnError("Error Saving HD Archive\n" + e.Message, null, 2f, e.GetType().ToString());
				return;
			}

			// Next, create the SD archive
			try
			{
				// The SD archive re-encodes each texture as JPEG at quality 80, with opened
				// textures reduced to 512x512 and closed ones to 256x256; a file that LoadImage
				// cannot decode is stored unchanged.
				using(Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
				{
					// Temp variable so we don't allocate a new Texture2D every time
					Texture2D tex = new Texture2D(1024, 1024, TextureFormat.RGB24, false);
					// Add opened entries
					zip.AddEntry("opened-mat.json", File.ReadAllBytes(OpenedMatWindow.MaterialData.JSON.Path));
					#region Opened Main -> 512x512
					// LoadImage replaces the content and size of the shared texture, so the
					// 1024x1024 size given at creation does not limit the images loaded here.
					if(tex.LoadImage(File.ReadAllBytes(OpenedMatWindow.MaterialData.Main.Path)))
					{
						TextureScale.Downsize(ref tex, 512, 512);
						zip.AddEntry("opened_texture.jpg", tex.EncodeToJPG(80));
					}
					else
					{
						zip.AddEntry("opened_texture.jpg", File.ReadAllBytes(OpenedMatWindow.MaterialData.Main.Path));
					}
					#endregion
					#region Opened Height -> 512x512
					if(tex.LoadImage(File.ReadAllBytes(OpenedMatWindow.MaterialData.Height.Path)))
					{
						TextureScale.Downsize(ref tex, 512, 512);
						zip.AddEntry("opened_height.jpg", tex.EncodeToJPG(80));
					}
					else
					{
						zip.AddEntry("opened_height.jpg", File.ReadAllBytes(OpenedMatWindow.MaterialData.Height.Path));
					}
					#endregion
					#region Opened Emission -> 512x512
					if(tex.LoadImage(File.ReadAllBytes(OpenedMatWindow.MaterialData.Emission.Path)))
					{
						TextureScale.Downsize(ref tex, 512, 512);
						zip.AddEntry("opened_emission.jpg", tex.EncodeToJPG(80));
					}
					else
					{
						zip.AddEntry("opened_emission.jpg", File.ReadAllBytes(OpenedMatWindow.MaterialData.Emission.Path));
					}
					#endregion
					// Add closed entries
					zip.AddEntry("closed-mat.json", File.ReadAllBytes(ClosedMatWindow.MaterialData.JSON.Path));
					#region Closed Main -> 256x256
					// Closed-state textures use the smaller 256x256 target.
					if(tex.LoadImage(File.ReadAllBytes(ClosedMatWindow.MaterialData.Main.Path)))
					{
						TextureScale.Downsize(ref tex, 256, 256);
						zip.AddEntry("closed_texture.jpg", tex.EncodeToJPG(80));
					}
					else
					{
						zip.AddEntry("closed_texture.jpg", File.ReadAllBytes(ClosedMatWindow.MaterialData.Main.Path));
					}
					#endregion
					#region Closed Height -> 256x256
					if(tex.LoadImage(File.ReadAllBytes(ClosedMatWindow.MaterialData.Height.Path)))
					{
						TextureScale.Downsize(ref tex, 256, 256);
						zip.AddEntry("closed_height.jpg", tex.EncodeToJPG(80));
					}
					else
					{
						zip.AddEntry("closed_height.jpg", File.ReadAllBytes(ClosedMatWindow.MaterialData.Height.Path));
					}
					#endregion
					#region Closed Emission -> 256x256
					if(tex.LoadImage(File.ReadAllBytes(ClosedMatWindow.MaterialData.Emission.Path)))
					{
						TextureScale.Downsize(ref tex, 256, 256);
						zip.AddEntry("closed_emission.jpg", tex.EncodeToJPG(80));
					}
					else
					{
						zip.AddEntry("closed_emission.jpg", File.ReadAllBytes(ClosedMatWindow.MaterialData.Emission.Path));
					}
					#endregion
					// Save
					zip.Save(EditorTools.CyvavelDataPath + "/shooters/" + Shooter.ItemId + "_lo.zip");
				}
			}
			catch(Exception e)
			{
				Debug.LogException(e);
				PopupManager.SpawnError("Error Saving SD Archive\n" + e.Message, null, 2f, e.GetType().ToString());
				return;
			}

			// Finally, notify the user of a completed save
			PopupManager.SpawnDialog("Save Complete", "Successfully saved shooter assets to " + EditorTools.CyvavelDataPath + "/shooters/", new KeyValuePair<string, Callback>("OKAY", null));
		}

		public void OnIconTexPressed ()
		{
			// In NGUI a touch id of -1 is the left mouse button and -2 the right: a left click
			// picks a new PNG, and a right click clears the current one.
			if(UICamera.currentTouchID == -1)
			{
				ShooterEditor.FileBrowser.Browser.heading = "Select New Icon Sprite";
				ShooterEditor.FileBrowser.GetFile(EditorTools.CyvavelDataPath, delegate (string path) {
					if(!string.IsNullOrEmpty(path) && File.Exists(path))
					{
						Debug.Log("Copying icon sprite from " + path + " to " + m_IconTex.Path);
						// The chosen file is copied over the staged sprite, so the original is
						// never changed and later asset saves read the staged copy.
						File.Copy(path, m_IconTex.Path, true);
						// A new TextureRef on the same path reloads the image that was just
						// overwritten.
						m_IconTex = new TextureRef(m_IconTex.Path);
						IconTexture.mainTexture = m_IconTex.Tex;
					}
				}, ".png");
			}
			else if(UICamera.currentTouchID == -2)
			{
				// Clear the texture & asset
				m_IconTex.Asset = null;
				// With Asset cleared, the next InitializeFields callback copies the shooter's
				// IconURL file into staging again.
				IconTexture.mainTexture = m_IconTex.Tex;
			}
		}

		public void OnPortraitTexPressed ()
		{
			if(UICamera.currentTouchID == -1)
			{
				ShooterEditor.FileBrowser.Browser.heading = "Select New Portrait Sprite";
				ShooterEditor.FileBrowser.GetFile(EditorTools.CyvavelDataPath, delegate (string path) {
					if(!string.IsNullOrEmpty(path) && File.Exists(path))
					{
						// Mirrors the icon flow, but works on the sprite_open.png staging copy.
						Debug.Log("Copying portrait sprite from " + path + " to " + m_PortraitTex.Path);
						File.Copy(path, m_PortraitTex.Path, true);
						m_PortraitTex = new TextureRef(m_PortraitTex.Path);
						PortraitTexture.mainTexture = m_PortraitTex.Tex;
					}
				}, ".png");
			}
			else if(UICamera.currentTouchID == -2)
			{
				// Clear the texture & asset
				m_PortraitTex.Asset = null;
				// With Asset cleared, the next InitializeFields callback copies the shooter's
				// PortraitURL file into staging again.
				PortraitTexture.mainTexture = m_PortraitTex.Tex;
			}
		}

		public void OnPreviewQualityChanged ()
		{
			// Only the toggle that raised the event sets the quality; if none of the array entries
			// matches, PreviewQuality stays unchanged.
			for(int i = 0; i < PreviewQualityToggles.Length; ++i)
			{
				if(PreviewQualityToggles[i] == UIToggle.current)
				{
					PreviewQuality = (DeviceQualityManager.Quality) i;
					return;
				}
			}
		}

		public void OnPreviewPressed ()
		{
			// Only a right click opens the animation menu; a left click on the preview does
			// nothing here.
			if(UICamera.currentTouchID == -2)
			{
				// Popup a menu of animation playback settings
				Dictionary<string, Callback> options = new Dictionary<string, Callback>();
				// Resetting turns each preview back to 180 degrees about y with unit scale and
				// plays idle, which undoes the dragging; the z offset set by scrolling is kept.
				options.Add("[RESET]", delegate () {
					for(int i = 0; i < PreviewRenders.Length; ++i)
					{
						PreviewRenders[i].OpenShooterParent.localRotation = Quaternion.Euler(0f, -180f, 0f);
						PreviewRenders[i].OpenShooterParent.localScale = Vector3.one;
						PreviewRenders[i].GetModelController.PlayIdle();
					}
				});
				options.Add("Idle", delegate() {
					for(int i = 0; i < PreviewRenders.Length; ++i)
						PreviewRenders[i].GetModelController.PlayIdle();
				});
				options.Add("Transform", delegate () {
					for(int i = 0; i < PreviewRenders.Length; ++i)
						PreviewRenders[i].GetModelController.PlayTransform();
				});
				options.Add("Reverse Transform", delegate () {
					for(int i = 0; i < PreviewRenders.Length; ++i)
						PreviewRenders[i].GetModelController.PlayReverseTransform();
				});
				options.Add("Victory", delegate () {
					for(int i = 0; i < PreviewRenders.Length; ++i)
						PreviewRenders[i].GetModelController.PlayVictory();
				});
				options.Add("Landing", delegate() {
					for(int i = 0; i < PreviewRenders.Length; ++i)
					 	PreviewRenders[i].GetModelController.PlayLanding();
				});
				ContextMenuPopup.Open(options, UIEventTrigger.current.transform);
			}
		}

		public void OnPreviewDragged ()
		{
			// All previews turn together about y; a horizontal drag of 10 with RotationSpeed 1
			// rotates each by -10 degrees.
			Vector2 delta = (Vector2) UIEventTrigger.currentValue;

			for(int i = 0; i < PreviewRenders.Length; ++i)
				PreviewRenders[i].OpenShooterParent.Rotate(0f, -delta.x * RotationSpeed, 0f);
		}

		public void OnPreviewScroll ()
		{
			float delta = (float) UIEventTrigger.currentValue;

			for(int i = 0; i < PreviewRenders.Length; ++i)
			{
				Vector3 pos = PreviewRenders[i].OpenShooterParent.localPosition;
				// With z at 1, a delta of 0.5 and ScrollSpeed 1, z becomes 0.5; the result is
				// always kept between MinimumScale and MaximumScale.
				pos.z = Mathf.Clamp(pos.z - delta * ScrollSpeed, MinimumScale, MaximumScale);
				PreviewRenders[i].OpenShooterParent.localPosition = pos;
			}
		}
		#endregion

		/// <summary>
		/// Needs a non-null Shooter. The work after ConfirmAssets runs in its callback whether or
		/// not the check succeeds.
		/// </summary>
		private void InitializeFields ()
		{
			// Recreate the directory structure for the staging area
			Directory.CreateDirectory(StagingArea);

			// Initializer the input fields
			ItemIdInput.value = Shooter.ItemId;

			// Initialize the stats window
			StatsWindow.Initialize(Shooter);

			// Let the shooter confirm assets
			Shooter.ConfirmAssets(delegate(bool success) {
				Debug.Log("Shooter.ConfirmAssets() -> " + success);
				// Initialize the material windows
				OpenedMatWindow.Initialize(Shooter);
				ClosedMatWindow.Initialize(Shooter);

				// Initialize Icon/Portrait
				if(m_IconTex == null || m_IconTex.Asset == null)
				{
					if(File.Exists(EditorTools.CyvavelDataPath + "/" + Shooter.IconURL))
						File.Copy(EditorTools.CyvavelDataPath + "/" + Shooter.IconURL, StagingArea + "sprite.png", true);
					m_IconTex = new TextureRef(StagingArea + "sprite.png");
				}
				if(m_PortraitTex == null || m_PortraitTex.Asset == null)
				{
					if(File.Exists(EditorTools.CyvavelDataPath + "/" + Shooter.PortraitURL))
						File.Copy(EditorTools.CyvavelDataPath + "/" + Shooter.PortraitURL, StagingArea + "sprite_open.png", true);
					m_PortraitTex = new TextureRef(StagingArea + "sprite_open.png");
				}
				IconTexture.mainTexture = m_IconTex.Tex;
				PortraitTexture.mainTexture = m_PortraitTex.Tex;

				// Make sure everything is active
				StatsWindow._gameobject.SetActive(true);
				IconTexture.cachedGameObject.SetActive(true);
				PortraitTexture.cachedGameObject.SetActive(true);
				OpenedMatWindow._gameobject.SetActive(true);
				ClosedMatWindow._gameobject.SetActive(true);
				PreviewRenderRoot.cachedGameObject.SetActive(true);

				// Spawn all the little display renders
				GameObject prefab = null;
				// Every render index doubles as its quality level, so the materials and model
				// settings differ per render.
				for(int i = 0; i < PreviewRenders.Length; ++i)
				{
					DeviceQualityManager.Quality quality = (DeviceQualityManager.Quality) i;
					// A render is rebuilt only when it has no model or its model's name differs
					// from ModelName.
					if(PreviewRenders[i].GetOpenModel == null || PreviewRenders[i].GetOpenModel.name != Shooter.ModelName)
					{
						// The prefab is loaded at most once per call and shared by every render
						// that needs rebuilding.
						if(prefab == null)
						{
							prefab = Resources.Load<GameObject>("Models/OpenShooters/" + Shooter.ModelName);
						}
						if(prefab == null)
						{
							// Returning here also leaves the remaining renders unbuilt, since they
							// would all need the same missing prefab.
							PopupManager.SpawnDialog("Invalid Model", "The model \"" + Shooter.ModelName + "\" was not found.", new KeyValuePair<string, Callback>("OKAY", null));
							return;
						}
						// The offset comes from the prefab's ShooterStagingInfo, which positions
						// the model inside its preview parent.
						Vector3 offset = prefab.GetComponent<ShooterStagingInfo>().InventoryOffset;

						// Destroy the current render if it has one
						if(PreviewRenders[i].GetOpenModel != null)
							Destroy(PreviewRenders[i].GetOpenModel);

						// Create a new render model
						GameObject model = Instantiate(prefab) as GameObject;
						model.transform.parent = PreviewRenders[i].OpenShooterParent;
						model.transform.localPosition = offset;
						model.transform.localRotation = Quaternion.identity;
						model.transform.localScale = Vector3.one;
						// The model is moved onto the render's layer so that render's own camera
						// draws it.
						NGUITools.SetLayer(model, PreviewRenders[i].gameObject.layer);

						// Apply quality settings
						ShooterLoader.UpdateModelBasedOnSettings(model, quality);
						// Each render gets the opened and closed materials built for its own
						// quality level.
						ShooterLoader.ApplyMaterials(model, OpenedMatWindow.MatForQuality(quality), ClosedMatWindow.MatForQuality(quality));
					}
				}
			}, null);
		}
	}
}
