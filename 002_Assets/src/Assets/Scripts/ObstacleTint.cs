/*
 * Tints every child sprite on Start with the current tier's color, or the laser tint for lasers.
 * If no tier data matches the stored tier ID, it uses a fixed fallback color parsed from a string.
 */
using UnityEngine;

public class ObstacleTint : MonoBehaviour
{
    public bool Laser = false;

    private void Start()
    {
        TierData data = TierData.GetLevelFromID(DataStore.Get<string>("tier"));
        Color color;
        if (Laser)
        {
            color = (data != null) ? data.LaserTint : StringExtensions.Parse("1BFFD7", Color.white);
        }
        else
        {
            color = (data != null) ? data.Tint : StringExtensions.Parse("8C9FFFFF", Color.white);
        }

        SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>();

        foreach (var renderer in renderers)
        {
            renderer.color = color;
        }
    }
}
