/*
 * Describes an explosion effect as an icon and a list of timed force bursts, each with power,
 * delay, offset, direction, force mode and a prefab path. Both classes are read from JSON and
 * written back to it. Icon sprites and prefabs are loaded from Resources on demand into static
 * caches shared by all instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ExplosionData
{
    public ExplosionData(JSONObject json = null)
    {
        // A null argument yields an empty object, so every field takes its default and Bursts is
        // empty.
        if (json == null)
        {
            json = new JSONObject();
        }

        Name = json.Get("name", string.Empty);
        IconPath = json.Get("icon", string.Empty);
        Bursts = new List<ExplosionDataBurst>();
        JSONObject burstObj = json.Get("bursts", new JSONObject(JSONObject.Type.ARRAY));
        foreach (JSONObject burst in burstObj.list)
        {
            Bursts.Add(new ExplosionDataBurst(burst));
        }
    }

    public ExplosionData(string name, string icon, List<ExplosionDataBurst> bursts)
    {
        Name = name;
        IconPath = icon;
        // The given list is kept by reference, not copied.
        Bursts = bursts;
    }

    /// <summary>
    /// Keyed only by file name, so icon paths ending in the same name share one entry and whichever
    /// loads first is returned for both.
    /// </summary>
    private static readonly Dictionary<string, Sprite> ms_CachedSprites = new Dictionary<string, Sprite>();

    public string Name { get; private set; }
    public string IconPath { get; private set; }
    public List<ExplosionDataBurst> Bursts { get; private set; }

    public JSONObject ToJSON()
    {
        JSONObject json = new JSONObject();
        json.AddField("name", Name);
        json.AddField("icon", IconPath);

        JSONObject burstsList = new JSONObject();
        foreach (ExplosionDataBurst burst in Bursts)
        {
            burstsList.Add(burst.ToJSON());
        }
        json.AddField("bursts", burstsList);
        return json;
    }
    public override string ToString() { return ToJSON().ToString(false); }

	public Sprite GetIcon()
    {
        if (string.IsNullOrEmpty(IconPath))
        {
            Debug.LogError("No explosion IconPath provided.");
            return null;
        }

        // Example: "FX/Icons/boom" gives the key "boom"; a path ending in "/" gives an empty name
        // and is rejected.
        var iconName = IconPath.Substring(IconPath.LastIndexOf('/') + 1);
        if (string.IsNullOrEmpty(iconName))
        {
            Debug.LogError("IconPath was a folder, not a file! IconPath = " + IconPath);
            return null;
        }

	    // Entries that are missing or null are loaded again, so a failed Resources.Load is retried
	    // on the next call.
	    if (!ms_CachedSprites.ContainsKey(iconName) || ms_CachedSprites[iconName] == null)
	    {
	        ms_CachedSprites[iconName] = Resources.Load<Sprite>(IconPath);
	    }

        return ms_CachedSprites[iconName];
	}

	public float GetLongestDelay()
    {
        float longestDelay = 0f;
        foreach (ExplosionDataBurst burst in Bursts)
        {
            if (burst.Delay > longestDelay)
            {
                longestDelay = burst.Delay;
            }
        }
        // Largest burst delay plus one, e.g. delays 0, 0.5 and 2 give 3, and no bursts give 1;
        // negative delays never win because the start value is 0.
        return longestDelay + 1f;
    }
}

public class ExplosionDataBurst
{
    private static readonly Dictionary<string, GameObject> ms_CachedPrefabs = new Dictionary<string,GameObject>();

    public float Power { get; private set; }
    public float Delay { get; private set; }
    public Vector2 Offset { get; private set; }
    public Vector2 Direction { get; private set; }
    public ForceMode ForceMode { get; private set; }
    public string PrefabPath  { get; private set; }

    public ExplosionDataBurst (JSONObject json)
    {
        Power = json.Get("power", 10f);
        Delay = json.Get("delay", 0f);
        // A missing "offset" or "direction" object, or a missing coordinate, gives 0 for that
        // coordinate.
        Offset = new Vector2(json.Get("offset", new JSONObject()).Get("x", 0f), json.Get("offset", new JSONObject()).Get("y", 0f));
        Direction = new Vector2(json.Get("direction", new JSONObject()).Get("x", 0f), json.Get("direction", new JSONObject()).Get("y", 0f));
        // The force mode is read by name, with Impulse passed as the default.
        ForceMode = EnumExtensions.ParseEnum(json.Get("forceMode", ForceMode.Impulse.ToString()), ForceMode.Impulse);
        PrefabPath = json.Get("prefab", string.Empty);
    }

    public ExplosionDataBurst (float power, float delay, Vector2 offset, Vector2 direction, string path, ForceMode forceMode = ForceMode.Impulse)
    {
        Power = power;
        Delay = delay;
        Offset = offset;
        Direction = direction;
        ForceMode = forceMode;
        PrefabPath = path;
    }

    public JSONObject ToJSON()
    {
        JSONObject json = new JSONObject();
        json.AddField("power", Power);
        json.AddField("delay", Delay);
        json.AddField("offset", new JSONObject("{\"x\":" + Offset.x + ",\"y\":" + Offset.y + "}"));
        json.AddField("direction", new JSONObject("{\"x\":" + Direction.x + ",\"y\":" + Direction.y + "}"));
        json.AddField("forceMode", ForceMode.ToString());
		json.AddField("prefab", PrefabPath);
        return json;
    }
    public override string ToString() { return ToJSON().ToString(false); }

    public GameObject GetPrefab()
    {
        if (string.IsNullOrEmpty(PrefabPath))
        {
            Debug.LogError("No explosion PrefabPath provided.");
            return null;
        }

	    var prefabName = PrefabPath.Substring(PrefabPath.LastIndexOf('/') + 1);
        if (string.IsNullOrEmpty(prefabName))
        {
            Debug.LogError("PrefabPath was a folder, not a file! PrefabPath = " + PrefabPath);
            return null;
        }

	    // Same file-name keying and retry-on-null rule as the icon cache, in a separate dictionary
	    // for prefabs.
	    if (!ms_CachedPrefabs.ContainsKey(prefabName) || ms_CachedPrefabs[prefabName] == null)
	    {
	        ms_CachedPrefabs[prefabName] = Resources.Load<GameObject>(PrefabPath);
	    }

        return ms_CachedPrefabs[prefabName];
    }
}
