/*
 * Fills in the squeeze states. Flatten and fold lead into crawl, and crawl and sideways steer at
 * SqueezeGoal until the spider is no longer Cramped. squeeze_exit then returns to the state saved
 * in SqueezeReturn.
 */
using UnityEngine;

namespace Huntsman
{
    public static partial class Brain
    {
        private static void InitSqueeze()
        {
            T("squeeze_flatten", (s,sd) => s.SetState("squeeze_fold_legs"));
            T("squeeze_fold_legs", (s,sd) => s.SetState("squeeze_crawl"));
            B("squeeze_crawl", (s,sd,dt) =>
            {
                var (goal, tgt) = SqueezeGoal(s);
                if (goal.Has) s.GoTo(goal, defer: tgt);
                if (s.StrikeCheck(false)) return;
                if (!s.Cramped)
                {
                    sd.Free += dt;
                    // Exiting needs more than 0.4 of continuous uncramped time, and any cramped
                    // tick resets sd.Free.
                    if (sd.Free > 0.4f) {s.SetState("squeeze_exit"); return;}
                }
                else sd.Free = 0;
                s.CheckStuck(() => s.SetState("squeeze_sideways"));
            });
            T("squeeze_crawl", (s,sd) => s.SetState(s.Cramped ? "squeeze_crawl" : "squeeze_exit"));

            B("squeeze_sideways", (s,sd,dt) =>
            {
                s.Sideways = true;
                var (goal, tgt) = SqueezeGoal(s);
                if (goal.Has) s.GoTo(goal, defer: tgt);
                s.CheckStuck(() => s.SetState("squeeze_stuck"));
            });
            T("squeeze_sideways", (s,sd) => s.SetState(s.Cramped ? "squeeze_crawl" : "squeeze_exit"));

            T("squeeze_exit", (s,sd) =>
            {
                string ret = s.SqueezeReturn;
                // SqueezeReturn is cleared before use. A saved state in the squeeze group is
                // refused, so the exit cannot loop back into squeezing.
                s.SqueezeReturn = null;
                if (ret != null && States.ByName.TryGetValue(ret, out var d) && d.Group != "squeeze")
                    s.SetState(ret);
                else s.Hunt();
            });

            E("squeeze_stuck", (s,sd) =>
            {
                Vector3 side = M.SCross(s.Fwd, s.Up) * (M.Chance(0.5f) ? 1 : -1);
                // Backs off 120 * U to a random side and 60 * U backward.
                sd.P = s.Pos + side * 120 * U - s.Fwd * 60 * U;
            });
            B("squeeze_stuck", (s,sd,dt) => s.Goal(sd.P, 0.4f));
            T("squeeze_stuck", (s,sd) =>
            {
                // Climbing is preferred for the next 2 after the spider gives up on the squeeze.
                s.PreferClimb = true; s.PreferClimbUntil = M.Now + 2f;
                s.Hunt();
            });

            B("squeeze_wedge_wait", (s,sd,dt) =>
            {
                if (!Tgt(s, out _)) return;
                float d = s.TargetDist;
                // Lunges within 170.8 * U even when watched, but pounces within 317.2 * U only
                // when unwatched.
                if (d < 170.8f * U) {s.SetState("strike_lunge"); return;}
                if (d < 317.2f * U && !s.Watched) {s.SetState("pounce_windup"); return;}
            });
            T("squeeze_wedge_wait", (s,sd) => s.Hunt());
        }
    }
}
