/*
 * Holds the pounce and strike states that call TryKill. A windup leads to a leap, with kill
 * attempts in mid-air, on landing and in pounce_land, and pounce_miss goes back to chase_sprint.
 * strike_lunge closes in and strikes within range.
 */
using UnityEngine;

namespace Huntsman
{
    public static partial class Brain
    {
        private static void InitPounce()
        {
            E("pounce_windup", (s,sd) => s.Emit("hiss", 0.25f, 1.1f, 1.3f));
            B("pounce_windup", (s,sd,dt) => {if (Tgt(s, out var t)) s.Face(t.Feet);});
            T("pounce_windup", (s,sd) =>
            {
                if (!Tgt(s, out var t)) {s.Hunt(); return;}
                s.SetState("pounce_leap");
                // The leap aims 0.25 s ahead of the target. Max(1, SpeedMult) always gives
                // SpeedMult, so the leap speed is about 678.5 units.
                s.Leap(t.Center + t.Vel * 0.25f, 575 * U * Mathf.Max(1f, Spider.SpeedMult));
                s.Emit("pounce", 0.6f, 0.9f, 1.1f);
            });

            B("pounce_leap", (s,sd,dt) =>
            {
                // Contact within 97.6 * U while in the air clears Air before TryKill runs.
                if (Tgt(s, out var pt) && s.Air && Vector3.Distance(pt.Center, s.Pos) < 97.6f * U)
                {
                    s.Air = false;
                    s.TryKill(s.Target);
                }
            });
            L("pounce_leap", (s,sd,v) =>
            {
                // Landing and pounce_land both accept a kill within 122 * U. A failed TryKill
                // falls through to the next state.
                if (Tgt(s, out var t) && s.TargetDist < 122 * U && s.TryKill(s.Target)) return;
                s.SetState("pounce_land");
            });
            T("pounce_leap", (s,sd) => {if (!s.Air) s.SetState("pounce_miss");});
            T("pounce_land", (s,sd) =>
            {
                if (Tgt(s, out var t) && s.TargetDist < 122 * U && s.TryKill(s.Target)) return;
                s.SetState("pounce_miss");
            });
            T("pounce_miss", (s,sd) => s.SetState("chase_sprint"));

            B("strike_lunge", (s,sd,dt) =>
            {
                if (!Tgt(s, out var t)) {s.Hunt(); return;}
                s.Goal(t.Center);
                if (s.TargetDist < 103.7f * U) s.TryKill(s.Target);
            });
            T("strike_lunge", (s,sd) => s.SetState("chase_sprint"));

            B("strike_kill", (s,sd,dt) => s.Stop());
            T("strike_kill", (s,sd) =>
            {
                // With a positive Prefs.FleeTime the spider flees after a kill. Otherwise it hunts
                // again.
                if (Prefs.FleeTime > 0) s.StartFleeing();
                else s.Hunt();
            });
        }
    }
}
