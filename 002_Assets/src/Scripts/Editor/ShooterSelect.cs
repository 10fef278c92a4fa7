/*
 * Lists shooter records from the data repo as NGUI table rows, lets the user sort, filter and
 * search them, opens one in the ShooterEditor scene, and rebuilds a shooter's HD and low-res asset
 * zips from a source-art folder. Start sets the singleton Instance and calls SetupShooterButtons,
 * which creates or reinitializes one ShooterSelectEntry per shooter and then calls ApplyFilters.
 * The sort, filter and search state lives here, and every change to it ends in ApplyFilters, which
 * calls ApplyFilters on each entry and then repositions the table. Per-shooter updates run the
 * coUpdateShooterFromSource coroutine, which reports its outcome through an onDone callback.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;
using UnityEngine;

namespace StandaloneEditor
{
    public partial class ShooterSelect : CBaseComponent
    {
        /// <summary>
        /// Start sets this to the instance that started most recently, and nothing here clears it.
        /// </summary>
        public static ShooterSelect Instance { get; private set; }

        /// <summary>
        /// Nil (-1) is the "None" choice in GetSortOptions; ItemId and Name are the only sorts the
        /// menu offers.
        /// </summary>
        public enum SortType
        {
            ItemId,
            Name,
            Max,
            Nil = -1
        }

        /// <summary>
        /// Nil (-1) is the "None" choice in GetFilterOptions; besides None, the menu offers only
        /// Standard, Premium, Face and Flag.
        /// </summary>
        public enum FilterType
        {
            Standard,
            Premium,
            Face,
            Flag,
            Live,
            Local,
            Max,
            Nil = -1
        }


        /// <summary>
        /// SetupShooterButtons clones this template once per shooter, then deactivates it so it
        /// never shows as a row itself.
        /// </summary>
        public ShooterSelectEntry EntryPrefab;
        [Space(5f)] public UITable EntryGrid;
        [Space(5f)] public UIButton BatchUpdateButton;
        [Space(5f)] public UI2DSprite SortCheck;
        public UI2DSprite FilterCheck;
        public UIButton SearchButton;
        public UIInput SearchInput;
        
        /// <summary>
        /// Starts at Nil, so no sort is active and SortCheck stays hidden until the user picks a
        /// sort from the menu.
        /// </summary>
        private SortType mCurrentSort = SortType.Nil;
        public SortType CurrentSort
        {
            get { return mCurrentSort; }
            private set
            {
                mCurrentSort = value;
                ApplyFilters();
            }
        }

        private FilterType mCurrentFilter = FilterType.Nil;
        public FilterType CurrentFilter
        {
            get { return mCurrentFilter; }
            private set
            {
                mCurrentFilter = value;
                ApplyFilters();
            }
        }

        /// <summary>
        /// Setting CurrentSort, CurrentFilter or CurrentSearch through its property re-runs
        /// ApplyFilters. Writing a backing field directly, as OnSearchPressed does, skips that, so
        /// ApplyFilters has to be called explicitly afterwards.
        /// </summary>
        private string mCurrentSearch = string.Empty;
        public string CurrentSearch
        {
            get { return mCurrentSearch; }
            private set
            {
                mCurrentSearch = value;
                ApplyFilters();
            }
        }
        
        /// <summary>
        /// Holds one entry per ItemId shown in the table. SetupShooterButtons searches it to reuse
        /// existing rows, and DeleteShooter removes rows from it.
        /// </summary>
        private readonly List<ShooterSelectEntry> mEntries = new List<ShooterSelectEntry>();


        /// <summary>
        /// The search button starts hidden and appears once the input differs from the applied
        /// search. If no shooters repo path is known yet, the batch button is relabelled and
        /// rebound to pick that repo first; OnSelectCyvavelShootersPressed rebinds it to the batch
        /// update once a path is chosen.
        /// </summary>
        private void Start()
        {
            Instance = this;

            SearchButton.gameObject.SetActive(false);

            if (string.IsNullOrEmpty(EditorTools.CyvavelShootersPath))
            {
                BatchUpdateButton.GetComponentInChildren<UILabel>().text = "Select Repo";
                EventDelegate.Set(BatchUpdateButton.onClick, OnSelectCyvavelShootersPressed);
            }

            SetupShooterButtons();
        }

        private void Update()
        {
            // When EditorTools reports the toggle, the LogManager flips between enabled and
            // disabled.
            if (EditorTools.LogManagerToggled())
            {
                Singleton<LogManager>.Instance.ManagerEnabled = !Singleton<LogManager>.Instance.ManagerEnabled;
            }
        }


        public void LoadShooter(ShooterSelectEntry selectEntry)
        {
            // Passes the chosen entry's data to the editor scene through DataStore under the key
            // "loadShooter", before the scene starts loading.
            DataStore.Add("loadShooter", selectEntry.Data);

            Singleton<LevelTransitionManager>.Instance.LoadScene("ShooterEditor");
        }

        public void DeleteShooter(ShooterSelectEntry selectEntry)
        {
            // Only the table row goes away: the entry leaves mEntries and its GameObject is
            // destroyed, and no file or index call is made. Setting repositionNow makes the
            // UITable close the gap on its next update.
            mEntries.Remove(selectEntry);
            Destroy(selectEntry._gameobject);

            EntryGrid.repositionNow = true;
        }

        public void UpdateFromSource(ShooterSelectEntry selectEntry)
        {
            ShooterData shooter = selectEntry.Data;
            // No file browser is passed in, so the coroutine spawns one only if it has to ask the
            // user for something. On success the shooter record is written back into
            // /data/shooters.json, the index that SetupShooterButtons reads to decide isNew.
            StartCoroutine(coUpdateShooterFromSource(shooter, fb: null, onDone: (success) =>
                {
                    if (success)
                    {
                        EditorTools.SaveToIndex("/data/shooters.json", shooter);
                        PopupManager.SpawnToast("Files Updated Successfully\nIndex Updated", null, null, 1.25f);
                    }
                    else
                        PopupManager.SpawnDialog(
                            "Failed to Update Files",
                            "The asset files for " + shooter.ItemId + " failed to update.",
                            new KeyValuePair<string, Callback>("OKAY", null));
                }));
        }

        public void OnBackPressed()
        {
            // Loads the splash scene with Application.LoadLevel directly, not through the
            // LevelTransitionManager that the other scene loads here use.
            Application.LoadLevel("EditorSplash");
        }

        public void OnNewPressed()
        {
            // Stores null under the same "loadShooter" key that LoadShooter fills, so the editor
            // scene receives no shooter data.
            DataStore.Add("loadShooter", null);
            
            Singleton<LevelTransitionManager>.Instance.LoadScene("ShooterEditor");
        }

        public void OnSortPressed()
        {
            // Opens a context menu anchored at the pressed button. Each option's callback sets
            // CurrentSort, and that setter re-runs ApplyFilters.
            ContextMenuPopup.Open(GetSortOptions(), UIButton.current.transform);
        }

        public void OnFilterPressed()
        {
            ContextMenuPopup.Open(GetFilterOptions(), UIButton.current.transform);
        }

        public void OnSearchUpdated()
        {
            // Compares the live input text against the applied search, so typing the applied value
            // back in hides the button again.
            SearchButton.gameObject.SetActive(UIInput.current.value != mCurrentSearch);
        }

        public void OnSearchPressed()
        {
            // Writes the field, not the property, so ApplyFilters is called explicitly after the
            // button is hidden.
            mCurrentSearch = SearchInput.value;
            SearchButton.gameObject.SetActive(false);
            ApplyFilters();
        }

        public void OnSelectCyvavelShootersPressed()
        {
            EditorTools.GetCyvavelShootersPath(
                (path) =>
                {
                    // With a non-empty path, every existing entry's update-from-source button is
                    // enabled and the batch button switches from repo selection to batch update.
                    // EventDelegate.Set replaces the previous onClick handler rather than adding a
                    // second one. An empty path changes nothing.
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Update buttons.
                        foreach (var entry in mEntries)
                        {
                            entry.UpdateFromSourceButton.isEnabled = true;
                        }

                        // Update batch button.
                        BatchUpdateButton.GetComponentInChildren<UILabel>().text = "Batch Update";
                        EventDelegate.Set(BatchUpdateButton.onClick, OnUpdateAllFromSourcePressed);
                    }
                }, true);
        }

        public void OnUpdateAllFromSourcePressed()
        {
            // Nothing runs until the user confirms: YES starts coBatchUpdateShooterData and shows
            // a toast when it calls back, and NO does nothing.
            PopupManager.SpawnConfirm(
                "Are you sure you want to update ALL shooter assets from source?  This will overwrite ALL current shooter assets in cyvavel-data.",
                new KeyValuePair<string, Callback>("YES", 
                    () => StartCoroutine(coBatchUpdateShooterData(() => PopupManager.SpawnToast("Batch Update Complete\nIndex Updated", null, null, 1.25f)))),
                new KeyValuePair<string, Callback>("NO", null));
        }


        private void SetupShooterButtons()
        {
            // Rows are keyed by ItemId: a shooter already in mEntries is reinitialized in place,
            // and any other gets a new row cloned from EntryPrefab. isNew is true when the ItemId
            // is missing from /data/shooters.json. For example, if the index holds only "a-1" and
            // /shooters/ holds "a-1" and "a-2", only "a-2" is marked new. Hiding the prefab and
            // calling ApplyFilters also happen when the data path is empty, which leaves the table
            // empty.
            EditorTools.GetCyvavelDataPath(
                (rootPath) =>
                {
                    if (!string.IsNullOrEmpty(rootPath))
                    {
                        // Reference all shooters in CyvavelDataPath.
                        List<ShooterData> masterShooters = EditorTools.LoadFromIndex<ShooterData>("/data/shooters.json");
                        List<ShooterData> shooters = EditorTools.LoadFromData<ShooterData>("/shooters/");
                        foreach (var shooter in shooters)
                        {
                            var isNew = (masterShooters.FindIndex(match => match.ItemId == shooter.ItemId) < 0);

                            // Check for existing entry.
                            var selectEntry = mEntries.Find(match => match.Data.ItemId == shooter.ItemId);
                            if (selectEntry != null)
                            {
                                selectEntry.Initialize(shooter, isNew);
                            }
                            else
                            {
                                // The clone copies the prefab's active state, and the prefab is
                                // deactivated after the first setup, so rows added by later calls
                                // need this SetActive(true) to appear.
                                selectEntry = NGUITools.AddChild(EntryGrid.gameObject, EntryPrefab.gameObject)
                                    .GetComponent<ShooterSelectEntry>();
                                selectEntry._gameobject.SetActive(true);
                                selectEntry.Initialize(shooter, isNew);

                                mEntries.Add(selectEntry);
                            }
                        }
                    }

                    // Set prefab hidden.
                    EntryPrefab.gameObject.SetActive(false);

                    // Apply filters after setup.
                    ApplyFilters();
                }
                , false);
        }

        private Dictionary<string, Callback> GetSortOptions()
        {
            // The dictionary is built fresh each time the menu opens: each key is a menu label and
            // each value is the action run when that label is picked.
            return new Dictionary<string, Callback>
            {
                { "None", () => CurrentSort = SortType.Nil },
                { SortType.ItemId.ToString(), () => CurrentSort = SortType.ItemId },
                { SortType.Name.ToString(), () => CurrentSort = SortType.Name }
            };
        }

        private Dictionary<string, Callback> GetFilterOptions()
        {
            return new Dictionary<string, Callback>
            {
                { "None", () => CurrentFilter = FilterType.Nil },
                { FilterType.Standard.ToString(), () => CurrentFilter = FilterType.Standard },
                { FilterType.Premium.ToString(), () => CurrentFilter = FilterType.Premium },
                { FilterType.Face.ToString(), () => CurrentFilter = FilterType.Face },
                { FilterType.Flag.ToString(), () => CurrentFilter = FilterType.Flag }
            };
        }

        private void ApplyFilters()
        {
            // The check sprites show whether a sort or a filter is active; a search on its own
            // lights neither. Each entry applies the current state itself, and Reposition then
            // lays out hidden or reordered rows straight away.
            SortCheck.enabled = (CurrentSort != SortType.Nil);
            FilterCheck.enabled = (CurrentFilter != FilterType.Nil);

            foreach (var entry in mEntries)
            {
                entry.ApplyFilters();
            }

            EntryGrid.Reposition();
        }
                
        /// <summary>
        /// Rebuilds &lt;ItemId&gt;.zip and &lt;ItemId&gt;_lo.zip in the data repo's shooters folder
        /// and copies the icon and portrait PNGs beside them. Any file it cannot find, it asks for
        /// through fb; it spawns that browser only when first needed and reuses it for every later
        /// prompt, so a caller can pass in its own. It reports onDone(false) when no source folder
        /// is given, a texture is still missing, or a zip write throws, and onDone(true) only after
        /// both zips are saved.
        /// </summary>
        IEnumerator coUpdateShooterFromSource(ShooterData shooter, FileBrowserComponent fb = null, Callback<bool> onDone = null)
        {
            var zip = $"{shooter.ItemId}.zip";
            var zipLo = $"{shooter.ItemId}_lo.zip";
            var icon = $"{shooter.ItemId}.png";
            var portrait = $"{shooter.ItemId}_open.png";

            // The existing HD archive is read before anything is written, because the zip saved
            // later at this same path overwrites it. Its opened and closed material JSON supply
            // the values carried into the new materials.
            var currentArchive = new ArchiveRef($"{EditorTools.CyvavelDataPath}/shooters/{zip}");
            var oldOpenJson = currentArchive.Archive.Find(match => match is JsonRef && match.Name.StartsWith("opened")) as JsonRef;
            var oldClosedJson = currentArchive.Archive.Find(match => match is JsonRef && match.Name.StartsWith("closed")) as JsonRef;

            // _SpecColor is always reset to grey. _Shininess, _IllumColor and _HeightScale are
            // copied from the old JSON, defaulting to 0.8, an empty object and 0.9 when absent.
            // Only the opened material carries the model field.
            var newOpenJson = JSONObject.obj;
            newOpenJson.AddField("_SpecColor", JSONUtils.WriteColor(Color.grey));
            newOpenJson.AddField("_Shininess", oldOpenJson.Json.Get("_Shininess", 0.8f));
            newOpenJson.AddField("_IllumColor", oldOpenJson.Json.Get("_IllumColor", JSONObject.obj));
            newOpenJson.AddField("_HeightScale", oldOpenJson.Json.Get("_HeightScale", 0.9f));
            newOpenJson.AddField("model", oldOpenJson.Json.Get("model", string.Empty));

            var newClosedJson = JSONObject.obj;
            newClosedJson.AddField("_SpecColor", JSONUtils.WriteColor(Color.grey));
            newClosedJson.AddField("_Shininess", oldClosedJson.Json.Get("_Shininess", 0.8f));
            newClosedJson.AddField("_IllumColor", oldClosedJson.Json.Get("_IllumColor", JSONObject.obj));
            newClosedJson.AddField("_HeightScale", oldClosedJson.Json.Get("_HeightScale", 0.9f));

            string sourcePath = null;
            // The folder search key is one dash-separated part of the ItemId: part 2 for flag
            // shooters and part 1 otherwise. For example, "x-abc-def" gives "abc", or "def" for a
            // flag shooter. Used as a search pattern with no wildcards, it matches folders with
            // exactly that name at any depth, and the first one whose own files include a
            // *_closed.png is taken.
            var searchKeySource = shooter.ItemId.Split('-')[shooter.IsFlag ? 2 : 1];
            Debug.Log($"Trying to automatically find SourcePath for {shooter.ItemId} in {EditorTools.CyvavelShootersPath}/shooters/ with search \"{searchKeySource}\"");
            foreach (var dir in Directory.GetDirectories($"{EditorTools.CyvavelShootersPath}/shooters/", searchKeySource, SearchOption.AllDirectories))
            {
                if (Directory.GetFiles(dir, "*_closed.png", SearchOption.TopDirectoryOnly).Length > 0)
                {
                    sourcePath = dir;
                    Debug.Log($"Source path for {shooter.ItemId} found automatically: {sourcePath}");
                    break;
                }
            }

            // If no folder qualified, the user is asked for one. An empty answer ends the update
            // with onDone(false) before any file is touched.
            if (string.IsNullOrEmpty(sourcePath))
            {
                if (fb == null)
                {
                    fb = FileBrowserComponent.SpawnBrowser($"{EditorTools.CyvavelShootersPath}/shooters/");
                }

                fb.Browser.heading = $"Select Source folder for {shooter.Name} ({shooter.ItemId})";
                yield return StartCoroutine(fb.coGetFolder($"{EditorTools.CyvavelShootersPath}/shooters/", (result) => sourcePath = result));
                if (string.IsNullOrEmpty(sourcePath))
                {
                    Debug.LogError($"Failed to update {shooter.Name} from source as no source directory was provided.");
                    if (onDone != null)
                    {
                        onDone(false);
                    }
                    yield break;
                }
            }

            // Only files directly inside sourcePath count, and each role takes the first name
            // ending with its suffix.
            var sourceFiles = new List<string>(Directory.GetFiles(sourcePath));
            Debug.Log(sourceFiles.ToString(true));
            var sourceIcon = sourceFiles.Find(match => match.EndsWith("_closed.png"));
            var sourcePortrait = sourceFiles.Find(match => match.EndsWith("_open.png"));
            var sourceModelTexture = sourceFiles.Find(match => match.EndsWith("_model_texture.jpg"));
            var sourceModelHeight = sourceFiles.Find(match => match.EndsWith("_model_height.jpg"));
            var sourceModelEmission = sourceFiles.Find(match => match.EndsWith("_model_emission.jpg"));
            // The closed-texture suffixes also end the _model_ names; for example,
            // "a_model_texture.jpg" ends with "_texture.jpg". Names containing "model" are
            // therefore excluded here.
            var sourceTexture = sourceFiles.Find(match => match.EndsWith("_texture.jpg") && !match.Contains("model"));
            var sourceHeight = sourceFiles.Find(match => match.EndsWith("_height.jpg") && !match.Contains("model"));
            var sourceEmission = sourceFiles.Find(match => match.EndsWith("_emission.jpg") && !match.Contains("model"));

            // The user is asked for a missing icon or portrait, but both are optional: if still
            // empty they only log a warning and the update goes on.
            if(string.IsNullOrEmpty(sourceIcon))
            {
                if (fb == null)
                {
                    fb = FileBrowserComponent.SpawnBrowser(sourcePath);
                }

                fb.Browser.heading = $"Select Source Icon for {shooter.Name} ({shooter.ItemId})";
                yield return StartCoroutine(fb.coGetFile(sourcePath, (result) => sourceIcon = result, ".png"));
            }

            if(string.IsNullOrEmpty(sourcePortrait))
            {
                if (fb == null)
                {
                    fb = FileBrowserComponent.SpawnBrowser(sourcePath);
                }

                fb.Browser.heading = $"Select Source Portrait for {shooter.Name} ({shooter.ItemId})";
                yield return StartCoroutine(fb.coGetFile(sourcePath, (result) => sourcePortrait = result, ".png"));
            }

            // The copies overwrite <ItemId>.png and <ItemId>_open.png in the data repo's shooters
            // folder.
            if (!string.IsNullOrEmpty(sourceIcon))
            {
                File.WriteAllBytes(EditorTools.CyvavelDataPath + "/shooters/" + icon, File.ReadAllBytes(sourceIcon));
            }
            else
            {
                Debug.LogWarning($"No Icon Source for {shooter.Name} could be found in path: {sourcePath}");
            }

            if (!string.IsNullOrEmpty(sourcePortrait))
            {
                File.WriteAllBytes(EditorTools.CyvavelDataPath + "/shooters/" + portrait, File.ReadAllBytes(sourcePortrait));
            }
            else
            {
                Debug.LogWarning($"No Portrait Source for {shooter.Name} could be found in path: {sourcePath}");
            }

            if(string.IsNullOrEmpty(sourceTexture))
            {
                if (fb == null)
                {
                    fb = FileBrowserComponent.SpawnBrowser(sourcePath);
                }

                fb.Browser.heading = $"Select Source Closed Texture for {shooter.Name} ({shooter.ItemId})";
                yield return StartCoroutine(fb.coGetFile(sourcePath, (result) => sourceTexture = result, ".jpg"));
            }

            if(string.IsNullOrEmpty(sourceHeight))
            {
                if (fb == null)
                {
                    fb = FileBrowserComponent.SpawnBrowser(sourcePath);
                }

                fb.Browser.heading = $"Select Source Closed Height for {shooter.Name} ({shooter.ItemId})";
                yield return StartCoroutine(fb.coGetFile(sourcePath, (result) => sourceHeight = result, ".jpg"));
            }

            // For flag shooters, a missing closed emission is first looked for in sourcePath with
            // its last four characters removed. The first *_texture_emission.jpg found there is
            // taken before the user is asked.
            if(string.IsNullOrEmpty(sourceEmission) && shooter.IsFlag)
            {
                Debug.Log($"Trying to automatically find Flag shooter closed emission for {shooter.ItemId} in {sourcePath.Remove(sourcePath.Length-4)}");
                var possibleEmissions = Directory.GetFiles(sourcePath.Remove(sourcePath.Length - 4), "*_texture_emission.jpg", SearchOption.TopDirectoryOnly);
                if(possibleEmissions.Length > 0)
                {
                    sourceEmission = possibleEmissions[0];
                }
            }

            if (string.IsNullOrEmpty(sourceEmission))
            {
                if (fb == null)
                {
                    fb = FileBrowserComponent.SpawnBrowser(sourcePath);
                }

                fb.Browser.heading = $"Select Source Closed Emission for {shooter.Name} ({shooter.ItemId})";
                yield return StartCoroutine(fb.coGetFile(sourcePath, (result) => sourceEmission = result, ".jpg"));
            }

            if(string.IsNullOrEmpty(sourceModelTexture))
            {
                if (fb == null)
                {
                    fb = FileBrowserComponent.SpawnBrowser(sourcePath);
                }

                fb.Browser.heading = $"Select Source Opened Texture for {shooter.Name} ({shooter.ItemId})";
                yield return StartCoroutine(fb.coGetFile(sourcePath, (result) => sourceModelTexture = result, ".jpg"));
            }

            if(string.IsNullOrEmpty(sourceModelHeight))
            {
                if (fb == null)
                {
                    fb = FileBrowserComponent.SpawnBrowser(sourcePath);
                }

                fb.Browser.heading = $"Select Source Opened Height for {shooter.Name} ({shooter.ItemId})";
                yield return StartCoroutine(fb.coGetFile(sourcePath, (result) => sourceModelHeight = result, ".jpg"));
            }

            // The opened emission uses the same fallback, matching the *_model_emission.jpg
            // pattern instead.
            if(string.IsNullOrEmpty(sourceModelEmission) && shooter.IsFlag)
            {
                Debug.Log($"Trying to automatically find Flag shooter opened emission for {shooter.ItemId} in {sourcePath.Remove(sourcePath.Length - 4)}");
                var possibleEmissions = Directory.GetFiles(sourcePath.Remove(sourcePath.Length-4), "*_model_emission.jpg", SearchOption.TopDirectoryOnly);
                if(possibleEmissions.Length > 0)
                {
                    sourceModelEmission = possibleEmissions[0];
                }
            }

            if (string.IsNullOrEmpty(sourceModelEmission))
            {
                if (fb == null)
                {
                    fb = FileBrowserComponent.SpawnBrowser(sourcePath);
                }

                fb.Browser.heading = $"Select Source Opened Emission for {shooter.Name} ({shooter.ItemId})";
                yield return StartCoroutine(fb.coGetFile(sourcePath, (result) => sourceModelEmission = result, ".jpg"));
            }

            // All six textures are required. If any is still empty after the prompts, the update
            // stops with onDone(false) before either zip is written.
            if(string.IsNullOrEmpty(sourceTexture) ||
               string.IsNullOrEmpty(sourceHeight) ||
               string.IsNullOrEmpty(sourceEmission) ||
               string.IsNullOrEmpty(sourceModelTexture) ||
               string.IsNullOrEmpty(sourceModelHeight) ||
               string.IsNullOrEmpty(sourceModelEmission))
            {
                Debug.LogError($"One or more Source model textures could not be found in path: {sourcePath}");
                if (onDone != null)
                {
                    onDone(false);
                }
                yield break;
            }

            try
            {
                // The HD zip holds the two material JSONs and the six source images unchanged,
                // under fixed entry names, so the source file names never reach the zip. If this
                // save throws, the low-res zip is not attempted.
                using(var newZip = new ZipFile())
                {
                    newZip.AddEntry("opened-mat.json", newOpenJson.ToString(true));
                    newZip.AddEntry("opened_texture.jpg", File.ReadAllBytes(sourceModelTexture));
                    newZip.AddEntry("opened_height.jpg", File.ReadAllBytes(sourceModelHeight));
                    newZip.AddEntry("opened_emission.jpg", File.ReadAllBytes(sourceModelEmission));

                    newZip.AddEntry("closed-mat.json", newClosedJson.ToString(true));
                    newZip.AddEntry("closed_texture.jpg", File.ReadAllBytes(sourceTexture));
                    newZip.AddEntry("closed_height.jpg", File.ReadAllBytes(sourceHeight));
                    newZip.AddEntry("closed_emission.jpg", File.ReadAllBytes(sourceEmission));

                    newZip.Save($"{EditorTools.CyvavelDataPath}/shooters/{zip}");
                }
            }
            catch(System.Exception ex)
            {
                Debug.LogError($"Exception while writing HD zip to {EditorTools.CyvavelDataPath}/shooters/{zip} -> ex = {ex}");
                if (onDone != null)
                {
                    onDone(false);
                }
                yield break;
            }

            try
            {
                using(var newZip = new ZipFile())
                {
                    // One texture is reused for every image: each LoadImage replaces its size and
                    // contents, so the 1024 here matters only until the first load. Opened images
                    // are downsized to 512x512 and closed ones to 256x256, then re-encoded as JPG
                    // at quality 80. An image that fails to decode is stored as its raw bytes. The
                    // HD zip is already saved when this runs, so a failure here reports false even
                    // though the HD zip has been replaced.
                    var dummyTex = new Texture2D(1024, 1024, TextureFormat.RGB24, false);

                    newZip.AddEntry("opened-mat.json", newOpenJson.ToString(true));

                    if (dummyTex.LoadImage(File.ReadAllBytes(sourceModelTexture)))
                    {
                        TextureScale.Downsize(ref dummyTex, 512, 512);
                        newZip.AddEntry("opened_texture.jpg", dummyTex.EncodeToJPG(80));
                    }
                    else
                    {
                        newZip.AddEntry("opened_texture.jpg", File.ReadAllBytes(sourceModelTexture));
                    }

                    if (dummyTex.LoadImage(File.ReadAllBytes(sourceModelHeight)))
                    {
                        TextureScale.Downsize(ref dummyTex, 512, 512);
                        newZip.AddEntry("opened_height.jpg", dummyTex.EncodeToJPG(80));
                    }
                    else
                    {
                        newZip.AddEntry("opened_height.jpg", File.ReadAllBytes(sourceModelHeight));
                    }

                    if (dummyTex.LoadImage(File.ReadAllBytes(sourceModelEmission)))
                    {
                        TextureScale.Downsize(ref dummyTex, 512, 512);
                        newZip.AddEntry("opened_emission.jpg", dummyTex.EncodeToJPG(80));
                    }
                    else
                    {
                        newZip.AddEntry("opened_emission.jpg", File.ReadAllBytes(sourceModelEmission));
                    }

                    newZip.AddEntry("closed-mat.json", newClosedJson.ToString(true));

                    if (dummyTex.LoadImage(File.ReadAllBytes(sourceTexture)))
                    {
                        TextureScale.Downsize(ref dummyTex, 256, 256);
                        newZip.AddEntry("closed_texture.jpg", dummyTex.EncodeToJPG(80));
                    }
                    else
                    {
                        newZip.AddEntry("closed_texture.jpg", File.ReadAllBytes(sourceTexture));
                    }

                    if (dummyTex.LoadImage(File.ReadAllBytes(sourceHeight)))
                    {
                        TextureScale.Downsize(ref dummyTex, 256, 256);
                        newZip.AddEntry("closed_height.jpg", dummyTex.EncodeToJPG(80));
                    }
                    else
                    {
                        newZip.AddEntry("closed_height.jpg", File.ReadAllBytes(sourceHeight));
                    }

                    if (dummyTex.LoadImage(File.ReadAllBytes(sourceEmission)))
                    {
                        TextureScale.Downsize(ref dummyTex, 256, 256);
                        newZip.AddEntry("closed_emission.jpg", dummyTex.EncodeToJPG(80));
                    }
                    else
                    {
                        newZip.AddEntry("closed_emission.jpg", File.ReadAllBytes(sourceEmission));
                    }

                    newZip.Save($"{EditorTools.CyvavelDataPath}/shooters/{zipLo}");
                }
            }
            catch(System.Exception ex)
            {
                Debug.LogError($"Exception while writing SD zip to {EditorTools.CyvavelDataPath}/shooters/{zipLo} -> ex = {ex}");
                if (onDone != null)
                {
                    onDone(false);
                }
                yield break;
            }

            Debug.Log($"Completed update of {shooter.Name} from source assets.");
            if (onDone != null)
            {
                onDone(true);
            }
        }
    }
}
