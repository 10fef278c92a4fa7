/*
 * Builds a playfield scene from level JSON and, for the full import, wraps it in side colliders.
 * Both entry points instantiate the PlayfieldRoot prefab and fill its PlayfieldData through a ref
 * overload. The full import also passes loaded data, UI anchors, spawns and objects to the
 * standalone editor menus when they exist. The preview import instead strips physics and gameplay
 * components so the layout is only shown. Each JSON section is handled on its own and skipped when
 * absent, leaving whatever that section built before in place, and GenerateBoundsColliders runs
 * last, scanning the four edges of a fixed rectangle with rays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class Importer
{
    /// <summary>
    /// Creates a fresh PlayfieldRoot instance and fills it in place through the ref overload,
    /// returning the PlayfieldData that GetComponent fetched from the new root.
    /// </summary>
    public static PlayfieldData ImportPlayfield(JSONObject json, bool generateBounds = true)
    {
        var obj = (GameObject)Object.Instantiate(Resources.Load("Prefabs/Playfield/PlayfieldRoot"));
        var data = obj.GetComponent<PlayfieldData>();

        ImportPlayfield(json, ref data, generateBounds);

        return data;
    }

    /// <summary>
    /// Same setup as ImportPlayfield, but fills the new root through the preview path, which builds
    /// only the floor, obstacles and darbles and generates no bounds.
    /// </summary>
    public static PlayfieldData ImportPlayfieldPreview(JSONObject json)
    {
        var obj = (GameObject)Object.Instantiate(Resources.Load("Prefabs/Playfield/PlayfieldRoot"));
        var data = obj.GetComponent<PlayfieldData>();

        ImportPlayfieldPreview(json, ref data);

        return data;
    }

    /// <summary>
    /// Refills an existing PlayfieldData, so it can run again on the same root. The floor is always
    /// replaced, UI anchors are created, moved or destroyed to match the ui section, and obstacle
    /// and darble sets are rebuilt only when their section is present. The start time only feeds
    /// the duration log at the end.
    /// </summary>
    public static void ImportPlayfield(JSONObject json, ref PlayfieldData data, bool generateBounds = true)
    {
        System.DateTime start = System.DateTime.UtcNow;

        // A missing key yields JSONObject.nullJO, so each section below tests IsNull rather than
        // indexing an absent key.
        JSONObject levelDataJSON = json.Get("data", JSONObject.nullJO);
        if (!levelDataJSON.IsNull)
        {
            // A new MultifieldData replaces earlier level data on each import, and the root
            // GameObject is then renamed to its ItemId.
            data.Data = new MultifieldData();
            (data.Data as MultifieldData).Initialize(levelDataJSON);
            if (StandaloneEditor.LevelDataMenu.Instance != null)
                StandaloneEditor.LevelDataMenu.Instance.ImporterSetData(data.Data as MultifieldData);
            data.name = data.Data.ItemId;
        }

        GameObject floorPrefab = Resources.Load<GameObject>("Prefabs/Playfield/Floors/Default");
        if (floorPrefab == null)
        {
            Debug.LogError("Importer.ImportPlayfield() --> Error loading Floor prefab from Prefabs/Playfield/Floors/Default!");
        }
        else
        {
            // The old floor is destroyed before a new one is made so repeated imports do not stack
            // floors. Destroy is deferred to the end of the frame, so the old floor briefly exists
            // next to the new one.
            if (data.Floor != null)
                Object.Destroy(data.Floor);
            data.Floor = (GameObject)Object.Instantiate(floorPrefab);
            data.Floor.name = floorPrefab.name;
            data.Floor.transform.parent = data.FloorRoot;
            // Only in the standalone editor does the floor get the Unselectable component.
            if (StandaloneEditor.EditorTools.IsInEditor())
                data.Floor.AddComponent<StandaloneEditor.Unselectable>();
        }

        JSONObject uiJSON = json.Get("ui", JSONObject.nullJO);
        if (!uiJSON.IsNull)
        {
            // Each UI anchor follows one rule: if its key is present, reuse the existing object or
            // create it from the prefab, then move it to the stored local position; if the key is
            // absent, destroy any existing one. The timer text is reset to 0:00 on every import.
            if (uiJSON.HasField("soloTimer"))
            {
                if (data.SoloTimer == null)
                {
                    var prefab = Resources.Load<GameObject>("Prefabs/PlayField/UI/TextMesh");
                    data.SoloTimer = (GameObject)Object.Instantiate(prefab);
                    data.SoloTimer.transform.parent = data.SoloUI;
                }
                data.SoloTimer.transform.localPosition = JSONUtils.ReadVector3(uiJSON["soloTimer"]);
                data.SoloTimer.GetComponent<TextMesh>().text = "0:00";
                data.SoloTimer.name = "SoloTimer";
                if (StandaloneEditor.UIMenu.Instance != null)
                    StandaloneEditor.UIMenu.Instance.ImporterSetSolo(data.SoloTimer);
            }
            else if (data.SoloTimer != null)
                Object.Destroy(data.SoloTimer);

            if (uiJSON.HasField("multiPlayer1"))
            {
                if (data.MultiPlayer1 == null)
                {
                    var prefab = Resources.Load<PlayfieldPortraitUI>("Prefabs/PlayField/UI/NamePlate");
                    data.MultiPlayer1 = (PlayfieldPortraitUI)Object.Instantiate(prefab);
                    data.MultiPlayer1.transform.parent = data.MultiUI;
                }
                data.MultiPlayer1.transform.localPosition = JSONUtils.ReadVector3(uiJSON["multiPlayer1"]);
                data.MultiPlayer1.name = "MultiPlayer1";
                // The nameplate position doubles as the spawn point. The spawn section runs later
                // and overwrites SpawnPoint1 when it has spawn1, so an explicit spawn wins.
                data.SpawnPoint1 = JSONUtils.ReadVector3(uiJSON["multiPlayer1"]);
                if (StandaloneEditor.UIMenu.Instance != null)
                    StandaloneEditor.UIMenu.Instance.ImporterSetMulti1(data.MultiPlayer1._gameobject);
            }
            else if (data.MultiPlayer1 != null)
                Object.Destroy(data.MultiPlayer1.gameObject);

            if (uiJSON.HasField("multiPlayer2"))
            {
                if (data.MultiPlayer2 == null)
                {
                    var prefab = Resources.Load<PlayfieldPortraitUI>("Prefabs/PlayField/UI/NamePlate");
                    data.MultiPlayer2 = (PlayfieldPortraitUI)Object.Instantiate(prefab);
                    data.MultiPlayer2.transform.parent = data.MultiUI;
                }
                data.MultiPlayer2.transform.localPosition = JSONUtils.ReadVector3(uiJSON["multiPlayer2"]);
                data.MultiPlayer2.name = "MultiPlayer2";
                // Same rule as SpawnPoint1: a later spawn2 entry overrides this value.
                data.SpawnPoint2 = JSONUtils.ReadVector3(uiJSON["multiPlayer2"]);
                if (StandaloneEditor.UIMenu.Instance != null)
                    StandaloneEditor.UIMenu.Instance.ImporterSetMulti2(data.MultiPlayer2._gameobject);
            }
            else if (data.MultiPlayer2 != null)
                Object.Destroy(data.MultiPlayer2.gameObject);
        }

        // Spawn points change only for keys present, so a missing spawn1 keeps whatever the ui
        // section or an earlier import set.
        JSONObject spawnJSON = json.Get("spawn", JSONObject.nullJO);
        if (!spawnJSON.IsNull)
        {
            if (spawnJSON.HasField("spawn1"))
            {
                data.SpawnPoint1 = JSONUtils.ReadVector3(spawnJSON["spawn1"]);
                if (StandaloneEditor.SpawnMenu.Instance != null)
                    StandaloneEditor.SpawnMenu.Instance.ImporterSetSpawn1(data.SpawnPoint1);
            }

            if (spawnJSON.HasField("spawn2"))
            {
                data.SpawnPoint2 = JSONUtils.ReadVector3(spawnJSON["spawn2"]);
                if (StandaloneEditor.SpawnMenu.Instance != null)
                    StandaloneEditor.SpawnMenu.Instance.ImporterSetSpawn2(data.SpawnPoint2);
            }
        }

        // If the obstacle key is absent, the current obstacles stay untouched. If it is present,
        // even as an empty object, every existing obstacle is destroyed and the dictionary emptied
        // before rebuilding.
        JSONObject oListJSON = json.Get("obstacle", JSONObject.nullJO);
        if (!oListJSON.IsNull)
        {
            foreach (List<GameObject> list in data.Obstacles.Values)
            {
                foreach (GameObject go in list)
                    Object.Destroy(go);
                list.Clear();
            }
            data.Obstacles.Clear();

            foreach (string key in oListJSON.keys)
            {
                // Each JSON key is a resource path below Prefabs/Playfield/Obstacles. A key whose
                // prefab fails to load is logged together with the whole section, its instances
                // are skipped, and the other keys still import.
                var obstacle = Resources.Load<GameObject>("Prefabs/Playfield/Obstacles/" + key);
                if (obstacle == null)
                {
                    Debug.LogError("Importer.ImportPlayfield() --> Error loading Obstacle prefab from " + key + "!\n" + oListJSON);
                    continue;
                }

                JSONObject cachedJSON = null;
                // Per-prefab editor settings, read once per key and used below to override each
                // instance's height.
                if (StandaloneEditor.EditorTools.IsPlayfieldEditor)
                    cachedJSON = StandaloneEditor.ObstaclesMenu.Instance.GetJSON(key);

                // Instances are grouped by the loaded prefab's name, not by the JSON key. A key
                // with a folder part such as Walls/Big lands under Big, and two keys resolving to
                // prefabs of the same name share one list.
                if (!data.Obstacles.ContainsKey(obstacle.name))
                    data.Obstacles.Add(obstacle.name, new List<GameObject>());
                foreach (JSONObject obj in oListJSON[key].list)
                {
                    var go = (GameObject)Object.Instantiate(obstacle);
                    go.name = obstacle.name;
                    go.transform.parent = data.ObstacleRoot;
                    // pos is read for every entry without a HasField check. rot (Euler degrees)
                    // and sca are optional, and when absent the prefab's own rotation and scale
                    // stay.
                    go.transform.localPosition = JSONUtils.ReadVector3(obj["pos"]);
                    
                    if (obj.HasField("rot"))
                        go.transform.localRotation = Quaternion.Euler(JSONUtils.ReadVector3(obj["rot"]));
                    if (obj.HasField("sca"))
                        go.transform.localScale = JSONUtils.ReadVector3(obj["sca"]);
                    
                    data.Obstacles[obstacle.name].Add(go);
                    if (StandaloneEditor.EditorTools.IsPlayfieldEditor)
                    {
                        // With cached settings, the Y coordinate is replaced by forceHeight when
                        // that field exists, with the loaded Y as the fallback; X and Z are kept.
                        if (cachedJSON != null)
                        {
                            var pos = go.transform.localPosition;
                            pos.y = cachedJSON.Get("forceHeight", pos.y);
                            go.transform.localPosition = pos;
                        }

                        StandaloneEditor.ObstaclesMenu.Instance.ImporterAddObstacle(go);
                    }
                }
            }
        }

        // Darbles follow the obstacle rules: an absent section keeps the current set, a present
        // one rebuilds it, and groups are keyed by prefab name. They store only a position, under
        // DarbleRoot.
        JSONObject dListJSON = json.Get("darble", JSONObject.nullJO);
        if (!dListJSON.IsNull)
        {
            foreach (List<GameObject> list in data.Cyvavel.Values)
            {
                foreach (GameObject go in list)
                    Object.Destroy(go);
                list.Clear();
            }
            data.Cyvavel.Clear();

            foreach (string key in dListJSON.keys)
            {
                var darble = Resources.Load<GameObject>("Prefabs/Playfield/Cyvavel/" + key);
                if (darble == null)
                {
                    Debug.LogError("Importer.ImportPlayfield() --> Error loading Darble prefab from " + key + "!\n" + dListJSON);
                    continue;
                }
                if (!data.Cyvavel.ContainsKey(darble.name))
                    data.Cyvavel.Add(darble.name, new List<GameObject>());
                foreach (JSONObject obj in dListJSON[key].list)
                {
                    var go = (GameObject)Object.Instantiate(darble);
                    go.name = darble.name;
                    go.transform.parent = data.DarbleRoot;
                    go.transform.localPosition = JSONUtils.ReadVector3(obj["pos"]);
                    data.Cyvavel[darble.name].Add(go);

                    if (StandaloneEditor.CyvavelMenu.Instance != null)
                        StandaloneEditor.CyvavelMenu.Instance.ImporterAddDarble(go);
                }
            }
        }

        // Runs after obstacles are placed, since the bounds scan casts rays through TryGetHitPoint
        // into the playfield just built.
        if (generateBounds)
            GenerateBoundsColliders(data);

        DateTime end = System.DateTime.UtcNow;
        double span = (end - start).TotalSeconds;
        Debug.Log("Importer.ImportPlayfield() -> Took " + span + "s to import playfield.");
    }

    /// <summary>
    /// Preview variant with no level data, UI, spawns, editor hooks or bounds. Floor, obstacles and
    /// darbles follow the same absent-keeps, present-rebuilds rule as the full import.
    /// </summary>
    public static void ImportPlayfieldPreview(JSONObject json, ref PlayfieldData data)
    {
        System.DateTime start = System.DateTime.UtcNow;

        GameObject floorPrefab = Resources.Load<GameObject>("Prefabs/Playfield/Floors/Default");
        if (floorPrefab == null)
        {
            Debug.LogError("Importer.ImportPlayfield() --> Error loading Floor prefab from Prefabs/Playfield/Floors/Default!");
        }
        else
        {
            if (data.Floor != null)
                Object.Destroy(data.Floor);
            data.Floor = (GameObject)Object.Instantiate(floorPrefab);
            data.Floor.name = floorPrefab.name;
            data.Floor.transform.parent = data.FloorRoot;
        }

        JSONObject oListJSON = json.Get("obstacle", JSONObject.nullJO);
        if (!oListJSON.IsNull)
        {
            // These component types are stripped from each preview obstacle instance, so it
            // carries no colliders, rigid bodies or these behaviour scripts.
            var remove = new Type[] { typeof(Collider), typeof(Rigidbody), typeof(JetBumper), typeof(MovingWall), typeof(Warp) };
            foreach (List<GameObject> list in data.Obstacles.Values)
            {
                foreach (GameObject go in list)
                    Object.Destroy(go);
                list.Clear();
            }
            data.Obstacles.Clear();

            foreach (string key in oListJSON.keys)
            {
                var obstacle = Resources.Load<GameObject>("Prefabs/Playfield/Obstacles/" + key);
                if (obstacle == null)
                {
                    Debug.LogError("Importer.ImportPlayfield() --> Error loading Obstacle prefab from " + key + "!\n" + oListJSON);
                    continue;
                }
                
                if (!data.Obstacles.ContainsKey(obstacle.name))
                    data.Obstacles.Add(obstacle.name, new List<GameObject>());
                foreach (JSONObject obj in oListJSON[key].list)
                {
                    var go = (GameObject)Object.Instantiate(obstacle);
                    // GetComponent returns a single component, so at most one of each listed type
                    // is removed per instance. Destroy also takes effect at frame end, so the
                    // components stay attached until then.
                    foreach (var type in remove)
                        if (go.GetComponent(type) != null)
                            Object.Destroy(go.GetComponent(type));
                    go.name = obstacle.name;
                    go.transform.parent = data.ObstacleRoot;
                    go.transform.localPosition = JSONUtils.ReadVector3(obj["pos"]);
                    if (obj.HasField("rot"))
                        go.transform.localRotation = Quaternion.Euler(JSONUtils.ReadVector3(obj["rot"]));
                    if (obj.HasField("sca"))
                        go.transform.localScale = JSONUtils.ReadVector3(obj["sca"]);
                    data.Obstacles[obstacle.name].Add(go);
                }
            }
        }

        JSONObject dListJSON = json.Get("darble", JSONObject.nullJO);
        if (!dListJSON.IsNull)
        {
            // Longer strip list for darbles, covering their physics, behaviour, network, sound and
            // weight components, with the same one-per-type removal as for obstacles.
            var remove = new Type[] { typeof(Collider), typeof(Rigidbody), typeof(Darble), typeof(SuperDarble), typeof(KatamariDarble),
                                      typeof(ChargeDarble), typeof(SpeedLimit), typeof(SerializablePrefab), typeof(NetworkRigidbody),
                                      typeof(CollisionSound), typeof(BoundsCheck), typeof(DarbleWeightValue) };
            foreach (List<GameObject> list in data.Cyvavel.Values)
            {
                foreach (GameObject go in list)
                    Object.Destroy(go);
                list.Clear();
            }
            data.Cyvavel.Clear();

            foreach (string key in dListJSON.keys)
            {
                var darble = Resources.Load<GameObject>("Prefabs/Playfield/Cyvavel/" + key);
                if (darble == null)
                {
                    Debug.LogError("Importer.ImportPlayfield() --> Error loading Darble prefab from " + key + "!\n" + dListJSON);
                    continue;
                }
                if (!data.Cyvavel.ContainsKey(darble.name))
                    data.Cyvavel.Add(darble.name, new List<GameObject>());
                foreach (JSONObject obj in dListJSON[key].list)
                {
                    var go = (GameObject)Object.Instantiate(darble);
                    foreach (var type in remove)
                        if (go.GetComponent(type) != null)
                            Object.Destroy(go.GetComponent(type));
                    go.name = darble.name;
                    go.transform.parent = data.DarbleRoot;
                    go.transform.localPosition = JSONUtils.ReadVector3(obj["pos"]);
                    data.Cyvavel[darble.name].Add(go);
                }
            }
        }

        DateTime end = System.DateTime.UtcNow;
        double span = (end - start).TotalSeconds;
        Debug.Log("Importer.ImportPlayfieldPreview() -> Took " + span + "s to import playfield preview.");
    }

    /// <summary>
    /// Lines each side of a fixed rectangle (x about ±2.47, z ±4.54) with box colliders over the
    /// stretches the ray scan finds, one child of data.Bounds per side. Each call adds four new
    /// children and removes none made earlier.
    /// </summary>
    public static void GenerateBoundsColliders(PlayfieldData data)
    {
        // Debug visualiser that only draws, for five seconds each: the scan origin (yellow),
        // forward hit (green), backward hit (blue) and connecting lines.
        Callback<Vector3, Vector3, Vector3> dd = delegate(Vector3 start, Vector3 hit, Vector3 backHit)
        {
            Debug.DrawRay(start, Vector3.up * 2f, Color.yellow, 5f);
            Debug.DrawRay(hit, Vector3.up * 4f, Color.green, 5f);
            Debug.DrawRay(backHit, Vector3.up * 5f, Color.blue, 5f);
            Debug.DrawLine(backHit + Vector3.up * 1f, hit + Vector3.up * 1f, Color.red, 5f);
            Debug.DrawLine(start + Vector3.up * 2f, hit + Vector3.up * 4f, Color.white, 5f);
            Debug.DrawLine(hit + Vector3.up * 4f, backHit + Vector3.up * 5f, Color.white, 5f);
        };

        GameObject left = NGUITools.AddChild(data.Bounds);
        left.name = "Left Bounds";

        // The left scan casts rays toward +z from z = -5, below the lower edge, and stops once the
        // cursor passes z = 4.54.
        Vector3 cur = new Vector3(-2.47f, 0.2f, -5f);
        while (cur.z < 4.54f)
        {
            Ray ray = new Ray(cur, Vector3.forward);
            Vector3 start, hit;
            // No hit means the path is clear to the far end, so the stretch is closed at z = 5,
            // past the upper edge.
            if (!TryGetHitPoint(ray, data, left, out hit))
                hit = new Vector3(-2.47f, 0.2f, 5f);

            // A hit below z = -4.54 lies outside the rectangle and yields no collider, but the
            // cursor still moves past it.
            if (hit.z >= -4.54f)
            {
                // Casting back from the hit finds where the stretch begins. With nothing behind
                // it, the stretch starts at the cursor.
                if (!TryGetHitPoint(new Ray(hit, Vector3.back), data, left, out start))
                    start = cur;
                // A box is added only if the start lies inside the rectangle and the length minus
                // 0.1 is at least 0.2, meaning the stretch is at least 0.3 long. With no hits at
                // all, hit is z = 5 and start is z = -5, giving one box of size (1, 2, 10) centred
                // at local (-2.97, 0.2, 0).
                if (start.z <= 4.54f && hit.z - start.z - 0.1f >= 0.2f)
                {
                    BoxCollider col = left.AddComponent<BoxCollider>();
                    // The centre sits halfway along the stretch and half a unit toward -x, so the
                    // 1-unit-thick box lies outside the edge line rather than straddling it.
                    col.center = (start + hit) * 0.5f + Vector3.left * 1f * 0.5f;
                    col.size = new Vector3(1f, 2f, hit.z - start.z);

                    dd(cur, hit, start);
                }
            }

            // Stepping 0.1 past the hit starts the next ray beyond the surface just struck. The
            // no-hit fallback at z = 5 always moves the cursor past 4.54 and ends the loop.
            cur = hit + Vector3.forward * 0.1f;
        }
        // Deactivating the side once its scan is done takes its colliders out of physics queries,
        // so the following scans are not blocked by these boxes.
        left.SetActive(false);

        GameObject right = NGUITools.AddChild(data.Bounds);
        right.name = "Right Bounds";

        // The right side mirrors the left at x = 2.47, with boxes pushed half a unit toward +x.
        cur = new Vector3(2.47f, 0.2f, -5f);
        while (cur.z < 4.54f)
        {
            Ray ray = new Ray(cur, Vector3.forward);
            Vector3 start, hit;
            if (!TryGetHitPoint(ray, data, right, out hit))
                hit = new Vector3(2.47f, 0.2f, 5f);

            if (hit.z >= -4.54f)
            {
                if (!TryGetHitPoint(new Ray(hit, Vector3.back), data, right, out start))
                    start = cur;
                if (start.z <= 4.54f && hit.z - start.z - 0.1f >= 0.2f)
                {
                    BoxCollider col = right.AddComponent<BoxCollider>();
                    col.center = (start + hit) * 0.5f + Vector3.right * 1f * 0.5f;
                    col.size = new Vector3(1f, 2f, hit.z - start.z);

                    dd(cur, hit, start);
                }
            }

            cur = hit + Vector3.forward * 0.1f;
        }
        right.SetActive(false);

        GameObject top = NGUITools.AddChild(data.Bounds);
        top.name = "Top Bounds";

        // The top edge scans toward +x at z = 4.54, from x = -2.75 to an unobstructed end at x =
        // 2.75, both 0.28 beyond the side lines. Its boxes are pushed half a unit toward +z, with
        // size (length, 2, 1).
        cur = new Vector3(-2.75f, 0.2f, 4.54f);
        while (cur.x < 2.47f)
        {
            Ray ray = new Ray(cur, Vector3.right);
            Vector3 start, hit;
            if (!TryGetHitPoint(ray, data, top, out hit))
                hit = new Vector3(2.75f, 0.2f, 4.54f);

            if (hit.x >= -2.47f)
            {
                if (!TryGetHitPoint(new Ray(hit, Vector3.left), data, top, out start))
                    start = cur;
                if (start.x <= 2.47f && hit.x - start.x - 0.1f >= 0.2f)
                {
                    BoxCollider col = top.AddComponent<BoxCollider>();
                    col.center = (start + hit) * 0.5f + Vector3.forward * 1f * 0.5f;
                    col.size = new Vector3(hit.x - start.x, 2f, 1f);

                    dd(cur, hit, start);
                }
            }

            cur = hit + Vector3.right * 0.1f;
        }
        top.SetActive(false);

        GameObject bottom = NGUITools.AddChild(data.Bounds);
        bottom.name = "Bottom Bounds";

        // The bottom mirrors the top at z = -4.54, with boxes pushed toward -z.
        cur = new Vector3(-2.75f, 0.2f, -4.54f);
        while (cur.x < 2.47f)
        {
            Ray ray = new Ray(cur, Vector3.right);
            Vector3 start, hit;
            if (!TryGetHitPoint(ray, data, bottom, out hit))
                hit = new Vector3(2.75f, 0.2f, -4.54f);

            if (hit.x >= -2.47f)
            {
                if (!TryGetHitPoint(new Ray(hit, Vector3.left), data, bottom, out start))
                    start = cur;
                if (start.x <= 2.47f && hit.x - start.x - 0.1f >= 0.2f)
                {
                    BoxCollider col = bottom.AddComponent<BoxCollider>();
                    col.center = (start + hit) * 0.5f + Vector3.back * 1f * 0.5f;
                    col.size = new Vector3(hit.x - start.x, 2f, 1f);

                    dd(cur, hit, start);
                }
            }

            cur = hit + Vector3.right * 0.1f;
        }
        bottom.SetActive(false);

        // Copies the Bounds root's layer onto every descendant, so the four side objects share it.
        NGUITools.SetLayer(data.Bounds, data.Bounds.layer);

        // PlayfieldBoundsAlt is added while the sides are inactive, so its Awake and OnEnable run
        // only at the SetActive(true) calls below, after the colliders and layer are in place.
        left.AddComponent<PlayfieldBoundsAlt>();
        right.AddComponent<PlayfieldBoundsAlt>();
        top.AddComponent<PlayfieldBoundsAlt>();
        bottom.AddComponent<PlayfieldBoundsAlt>();

        left.SetActive(true);
        right.SetActive(true);
        top.SetActive(true);
        bottom.SetActive(true);
    }

    /// <summary>
    /// Raycast hit filter that keeps any hit whose collider is not on the 2DObstacles layer. The
    /// layer index is looked up by name on every call.
    /// </summary>
    private static Predicate<RaycastHit> Predicate = delegate(RaycastHit match)
    {
        return match.collider.gameObject.layer != LayerMask.NameToLayer("2DObstacles");
    };

    /// <summary>
    /// Orders hits by distance, nearest first. The difference is scaled by 100 and truncated to
    /// int, so hits less than 0.01 apart compare equal: 1.234 against 1.230 gives 0.4, which
    /// truncates to 0.
    /// </summary>
    private static Comparison<RaycastHit> Sort = delegate(RaycastHit left, RaycastHit right)
    {
        return (int)((left.distance - right.distance) * 100f);
    };
}
