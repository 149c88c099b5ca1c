/*
 * Defines the ambush, stalk, track and chase states. Ambushing picks a spot in the order ceiling,
 * wall, cover, low gap, moves there, and waits in a kind-specific state that can drop, pounce or
 * lunge. Stalking approaches the target, freezes while watched and flanks. After sight is lost,
 * tracking follows trails, sweeps, listens and chases noises. Chasing runs ChaseCommon each tick
 * and branches into climbing, dropping, zigzag or corner cuts. Many Behave handlers end with
 * CheckSqueeze and CheckStuck, and the climbing chase states reset PreferClimb via NoClimb on
 * exit.
 */
using UnityEngine;

namespace Huntsman
{
    public static partial class Brain
    {
        private static void InitHunt()
        {
            // -------------------------------------------------------- ambush
            E("ambush_select", (s,sd) =>
            {
                bool has = Tgt(s, out Target t);
                // The search centre leads the target by 1.5 times its velocity. With no target, it
                // is the spider's own position.
                var aim = has ? t.Feet + t.Vel * 1.5f : s.Pos;
                var c = s.FindCeilingAbove(aim + Vector3.up * 40 * U, 360 * U);
                // The first option found wins. If none is found, the spider goes back to Hunt.
                if (c.Has) {s.SetState("ambush_move", new SD{ Spot = c, Kind = "ceiling" }); return;}
                var w = s.FindWallNear(500 * U, aim + Vector3.up * 40 * U, out _);
                // Wall spots are raised 70 to 140 U and split evenly between the wall and doorway
                // waits.
                if (w.Has) {s.SetState("ambush_move", new SD{ Spot = w.V + Vector3.up * M.Rand(70f, 140f) * U,
                    Kind = M.Chance(0.5f) ? "wall" : "doorway" }); return;}
                var cv = s.FindCover(has ? t.Head : Vector3N.None, 600 * U);
                if (cv.Has) {s.SetState("ambush_move", new SD{ Spot = cv, Kind = M.Chance(0.5f) ? "corner" : "flat" }); return;}
                var g = s.FindLowGap(aim, 500 * U);
                if (g.Has) {s.SetState("ambush_move", new SD{ Spot = g, Kind = "wedge" }); return;}
                s.Hunt();
            });
            B("ambush_move", (s,sd,dt) =>
            {
                // Climbing is preferred only for ceiling, wall and doorway spots.
                s.PreferClimb = sd.Kind == "ceiling" || sd.Kind == "wall" || sd.Kind == "doorway";
                // While watched, the spider stops and skips both the arrival and the stuck checks.
                if (s.Watched) {s.Stop(); return;}
                if (s.GoTo(sd.Spot) < s.CurH + 30 * U)
                {
                    s.PreferClimb = false;
                    // Arrival is within CurH + 30 * U. Wedge spots lead to squeeze_wedge_wait and
                    // every other kind to ambush_wait_ plus the kind.
                    s.SetState(sd.Kind == "wedge" ? "squeeze_wedge_wait" : "ambush_wait_" + sd.Kind);
                    return;
                }
                s.CheckStuck(null);
            });
            X("ambush_move", NoClimb);
            // If the move times out, the current surface decides the wait state.
            T("ambush_move", (s,sd) => {s.SetState(s.Surface == "ceiling" ? "ambush_wait_ceiling" : "ambush_wait_corner");});

            foreach (var kind in new[] {"ceiling", "wall", "corner", "flat", "doorway"})
                B("ambush_wait_" + kind, AmbushWait(kind));
            foreach (var kind in new[] {"ceiling", "wall", "corner", "flat", "doorway"})
                T("ambush_wait_" + kind, (s,sd) => s.Hunt());

            B("ambush_track_target", (s,sd,dt) => {if (Tgt(s, out Target t)) s.Face(t.Feet);});
            // Returns to the wait state named in Back, or to ambush_wait_corner when Back is null.
            // The next glance, 2 to 4 later, is set on s.Sd after the switch.
            T("ambush_track_target", (s,sd) => {s.SetState(sd.Back ?? "ambush_wait_corner");
                s.Sd.NextTrack = M.Now + M.Rand(2f, 4f);});

            E("ambush_drop", (s,sd) =>
            {
                // The push is three quarters of the offset to the target's feet, with any upward
                // part cut to zero. For example, a target 2 below and 1 across gives (0.75, -1.5).
                Vector3 push = Tgt(s, out Target t) ? (t.Feet - s.Pos) * 0.75f : Vector3.zero;
                push.y = Mathf.Min(push.y, 0);
                s.Detach(push);
                s.Emit("stinger", 0.8f, 0.95f, 1.05f);
            });
            L("ambush_drop", (s,sd,v) =>
            {
                // A kill on landing needs the target within 134.2 * U and TryKill to succeed.
                // Otherwise pounce_land makes its own check.
                if (Tgt(s, out Target t) && s.TargetDist < 134.2f * U && s.TryKill(s.Target)) return;
                s.SetState("pounce_land");
            });
            T("ambush_drop", (s,sd) => {if (!s.Air) s.Hunt();});

            E("ambush_abort", (s,sd) => s.Emit("hiss", 0.5f, 0.9f, 1.1f));
            // Chases with odds equal to Aggression. Otherwise it flees, and the surface decides
            // between ceiling and hiding.
            T("ambush_abort", (s,sd) => {s.SetState(M.Chance(s.Aggression) ? "chase_sprint"
                : s.Surface == "ceiling" ? "flee_ceiling" : "flee_hide");});

            // -------------------------------------------------------- stalk
            T("stalk_assess", (s,sd) => s.Hunt());
            B("stalk_approach", (s,sd,dt) =>
            {
                if (s.Watched) {s.SetState("stalk_freeze"); return;}
                if (s.StrikeCheck(false)) return;
                // When Pursue's result drops below 463.6 * U, control hands over to stalk_close.
                if (s.Pursue(s.Target) < 463.6f * U) {s.SetState("stalk_close"); return;}
                if (s.CheckSqueeze()) return;
                s.CheckStuck(null);
            });
            B("stalk_freeze", (s,sd,dt) =>
            {
                if (!Tgt(s, out _)) {s.Hunt(); return;}
                s.Stop();
                if (s.Watched)
                {
                    // MemSpotted rises on the first watched tick, while sd.Watch is still 0.
                    if (sd.Watch == 0) s.MemSpotted++;
                    sd.Watch += dt;
                    // While watched, the spider lunges within 207.4 * U. After more than 0.9 of
                    // watched time it bursts with 0.85 odds, or else reaches a leg. If unwatched
                    // for over 0.25 of TimeIn, it picks one of five listed options; chase_sprint
                    // appears twice, so its odds are 2 in 5.
                    if (s.TargetDist < 207.4f * U) {s.SetState("strike_lunge"); return;}
                    if (sd.Watch > 0.9f) {s.SetState(M.Chance(0.85f) ? "chase_burst" : "stalk_leg_reach"); return;}
                }
                else if (s.TimeIn > 0.25f)
                    s.SetState(M.Pick("chase_sprint", "chase_sprint", "stalk_flank_left", "stalk_flank_right", "stalk_close"));
            });
            T("stalk_freeze", (s,sd) => s.SetState("chase_burst"));
            B("stalk_flank_left", Flank(-1));
            B("stalk_flank_right", Flank(1));
            B("stalk_behind", (s,sd,dt) =>
            {
                if (!Tgt(s, out Target t)) {s.Hunt(); return;}
                if (s.Watched) {s.SetState("stalk_freeze"); return;}
                if (s.StrikeCheck(false)) return;
                // The goal is 230 * U behind the target along its flat aim and 30 * U up.
                Vector3 goal = t.Feet - M.Flat(t.Aim).normalized * 230 * U + Vector3.up * 30 * U;
                if (s.GoTo(goal, defer: s.Target) < 60 * U) {s.SetState("stalk_close"); return;}
                s.CheckStuck(null);
            });
            B("stalk_leg_reach", FaceTarget);
            E("stalk_leg_reach", (s,sd) => {if (M.Chance(0.4f)) s.Emit("chitter", 0.2f, 0.85f, 0.95f);});
            B("stalk_close", (s,sd,dt) =>
            {
                if (!Tgt(s, out _)) {s.Hunt(); return;}
                if (s.StrikeCheck(true)) return;
                // Here StrikeCheck(true) runs before the watched check, unlike in the approach,
                // flank and behind states.
                if (s.Watched) {s.SetState(M.Chance(0.5f) ? "chase_burst" : "stalk_freeze"); return;}
                s.Pursue(s.Target);
                if (s.CheckSqueeze()) return;
                s.CheckStuck(null);
            });
            T("stalk_close", (s,sd) => s.SetState("chase_sprint"));

            // -------------------------------------------------------- track
            B("track_follow_footsteps", (s,sd,dt) =>
            {
                // Falls back to LastTarget when the current target is not valid.
                byte tid = s.ValidTarget(s.Target) ? s.Target : s.LastTarget;
                if (!s.ValidTarget(tid)) {s.SetState("stalk_approach"); return;}
                if (s.TargetVisible) {s.SetState("track_reacquire"); return;}
                if (Trails.Get(tid) == null) {s.SetState("track_lost"); return;}
                if (M.Now > sd.Next)
                {
                    sd.Next = M.Now + 0.3f;
                    // The waypoint is recomputed at most every 0.3. If Waypoint fails, sd.P keeps
                    // its old value.
                    if (Trails.Waypoint(tid, s.Pos, s.ClearPath, 12, out Vector3 wp, out int idx))
                        sd.P = wp;
                }
                if (sd.P.Has) s.Goal(sd.P);
                // Sniffing becomes possible only after 1.5 in the state, at 0.006 per tick of
                // 1/66.
                if (s.TimeIn > 1.5f && ChanceTick(0.006f, dt)) {s.SetState("track_sniff"); return;}
                if (s.CheckSqueeze()) return;
                // Each stuck event flips PreferClimb, so the spider alternates between climbing
                // and walking.
                s.CheckStuck(() => s.PreferClimb = !s.PreferClimb);
            });
            T("track_follow_footsteps", (s,sd) => s.SetState(s.TargetVisible ? "track_reacquire" : "track_follow_footsteps"));
            E("track_sniff", (s,sd) => {if (M.Chance(0.4f)) s.Emit("talk", 0.12f, 1.3f, 1.5f);});
            T("track_sniff", (s,sd) => s.SetState("track_follow_footsteps"));

            T("track_lost", (s,sd) => s.SetState(M.Chance(0.3f) ? "track_check_vent" : "track_search_last"));
            B("track_search_last", (s,sd,dt) =>
            {
                if (s.TargetVisible) {s.SetState("track_reacquire"); return;}
                // With a valid target that is out of sight, it keeps pursuing and skips the walk
                // to the last seen spot.
                if (Tgt(s, out _)) {s.Pursue(s.Target); s.CheckSqueeze(); return;}
                if (!s.LastSeenPos.Has) {s.SetState("track_listen"); return;}
                // Reaching LastSeenPos within 50 * U starts a sweep centred there. The timeout
                // instead sweeps around the current position.
                if (s.GoTo(s.LastSeenPos, defer: s.LastTarget) < 50 * U)
                    {s.SetState("track_search_sweep", new SD{ C = s.LastSeenPos }); return;}
                s.CheckStuck(null);
            });
            T("track_search_last", (s,sd) => s.SetState("track_search_sweep", new SD{ C = s.Pos }));

            E("track_search_sweep", (s,sd) =>
            {
                if (!sd.C.Has) sd.C = s.Pos;
                sd.P = SweepPoint(sd.C.V);
            });
            B("track_search_sweep", (s,sd,dt) =>
            {
                if (s.TargetVisible) {s.SetState("track_reacquire"); return;}
                if (s.TargetHeard.Has) {s.SetState("track_noise", new SD{ Pos = s.TargetHeard }); return;}
                if (s.GoTo(sd.P) < 50 * U)
                    {s.SetState(M.Chance(0.5f) ? "track_listen" : "track_sniff"); return;}
                // When stuck, it picks a new sweep point around the same centre.
                s.CheckStuck(() => sd.P = SweepPoint(sd.C.V));
            });
            T("track_search_sweep", (s,sd) => s.SetState("track_listen"));

            B("track_listen", (s,sd,dt) =>
            {
                if (s.TargetVisible) {s.SetState("track_reacquire"); return;}
                // Accepts noises up to 2 old, twice the window used by Listen.
                if (s.HasHeardNoise && M.Now - s.HeardNoise.T < 2f)
                {
                    s.HasHeardNoise = false;
                    s.SetState("track_noise", new SD{ Pos = s.HeardNoise.Pos });
                }
            });
            T("track_listen", (s,sd) =>
            {
                // After 30 s without a sighting, the spider gives up. Setting the target to
                // Targets.None clears the target, and the last seen spot is cleared as well.
                if (M.Now - s.LastSeenTime > 30f)
                {
                    s.Target = Targets.None; s.LastSeenPos = Vector3N.None;   // give up the hunt entirely
                    s.SetState(M.Chance(0.5f) ? "ambush_select" : "wander_walk");
                    return;
                }
                s.SetState("track_follow_footsteps");
            });
            B("track_noise", (s,sd,dt) =>
            {
                if (s.TargetVisible) {s.SetState("track_reacquire"); return;}
                if (!sd.Pos.Has) {s.SetState("track_listen"); return;}
                if (s.GoTo(sd.Pos) < 60 * U)
                    {s.SetState("track_search_sweep", new SD{ C = sd.Pos }); return;}
                if (s.CheckSqueeze()) return;
                s.CheckStuck(null);
            });
            E("track_check_vent", (s,sd) =>
                sd.P = s.FindLowGap(s.LastSeenPos.Has ? s.LastSeenPos.V : s.Pos, 400 * U));
            B("track_check_vent", (s,sd,dt) =>
            {
                if (s.TargetVisible) {s.SetState("track_reacquire"); return;}
                // No SD is passed here, so the sweep's Enter uses the current position if C is
                // unset.
                if (!sd.P.Has) {s.SetState("track_search_sweep"); return;}
                if (s.GoTo(sd.P) < 40 * U) s.SetState("track_search_sweep", new SD{ C = sd.P });
            });

            E("track_reacquire", (s,sd) => {if (M.Chance(0.3f)) s.Emit("chitter", 0.3f, 0.8f, 0.95f);});
            T("track_reacquire", (s,sd) => s.Hunt());

            // -------------------------------------------------------- chase
            B("chase_sprint", (s,sd,dt) =>
            {
                // ChaseCommon returns false only after Tgt has succeeded, so t below is filled in.
                if (ChaseCommon(s, sd, dt)) return;
                Tgt(s, out var t);
                float dz = t.Feet.y - s.Pos.y;
                float dxy = M.Flat(t.Feet - s.Pos).magnitude;
                // If the target is more than 120 * U higher and within 260 * U across, the spider
                // climbs. If it is more than 160 * U lower and the spider is on the floor within
                // 400 * U, it drops.
                if (dz > 120 * U && dxy < 260 * U) {s.SetState("chase_climb_ledge"); return;}
                if (dz < -160 * U && s.Surface == "floor" && dxy < 400 * U) {s.SetState("chase_drop_down"); return;}
                // Zigzag is tried only within 1.2 of LastHurt. Corner cuts need a flat target
                // speed over 110 * U.
                if (M.Now - s.LastHurt < 1.2f && ChanceTick(0.05f, dt)) {s.SetState("chase_zigzag"); return;}
                if (M.Flat(t.Vel).magnitude > 110 * U && ChanceTick(0.01f, dt)) {s.SetState("chase_cut_corner"); return;}
                if (ChanceTick(0.004f, dt) && s.FindCeilingAbove(s.Pos, 220 * U).Has) {s.SetState("chase_ceiling_run"); return;}
                if (ChanceTick(0.004f, dt) && s.FindWallNear(140 * U).Has) {s.SetState("chase_wall_run"); return;}
                s.Pursue(s.Target);
                s.CheckStuck(() => {
                    // When stuck on the floor with the target 40 to 300 U higher, the spider jumps
                    // toward its feet; otherwise it squeezes sideways. dz is the value taken
                    // earlier in this tick.
                    if (s.Surface == "floor" && dz > 40 * U && dz < 300 * U)
                        s.SetState("jump_up", new SD{ P = t.Feet });
                    else s.SetState("squeeze_sideways");});
            });
            T("chase_sprint", (s,sd) => s.SetState(s.TargetVisible
                ? (M.Chance(0.3f) ? "chase_burst" : "chase_sprint") : "chase_lost_sight"));

            B("chase_wall_run", (s,sd,dt) =>
            {
                s.PreferClimb = true;
                if (ChaseCommon(s, sd, dt)) return;
                s.Pursue(s.Target);
            });
            X("chase_wall_run", NoClimb);
            T("chase_wall_run", (s,sd) => s.SetState("chase_sprint"));

            B("chase_ceiling_run", (s,sd,dt) =>
            {
                s.PreferClimb = true;
                if (ChaseCommon(s, sd, dt)) return;
                Tgt(s, out var t);
                // The ceiling is searched above the target's feet every tick, and losing it ends
                // the run.
                var c = s.FindCeilingAbove(t.Feet + Vector3.up * 40 * U, 260 * U);
                if (!c.Has) {s.SetState("chase_sprint"); return;}
                s.GoTo(c, defer: s.Target);
                // Already = true makes chase_drop_down's Enter skip its own leap.
                if (s.MaybeDropOnto(t.Center)) s.SetState("chase_drop_down", new SD{ Already = true });
            });
            X("chase_ceiling_run", NoClimb);
            T("chase_ceiling_run", (s,sd) => s.SetState("chase_sprint"));

            B("chase_cut_corner", (s,sd,dt) =>
            {
                if (ChaseCommon(s, sd, dt)) return;
                Tgt(s, out var t);
                s.GoTo(t.Center + t.Vel * 0.7f, defer: s.Target);
            });
            T("chase_cut_corner", (s,sd) => s.SetState("chase_sprint"));

            B("chase_climb_ledge", (s,sd,dt) =>
            {
                s.PreferClimb = true;
                if (ChaseCommon(s, sd, dt)) return;
                Tgt(s, out var t);
                s.Pursue(s.Target);
                // Returns to sprinting once the target is less than 60 * U above the spider.
                if (t.Feet.y - s.Pos.y < 60 * U) {s.SetState("chase_sprint"); return;}
                s.CheckStuck(() => s.SetState("jump_up", new SD{ P = t.Feet }));
            });
            X("chase_climb_ledge", NoClimb);
            T("chase_climb_ledge", (s,sd) => s.SetState("chase_sprint"));

            E("chase_drop_down", (s,sd) =>
            {
                if (sd.Already) return;
                if (Tgt(s, out var t)) s.Leap(t.Center, 350 * U);
            });
            L("chase_drop_down", (s,sd,v) => s.SetState("chase_sprint"));
            T("chase_drop_down", (s,sd) => {if (!s.Air) s.SetState("chase_sprint");});

            B("chase_zigzag", (s,sd,dt) =>
            {
                if (ChaseCommon(s, sd, dt)) return;
                Tgt(s, out var t);
                Vector3 right = M.SCross(t.Center - s.Pos, s.Up).normalized;
                // Weaves up to 160 * U either side of the target following sin(7 · M.Now). At
                // M.Now = 0 the offset is 0.
                s.GoTo(t.Center + right * (Mathf.Sin(M.Now * 7) * 160 * U), defer: s.Target);
            });
            T("chase_zigzag", (s,sd) => s.SetState("chase_sprint"));

            B("chase_burst", (s,sd,dt) =>
            {
                if (ChaseCommon(s, sd, dt)) return;
                s.Pursue(s.Target);
            });
            T("chase_burst", (s,sd) => s.SetState("chase_sprint"));

            B("chase_lost_sight", (s,sd,dt) =>
            {
                if (s.TargetVisible) {s.SetState("chase_sprint"); return;}
                if (!s.LastSeenPos.Has) {s.SetState("track_follow_footsteps"); return;}
                if (s.GoTo(s.LastSeenPos, defer: s.LastTarget) < 50 * U)
                    {s.SetState("track_follow_footsteps"); return;}
                s.CheckSqueeze();
            });
            T("chase_lost_sight", (s,sd) => s.SetState("track_follow_footsteps"));
        }
    }
}
