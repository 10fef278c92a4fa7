using System.Collections.Generic;
using UnityEngine;

public static partial class Importer
{
    private const float HIT_DISTANCE = 20f;

    // The nearest point where the ray meets the playfield's pieces, skipping the bounds (the piece being built and any
    // built before it), the cyvavel, the obstacles' 2D copies (Predicate) and a hit at the ray's own origin.
    private static bool TryGetHitPoint(Ray ray, PlayfieldData data, GameObject piece, out Vector3 point)
    {
        List<RaycastHit> hits = new List<RaycastHit>(Physics.RaycastAll(ray, HIT_DISTANCE));
        hits.RemoveAll(match => match.distance <= 0.001f || IsUnder(match.collider.transform, piece.transform) ||
                                IsUnder(match.collider.transform, data.Bounds.transform) || IsUnder(match.collider.transform, data.DarbleRoot));
        hits.Sort(Sort);

        RaycastHit hit = hits.Find(Predicate);
        if (hit.collider == null)
        {
            point = ray.origin;
            return false;
        }

        point = hit.point;
        return true;
    }

    private static bool IsUnder(Transform t, Transform root)
    {
        for (; root != null && t != null; t = t.parent)
        {
            if (t == root)
                return true;
        }
        return false;
    }
}
