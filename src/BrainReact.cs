/*
 * Fills in the transition states. Surface changes keep walking to the last goal, while jump and
 * fall states wait for landing or the timeout and then hand control back through Resume. The death
 * states chain into despawning.
 */
using UnityEngine;

namespace Huntsman
{
    public static partial class Brain
    {
        private static void InitTransitions()
        {
            B("climb_to_wall", KeepMoving);
            B("climb_to_ceiling", KeepMoving);
            B("climb_to_floor", KeepMoving);
            B("ledge_wrap", KeepMoving);

            E("jump_up", (s,sd) =>
            {
                Vector3 goal = sd.P.Has ? sd.P.V : s.Pos + s.Fwd * 100 * U + Vector3.up * 150 * U;
                s.Leap(goal + Vector3.up * 30 * U, 300 * U);
            });
            L("jump_up", (s,sd,v) => s.Resume());
            T("jump_up", (s,sd) => {if (!s.Air) s.Resume();});
            // A landing value above 350 * U goes through fall_righting before resuming.
            L("fall_airborne", (s,sd,v) => s.SetState(v > 350 * U ? "fall_righting" : "fall_land"));
            T("fall_airborne", (s,sd) => {if (!s.Air) s.SetState("fall_land");});
            T("fall_land", (s,sd) => s.Resume());
            T("fall_righting", (s,sd) => {if (!s.Air) s.Resume();});

            T("death_spasm", (s,sd) => s.SetState("death_curl"));
            T("death_curl", (s,sd) => s.SetState("dead"));
            T("dead", (s,sd) => Main.Despawn(s));
        }
    }
}
