/*
 * Loads the tip strings from the cached tips.json into the shared Tips list and hands out one at
 * random. Load replaces the list only when the file exists; otherwise the previous tips remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Random = UnityEngine.Random;

public class TipData{
	#region Static Fields and Methods

	#region Private

	private static readonly string DATA_FILE = "tips.json";
	#endregion
	#region Public

	public static readonly List<string> Tips = new List<string>();

	#endregion
	#region Static Methods

	public static void Load()
	{
		var dataPath = AssetCacheManager.GetDataCacheFile(DATA_FILE);
		if (File.Exists(dataPath)) {
			Tips.Clear();
			var json = new JSONObject(File.ReadAllText(dataPath));
			ReadListJSON(json);
			Debug.Log(dataPath + " loaded.");
			AssetCacheManager.SetState(typeof (TipData), State.Loaded);
		}
		else {
			Debug.LogError(dataPath + " is missing!");
		}
	}

	private static void ReadListJSON(JSONObject listJson)
	{
		listJson = listJson.Get("tips", new JSONObject(JSONObject.Type.ARRAY));
		foreach (var json in listJson.list) {
			Tips.Add(json.str);
		}
	}

	public static string GetTip()
	{
		// Integer Random.Range excludes its upper bound, so any index from 0 to Count - 1 can be
		// chosen. Load must have filled Tips first.
		return Tips[Random.Range(0, Tips.Count)];
	}

	#endregion

	#endregion
}
