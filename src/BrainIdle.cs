/*
 * Fills in the idle and wander states, most of which pick a point on entry and then walk to it or
 * face it. Several wander states end on arrival in wander_pause or an ambush wait, and some pick a
 * fresh point when stuck. wander_sniff_trail links wandering to hunting, since it can adopt a
 * trail's owner as the target and switch to track_sniff. The climbing wander states clear
 * PreferClimb on exit.
 */
using UnityEngine;

namespace Huntsman
{
    public static partial class Brain
    {
        private static void InitIdle()
        {
            // ------------------------------------------------------------ idle
            E("idle_shift", (s,sd) => sd.P = s.RandomSpot(50 * U));
            B("idle_shift", (s,sd,dt) => s.Goal(sd.P));

            E("idle_turn", (s,sd) => sd.P = s.Pos + M.VectorRand() * 200 * U);
            B("idle_turn", (s,sd,dt) => s.Face(sd.P.V));

            E("idle_groom_palps", (s,sd) => { if (M.Chance(0.3f)) s.Emit("talk", 0.15f, 1.2f, 1.4f); });
            // Both sensing idles react only to heard noise, through Listen.
            B("idle_sense_air", Listen);
            B("idle_listen", Listen);
            E("idle_twitch", (s,sd) => { if (M.Chance(0.5f)) s.Emit("chitter", 0.12f, 1.3f, 1.5f); });

            // -------------------------------------------------------- wander
            E("wander_walk", (s,sd) => sd.P = s.RandomSpot(380 * U));
            B("wander_walk", (s,sd,dt) =>
            {
                if (s.GoTo(sd.P) < 40 * U) {s.SetState("wander_pause"); return;}
                s.CheckStuck(() => sd.P = s.RandomSpot(380 * U));
            });

            E("wander_sniff_trail", (s,sd) =>
            {
                // Starts at 900 * U squared, so only crumbs closer than 900 * U can be picked.
                float best = (900 * U) * (900 * U);
                foreach (var kv in Targets.All)
                {
                    var tr = Trails.Get(kv.Id);
                    if (tr == null) continue;
                    // Checks every third crumb from the last index downward; e.g. with 10 crumbs
                    // it tests indexes 9, 6, 3 and 0.
                    for (int i = tr.Count - 1; i >= 0; i -= 3)
                    {
                        float d = (tr[i] - s.Pos).sqrMagnitude;
                        if (d < best) {best = d; sd.TrailOwner = kv.Id; sd.Idx = i;}
                    }
                }
            });
            B("wander_sniff_trail", (s,sd,dt) =>
            {
                var tr = sd.TrailOwner >= 0 ? Trails.Get((byte)sd.TrailOwner) : null;
                // An unset owner, a missing trail or an out-of-range index ends sniffing in
                // wander_walk.
                if (tr == null || sd.Idx < 0 || sd.Idx >= tr.Count) {s.SetState("wander_walk"); return;}
                if (s.GoTo(tr[sd.Idx]) < 40 * U)
                {
                    // On arrival it advances to the next crumb when NextCrumb finds one. With 0.15
                    // odds it takes up the hunt.
                    if (Trails.NextCrumb((byte)sd.TrailOwner, sd.Idx, out _, out int n)) sd.Idx = n;
                    if (M.Chance(0.15f))
                    {
                        // The owner becomes the target only if it is valid, but track_sniff is
                        // entered either way.
                        if (s.ValidTarget((byte)sd.TrailOwner)) s.Target = (byte)sd.TrailOwner;
                        s.SetState("track_sniff");
                    }
                }
            });

            E("wander_wall_hug", (s,sd) =>
            {
                Vector3N wp = s.FindWallNear(350 * U, s.Pos, out Vector3 wn);
                if (wp.Has)
                {
                    // Aims 300 * U along the wall in a random direction, held 30 * U out along the
                    // wall normal wn.
                    Vector3 along = M.SCross(wn, Vector3.up) * (M.Chance(0.5f) ? 1 : -1);
                    sd.P = wp.V + wn * 30 * U + along * 300 * U;
                }
                else sd.P = s.RandomSpot(300 * U);
            });
            B("wander_wall_hug", (s,sd,dt) =>
            {
                if (s.GoTo(sd.P) < 40 * U) {s.SetState("wander_pause"); return;}
                s.CheckStuck(null);
            });

            E("wander_climb_wall", (s,sd) =>
            {
                Vector3N wp = s.FindWallNear(450 * U);
                sd.P = wp.Has ? wp.V + Vector3.up * M.Rand(90f, 220f) * U : s.RandomSpot(300 * U);
            });
            B("wander_climb_wall", (s,sd,dt) =>
            {
                s.PreferClimb = true;
                float d = s.GoTo(sd.P);
                // Reaching a ceiling mid-climb switches to crawling before the arrival check runs.
                if (s.Surface == "ceiling") {s.SetState("wander_ceiling_crawl"); return;}
                if (d < 40 * U) s.SetState(M.Chance(0.5f) ? "ambush_wait_wall" : "wander_pause");
            });
            X("wander_climb_wall", NoClimb);

            E("wander_ceiling_crawl", (s,sd) =>
            {
                if (s.Surface == "ceiling") {sd.P = s.RandomSpot(300 * U); return;}
                Vector3N cp = s.FindCeilingAbove(s.Pos, 420 * U);
                sd.P = cp.Has ? cp : s.RandomSpot(300 * U);
            });
            B("wander_ceiling_crawl", (s,sd,dt) =>
            {
                s.PreferClimb = true;
                if (s.GoTo(sd.P) < 40 * U)
                {
                    // On a ceiling it may settle into an ambush. Otherwise it picks the next crawl
                    // point.
                    if (s.Surface == "ceiling" && M.Chance(0.4f)) {s.SetState("ambush_wait_ceiling"); return;}
                    sd.P = s.RandomSpot(300 * U);
                }
            });
            X("wander_ceiling_crawl", NoClimb);

            E("wander_corner_peek", (s,sd) =>
            {
                Vector3N wp = s.FindWallNear(500 * U, s.Pos, out Vector3 wn);
                if (wp.Has)
                {
                    Vector3 along = M.SCross(wn, Vector3.up);
                    Vector3 start = wp.V + wn * 30 * U;
                    // Traces 400 * U along the wall from 30 * U off it, and stops 30 * U short of
                    // the hit.
                    sd.P = Trace.Line(start, start + along * 400 * U).HitPos - along * 30 * U;
                }
                else sd.P = s.RandomSpot(300 * U);
            });
            B("wander_corner_peek", (s,sd,dt) => {if (s.GoTo(sd.P) < 40 * U) s.Stop();});
            T("wander_corner_peek", (s,sd) => {s.SetState(M.Chance(0.5f) ? "ambush_wait_corner" : "idle_rest");});

            E("wander_explore_vent", (s,sd) =>
            {
                sd.P = s.FindLowGap(s.Pos, 500 * U);
                // The failure is recorded once on entry so that Behave can fall back to
                // wander_walk.
                sd.Fail = !sd.P.Has;
            });
            B("wander_explore_vent", (s,sd,dt) =>
            {
                if (sd.Fail) {s.SetState("wander_walk"); return;}
                if (s.GoTo(sd.P) < 40 * U) s.SetState("squeeze_wedge_wait");
            });
        }
    }
}
