/*
 * Keeps a breadcrumb trail and a short memory of footstep noise for each target in Targets.All,
 * and answers path and hearing queries over them. Update runs at most every 0.12 s. It adds a
 * crumb once a target's raised foot point has moved more than Spacing from its last crumb, keeps
 * the trail to Max crumbs, and records noise for fast horizontal movers. Waypoint and NextCrumb
 * walk a trail by index. Removing the oldest crumb shifts every index down by one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Huntsman;

// A crumb trail per player, plus a short memory of footstep noise from players
// moving fast.
public static class Trails
{
    const int Max = 90;
    const float Spacing = 0.6604f;
    static readonly Dictionary<byte, List<Vector3>> trails = new();
    static float next;

    public static void Clear() { trails.Clear(); noises.Clear(); }

    public static void Update()
    {
        if (M.Now < next) return;
        next = M.Now + 0.12f;
        foreach (var t in Targets.All)
        {
            // Immune targets leave no crumbs and make no noise.
            if (Targets.Immune(t.Id)) continue;
            if (!trails.TryGetValue(t.Id, out var tr)) trails[t.Id] = tr = new List<Vector3>();
            var p = t.Feet + Vector3.up * 0.2032f;   // 8 in above the feet
            if (tr.Count == 0 || (tr[tr.Count - 1] - p).sqrMagnitude > Spacing * Spacing)
            {
                tr.Add(p);
                if (tr.Count > Max) tr.RemoveAt(0);
            }
            var speed = M.Flat(t.Vel).magnitude;
            if (speed > 2.5f)
                AddNoise(t.Feet, (speed > 4.5f ? 900 : 450) * Skeleton.U, t.Id);
        }
    }

    public static void Forget(byte id) => trails.Remove(id);

    public static List<Vector3> Get(byte id)
    {
        if (!trails.TryGetValue(id, out var tr) || tr.Count <= 0) return null;
        return tr;
    }

    // Pick where to go: crumbs tried from the newest back, the first one the test
    // accepts wins; otherwise the last crumb tried. `idx` is where to resume the walk.
    public static bool Waypoint(byte id, Vector3 from, System.Func<Vector3, Vector3, bool> test,
        int maxTests, out Vector3 wp, out int idx)
    {
        wp = default;
        idx = -1;
        var tr = Get(id);
        if (tr == null) return false;
        const int Min = 0;
        // Five consecutive crumbs are tested, and after that every third one. With 20 crumbs, the
        // tested indices are 19, 18, 17, 16, 15, 12, 9 and so on.
        int tests = 0, i = tr.Count - 1, step = 1;

        while (i >= Min && tests < maxTests)
        {
            tests++;
            if (test(from, tr[i])) { wp = tr[i]; idx = i; return true; }
            i -= step;
            if (tests > 3) step = 3;
        }

        // After the loop, i already points one step past the last crumb tested. The fallback is
        // therefore the next untested crumb, or crumb 0 if the walk ran off the start. For
        // example, with 3 crumbs and plenty of tests, i ends at -1 and idx becomes 0. The method
        // returns true whenever the trail is non-empty.
        idx = Mathf.Max(Min, i);
        wp = tr[idx];
        return true;
    }

    public static bool NextCrumb(byte id, int idx, out Vector3 p, out int nidx)
    {
        p = default;
        nidx = idx;
        var tr = Get(id);
        // Past the newest crumb, it returns false and nidx stays at idx.
        if (tr == null || idx + 1 >= tr.Count) return false;
        nidx = idx + 1;
        p = tr[nidx];
        return true;
    }

    // The acoustic memory: the newest 48 noises.
    public struct Noise { public Vector3 Pos; public float Radius, T; public byte Source; }
    static readonly List<Noise> noises = new();

    public static void AddNoise(Vector3 pos, float radius, byte source)
    {
        noises.Add(new Noise { Pos = pos, Radius = radius, T = M.Now, Source = source });
        // Noises are added in time order, so dropping index 0 removes the oldest.
        if (noises.Count > 48) noises.RemoveAt(0);
    }

    public static bool Heard(Vector3 pos, float since, out Noise n)
    {
        for (int i = noises.Count - 1; i >= 0; i--)   // newest first
        {
            n = noises[i];
            // Since the list is time-ordered, the first noise older than since ends the search.
            if (n.T < since) break;
            // Only a position strictly inside the noise radius counts as hearing it.
            if ((n.Pos - pos).sqrMagnitude < n.Radius * n.Radius) return true;
        }
        n = default;
        return false;
    }
}
