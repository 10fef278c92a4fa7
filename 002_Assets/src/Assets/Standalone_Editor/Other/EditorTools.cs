/*
 * Shared static helpers for the standalone editor. They resolve and remember two folder locations,
 * using a cached value, then PlayerPrefs, then a bounded directory search, then a folder browser.
 * Other helpers load and save item lists in JSON index files and in per-item JSON files, resolving
 * leading-slash paths against the data folder. The rest covers playfield complexity scores,
 * scene-based mode checks, placement limits, a menu-opened event and a scene-wide error check.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using StandaloneEditor;
using Random = UnityEngine.Random;

namespace StandaloneEditor
{
    public static class EditorTools
    {
        /// <summary>
        /// The root that LoadIndex, SaveToIndex and the other loaders put in front of leading-slash
        /// paths. It is set only through GetCyvavelDataPath.
        /// </summary>
        public static string CyvavelDataPath { get; private set; }
        /// <summary>
        /// ShooterSelectEntry enables its update-from-source button only when this is non-empty.
        /// </summary>
        public static string CyvavelShootersPath { get; private set; }

        /// <summary>
        /// Finds the cyvavel-data path and provides it in the result callback.
        /// </summary>
        /// <param name="pathCB">Path callback.</param>
        /// <param name="skipAuto">If set to <c>true</c> skip automatic path finding - you must set the path manually.</param>
        public static void GetCyvavelDataPath(Callback<string> pathCB, bool skipAuto = false)
        {
            // Sources are tried in order: cached value, saved preference, directory search, then a
            // prompt. The first one that holds an existing directory wins and returns early.
            if (!skipAuto) {
                if (!string.IsNullOrEmpty(CyvavelDataPath) && Directory.Exists(CyvavelDataPath)) {
                    pathCB(CyvavelDataPath);
                    return;
                } else {
                    // A stale cached value is cleared so that the later sources decide.
                    CyvavelDataPath = null;
                }

                if (PlayerPrefs.HasKey("CyvavelDataPath")) {
                    if (Directory.Exists(PlayerPrefs.GetString("CyvavelDataPath"))) {
                        CyvavelDataPath = PlayerPrefs.GetString("CyvavelDataPath");
                        pathCB(CyvavelDataPath);
                        return;
                    } else {
                        // A saved folder that no longer exists is forgotten, so it is not tried
                        // again on later calls.
                        PlayerPrefs.DeleteKey("CyvavelDataPath");
                    }
                }

                try {
                    // Only the first match is used, and it is saved so later runs skip the search.
                    List<string> folders = FindDirectoriesRecursive("/Users/", "cyvavel-data", 3, true);
                    if (folders.Count > 0) {
                        CyvavelDataPath = folders[0];
                        pathCB(CyvavelDataPath);
                        PlayerPrefs.SetString("CyvavelDataPath", CyvavelDataPath);
                        PlayerPrefs.Save();
                        return;
                    }

                } catch (Exception e) {
                    // A search failure is only logged, and control falls through to the folder
                    // prompt.
                    Debug.LogError(e.GetType() + " caught -> " + e.Message);
                }
            }
            // This point is reached after all automatic steps fail or when skipAuto is true. A
            // cancelled browser yields null, which is stored and passed to pathCB as it is.
            CoroutineSlave.Begin(coPromptForPath("/Users/", (string result) => {
                CyvavelDataPath = result;
                pathCB(CyvavelDataPath);
                PlayerPrefs.SetString("CyvavelDataPath", CyvavelDataPath);
                PlayerPrefs.Save();
            }, "Select cyvavel-data Repo"));
        }

        /// <summary>
        /// Same lookup order as GetCyvavelDataPath, but for the shooters source folder, with its
        /// own cached property and PlayerPrefs key.
        /// </summary>
        public static void GetCyvavelShootersPath(Callback<string> pathCB, bool skipAuto = false)
        {
            if (!skipAuto) {
                if (!string.IsNullOrEmpty(CyvavelShootersPath) && Directory.Exists(CyvavelShootersPath)) {
                    pathCB(CyvavelShootersPath);
                    return;
                } else {
                    CyvavelShootersPath = null;
                }

                if (PlayerPrefs.HasKey("CyvavelShootersPath")) {
                    if (Directory.Exists(PlayerPrefs.GetString("CyvavelShootersPath"))) {
                        CyvavelShootersPath = PlayerPrefs.GetString("CyvavelShootersPath");
                        pathCB(CyvavelShootersPath);
                        return;
                    } else {
                        PlayerPrefs.DeleteKey("CyvavelShootersPath");
                    }
                }

                try {
                    List<string> folders = FindDirectoriesRecursive("/Users/", "cyvavel-shooters", 3, true);
                    if (folders.Count > 0) {
                        CyvavelShootersPath = folders[0];
                        pathCB(CyvavelShootersPath);
                        PlayerPrefs.SetString("CyvavelShootersPath", CyvavelShootersPath);
                        PlayerPrefs.Save();
                        return;
                    }

                } catch (Exception e) {
                    Debug.LogError(e.GetType() + " caught -> " + e.Message);
                }
            }

            CoroutineSlave.Begin(coPromptForPath("/Users/", (string result) => {
                CyvavelShootersPath = result;
                pathCB(CyvavelShootersPath);
                PlayerPrefs.SetString("CyvavelShootersPath", CyvavelShootersPath);
                PlayerPrefs.Save();
            }, "Select cyvavel-shooters Repo"));
        }

        /// <summary>
        /// Coroutine that opens a folder browser and calls pathCB once with the chosen folder's
        /// full path, or with null. The browser rect starts at 10% of the screen and is 80% of its
        /// size, so a 1920x1080 screen gives x 192, y 108, width 1536, height 864.
        /// </summary>
        private static IEnumerator coPromptForPath(string root, Callback<string> pathCB, string heading = "Select Path")
        {
            const float minScl = 0.1f;
            const float maxScl = 0.8f;
            FileBrowserComponent fb = FileBrowserComponent.SpawnBrowser(root, new Rect(Screen.width * minScl, Screen.height * minScl, Screen.width * maxScl, Screen.height * maxScl), FileBrowser.SelectionType.Folder);
            fb.Browser.showSearch = false;
            fb.Browser.heading = heading;
            fb.Active = true;

            // Polls once per frame until the browser turns itself inactive.
            while (fb.Active) {
                yield return null;
            }

            if (fb.Browser.Output != null) {
                pathCB(fb.Browser.Output.Info.FullName);
            } else {
                pathCB(null);
            }
            // The browser is destroyed only after the callback has run.
            UnityEngine.Object.Destroy(fb._gameobject);
        }

        /// <summary>
        /// Depth-limited search for directories whose names match the search pattern. Each call
        /// checks root's direct children and then recurses with steps - 1. A call with steps 0
        /// checks its children but does not go deeper. So with steps 3 from "/Users/", a match is
        /// found as deep as /Users/a/b/c/cyvavel-data. Recursive calls always pass singleResult
        /// true, so they stop at the first match in their subtree.
        /// </summary>
        private static List<string> FindDirectoriesRecursive(string root, string search, int steps = 3, bool singleResult = true)
        {

            List<string> list = new List<string>();
            
            if (!Directory.Exists(root)) {
                return list;
            }

            // This call is outside the try, so errors here reach the caller, which catches them in
            // the path getters.
            list.AddRange(Directory.GetDirectories(root, search));

            // In single-result mode, a direct match means there is no need to descend.
            if (!singleResult || list.Count == 0) {
                try {
                    if (steps > 0) {
                        string[] dirs = Directory.GetDirectories(root, "*");
                        for (int i = 0; i < dirs.Length; i++) {
                            list.AddRange(FindDirectoriesRecursive(dirs[i], search, steps - 1, true));
                            if (singleResult && list.Count > 0) {
                                break;
                            }
                        }
                    }
                } catch (Exception e) {
                    // An unreadable subdirectory ends the scan of this level, and the matches
                    // gathered so far are still returned.
                    Debug.LogWarning(e.GetType() + " caught in GetDirectoriesRecursive()");
                }
            }
            return list;
        }


        /// <summary>
        /// Path rule shared by the loaders: paths starting with "/Users/" are used as they are;
        /// other paths starting with / or \ are appended to CyvavelDataPath; anything else is left
        /// unchanged. For example, "/data/shooters.json" becomes CyvavelDataPath +
        /// "/data/shooters.json".
        /// </summary>
        public static JSONObject LoadIndex(string path)
        {
            if (!path.StartsWith("/Users/")) {
                if (path.StartsWith("/") || path.StartsWith("\\")) {
                    path = CyvavelDataPath + path;
                }
            }

            if (!File.Exists(path)) {
                Debug.LogError("No file existed at path: " + path);
                return null;
            }

            JSONObject json = new JSONObject(File.ReadAllText(path));
            if (json == null || json.IsNull) {
                return null;
            }

            // Index files wrap their array in an object with a single field, so the first field's
            // value is returned. For example, {"shooters":[...]} gives the array.
            if (json.IsObject) {
                json = json[json.keys[0]];
            }

            return json;
        }

        /// <summary>
        /// Returns null when the index is missing, null or not an array. Otherwise it builds one
        /// item per array element, in file order, each through its own Initialize.
        /// </summary>
        public static List<T> LoadFromIndex<T>(string path) where T : ItemData, new()
        {
            JSONObject json = LoadIndex(path);
            if (json == null || json.IsNull) {
                Debug.LogError("Cannot load objects from null index: " + path + "\n" + json);
                return null;
            }
            
            if (!json.IsArray) {
                Debug.LogError("Cannot load objects from non-array index: " + path + "\n" + json);
                return null;
            }

            List<T> result = new List<T>(json.list.Count);

            foreach (JSONObject entry in json.list) {
                T newobj = new T();
                newobj.Initialize(entry);
                result.Add(newobj);
            }
            return result;
        }

        /// <summary>
        /// Rewrites the whole index with entry added or replaced by ItemId. The file must exist, or
        /// already be absent, as a wrapped array.
        /// </summary>
        public static void SaveToIndex<T>(string path, T entry) where T : ItemData, new()
        {
            if (!path.StartsWith("/Users/")) {
                if (path.StartsWith("/") || path.StartsWith("\\")) {
                    path = CyvavelDataPath + path;
                }
            }

            // A missing or invalid index is treated as empty, so the first save creates the file.
            List<T> list = LoadFromIndex<T>(path);
            if (list == null) {
                list = new List<T>(0);
            }

            bool found = false;
            JSONObject json = JSONObject.arr;
            foreach (T obj in list) {
                if (obj.ItemId == entry.ItemId) {
                    // A replaced entry takes the old VersionId + 1 and keeps its position in the
                    // array. A new entry is appended with its own VersionId unchanged.
                    entry.VersionId = obj.VersionId + 1;
                    json.Add(entry.ToJSON());
                    found = true;
                } else {
                    json.Add(obj.ToJSON());
                }
            }
            if (!found) {
                json.Add(entry.ToJSON());
            }


            // The wrapper key is the file name without its extension. For example,
            // ".../data/shooters.json" gives "/shooters.json", then "/shooters", then "shooters".
            string key = path.Substring(path.LastIndexOf('/')).Split('.')[0].TrimStart('/', '\\').TrimEnd('/', '\\');
            JSONObject indexed = JSONObject.obj;
            indexed.AddField(key, json);

            File.WriteAllText(path, indexed.ToString(true));
        }

        /// <summary>
        /// Rewrites the index without any element whose ItemId matches entry. If the index is
        /// missing, a file holding an empty array under the file-name key is written.
        /// </summary>
        public static void RemoveFromIndex<T>(string path, T entry) where T : ItemData, new()
        {
            if (!path.StartsWith("/Users/")) {
                if (path.StartsWith("/") || path.StartsWith("\\")) {
                    path = CyvavelDataPath + path;
                }
            }

            List<T> list = LoadFromIndex<T>(path);
            if (list == null) {
                list = new List<T>(0);
            }
            
            JSONObject json = JSONObject.arr;
            foreach (T obj in list) {
                if (obj.ItemId != entry.ItemId) {
                    json.Add(obj.ToJSON());
                }
            }
            string key = path.Substring(path.LastIndexOf('/')).Split('.')[0].TrimStart('/', '\\').TrimEnd('/', '\\');
            JSONObject indexed = JSONObject.obj;
            indexed.AddField(key, json);
            
            File.WriteAllText(path, indexed.ToString(true));
        }

        /// <summary>
        /// Loads one item from each *.json file directly inside the folder, in the order
        /// Directory.GetFiles returns them. Returns null if the folder is missing.
        /// </summary>
        public static List<T> LoadFromData<T>(string path) where T : ItemData, new()
        {
            if (!path.StartsWith("/Users/")) {
                if (path.StartsWith("/") || path.StartsWith("\\")) {
                    path = CyvavelDataPath + path;
                }
            }

            if (!Directory.Exists(path)) {
                Debug.LogError("No directory existed at path: " + path);
                return null;
            }
            
            string[] files = Directory.GetFiles(path, "*.json");
            Debug.Log(files.Length + " json files found in " + path);

            List<T> result = new List<T>(files.Length);

            for (int i = 0; i < files.Length; i++) {
                T obj = new T();
                obj.Initialize(new JSONObject(File.ReadAllText(files[i])));
                result.Add(obj);
            }
            return result;
        }

        /// <summary>
        /// Loads one item from a single JSON file, using the same path rule. Returns null for a
        /// missing or null-valued file.
        /// </summary>
        public static T LoadSingleFromData<T>(string path) where T : ItemData, new()
        {
            if (!path.StartsWith("/Users/")) {
                if (path.StartsWith("/") || path.StartsWith("\\")) {
                    path = CyvavelDataPath + path;
                }
            }



            if (!File.Exists(path)) {
                Debug.LogError("No file existed at path: " + path);
                return null;
            }
            
            JSONObject json = new JSONObject(File.ReadAllText(path));
            if (json == null || json.IsNull) {
                Debug.LogError("File at path was invalid: " + path);
                return null;
            }

            T obj = new T();
            obj.Initialize(json);
            return obj;
        }

        /// <summary>
        /// Same as the generic overload but returns the raw JSON without building an item.
        /// </summary>
        public static JSONObject LoadSingleFromData(string path)
        {
            if (!path.StartsWith("/Users/")) {
                if (path.StartsWith("/") || path.StartsWith("\\")) {
                    path = CyvavelDataPath + path;
                }
            }
            
            
            
            if (!File.Exists(path)) {
                Debug.LogError("No file existed at path: " + path);
                return null;
            }
            
            JSONObject json = new JSONObject(File.ReadAllText(path));
            if (json == null || json.IsNull) {
                Debug.LogError("File at path was invalid: " + path);
                return null;
            }

            return json;
        }


        /// <summary>
        /// Sums count times weight for each placed prefab group. The weight is the "complexity" of
        /// the matching "prefab" row in the editor's resource tables. For example, 4 placements of
        /// a prefab with weight 1.5 add 6. Names not in the table add nothing, and a null json
        /// scores 0.
        /// </summary>
        public static float GetPlayfieldComplexity(JSONObject json)
        {
            float complexity = 0;
            if (json == null) {
                return complexity;
            }

            // The weight tables are read from Resources again on every call.
            JSONObject cyvavelData = new JSONObject(Resources.Load<TextAsset>("Standalone Editor/LevelCyvavel").text);
            JSONObject obstaclesData = new JSONObject(Resources.Load<TextAsset>("Standalone Editor/LevelObstacles").text);

            JSONObject cyvavel = json.Get("darble", JSONObject.arr);
            foreach (string entryName in cyvavel.keys) {
                JSONObject data = cyvavelData.list.Find(test => test.Get("prefab", "") == entryName);
                if (data != null) {
                    float data_complexity = data.Get("complexity", 0);
                    complexity += cyvavel[entryName].list.Count * data_complexity;
                }
            }

            JSONObject obstacles = json.Get("obstacle", JSONObject.arr);
            foreach (string entryName in obstacles.keys) {
                JSONObject data = obstaclesData.list.Find(test => test.Get("prefab", "") == entryName);
                if (data != null) {
                    float data_complexity = data.Get("complexity", 0);
                    complexity += obstacles[entryName].list.Count * data_complexity;
                }
            }

            return complexity;
        }


        /// <summary>
        /// Same scoring as the playfield version, using the pachinko obstacle and score-zone tables
        /// and the "obstacle" and "scoreZone" groups.
        /// </summary>
        public static float GetPachinkoComplexity(JSONObject json)
        {
            float complexity = 0;
            if (json == null) {
                return complexity;
            }

            JSONObject obstaclesData = new JSONObject(Resources.Load<TextAsset>("Standalone Editor/PachinkoObstacles").text);
            JSONObject scoreData = new JSONObject(Resources.Load<TextAsset>("Standalone Editor/PachinkoScoreZones").text);

            JSONObject obstacles = json.Get("obstacle", JSONObject.arr);
            foreach (string entryName in obstacles.keys) {
                JSONObject data = obstaclesData.list.Find(test => test.Get("prefab", "") == entryName);
                if (data != null) {
                    float data_complexity = data.Get("complexity", 0);
                    complexity += obstacles[entryName].list.Count * data_complexity;
                }
            }

            JSONObject zones = json.Get("scoreZone", JSONObject.arr);
            foreach (string entryName in zones.keys) {
                JSONObject data = scoreData.list.Find(test => test.Get("prefab", "") == entryName);
                if (data != null) {
                    float data_complexity = data.Get("complexity", 0);
                    complexity += zones[entryName].list.Count * data_complexity;
                }
            }
            
            return complexity;
        }







        /// <summary>
        /// True only when the loaded scene is one of the listed editor scenes. The mode checks
        /// below all build on this.
        /// </summary>
        public static bool IsInEditor()
        {
            string[] editorLevels = new string[] { "EditorSplash", "SoloSelect", "MultiSelect", "PachinkoSelect", "SoloEditor", "MultiEditor", "PlayfieldPlaytest", "PachinkoEditor", "PachinkoPlaytest", "ShooterSelect", "ShooterEditor", "ZoneEditor"};
            return editorLevels.Contains(Application.loadedLevelName);
        }
        
        public static bool IsShooterEditor
        {
            get {
                return IsInEditor() && (Application.loadedLevelName == "ShooterSelect" || Application.loadedLevelName == "ShooterEditor");
            }
        }

        public static bool IsPlayfieldEditor
        {
            get {
                return IsInEditor() && (Application.loadedLevelName == "SoloEditor" || Application.loadedLevelName == "MultiEditor");
            }
        }

        public static Type PlayfieldEditorType { get; set; }

        public static bool IsMultifieldEditor
        {
            get {
                // Apart from the multi scenes, this is also true in any editor scene while
                // PlayfieldEditorType is MultifieldData.
                return IsInEditor() && (Application.loadedLevelName == "MultiEditor" || Application.loadedLevelName == "MultiSelect" || PlayfieldEditorType == typeof(MultifieldData));
            }
        }

        public static bool IsPachinkoEditor
        {
            get {
                return IsInEditor() && (Application.loadedLevelName == "PachinkoSelect" || Application.loadedLevelName == "PachinkoEditor" || Application.loadedLevelName == "PachinkoPlaytest");
            }
        }

        public static bool IsZoneEditor
        {
            get {
                return IsInEditor() && Application.loadedLevelName == "ZoneEditor";
            }
        }

        /// <summary>
        /// Placement limits per editor mode. In playfield editors only ObstaclesMenu gets the wider
        /// (2.45, 1, 4.52), and every other case gets (2.2, 1, 4.25). Pachinko uses (3, 5, 1), and
        /// any other scene returns zero.
        /// </summary>
        public static Vector3 MaxPos(EditorMenuBase type = null)
        {
            if (IsPlayfieldEditor) {
                if (type == null) {
                    return new Vector3(2.2f, 1, 4.25f);
                } else if (type is ObstaclesMenu) {
                    return new Vector3(2.45f, 1, 4.52f);
                } else if (type is CyvavelMenu) {
                    return new Vector3(2.2f, 1, 4.25f);
                } else {
                    return new Vector3(2.2f, 1, 4.25f);
                }
            } else if (IsPachinkoEditor) {
                return new Vector3(3, 5, 1);
            } else {
                return Vector3.zero;
            }
        }

        /// <summary>
        /// The null check covers the case with no subscribers. A null type, as Unselectable sends,
        /// signals a deselect with no menu.
        /// </summary>
        public static void TriggerMenuOpened(Type type)
        {
            if (menuOpenedEvent != null) {
                menuOpenedEvent(type);
            }
        }
        public delegate void MenuOpened(Type type);
        public static event MenuOpened menuOpenedEvent;









        public const float MIN_SCL = 0.1f;
        public const float MAX_SCL = 10.0f;

        /// <summary>
        /// True only on the frame L is pressed while left Alt, Command or Control is held.
        /// </summary>
        public static bool LogManagerToggled()
        {
            return Input.GetKeyDown(KeyCode.L) && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.LeftControl));
        }

        /// <summary>
        /// Stops at the first problem: menu errors are checked before overlaps between Selectables.
        /// The callee fills error when it reports a problem, and error is null only when no problem
        /// is found.
        /// </summary>
        public static bool CheckHasErrors(out string error)
        {
            foreach (EditorMenuBase menu in UnityEngine.Object.FindObjectsOfType<EditorMenuBase>()) {
                if (menu.HasError(out error)) {
                    return true;
                }
            }

            foreach (Selectable selectable in UnityEngine.Object.FindObjectsOfType<Selectable>()) {
                if (selectable.InvalidOverlaps(out error)) {
                    return true;
                }
            }

            error = null;
            return false;
        }
    }
}
