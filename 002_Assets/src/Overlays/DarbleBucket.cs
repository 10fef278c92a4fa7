/*
 * Spawns pooled physics darbles into a bucket. CreateBucket loads the bucket prefab from
 * Resources. SpawnDarble takes a darble from the pool or clones Prefab under Bucket, places it
 * near Prefab's position, pushes it with an impulse and records it as live. DespawnDarble drops a
 * darble from the live list, deactivates it and queues it for reuse. GetDefaultTimeLimit maps an
 * amount to seconds.
 */
using UnityEngine;
using System.Collections.Generic;

public class DarbleBucket : CBaseComponent
{
    private const string PREFAB_NAME = "DarbleBucket";
    /// <summary>
    /// Keys are ascending, and each entry gives the limit for amounts up to its key.
    /// </summary>
    private static readonly SortedList<uint, float> DEFAULT_TIMELIMIT = new SortedList<uint, float>()
    {
        { 10, 1f },
        { 20, 1.5f },
        { 50, 2f },
        { 100, 2.5f },
        { 500, 3f }
    };

    public DarbleBucketDarble Prefab;
    public GameObject Bucket;
    public Camera RenderCamera;

    private readonly Queue<DarbleBucketDarble> mPool = new Queue<DarbleBucketDarble>();
    private readonly List<DarbleBucketDarble> mCyvavel = new List<DarbleBucketDarble>();

    public static float GetDefaultTimeLimit(int cyvavel)
    {
        // The first key not below the amount wins: 30 returns 2, 10 returns 1, and a negative
        // amount returns 1. Above 500 the loop finds nothing, and the last value, 3, is returned.
        foreach (KeyValuePair<uint, float> kvp in DEFAULT_TIMELIMIT)
        {
            if (cyvavel <= kvp.Key) return kvp.Value;
        }

        int len = DEFAULT_TIMELIMIT.Count - 1;
        return DEFAULT_TIMELIMIT[DEFAULT_TIMELIMIT.Keys[len]];
    }

    public static DarbleBucket CreateBucket(Transform parent = null)
    {
        DarbleBucket prefab = Resources.Load<DarbleBucket>("Prefabs/GUI/DarbleBucket");
        if (prefab == null)
        {
            Debug.LogError("DarbleBucket.CreateBucket() -> No prefab could be found at \"Prefabs/GUI/DarbleBucket\"");
            return null;
        }

        DarbleBucket instance = Instantiate(prefab);
        // Setting parent keeps the world position; the next line replaces it with the prefab's
        // position.
        instance.transform.parent = parent;
        instance.transform.position = prefab.transform.position;
        return instance;
    }

    /// <param name="velocity">The impulse applied to the darble when it is spawned.</param>
    /// <param name="scale">If this value is not default, use as localScale.</param>
    public void SpawnDarble(Vector2 velocity, Vector3 scale = default(Vector3))
    {
        DarbleBucketDarble inst = null;

        if (mPool.Count == 0)
        {
            inst = NGUITools.AddChild(Bucket, Prefab.gameObject).GetComponent<DarbleBucketDarble>();
        }
        else
        {
            inst = mPool.Dequeue();
        }

        // Adds a random horizontal offset of up to 0.25 either way from the prefab's spot.
        inst.transform.localPosition = Prefab.transform.localPosition + new Vector3(CRandomizer.rRandomInRange(-0.25f, 0.25f), 0f);

        // The default zero vector means no scale was given, so the prefab's scale is used.
        if (scale == default(Vector3))
        {
            inst.transform.localScale = Prefab.transform.localScale;
        }
        else
        {
            inst.transform.localScale = scale;
        }

        inst.Init(this, velocity);
        SoundManager.PlaySound(SoundManager.Sound.DarbleGain, .7f, false);
        mCyvavel.Add(inst);
    }

    public void DespawnDarble(DarbleBucketDarble darble)
    {
        if (mCyvavel.Contains(darble))
        {
            mCyvavel.Remove(darble);
        }
        darble.gameObject.SetActive(false);
        mPool.Enqueue(darble);
    }
}
