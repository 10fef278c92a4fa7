/*
 * Serialises the playfield open in the standalone editor into the JSON layout
 * Importer.ImportPlayfield reads, taking level data, UI anchors, spawns, darbles and obstacles
 * from the editor menus' static state. Export is refused with a logged error when the editor
 * reports errors, unless ignoreErrors is set. Every section is always written, empty when there is
 * nothing to store, so re-importing the result replaces the scene's darbles and obstacles rather
 * than keeping them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandaloneEditor
{
    public static class Exporter
    {
        /// <summary>
        /// Returns null instead of JSON when CheckHasErrors finds problems and ignoreErrors is
        /// false, so callers must handle null.
        /// </summary>
        public static JSONObject ExportPlayfield(bool ignoreErrors = false)
        {
            DateTime start = DateTime.UtcNow;

            string errors;
            if (EditorTools.CheckHasErrors(out errors) && !ignoreErrors)
            {
                Debug.LogError("Attempted to ExportPlayfield() that had an error: " + errors);
                return null;
            }

            var json = new JSONObject();
            json.AddField("data", LevelDataMenu.Data.ToJSON());

            // ui and spawn objects are always present. Each anchor or spawn is written only if its
            // editor object exists, as a local position, matching what the importer restores.
            json.AddField("ui", new JSONObject(JSONObject.Type.OBJECT));
            
            if (UIMenu.SoloObject != null)
                json["ui"].AddField("soloTimer", JSONUtils.WriteVector3(UIMenu.SoloObject.transform.localPosition));
            if (UIMenu.MultiObject1 != null)
                json["ui"].AddField("multiPlayer1", JSONUtils.WriteVector3(UIMenu.MultiObject1.transform.localPosition));
            if (UIMenu.MultiObject2 != null)
                json["ui"].AddField("multiPlayer2", JSONUtils.WriteVector3(UIMenu.MultiObject2.transform.localPosition));

            json.AddField("spawn", new JSONObject(JSONObject.Type.OBJECT));
           
            if (SpawnMenu.Spawn1Object != null)
                json["spawn"].AddField("spawn1", JSONUtils.WriteVector3(SpawnMenu.Spawn1Object.transform.localPosition));
            if (SpawnMenu.Spawn2Object != null)
                json["spawn"].AddField("spawn2", JSONUtils.WriteVector3(SpawnMenu.Spawn2Object.transform.localPosition));

            // Both branches produce a darble object. The counted branch fills it keyed by each
            // entry's PrefabName, which the importer uses as the resource path below
            // Prefabs/Playfield/Cyvavel.
            if (CyvavelMenu.DarbleCount > 0)
            {
                json.AddField("darble", new JSONObject(JSONObject.Type.OBJECT));
                foreach (KeyValuePair<string, List<GameObject>> kvp in CyvavelMenu.Cyvavel)
                {
                    var od = CyvavelMenu.GetEntry(kvp.Key);
                    json["darble"].AddField(od.PrefabName, new JSONObject(JSONObject.Type.ARRAY));
                    foreach (GameObject gameObject in kvp.Value)
                    {
                        // Destroyed GameObjects compare equal to null in Unity and are skipped,
                        // leaving no gaps in the array.
                        if (gameObject == null)
                            continue;
                        JSONObject darblerJSON = new JSONObject(JSONObject.Type.OBJECT);
                        darblerJSON.AddField("pos", JSONUtils.WriteVector3(gameObject.transform.localPosition));
                        json["darble"][od.PrefabName].Add(darblerJSON);
                    }
                }
            }
            else
                json.AddField("darble", new JSONObject(JSONObject.Type.OBJECT));

            if (ObstaclesMenu.ObstacleCount > 0)
            {
                json.AddField("obstacle", new JSONObject(JSONObject.Type.OBJECT));
                foreach (KeyValuePair<string, List<GameObject>> kvp in ObstaclesMenu.Obstacles)
                {
                    var od = ObstaclesMenu.GetEntry(kvp.Key);
                    var odJson = od.JSON;
                    json["obstacle"].AddField(od.PrefabName, new JSONObject(JSONObject.Type.ARRAY));
                    foreach (GameObject gameObject in kvp.Value)
                    {
                        if (gameObject == null)
                            continue;

                        JSONObject obstacleJSON = new JSONObject(JSONObject.Type.OBJECT);
                        obstacleJSON.AddField("pos", JSONUtils.WriteVector3(gameObject.transform.localPosition));

                        // Rotation is written unless rotateRange switches off all three axes and
                        // forceOrientation is absent; a missing range or axis falls back to true.
                        // For example, rotateRange {x:false, y:false, z:false} without
                        // forceOrientation omits rot, and on import the instance keeps the
                        // prefab's rotation.
                        var rotrange = odJson.Get("rotateRange", new JSONObject());
                        if (rotrange.Get("x", true) || rotrange.Get("y", true) || rotrange.Get("z", true) ||
                            odJson.HasField("forceOrientation"))
                            obstacleJSON.AddField("rot", JSONUtils.WriteVector3(gameObject.transform.localRotation.eulerAngles));

                        // Scale follows the same rule with scaleRange but has no force override.
                        // When sca is left out, the importer keeps the prefab's scale.
                        var scarange = odJson.Get("scaleRange", new JSONObject());
                        if (scarange.Get("x", true) || scarange.Get("y", true) || scarange.Get("z", true))
                            obstacleJSON.AddField("sca", JSONUtils.WriteVector3(gameObject.transform.localScale));

                        json["obstacle"][od.PrefabName].Add(obstacleJSON);
                    }
                }
            }
            else
                json.AddField("obstacle", new JSONObject(JSONObject.Type.OBJECT));

            DateTime end = DateTime.UtcNow;
            double span = (end - start).TotalSeconds;

            Debug.Log("Exporter.ExportPlayfield() -> Took " + span + "s to export " + LevelDataMenu.Data.ItemId + ".");

            return json;
        }
    }
}
