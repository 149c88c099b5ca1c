using System.Collections.Generic;
using UnityEngine;

namespace Huntsman;

// Everyone in the scene, refreshed once per frame.
public struct Target
{
    /// <summary>
    /// This is an id from FusionBridge. None (255) is reserved to mean no target.
    /// </summary>
    public byte Id;             // local or Fusion player id
    public bool IsLocal;
    public Vector3 Head;
    public Vector3 Center;
    public Vector3 Feet;
    public Vector3 Vel;
    public Vector3 Aim;         // head forward
}

public static class Targets
{
    /// <summary>
    /// Returned by NearestTo when nothing is in range.
    /// </summary>
    public const byte None = 255;

    public static readonly List<Target> All = new();
    static readonly Dictionary<byte, Vector3> lastFeet = new();
    static readonly Dictionary<byte, Vector3> vel = new();
    static readonly Dictionary<byte, float> immuneUntil = new();
    static float lastT;

    /// <summary>
    /// Resets all velocity history and immunity, so the next Update starts every player with zero
    /// velocity.
    /// </summary>
    public static void Clear() { All.Clear(); lastFeet.Clear(); vel.Clear(); immuneUntil.Clear(); }

    // Feet is where a 2.4 m down-ray from the head hits (1.7 m below the head on
    // a miss); Center lies between feet and head.
    public static Target Make(byte id, bool local, Transform head)
    {
        var h = head.position;
        // Trace.Line ignores triggers and non-kinematic bodies, so the feet land on static or
        // kinematic ground.
        var r = Trace.Line(h, h + Vector3.down * 2.4f);
        var feet = r.Hit ? r.HitPos : h + Vector3.down * 1.7f;
        return new Target
        {
            Id = id, IsLocal = local,
            Head = h, Feet = feet, Center = Vector3.Lerp(feet, h, 0.55f),
            Aim = head.forward
        };
    }

    public static void Update()
    {
        // The list is rebuilt each frame. The local player is added only while alive, and remote
        // players are appended after it.
        All.Clear();

        var rm = BoneLib.Player.RigManager;
        var head = BoneLib.Player.Head;
        if (rm != null && head != null && LocalAlive())
            All.Add(Make(FusionBridge.LocalId, true, head));

        FusionBridge.AppendRemoteTargets(All);

        // Velocity by frame difference, low-passed.
        var now = M.Now;
        // Clamped to 1 ms so a repeated time stamp cannot divide by zero.
        var dt = Mathf.Max(now - lastT, 1e-3f);
        lastT = now;

        for (int i = 0; i < All.Count; i++)
        {
            var t = All[i];
            // A player's first frame only records the feet, so their velocity stays zero until the
            // next frame.
            if (lastFeet.TryGetValue(t.Id, out var prev))
            {
                var inst = (t.Feet - prev) / dt;
                // Any frame jump faster than 30 m/s is dropped to zero so it does not spike the
                // filter.
                if (inst.sqrMagnitude > 30f * 30f) inst = Vector3.zero;  // teleport / respawn
                // The blend weight is dt*8, capped at 1. At 60 fps that is about 0.13 per frame;
                // at 8 fps or slower the filter takes the new value outright.
                vel[t.Id] = vel.TryGetValue(t.Id, out var pv)
                    ? Vector3.Lerp(pv, inst, Mathf.Min(1f, dt * 8f))
                    : inst;
            }
            lastFeet[t.Id] = t.Feet;
            t.Vel = vel.TryGetValue(t.Id, out var v) ? v : Vector3.zero;
            All[i] = t;
        }
    }

    static bool LocalAlive()
    {
        var h = BoneLib.Player.RigManager?.health;
        // A rig with no health component counts as alive.
        return h == null || h.alive;
    }

    public static bool TryGet(byte id, out Target t)
    {
        foreach (var x in All) if (x.Id == id) { t = x; return true; }
        t = default;
        return false;
    }

    // A killed target stays immune for a grace period.
    public static void MarkKilled(byte id) => immuneUntil[id] = M.Now + Prefs.RespawnGrace;
    /// <summary>
    /// Immunity expires once M.Now reaches the stored time. Ids that were never marked are never
    /// immune.
    /// </summary>
    public static bool Immune(byte id) => immuneUntil.TryGetValue(id, out var u) && M.Now < u;

    // Nearest target to a point, measured against head and centre both.
    public static byte NearestTo(Vector3 p, float maxDist)
    {
        byte best = None;
        float bd = maxDist * maxDist;
        foreach (var t in All)
        {
            // Distances are compared squared. Only a target strictly inside maxDist can win.
            var d = Mathf.Min((t.Head - p).sqrMagnitude, (t.Center - p).sqrMagnitude);
            if (d < bd) { bd = d; best = t.Id; }
        }
        return best;
    }
}
