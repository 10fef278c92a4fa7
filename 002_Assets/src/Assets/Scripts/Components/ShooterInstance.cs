/*
 * Holds one shooter instance, meaning its own id, the shooter id it refers to and its ready time,
 * built either from a JSON object or from given values.
 */
using UnityEngine;

public class ShooterInstance {
    public readonly string InstanceID;
    public readonly string ShooterID;
    public readonly ulong ReadyAt;

    public ShooterInstance(JSONObject json) {
        InstanceID = json.GetField("id").str;
        ShooterID = json.GetField("shooterId").str;
        // A JSON object without readyAt gets a ready time of 0.
        ReadyAt = json.HasField("readyAt") ? (ulong)json.GetField("readyAt").n : 0;
    }

    public ShooterInstance(string id, string shooterType, ulong readyAt) {
        InstanceID = id;
        ShooterID = shooterType;
        ReadyAt = readyAt;
    }
}
