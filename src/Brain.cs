/*
 * Builds the spider's behaviour by attaching callbacks to StateDef entries looked up by state
 * name. The static constructor runs one Init group from each part of this partial class, and those
 * groups reuse the helpers below. E, B, T, X and L each overwrite one slot (Enter, Behave,
 * Timeout, Exit or Land), so only the last assignment for a given name and slot is kept. The six
 * Init groups set different state names, so their order changes nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Huntsman
{
    public static partial class Brain
    {
        /// <summary>
        /// All distances are written as multiples of U, e.g. 500 * U = 12.7.
        /// </summary>
        private const float U = 0.0254f;

        static Brain()
        {
            InitIdle();
            InitHunt();
            InitSqueeze();
            InitPounce();
            InitReactions();
            InitTransitions();
        }

        /// <summary>
        /// Has no body, but calling it still forces the static constructor to run first, which
        /// installs every handler.
        /// </summary>
        public static void Init()
        {
        }

        private static StateDef D(string n) {return States.ByName[n];}
        private static void E(string n, System.Action<Spider, SD> f) {D(n).Enter = f;}
        private static void B(string n, System.Action<Spider, SD, float> f) {D(n).Behave = f;}
        private static void T(string n, System.Action<Spider, SD> f) {D(n).Timeout = f;}
        private static void X(string n, System.Action<Spider, SD> f) {D(n).Exit = f;}
        private static void L(string n, System.Action<Spider, SD, float> f) {D(n).Land = f;}

        // per-tick probability scaled to frame time
        private static bool ChanceTick(float p, float dt)
        {
            // Compounds p over dt * 66 ticks. With p = 0.006, dt = 1/66 gives 0.006 and dt = 2/66
            // gives 1 - 0.994² ≈ 0.012, so the odds per unit of dt do not depend on frame rate.
            return Random.value < 1f - Mathf.Pow(1f - p, dt * 66f);
        }

        public static readonly HashSet<string> AirOK = new HashSet<string>
            {"pounce_leap", "ambush_drop", "chase_drop_down", "jump_up",
             "fall_airborne", "fall_righting", "react_dodge_left", "react_dodge_right"};

        private static void NoClimb(Spider s, SD sd) {s.PreferClimb = false;}
        /// <summary>
        /// Every caller treats an immune target exactly like a missing one.
        /// </summary>
        private static bool Tgt(Spider s, out Target t) {return Targets.TryGet(s.Target, out t) && !Targets.Immune(s.Target);}

        private static void FaceTarget(Spider s, SD sd, float dt)
        {
            if (Tgt(s, out var t)) s.Face(t.Feet);
            s.StrikeCheck(false);
        }

        private static void Listen(Spider s, SD sd, float dt)
        {
            // A noise older than 1 is ignored, but its flag stays set. A fresh one is cleared
            // before the switch so that it cannot retrigger react_curious.
            if (s.HasHeardNoise && M.Now - s.HeardNoise.T < 1f)
            {
                s.HasHeardNoise = false;
                s.SetState("react_curious", new SD{ Pos = s.HeardNoise.Pos });
            }
        }

        private static void KeepMoving(Spider s, SD sd, float dt)
        {
            if (s.LastGoal.Has) s.Goal(s.LastGoal, 0.6f);
        }

        // strike / squeeze are the universal exits from any chase state
        private static bool ChaseCommon(Spider s, SD sd, float dt)
        {
            // A true result means the state was changed or a strike was handled, so callers must
            // return at once.
            if (!Tgt(s, out _)) { s.Hunt(); return true; }
            if (s.StrikeCheck(true)) return true;
            if (!s.TargetVisible)
            {
                // sd.Blind counts only consecutive unseen time. At dt = 1/66 it passes 1.5 after
                // about 100 unseen frames.
                sd.Blind += dt;
                if (sd.Blind > 1.5f) { s.SetState("chase_lost_sight"); return true; }
            }
            else sd.Blind = 0;
            return s.CheckSqueeze();
        }

        private static Vector3 SweepPoint(Vector3 c)
        {
            // Traces up to six random headings from 30 * U above c. A heading is kept once its
            // trace gets past 35% of its 200 to 600 U length. For example, 400 U at fraction 0.5
            // hits 200 U out and yields a point 170 U along.
            for (int i = 0; i < 6; i++)
            {
                Vector3 d = M.YawDir(M.Rand(0, 360));
                Vector3 o = c + Vector3.up * 30 * U;
                var r = Trace.Line(o, o + d * M.Rand(200 * U, 600 * U));
                if (r.Fraction > 0.35f) return r.HitPos - d * 30 * U;
            }
            return c + M.VectorRand() * 200 * U;
        }

        // for squeeze_crawl/sideways: target may be gone
        private static (Vector3N,byte) SqueezeGoal(Spider s)
        {
            // A target that is out of sight is still steered at while inside the squeeze group.
            // Otherwise the goal falls back to SqueezeGoal or LastGoal, and Targets.None is passed
            // as the defer id in place of a target.
            if (Tgt(s, out var t) && (s.TargetVisible || s.St.Group == "squeeze"))
                return (t.Center, s.Target);
            return (s.SqueezeGoal.Has ? s.SqueezeGoal : s.LastGoal, Targets.None);
        }

        private static System.Action<Spider,SD,float> AmbushWait(string kind)
        {
            return (s,sd,dt) =>
            {
                if (!Tgt(s, out var t)) return;
                float d = s.TargetDist;
                if (kind == "ceiling")
                {
                    float h = M.Flat(t.Feet - s.Pos).magnitude;
                    if (s.Pos.y > t.Feet.y && h < 146.4f * U && s.Pos.y - t.Feet.y < 420 * U)
                    {
                        s.SetState("ambush_drop");
                        return;
                    }
                }
                else
                {
                    // The pounce test runs first, so an unwatched target within 134.2 * U gets
                    // pounce_windup. Here strike_lunge fires only while the spider is watched.
                    if (d < 244 * U && !s.Watched) {s.SetState("pounce_windup"); return;}
                    if (d < 134.2f * U) {s.SetState("strike_lunge"); return;}
                }
                if (s.TargetVisible && M.Now > sd.NextTrack)
                {
                    sd.NextTrack = M.Now + M.Rand(2f, 4f);
                    s.SetState("ambush_track_target", new SD{ Back = "ambush_wait_" + kind });
                }
            };
        }

        private static System.Action<Spider,SD,float> Flank(int side)
        {
            return (s,sd,dt) =>
            {
                if (!Tgt(s, out var t)) {s.Hunt(); return;}
                if (s.Watched) {s.SetState("stalk_freeze"); return;}
                if (s.StrikeCheck(false)) return;
                Vector3 facing = M.Flat(t.Aim).normalized;
                Vector3 right = Vector3.Cross(Vector3.up, facing);
                // The goal is 280 * U to the side of the target's flat aim, 60 * U behind its feet
                // and 30 * U up. Side 1 uses Cross(up, facing), which is +x when facing is +z.
                Vector3 p = t.Feet + right * side * 280 * U - facing * 60 * U + Vector3.up * 30 * U;
                if (s.GoTo(p, defer: s.Target) < 60 * U) {s.SetState("stalk_close"); return;}
                if (s.CheckSqueeze()) return;
                s.CheckStuck(null);
            };
        }

        // shared body for the two dodge states
        private static void Dodge(string name, int side)
        {
            E(name, (s,sd) => sd.P = s.Pos + M.SCross(s.Fwd, s.Up) * side * 220 * U);
            B(name, (s,sd,dt) => s.Goal(sd.P));
            T(name, (s,sd) => {s.SetState(Tgt(s,out _) ? "chase_sprint" : "flee_start");});
        }
    }
}
