/*
 * Fills in the flee and react states. Fleeing starts in flee_start, which stores one threat
 * position and then branches at random into sprinting, wall or ceiling climbing, or hiding in a
 * low gap. The sprint, wall and ceiling states loop back to flee_sprint while Fleeing holds, and
 * otherwise settle into flee_hide and then flee_recover. The react states route back into chasing,
 * fleeing, ambushing or noise tracking. Climbing states set PreferClimb in Behave and clear it
 * through NoClimb on exit.
 */
using UnityEngine;

namespace Huntsman
{
    public static partial class Brain
    {
        private static void InitReactions()
        {
            // --------------------------------------------------------- flee
            E("flee_start", (s,sd) =>
            {
                sd.Threat = s.ThreatPos();
                s.Emit("hiss", 0.5f, 0.95f, 1.1f);
            });
            T("flee_start", (s,sd) =>
            {
                // r below 0.45 sprints and below 0.7 climbs a wall. Below 0.85 it goes to a
                // ceiling, but only if one is found within 400 * U. Anything else, including r =
                // 0.8 with no ceiling, goes to a low gap if one exists, or else sprints.
                float r = Random.value;
                var next = new SD{ Threat = sd.Threat };
                if (r < 0.45f) s.SetState("flee_sprint", next);
                else if (r < 0.7f) s.SetState("flee_wall", next);
                else if (r < 0.85f && s.FindCeilingAbove(s.Pos, 400 * U).Has) s.SetState("flee_ceiling", next);
                else s.SetState(s.FindLowGap(s.Pos, 500 * U).Has ? "flee_squeeze_hide" : "flee_sprint", next);
            });

            B("flee_sprint", (s,sd,dt) =>
            {
                // The threat and escape point are refreshed only once M.Now passes sd.Next, and
                // are then rescheduled 0.5 later.
                if (M.Now > sd.Next)
                {
                    sd.Next = M.Now + 0.5f;
                    sd.Threat = s.ThreatPos();
                    sd.P = s.AwayFrom(sd.Threat.V, 500 * U);
                }
                s.Goal(sd.P);
                if (s.CheckSqueeze()) return;
                s.CheckStuck(() => s.SetState("flee_wall", sd));
            });
            // While Fleeing, the timeout re-enters flee_sprint with the same sd, which keeps the
            // stored threat and schedule.
            T("flee_sprint", (s,sd) => s.SetState(s.Fleeing ? "flee_sprint" : "flee_hide",
                s.Fleeing ? sd : null));

            E("flee_wall", (s,sd) =>
            {
                Vector3N wp = s.FindWallNear(500 * U);
                sd.P = wp.Has ? wp.V + Vector3.up * 220 * U : s.AwayFrom(sd.Threat.Has ? sd.Threat.V : s.ThreatPos(), 400 * U);
            });
            B("flee_wall", (s,sd,dt) =>
            {
                s.PreferClimb = true;
                if (s.GoTo(sd.P) < 40 * U) {s.SetState("flee_hide"); return;}
                if (s.Surface == "ceiling") s.SetState("flee_ceiling", sd);
            });
            X("flee_wall", NoClimb);
            T("flee_wall", (s,sd) => s.SetState(s.Fleeing ? "flee_sprint" : "flee_hide"));

            E("flee_ceiling", (s,sd) =>
            {
                Vector3 away = s.AwayFrom(sd.Threat.Has ? sd.Threat.V : s.ThreatPos(), 350 * U);
                Vector3N cp = s.FindCeilingAbove(away, 450 * U);
                // Falls back to a ceiling straight above the spider. If that is missing too,
                // Behave hands over to flee_sprint.
                sd.P = cp.Has ? cp : s.FindCeilingAbove(s.Pos, 450 * U);
            });
            B("flee_ceiling", (s,sd,dt) =>
            {
                if (!sd.P.Has) {s.SetState("flee_sprint", sd); return;}
                s.PreferClimb = true;
                if (s.GoTo(sd.P) < s.CurH + 40 * U) s.SetState("flee_hide");
            });
            X("flee_ceiling", NoClimb);
            T("flee_ceiling", (s,sd) => s.SetState(s.Fleeing ? "flee_sprint" : "flee_hide"));

            E("flee_hide", (s,sd) => sd.P = s.FindCover(Tgt(s, out var t) ? t.Head : s.ThreatPos(), 500 * U));
            B("flee_hide", (s,sd,dt) => {if (sd.P.Has) s.GoTo(sd.P);});
            T("flee_hide", (s,sd) => s.SetState("flee_recover"));

            E("flee_squeeze_hide", (s,sd) => sd.P = s.FindLowGap(s.Pos, 500 * U));
            B("flee_squeeze_hide", (s,sd,dt) => {if (sd.P.Has) s.GoTo(sd.P, 0.6f);});
            T("flee_squeeze_hide", (s,sd) => s.SetState("flee_recover"));

            T("flee_recover", (s,sd) =>
            {
                if (s.Fleeing) {s.SetState("flee_sprint"); return;}
                // Each recovery lowers Aggression by 0.03, kept within 0.15 to 1; e.g. 0.16
                // becomes 0.15.
                s.Aggression = Mathf.Clamp(s.Aggression - 0.03f, 0.15f, 1f);
                if (Tgt(s, out _)) s.SetState(M.Chance(0.5f) ? "ambush_select" : "stalk_assess");
                else s.WanderNext();
            });

            // ------------------------------------------------------- react
            T("react_flinch", (s,sd) => s.Hunt());
            Dodge("react_dodge_left", -1);
            Dodge("react_dodge_right", 1);
            E("react_retreat_ceiling", (s,sd) =>
            {
                Vector3N cp = s.FindCeilingAbove(s.Pos, 450 * U);
                sd.P = cp.Has ? cp : s.FindCeilingAbove(s.AwayFrom(s.ThreatPos(), 200 * U), 450 * U);
            });
            B("react_retreat_ceiling", (s,sd,dt) =>
            {
                if (!sd.P.Has) {s.SetState("flee_start"); return;}
                s.PreferClimb = true;
                s.GoTo(sd.P);
            });
            X("react_retreat_ceiling", NoClimb);
            T("react_retreat_ceiling", (s,sd) =>
                s.SetState(s.Surface == "ceiling" ? "ambush_wait_ceiling" : "ambush_select"));
            E("react_threat", (s,sd) => s.Emit("hiss", 0.8f, 0.7f, 0.85f));
            B("react_threat", FaceTarget);
            // The chase odds are Aggression + 0.25, e.g. 0.5 gives a 0.75 chance.
            T("react_threat", (s,sd) => s.SetState(M.Chance(s.Aggression + 0.25f) ? "chase_sprint" : "flee_start"));
            E("react_curious", (s,sd) =>
            {
                // Without a noise position the spider looks toward LastSeenPos. If that is unset
                // too, Behave does nothing.
                if (!sd.Pos.Has) sd.Pos = s.LastSeenPos;
            });
            B("react_curious", (s,sd,dt) => {if (sd.Pos.Has) s.Face(sd.Pos.V);});
            T("react_curious", (s,sd) =>
            {
                if (s.TargetVisible) {s.SetState("stalk_assess"); return;}
                s.SetState("track_noise", new SD{ Pos = sd.Pos });
            });
        }
    }
}
