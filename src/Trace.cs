/*
 * Line and sphere sweeps through world geometry that skip whole layers by name and step past hits
 * that do not count. Init builds the layer mask once; until it runs, the mask includes every
 * layer. Line and Hull share one loop. When a hit does not count, it moves just past it and casts
 * again over the rest of the segment, up to six casts. It returns the first valid hit, with
 * Fraction measured over the whole segment. If nothing valid is found, it returns a miss with
 * Fraction 1 and HitPos at the end point.
 */
using UnityEngine;

namespace Huntsman;

public struct TraceResult
{
    public bool Hit;
    public bool StartSolid;
    public float Fraction;
    public Vector3 HitPos;
    public Vector3 Normal;
    public Collider Collider;
    /// <summary>
    /// True only for a hit on a collider with no attached rigidbody. A kinematic body still counts
    /// as a hit, but is not static.
    /// </summary>
    public bool Static => Hit && Collider != null && Collider.attachedRigidbody == null;
}

public static class Trace
{
    static int mask = ~0;

    /// <summary>
    /// A layer is dropped when its name contains any of these strings, so longer names containing
    /// them are dropped too.
    /// </summary>
    static readonly string[] SkipLayers = { "Player", "Feet", "Hand", "NoCollide", "Trigger", "Socket",
        "UI", "Ignore Raycast", "TransparentFX", "EnemyColliders", "Deciverse", "Water", "Tracker" };

    public static void Init()
    {
        int m = ~0;
        for (int i = 0; i < 32; i++)
        {
            var n = LayerMask.LayerToName(i);
            if (string.IsNullOrEmpty(n)) continue;
            foreach (var s in SkipLayers)
            {
                if (n.Contains(s))
                {
                    // Clears bit i of the mask; for layer 3 this ANDs with ~0x8.
                    m &= ~(1 << i);
                    break;
                }
            }
        }
        mask = m;
        Main.Debug($"trace mask 0x{mask:X8}");
    }

    // A hit counts only on a non-trigger collider whose body, if any, is kinematic.
    static bool Valid(Collider c)
    {
        if (c == null || c.isTrigger) return false;
        var rb = c.attachedRigidbody;
        return rb == null || rb.isKinematic;
    }

    // Hits that do not count are stepped past, at most six times.
    public static TraceResult Line(Vector3 a, Vector3 b)
    {
        var delta = b - a;
        float total = delta.magnitude;
        var r = new TraceResult { Fraction = 1, HitPos = b };
        // A zero-length segment reports a miss with Fraction 1 and HitPos at b.
        if (total < 1e-5f) return r;

        delta /= total;
        float consumed = 0f;
        var start = a;
        for (int i = 0; i < 6 && consumed < total; i++)
        {
            // Each cast covers only the remaining length, so the distance swept across all casts
            // never goes past b.
            if (!Physics.Raycast(start, delta, out var hit, total - consumed, mask, QueryTriggerInteraction.Ignore))
                break;
            if (Valid(hit.collider))
                return new TraceResult
                {
                    Hit = true,
                    Fraction = (consumed + hit.distance) / total,
                    HitPos = hit.point,
                    Normal = hit.normal,
                    Collider = hit.collider
                };
            // The extra 0.01 pushes the next cast past the rejected surface so it is not hit
            // again. For example, a rejected hit at 2 m on a 5 m line sets consumed to 2.01, and
            // the next cast runs 2.99 m.
            var adv = hit.distance + 0.01f;
            consumed += adv;
            start += delta * adv;
        }
        return r;
    }

    /// <summary>
    /// Shared buffer of 16 slots; colliders beyond the sixteenth in an overlap are not examined.
    /// </summary>
    static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> overlap = new(16);

    public static bool Overlaps(Vector3 p, float r)
    {
        int n = Physics.OverlapSphereNonAlloc(p, r, overlap, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++) if (Valid(overlap[i])) return true;
        return false;
    }

    // The same stepping for a swept sphere; starting inside geometry reports StartSolid.
    public static TraceResult Hull(Vector3 a, Vector3 b, float r)
    {
        var res = new TraceResult { Fraction = 1, HitPos = b };
        // A sphere cast does not report colliders the sphere already overlaps at its start, so the
        // start is tested first and reported as StartSolid.
        if (Overlaps(a, r))
        {
            res.Hit = true; res.StartSolid = true; res.Fraction = 0f; res.HitPos = a;
            return res;
        }
        var delta = b - a;
        float total = delta.magnitude;
        if (total < 1e-5f) return res;
        delta /= total;

        float consumed = 0f;
        var start = a;
        for (int i = 0; i < 6 && consumed < total; i++)
        {
            if (!Physics.SphereCast(new Ray(start, delta), r, out var hit,
                    total - consumed, mask, QueryTriggerInteraction.Ignore))
                break;
            if (Valid(hit.collider))
                return new TraceResult
                {
                    Hit = true,
                    Fraction = (consumed + hit.distance) / total,
                    HitPos = a + delta * (consumed + hit.distance),
                    Normal = hit.normal,
                    Collider = hit.collider
                };
            var adv = hit.distance + 0.01f;
            consumed += adv;
            start += delta * adv;
        }
        return res;
    }

}
