/*
 * Simulates and renders one creature per Spider instance, and every live instance sits in the
 * static All list. On the authority instance Update runs Think: Perceive picks a target, the
 * current state's Behave callback sets a move goal, speed and facing, and then MoveStep or AirStep
 * moves the body over surfaces with traces while AntiStuck escalates recovery when progress
 * stalls. Other instances take position, rotation and height from pushed snapshots and interpolate
 * between them. On every instance Animate then builds the body frame, steps the feet and solves
 * the leg joints from the current posture, and Place lays each mesh piece along those joints.
 * SetState is the one path for state changes: it runs the old state's Exit, then the new state's
 * Enter.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AI;
using Vec = UnityEngine.Vector3;

namespace Huntsman;

// The sim entity: movement, leg IK, animation, decisions and sound.
public class Spider
{
    /// <summary>
    /// Registry of live spiders. Create adds to it and Destroy removes from it, and Find and
    /// AllocId scan it linearly, so lookups cost one pass over all spiders.
    /// </summary>
    public static readonly List<Spider> All = new();

    /// <summary>
    /// Cursor for AllocId. It wraps from 254 back to 0, so AllocId never hands out 255.
    /// </summary>
    private static byte nextId;

    /// <summary>
    /// Multiplies every rest-skeleton offset, IK point, segment length and reach, so body size and
    /// foot reach scale together.
    /// </summary>
    public const float Scale = 1.22f;
    public const float SpeedMult = 1.18f;
    public const float BaseAggression = 0.9f;
    /// <summary>
    /// Speeds are divided by this to get the "units" figures in the gait formulas, and acceleration
    /// constants are multiplied by it. For example a speed of 10 gives 10 / 0.0127 ≈ 787 units.
    /// </summary>
    public const float SPD = 0.0127f;
    /// <summary>
    /// RunSpeed multiplies this by SpeedMult and Prefs.Speed, so with Prefs.Speed at 1 the full run
    /// speed is 10.414 × 1.18 ≈ 12.29.
    /// </summary>
    public const float BaseRunSpeed = 10.414f;

    /// <summary>
    /// Scales small animation amplitudes (bob, tremble, step arc, palp and leg wiggle) and the ring
    /// radii that Unstick samples.
    /// </summary>
    private const float U = 0.0254f;
    /// <summary>
    /// Downward acceleration in AirStep. Leap also uses it to solve the launch rise, so the arc
    /// reaches the target height at the computed flight time.
    /// </summary>
    private const float Gravity = 15f;
    /// <summary>
    /// Swept-hull radius for ClearPath, OpenDirection and airborne sweeps, and the overlap radius
    /// for HullFree. Ground movement sweeps with CrawlR, which can be smaller.
    /// </summary>
    private const float HullR = 0.2286f;
    /// <summary>
    /// Added to the headroom probe length in DesiredHeight and used as the probe depth on each side
    /// of a surface in Climbable.
    /// </summary>
    private const float BodyTop = 0.3048f;

    /// <summary>
    /// Lookup and network key. Create returns the existing spider when the id is already in All, so
    /// ids stay unique in the list.
    /// </summary>
    public byte Id;
    /// <summary>
    /// True on the instance that runs Think and broadcasts sounds. When false, the pose comes only
    /// from PushSnapshot and ApplyState.
    /// </summary>
    public bool Authority;

    public GameObject Root;
    private Transform[] pieceT;
    private AudioSource audio;

    // Authoritative — host sims, everyone else interpolates
    public Vec Pos, Up = Vec.up, Fwd = Vec.forward;
    /// <summary>
    /// Id of the current StateDef. ApplyState copies it to non-authority instances, and
    /// PostureState reads it back, so every instance animates the same posture.
    /// </summary>
    public int StateId;
    /// <summary>
    /// Airborne mirrors Air at the end of each Think, so Animate and remote copies see the same
    /// flag without reading the mover's internal field.
    /// </summary>
    public bool Dead, Airborne;
    /// <summary>
    /// Height of the body above the feet. Animate falls back to RestHeight while this is zero or
    /// negative.
    /// </summary>
    public float BodyHeight;

    /// <summary>
    /// Targets.None means no target. Perceive rewrites this on every perception tick, and
    /// TakeDamage can override it with the attacker.
    /// </summary>
    public byte Target = Targets.None;
    public byte LastTarget = Targets.None;
    public float Health, MaxHealth;
    /// <summary>
    /// Starts far in the past, so any check for recent damage stays false until TakeDamage first
    /// stamps it.
    /// </summary>
    public float LastHurt = -100;
    public byte LastAttacker = Targets.None;

    /// <summary>
    /// Holds the newest three snapshots with the newest at index 0. PushSnapshot shifts older
    /// entries down and drops whatever was at index 2.
    /// </summary>
    private readonly Snap[] snaps = new Snap[3];
    private int snapCount;
    /// <summary>
    /// Remote copies render this many seconds behind the current time, so the render time usually
    /// falls between two received snapshots instead of beyond the newest.
    /// </summary>
    private const float InterpDelay = 0.1f;

    // State machine
    public StateDef St;
    /// <summary>
    /// Name used to look up St in States.ByName. Transient and CheckSqueeze save it so the state
    /// can be resumed later.
    /// </summary>
    public string StateName;
    public SD Sd;
    /// <summary>
    /// Start time of the current state. TimeIn and Expired measure from it.
    /// </summary>
    private float stateT0;
    /// <summary>
    /// Drawn between the state's DurMin and DurMax on entry. Think runs the Timeout callback or
    /// DefaultNext once TimeIn reaches it.
    /// </summary>
    private float stateDur;
    /// <summary>
    /// Bumped by every SetState. Think compares it before and after Behave to tell whether the
    /// callback already switched state, so the timeout is not applied to the new state.
    /// </summary>
    private int stateSerial;
    /// <summary>
    /// State to return to after a transient move-group state. Resume clears it whether or not it is
    /// used.
    /// </summary>
    private string resumeState;
    private SD resumeSd;

    // Mover
    public float Speed;
    public Vec Vel;
    /// <summary>
    /// Current body height. It eases toward DesiredHeight and also caps CrawlR, so a flattened body
    /// sweeps a thinner hull.
    /// </summary>
    public float CurH;
    /// <summary>
    /// Last travel direction. It carries the heading between ticks so that turning is rate-limited,
    /// and AntiStuck uses it as the direction to avoid.
    /// </summary>
    private Vec moveDir;
    private bool hasMoveDir;
    /// <summary>
    /// Cleared at the start of every Think, so a state must set it again on each tick through Goal,
    /// GoTo or Pursue or the spider coasts to a stop.
    /// </summary>
    public Vector3N MoveGoal;
    /// <summary>
    /// Persists across ticks. When set through GoTo it holds the final destination rather than the
    /// next waypoint, which is what OpenDirection, CheckSqueeze and the leap in AntiStuck aim for.
    /// </summary>
    public Vector3N LastGoal;
    public Vector3N FacePos;
    /// <summary>
    /// Reset to zero at the start of every Think, like MoveGoal.
    /// </summary>
    public float WantSpeed;
    public bool Sideways;
    public bool Backward;
    /// <summary>
    /// True while AirStep owns movement. Detach and Leap set it; landing in AirStep and Unstick
    /// clear it.
    /// </summary>
    public bool Air;
    /// <summary>
    /// While true, TrySqueezeUnder refuses, so steep surfaces are climbed if Climbable allows
    /// rather than crawled under.
    /// </summary>
    public bool PreferClimb;
    /// <summary>
    /// Think clears PreferClimb once this time has passed. A zero value means there is no expiry.
    /// </summary>
    public float PreferClimbUntil;
    /// <summary>
    /// Set by DesiredHeight when headroom is below three quarters of rest height. CheckSqueeze
    /// reads it to enter a squeeze state.
    /// </summary>
    public bool Cramped;
    /// <summary>
    /// Until this time DesiredHeight caps the body at 30 percent of rest height, which keeps the
    /// body low right after TrySqueezeUnder.
    /// </summary>
    private float squeezeUntil;
    /// <summary>
    /// Grows while the spider moves under 15 percent of its wanted speed and decays at twice the
    /// rate while it moves. CheckStuck fires once it exceeds 0.8 s.
    /// </summary>
    public float StuckTime;
    /// <summary>
    /// Time spent starting steps inside geometry. AntiStuck relocates the spider once this exceeds
    /// 0.4 s.
    /// </summary>
    private float solidTime;
    /// <summary>
    /// Marks whether this tick's step began inside geometry. Think resets it before moving.
    /// </summary>
    private bool solidStep;
    private float airTime;
    /// <summary>
    /// Next time AntiStuck may record a free position into goodPos, which limits recording to twice
    /// per second.
    /// </summary>
    private float nextGood;
    /// <summary>
    /// Start of the current 1.1 s progress window in AntiStuck. windowPos is the position at that
    /// moment.
    /// </summary>
    private float windowStart;
    /// <summary>
    /// Until this time Think replaces the goal with a point 5.588 along detour and runs at least 60
    /// percent of RunSpeed.
    /// </summary>
    private float detourUntil;
    private bool windowOpen;
    private Vec windowPos;
    private Vec detour;
    private Vec goodPos;
    private bool hasGood;
    /// <summary>
    /// Escalation step for failed progress windows: 1 detours and toggles PreferClimb, 2 leaps, 3
    /// detours the other way, and the next failure unsticks and resets to 0.
    /// </summary>
    private int stuckLvl;
    /// <summary>
    /// Height at simulation start. Dropping 300 below it counts as falling out of the world.
    /// </summary>
    private float spawnY;

    // Navigation
    private float navNext;
    /// <summary>
    /// Time after which Navigate asks the navmesh for a fresh path.
    /// </summary>
    private float navPathT;
    private Vector3N navPoint;
    private Vector3N navGoal;
    /// <summary>
    /// Remaining navmesh corners. Navigate removes entries from the front as they are reached and
    /// keeps at least one.
    /// </summary>
    private List<Vec> navPath;
    /// <summary>
    /// One path object shared by all spiders. NavPath copies its corners into a new list, so
    /// callers never keep a reference into it.
    /// </summary>
    private static NavMeshPath navMeshPath;

    // Mind
    public float Aggression;
    public int MemSpotted;
    /// <summary>
    /// Counts hits taken. Hunt subtracts 3 each time it uses this count to choose a ceiling run or
    /// zigzag.
    /// </summary>
    public int MemShot;
    public int MemStuck;
    public int MemKills;
    /// <summary>
    /// Set only by Perceive and cleared on every perception tick before the line-of-sight test.
    /// </summary>
    public bool TargetVisible;
    /// <summary>
    /// True when the target is visible and its aim points within the IsWatchedBy cone of this
    /// spider.
    /// </summary>
    public bool Watched;
    public Vector3N LastSeenPos;
    /// <summary>
    /// Cleared on every perception tick. It is set only when a heard noise comes from the current
    /// target or from a target adopted through that noise.
    /// </summary>
    public Vector3N TargetHeard;
    public float LastSeenTime;
    public Trails.Noise HeardNoise;
    public bool HasHeardNoise;
    /// <summary>
    /// Trails.Heard is queried with this time, and it moves to the current time whenever a noise is
    /// reported.
    /// </summary>
    private float noiseSince;
    private float nextPerceive;
    private float nextPainSound;
    private float nextReact;
    /// <summary>
    /// StrikeCheck rolls for a pounce at most once per 1.4 s.
    /// </summary>
    public float NextPounce;
    /// <summary>
    /// CheckSqueeze stores the state that was running and its goal, so the squeeze states can
    /// return to them.
    /// </summary>
    public string SqueezeReturn;
    public Vector3N SqueezeGoal;
    /// <summary>
    /// Fleeing stays true while M.Now is before this time, and TryKill refuses during that time.
    /// </summary>
    public float FleeUntil;

    // ----------------------------------------------------------- leg solver

    private readonly AnimState anim = new();

    /// <summary>
    /// Body position and frame (forward, left, up) written by Animate. BodyW and DirW read them, so
    /// those helpers are only meaningful after Animate has set them this frame.
    /// </summary>
    private Vec bodyPos;
    private Vec bFb;
    private Vec bLb;
    private Vec bUb;

    /// <summary>
    /// Scratch buffer reused by every SolveLeg call. SolveLeg refills it from the rest points at
    /// the start and finishes reading it before returning.
    /// </summary>
    private static readonly Vector2[] IkPoints = new Vector2[4];

    // Body-local point and offset -> world.
    private Vec BodyW(Vec v) => bodyPos + bFb * ((v.x - Skeleton.Body.x) * Scale)
                                        + bLb * ((v.y - Skeleton.Body.y) * Scale)
                                        + bUb * ((v.z - Skeleton.Body.z) * Scale);
    /// <summary>
    /// Same mapping as BodyW for a direction, with no origin, no Skeleton.Body subtraction and no
    /// Scale.
    /// </summary>
    private Vec DirW(Vec v) => bFb * v.x + bLb * v.y + bUb * v.z;

    // Where a foot wants to be — below its ideal spot, on whatever is there.
    private static bool FootTarget(Vec hipW, Vec ideal, Vec up, out Vec pos)
    {
        // First aim from the hip at a point just above the ideal spot. A hit in the first 90
        // percent of the line means something stands in between, so the foot rests on it.
        var set = Trace.Line(hipW, ideal + up * 0.092964f);
        if (set.Hit && set.Fraction < 0.9f)
        { pos = set.HitPos; return true; }

        // Otherwise trace along -up through the ideal spot, from 0.87 above it to 1.43 below it.
        var dn = Trace.Line(ideal + up * 0.867664f,
                            ideal - up * 1.4254481f);
        if (dn.Hit)  { pos = dn.HitPos;  return true; }
        // Then sweep from that low end back toward a point below the hip, which catches a ledge
        // the ideal spot overhangs.
        var dn2 = Trace.Line(ideal - up * 1.4254481f,
                             hipW - up * 0.805688f);
        if (dn2.Hit) { pos = dn2.HitPos; return true; }

        // No surface was found: hang the foot 0.37 below the ideal spot and report it unplanted,
        // which makes Animate start another step.
        pos = ideal - up * 0.371856f; return false;
    }

    /// <summary>
    /// The crawl hull shrinks with height: CurH 0.1 gives 0.09, while CurH 0.3 is capped at HullR
    /// (0.2286).
    /// </summary>
    private float CrawlR => Mathf.Min(HullR, CurH * 0.9f);

    /// <summary>
    /// Solves the leg in the vertical plane through hip and target, with x along the ground toward
    /// the target and y along ub. Three segments are pulled alternately from the tip and from the
    /// hip for up to 12 rounds. The lower shape is then laid rotated along the last segment, and
    /// six world joints go into outJ.
    /// </summary>
    private void SolveLeg(Rest.Leg rest, Vec[] outJ, Vec hipW, Vec tgt, Vec ub)
    {
        Vec rel = tgt - hipW;
        // Splits hip-to-target into its rise along ub and the remaining horizontal offset, which
        // gives the 2D goal (dist, rise).
        float rise = Vec.Dot(rel, ub);
        Vec fwd = rel - ub * rise;
        float dist = fwd.magnitude;
        // With the target almost straight above or below the hip the horizontal direction is
        // undefined, so use the rest hip-to-tip direction flattened onto the ground plane.
        if (dist < 0.00025399998f)
        {
            fwd = DirW(rest.Tip - rest.Hip);
            fwd = fwd - ub * Vec.Dot(fwd, ub);
            fwd.Normalize();
            dist = 0f;
        }
        else
        {
            fwd = fwd / dist;
        }
        // Sideways axis of the plane. Each joint is pushed along it by its rest shape offset.
        Vec side = M.SCross(ub, fwd);

        Vector2[] p = IkPoints;
        // Start from the rest IK points on every call, so the solution does not depend on earlier
        // frames.
        for (int i = 0; i < 4; i++)
            p[i] = rest.IkP[i] * Scale;

        var goal = new Vector2(dist, rise);
        for (int iter = 0; iter < 12; iter++)
        {
            // Backward pass: pin the tip on the goal and walk toward the hip, restoring each
            // segment to IkLen × Scale.
            p[3] = goal;
            for (int i = 2; i >= 0; i--)
            {
                Vector2 seg = p[i] - p[i + 1];
                float len = seg.magnitude;
                // Two points coincide, so pick a fixed direction (up here, along x in the forward
                // pass) instead of dividing by zero.
                if (len < 1e-06f)
                {
                    len = 1f;
                    seg = new Vector2(0f, 1f);
                }
                p[i] = p[i + 1] + seg / len * (rest.IkLen[i] * Scale);
            }
            // Forward pass: pin the root back on the hip origin and restore lengths outward.
            p[0] = Vector2.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector2 seg = p[i + 1] - p[i];
                float len = seg.magnitude;
                if (len < 1e-06f)
                {
                    len = 1f;
                    seg = new Vector2(1f, 0f);
                }
                p[i + 1] = p[i] + seg / len * (rest.IkLen[i] * Scale);
            }
            // Stop once the tip lies within about 0.00254 of the goal (the square root of the
            // threshold).
            if ((p[3] - goal).sqrMagnitude < 6.4515993e-06f)
                break;
        }

        // Keep the knee on the upper side of the hip-to-tip chord.
        Vector2 tip = p[3];
        float tipLen = tip.magnitude;
        if (tipLen > 2.54e-06f)
        {
            // The unit normal of the hip-to-tip chord is flipped to point upward. If the knee p[1]
            // lies below the chord, joints 1 to 3 are mirrored across the chord line, and the tip,
            // which lies on that line, stays put.
            var normal = new Vector2(-tip.y / tipLen, tip.x / tipLen);
            if (normal.y < 0f)
                normal = -normal;
            if (Vector2.Dot(p[1], normal) < 0f)
            {
                for (int i = 1; i < 4; i++)
                    p[i] -= 2f * Vector2.Dot(p[i], normal) * normal;
            }
        }

        // How far the final segment has rotated away from its rest angle. The rest lower-leg
        // points are rotated by this amount so they follow it.
        float lowAng = Mathf.Atan2(p[3].y - p[2].y, p[3].x - p[2].x) - rest.LowAng;
        float cos = Mathf.Cos(lowAng);
        float sin = Mathf.Sin(lowAng);
        Vec[] shape = rest.Shape;

        // Maps plane coordinates to world space and adds the joint's rest sideways offset.
        void Put(int j, float along, float height)
        {
            outJ[j] = hipW + fwd * along + ub * height + side * (shape[j].y * Scale);
        }

        Put(0, 0f, 0f);
        Put(1, p[1].x, p[1].y);
        Put(2, p[2].x, p[2].y);
        // Joints 3 to 5 are rest lower-leg offsets from joint 2, rotated by lowAng and scaled.
        for (int j = 3; j < 6; j++)
        {
            float lx = rest.Low[j].x * Scale;
            float ly = rest.Low[j].y * Scale;
            Put(j, p[2].x + lx * cos - ly * sin, p[2].y + lx * sin + ly * cos);
        }
    }

    private void OnStepLand()
    {
        // Landings come from up to eight legs, so only 16 percent of them make a sound.
        if (M.Chance(0.16f))
            PlaySound("step", 0.07f, 1.5f, 1.85f);
    }

    /// <summary>
    /// Builds the animated pose: it blends the posture parameters toward the current state's
    /// values, then derives the body frame from foot heights, then steps or frees each foot and
    /// solves the legs, and finally places the palps and abdomen. Place reads the results from
    /// anim.
    /// </summary>
    private void Animate(float dt)
    {
        float now = M.Now;
        AnimState a = anim;
        StateDef pose = PostureState;
        // At 60 fps the blend is 0.1 per frame, so posture parameters settle over a few tenths of
        // a second.
        float blend = Mathf.Min(1f, dt * 6f);
        a.H = Mathf.Lerp(a.H, pose.H, blend);
        a.Spread = Mathf.Lerp(a.Spread, pose.Spread, blend);
        a.Lift = Mathf.Lerp(a.Lift, pose.Lift, blend);
        a.Abdomen = Mathf.Lerp(a.Abdomen, pose.Abdomen, blend);
        a.Palps = Mathf.Lerp(a.Palps, pose.Palps, blend);
        a.Tremble = Mathf.Lerp(a.Tremble, pose.Tremble, blend);
        a.Curl = Mathf.Lerp(a.Curl, pose.Curl, blend);
        a.Lean = Mathf.Lerp(a.Lean, pose.Lean, blend);
        a.Reach = Mathf.Lerp(a.Reach, pose.Reach, blend);
        a.Tap = Mathf.Lerp(a.Tap, pose.Tap, blend);
        a.Gait = Mathf.Lerp(a.Gait, pose.Gait, blend);
        a.Stride = Mathf.Lerp(a.Stride, pose.Stride, blend);

        float tremble = a.Tremble;
        Vec pos = Pos;
        Vec fwd = Fwd;
        Vec up = Up;
        Vec left = M.SCross(up, fwd);

        // Velocity is measured from position change rather than Vel, so it also works on remote
        // copies that only interpolate. Jumps faster than 100 per second are treated as teleports
        // and give zero.
        if (dt > 0f && a.HasLast)
        {
            Vec v = (pos - a.LastPos) / dt;
            if (v.sqrMagnitude > 10000f)
                v = Vec.zero;
            a.Vel = Vec.Lerp(a.Vel, v, Mathf.Min(1f, dt * 8f));
        }
        a.LastPos = pos;
        a.HasLast = true;

        float speed = a.Vel.magnitude;
        float units = speed / SPD;
        float height = BodyHeight > 0f ? BodyHeight : RestHeight;
        Vec ground = pos - up * height;
        // One gait cycle per 1.177544 of distance travelled. Taking the value mod 1 keeps it in
        // [0, 1).
        a.Phase = (a.Phase + dt * speed / 1.177544f) % 1f;

        // Tilt the body to follow where the feet stand.
        float front = 0f, back = 0f, plusSide = 0f, minusSide = 0f;
        // Sums foot heights above the ground plane for the front pairs (Index 0 and 1) against the
        // rest, and for each side, to tilt the body.
        for (int i = 0; i < 8; i++)
        {
            LegAnim leg = a.Legs[i];
            if (!leg.HasFoot)
                continue;
            float footH = Vec.Dot(leg.Foot - ground, up);
            Rest.Leg rest = Rest.Legs[i];
            if (rest.Index <= 1)
                front += footH;
            else
                back += footH;
            if (rest.Side == 1)
                plusSide += footH;
            else
                minusSide += footH;
        }
        // If the front feet sum 1 higher than the rear, pitch gains -(1)/11.15568 ≈ -0.09 on top
        // of the Lean term. The foot part is clamped to ±0.4 and roll to ±0.35.
        float pitch = a.Lean * 0.35f + Mathf.Clamp(-(front - back) / 11.15568f, -0.4f, 0.4f);
        float roll = Mathf.Clamp((plusSide - minusSide) / 13.63472f, -0.35f, 0.35f);
        if (tremble > 0.01f)
        {
            pitch += (UnityEngine.Random.value - 0.5f) * 0.05f * tremble;
            roll += (UnityEngine.Random.value - 0.5f) * 0.05f * tremble;
        }

        // Pitch is applied about the left axis first, then roll about the pitched forward axis.
        Vec bf = M.RotS(fwd, left, pitch);
        Vec bu = M.RotS(up, left, pitch);
        Vec bl = left;
        bl = M.RotS(bl, bf, roll);
        bu = M.RotS(bu, bf, roll);

        // Two bobs per gait cycle, scaled by speed up to full at 250 units, plus a slow bob that
        // keeps going at rest.
        float bob = Mathf.Sin(a.Phase * Mathf.PI * 4f) * 0.7f * Scale * U * Mathf.Min(units / 250f, 1f)
                  + Mathf.Sin(now * 2.1f) * 0.3f * Scale * U;
        bodyPos = pos + bu * bob + M.VectorRand() * (tremble * 0.5f * Scale * U);
        bFb = bf;
        bLb = bl;
        bUb = bu;
        a.BodyPos = bodyPos;
        a.Fb = bf;
        a.Lb = bl;
        a.Ub = bu;

        // Step time is 0.24 s at rest and falls 0.00016 s per unit, reaching the 0.05 floor near
        // 1188 units. It is then divided by Gait, which is floored at 0.25.
        float stepDur = Mathf.Clamp(0.24f - units * 0.00016f, 0.05f, 0.24f) / Mathf.Max(a.Gait, 0.25f);
        // The two leg groups alternate: a leg normally waits while any leg of the other group is
        // mid-step.
        bool group0Stepping = false;
        bool group1Stepping = false;
        for (int i = 0; i < 8; i++)
        {
            if (a.Legs[i].Stepping)
            {
                if (Rest.Legs[i].Group == 0)
                    group0Stepping = true;
                else
                    group1Stepping = true;
            }
        }

        // Far from the player the feet skip their traces.
        Transform head = BoneLib.Player.Head;
        // 5806.44 is 76.2 squared. Beyond that distance from the player's head the feet use the
        // ideal spot without traces and count as planted.
        bool far = head != null && (pos - head.position).sqrMagnitude > 5806.4395f;
        Vec body = Skeleton.Body;

        for (int i = 0; i < 8; i++)
        {
            Rest.Leg rest = Rest.Legs[i];
            LegAnim leg = a.Legs[i];
            Vec hip = BodyW(rest.Hip);
            // Spread slides the stance point from the hip (0) out to the rest tip (1).
            float sx = rest.Hip.x + (rest.Tip.x - rest.Hip.x) * a.Spread;
            float sy = rest.Hip.y + (rest.Tip.y - rest.Hip.y) * a.Spread;
            // The ideal spot leads by 60 percent of one step's travel, so the feet land ahead of a
            // moving body.
            Vec ideal = ground + fwd * ((sx - body.x) * Scale) + left * ((sy - body.y) * Scale) + a.Vel * (stepDur * 0.6f);
            float reach = rest.Reach * Scale;
            Vec want = ideal;
            bool free = false;

            // Curling or death, airborne flailing, raised front legs, and the reaching Side 1
            // front leg each set a wanted point that bypasses stepping. Earlier branches take
            // priority.
            if (Dead || a.Curl > 0.45f)
            {
                want = Vec.Lerp(ideal, hip + (bodyPos - hip) * 0.5f - bu * (height * 0.2f), Mathf.Min(a.Curl, 1f));
                free = true;
            }
            else if (Airborne)
            {
                Vec outward = ideal - ground;
                outward -= up * Vec.Dot(outward, up);
                want = hip + outward.normalized * (reach * 0.7f) - bu * (reach * 0.12f)
                     + bu * (Mathf.Sin(now * 13f + i) * 4f * Scale * U);
                free = true;
            }
            else if (rest.Index == 0 && a.Lift > 0.05f || rest.Index == 1 && a.Lift > 0.6f)
            {
                float lift = rest.Index == 0 ? a.Lift : (a.Lift - 0.6f) * 2.5f;
                float full = rest.Full * Scale;
                Vec raised = hip + bf * (full * 0.72f) + bl * (rest.Side * full * 0.2f) + bu * (full * 0.5f)
                           + bu * (Mathf.Sin(now * 5f + i) * 3f * Scale * U)
                           + bf * (Mathf.Sin(now * 3.7f + i * 2) * 2f * Scale * U);
                want = Vec.Lerp(ideal, raised, Mathf.Min(lift, 1f));
                free = lift > 0.15f;
            }
            else if (rest.Index == 0 && rest.Side == 1 && a.Reach > 0.05f)
            {
                want = Vec.Lerp(ideal, hip + bf * (reach * 0.92f) - bu * (height * 0.25f)
                                      + bl * (Mathf.Sin(now * 1.3f) * 3f * Scale * U), a.Reach);
                free = a.Reach > 0.2f;
            }

            if (free)
            {
                leg.Stepping = false;
                leg.Planted = false;
                // A free foot chases its wanted point, blending at a rate of 12 per second.
                leg.Foot = leg.HasFoot ? Vec.Lerp(leg.Foot, want, Mathf.Min(1f, dt * 12f)) : want;
                leg.HasFoot = true;
            }
            else
            {
                Vec spot;
                bool planted = true;
                if (far)
                    spot = ideal;
                else
                    planted = FootTarget(hip, ideal, up, out spot);

                // Snap the foot straight to the spot when it has none yet or is more than three
                // reaches from the hip, as after a teleport.
                if (!leg.HasFoot || (leg.Foot - hip).sqrMagnitude > reach * 3f * (reach * 3f))
                {
                    leg.Foot = spot;
                    leg.Planted = planted;
                    leg.HasFoot = true;
                }

                float off = Vec.Distance(leg.Foot, spot);
                // Drift allowed before a step: 0.30988 × Stride at rest, up to 0.030988 × (10 +
                // 39.2) ≈ 1.52 × Stride at 1400 units or more.
                float stride = 0.030988f * (10f + Mathf.Min(units, 1400f) * 0.028f) * a.Stride;
                bool overreached = Vec.Distance(leg.Foot, hip) > reach * 1.02f;

                if (leg.Stepping)
                {
                    // A foot in mid-step keeps retargeting toward the current spot, so it lands
                    // where the ground is now.
                    leg.To = Vec.Lerp(leg.To, spot, Mathf.Min(1f, dt * 12f));
                    float t = (now - leg.T0) / leg.Dur;
                    if (t >= 1f)
                    {
                        leg.Stepping = false;
                        leg.Foot = leg.To;
                        leg.Planted = planted;
                        OnStepLand();
                    }
                    else
                    {
                        // Smoothstep easing along the path plus a sine arc along body up, with the
                        // arc growing with speed up to 900 units.
                        float eased = t * t * (3f - 2f * t);
                        leg.Foot = Vec.Lerp(leg.From, leg.To, eased)
                                 + bu * (Mathf.Sin(t * Mathf.PI) * Scale * U * (5f + Mathf.Min(units, 900f) * 0.012f));
                    }
                }
                else if (off > stride || overreached || !leg.Planted)
                {
                    bool otherStepping = rest.Group == 0 ? group1Stepping : group0Stepping;
                    if (!otherStepping || off > stride * 2.2f || overreached)
                    {
                        leg.Stepping = true;
                        leg.From = leg.Foot;
                        leg.To = spot;
                        leg.T0 = now;
                        leg.Dur = stepDur * M.Rand(0.85f, 1.15f);
                        // Marks the group at once, so the legs handled later in this loop see it
                        // as stepping.
                        if (rest.Group == 0)
                            group0Stepping = true;
                        else
                            group1Stepping = true;
                    }
                }
            }

            Vec foot = leg.Foot;
            // A tapping Side −1 front leg bobs only while planted, using just the positive half of
            // the sine.
            if (rest.Index == 0 && rest.Side == -1 && a.Tap > 0.05f && !leg.Stepping)
                foot += bu * (Mathf.Max(0f, Mathf.Sin(now * 9f)) * 5f * Scale * U * a.Tap);

            SolveLeg(rest, leg.J, hip, foot, bu);
            // The leg plane normal comes from the hip-to-last-joint vector crossed with body up. A
            // degenerate result falls back to body forward times the leg's side.
            Vec normal = M.SCross(leg.J[5] - leg.J[0], bu);
            leg.Normal = normal.sqrMagnitude > 1e-08f ? normal.normalized : bf * rest.Side;
        }

        // Each palp is two segments rotated about body left by raise, which combines Lift and a
        // wiggle scaled by Palps, plus a small sideways sway.
        for (int p = 0; p < 2; p++)
        {
            Rest.Palp palp = p == 0 ? Rest.PalpL : Rest.PalpR;
            Vec[] outJ = p == 0 ? a.PalpL : a.PalpR;
            Vec[] joints = palp.Joints;
            float side = palp.Side;
            float wiggle = (Mathf.Sin(now * 7f + side * 1.3f) * 0.25f + Mathf.Sin(now * 17f + side) * 0.08f) * a.Palps;
            float raise = -(a.Lift * 0.45f) - wiggle;
            Vec root = BodyW(joints[0]);
            Vec seg1 = M.RotS(DirW(joints[1] - joints[0]), bl, raise);
            seg1 = M.RotS(seg1, bu, side * 0.12f * Mathf.Sin(now * 3.1f + side) * a.Palps);
            Vec mid = root + seg1 * Scale;
            Vec seg2 = M.RotS(DirW(joints[2] - joints[1]), bl, raise * 1.4f + 0.2f * Mathf.Sin(now * 5f + side) * a.Palps);
            outJ[0] = root;
            outJ[1] = mid;
            outJ[2] = mid + seg2 * Scale;
        }

        // The abdomen tips with the Abdomen pose plus a slow sway, and hangs a further 0.15 when
        // dead.
        float abTilt = a.Abdomen * 0.45f + Mathf.Sin(now * 1.7f) * 0.03f + (Dead ? 0.15f : 0f);
        a.AbX = M.RotS(bf, bl, abTilt);
        a.AbY = bl;
        a.AbO = BodyW(Rest.Abdomen.O);
        a.Breath = 1f + Mathf.Sin(now * 2.1f) * 0.015f;
    }

    // ----------------------------------------------------------- queries

    public Vec RandomSpot(float radius)
    {
        // Six tries at a random direction in the body plane and a distance of 40 to 100 percent of
        // radius, pulled back 0.508 from the trace end. A spot more than a quarter radius away is
        // accepted; otherwise the spider aims half a radius ahead.
        for (int i = 0; i < 6; i++)
        {
            float ang = M.Rand(0f, 6.2831855f);
            Vec side = M.SCross(Fwd, Up);
            Vec dir = (Fwd * Mathf.Cos(ang) + side * Mathf.Sin(ang)).normalized;
            float dist = M.Rand(radius * 0.4f, radius);
            Vec spot = Trace.Line(Pos, Pos + dir * dist).HitPos - dir * 0.508f;
            if ((spot - Pos).magnitude > radius * 0.25f)
                return spot;
        }
        return Pos + Fwd * (radius * 0.5f);
    }

    public Vector3N FindCeilingAbove(Vec pos, float maxH)
    {
        // Only a hit whose normal points mostly downward (y < −0.6) counts as a ceiling.
        TraceResult tr = Trace.Line(pos, pos + Vec.up * maxH);
        if (tr.Hit && tr.Normal.y < -0.6f)
            return tr.HitPos;
        return Vector3N.None;
    }

    public Vector3N FindWallNear(float maxDist, Vec from, out Vec normal)
    {
        Vector3N best = Vector3N.None;
        normal = Vec.zero;
        float bestFrac = float.MaxValue;
        for (int i = 0; i < 8; i++)
        {
            // Eight horizontal rays at 45-degree steps, each jittered by up to 10 degrees. A wall
            // is a hit with a near-horizontal normal, and the closest one by fraction wins, which
            // also sets the out normal.
            Vec dir = M.YawDir(i * 45 + M.Rand(-10f, 10f));
            TraceResult tr = Trace.Line(from, from + dir * maxDist);
            if (tr.Hit && Mathf.Abs(tr.Normal.y) < 0.4f && tr.Fraction < bestFrac)
            {
                best = tr.HitPos;
                normal = tr.Normal;
                bestFrac = tr.Fraction;
            }
        }
        return best;
    }

    public Vector3N FindWallNear(float maxDist)
    {
        return FindWallNear(maxDist, Pos, out _);
    }

    public Vector3N FindCover(Vector3N eye, float radius)
    {
        Vector3N best = Vector3N.None;
        float bestDist = float.MaxValue;
        if (!eye.Has)
            return best;
        // Twelve random directions, flattened toward horizontal by scaling y to 0.4 and pulled
        // back 0.4064 from the trace end. A spot is cover when the line from eye to spot is
        // blocked, and the nearest cover wins; the result is None when nothing blocks.
        for (int i = 0; i < 12; i++)
        {
            Vec dir = M.VectorRand();
            dir.y *= 0.4f;
            dir.Normalize();
            Vec spot = Trace.Line(Pos, Pos + dir * M.Rand(3.0479999f, radius)).HitPos - dir * 0.4064f;
            if (Trace.Line(eye.V, spot).Hit)
            {
                float d = (spot - Pos).sqrMagnitude;
                if (d < bestDist)
                {
                    best = spot;
                    bestDist = d;
                }
            }
        }
        return best;
    }

    public Vector3N FindLowGap(Vec from, float radius)
    {
        for (int i = 0; i < 14; i++)
        {
            // Fourteen random probes 2.032 to radius away, each dropped to the floor and then
            // measured upward for headroom.
            Vec probe = from + M.YawDir(M.Rand(0f, 360f)) * M.Rand(2.032f, radius);
            TraceResult down = Trace.Line(probe + Vec.up * 0.508f, probe - Vec.up * 5.08f);
            if (down.Hit)
            {
                Vec floor = down.HitPos + Vec.up * 0.0508f;
                TraceResult ceiling = Trace.Line(floor, floor + Vec.up * 3.0479999f);
                // 120 × U is 3.048, the ceiling trace length, so the gap is the actual headroom.
                // Gaps between 0.254 and 1.1176 return a point halfway up.
                float gap = ceiling.Fraction * 120f * U;
                if (ceiling.Hit && gap < 1.1176f && gap > 0.254f)
                    return floor + Vec.up * (gap * 0.5f);
            }
        }
        return Vector3N.None;
    }

    // ----------------------------------------------------------- decisions

    public void IdleNext()
    {
        // 40 percent of the time this wanders. Otherwise it picks from the list, where idle_rest
        // appears twice and so is twice as likely.
        if (M.Chance(0.4f))
        {
            WanderNext();
            return;
        }
        SetState(M.Pick(new[] { "idle_rest", "idle_rest", "idle_groom_palps", "idle_groom_front", "idle_groom_rear",
                                "idle_tap", "idle_shift", "idle_flatten", "idle_sense_air", "idle_turn",
                                "idle_twitch", "idle_listen", "idle_doze" }));
    }

    public void WanderNext()
    {
        // Shares: walk 30, pause 10, sniff trail 12, wall hug 10, climb 10, ceiling crawl 8,
        // corner peek 8, vent 6. The last 6 percent falls to IdleNext, which may wander again.
        float r = UnityEngine.Random.value;
        if (r < 0.3f) { SetState("wander_walk"); return; }
        if (r < 0.4f) { SetState("wander_pause"); return; }
        if (r < 0.52f) { SetState("wander_sniff_trail"); return; }
        if (r < 0.62f) { SetState("wander_wall_hug"); return; }
        if (r < 0.72f) { SetState("wander_climb_wall"); return; }
        if (r < 0.8f) { SetState("wander_ceiling_crawl"); return; }
        if (r < 0.88f) { SetState("wander_corner_peek"); return; }
        if (r < 0.94f) { SetState("wander_explore_vent"); return; }
        IdleNext();
    }

    public void Hunt()
    {
        // Priority order: fleeing, then no valid target, then target out of sight, then close
        // range, then being watched, memory-driven tactics, and finally a weighted roll.
        if (Fleeing)
        {
            SetState(M.Chance(0.7f) ? "flee_sprint" : "flee_wall");
            return;
        }
        if (!Targets.TryGet(Target, out Target target) || Targets.Immune(Target))
        {
            // Without a valid target it searches the last seen position for 20 s after the last
            // sighting, then goes back to wandering.
            if (LastSeenPos.Has && M.Now - LastSeenTime < 20f)
            {
                SetState("track_search_last");
                return;
            }
            WanderNext();
            return;
        }
        float dist = TargetDist;
        if (!TargetVisible)
        {
            // Sight lost within the last 4 s gives a direct chase. Otherwise it follows the
            // target's trail when one exists within 63.5, and falls back to stalking.
            if (M.Now - LastSeenTime < 4f)
            {
                SetState("chase_lost_sight");
                return;
            }
            if (dist < 63.5f && Trails.Get(Target) != null)
            {
                SetState("track_follow_footsteps");
                return;
            }
            SetState("stalk_approach");
            return;
        }
        if (dist < 8.05688f)
        {
            SetState(M.Chance(0.8f) ? "chase_sprint" : "strike_lunge");
            return;
        }
        if (Watched && M.Chance(0.2f))
        {
            SetState("stalk_freeze");
            return;
        }
        // After more than six hits there is a 40 percent chance to spend 3 of the count. It runs
        // on the ceiling only if a downward-facing surface lies within 8.89 above the target's
        // feet.
        if (MemShot > 6 && M.Chance(0.4f))
        {
            MemShot -= 3;
            SetState(FindCeilingAbove(target.Feet, 8.89f).Has ? "chase_ceiling_run" : "chase_zigzag");
            return;
        }
        if (MemSpotted > 5 && M.Chance(0.25f))
        {
            MemSpotted -= 3;
            SetState("ambush_select");
            return;
        }
        // Remaining shares: sprint 72, burst 10, flanking or behind 8, and the final 10 split
        // among close stalk, wall run and corner cut.
        float r = UnityEngine.Random.value;
        if (r < 0.72f) { SetState("chase_sprint"); return; }
        if (r < 0.82f) { SetState("chase_burst"); return; }
        if (r < 0.9f)
        {
            SetState(M.Pick(new[] { "stalk_flank_left", "stalk_flank_right", "stalk_behind" }));
            return;
        }
        SetState(M.Pick(new[] { "stalk_close", "chase_wall_run", "chase_cut_corner" }));
    }

    public bool StrikeCheck(bool allowPounce)
    {
        // The kill range is 2.541. Pounces need a visible target between 4.65 and 14.25 away. The
        // 1.4 s cooldown is set before the 55 percent roll, so a failed roll also waits.
        if (!ValidTarget(Target))
            return false;
        float dist = TargetDist;
        if (dist < 2.5410159f)
            return TryKill(Target);
        if (allowPounce && TargetVisible && dist > 4.6482f && dist < 14.25448f && M.Now > NextPounce)
        {
            NextPounce = M.Now + 1.4f;
            if (M.Chance(0.55f))
            {
                SetState("pounce_windup");
                return true;
            }
        }
        return false;
    }

    public bool CheckSqueeze()
    {
        // The group check keeps an ongoing squeeze from re-entering itself and overwriting the
        // saved return state and goal.
        if (Cramped && St.Group != "squeeze" && !Air)
        {
            SqueezeReturn = StateName;
            SqueezeGoal = LastGoal;
            SetState(M.Chance(0.5f) ? "squeeze_flatten" : "squeeze_fold_legs");
            return true;
        }
        return false;
    }

    public bool CheckStuck(Action onStuck = null)
    {
        // Resets StuckTime and counts the event. A supplied callback replaces the default squeeze
        // states.
        if (StuckTime <= 0.8f)
            return false;
        StuckTime = 0f;
        MemStuck++;
        if (onStuck != null)
            onStuck.Invoke();
        else
            SetState(M.Chance(0.5f) ? "squeeze_sideways" : "squeeze_stuck");
        return true;
    }

    public Vec ThreatPos()
    {
        // Threat priority: the last attacker, then the current target, then the target whose feet
        // are nearest. The attacker and target choices return a Center; with no targets the point
        // 2.54 ahead is used.
        if (Targets.TryGet(LastAttacker, out Target attacker))
            return attacker.Center;
        if (Targets.TryGet(Target, out Target target))
            return target.Center;
        Vector3N nearest = Vector3N.None;
        float best = float.MaxValue;
        foreach (Target t in Targets.All)
        {
            float d = (t.Feet - Pos).sqrMagnitude;
            if (d < best)
            {
                nearest = t.Center;
                best = d;
            }
        }
        if (!nearest.Has)
            return Pos + Fwd * 2.54f;
        return nearest.V;
    }

    public Vec AwayFrom(Vec pos, float dist)
    {
        // Flattens the offset from pos against Up. When the two positions coincide it heads along
        // Fwd.
        Vec away = M.Flatten(Pos - pos, Up);
        Vec dir = away.sqrMagnitude < 1e-08f ? Fwd : away.normalized;
        return Pos + dir * dist;
    }

    // ----------------------------------------------------------- state machine

    private void InitSim()
    {
        MaxHealth = Health = Prefs.Health;
        Aggression = BaseAggression;
        CurH = RestHeight;
        noiseSince = M.Now;
        spawnY = Pos.y;
        // Finds the ground under the spawn point, takes its normal as Up, and lifts the body CurH
        // above it before the first state starts.
        TraceResult down = Trace.Line(Pos + Vec.up * 0.8128f, Pos - Vec.up * 6.5024f);
        if (down.Hit)
        {
            Up = down.Normal;
            Pos = down.HitPos + down.Normal * CurH;
        }
        ApplyOrientation();
        SetState("idle_rest");
    }

    public void SetState(string name, SD data = null)
    {
        // Unknown names are logged and replaced by idle_rest instead of leaving St null.
        if (!States.ByName.TryGetValue(name, out StateDef next))
        {
            Main.Error("unknown state " + name);
            next = States.Get("idle_rest");
            name = next.Name;
        }
        StateDef prev = St;
        // Exit runs with the outgoing state's data before any field changes, and Enter runs last,
        // so an Enter that calls SetState leaves the newer state in place.
        if (prev != null)
            prev.Exit?.Invoke(this, Sd);
        St = next;
        StateName = name;
        Sd = data ?? new SD();
        stateT0 = M.Now;
        // Each entry draws its own duration, so the same state lasts a different time on each
        // visit.
        stateDur = M.Rand(next.DurMin, next.DurMax);
        stateSerial++;
        StateId = next.Id;
        Main.Debug($"spider {Id}: {prev?.Name} -> {name}");
        next.Enter?.Invoke(this, Sd);
    }

    public float TimeIn => M.Now - stateT0;

    public float StateDur => stateDur;

    private bool Expired => TimeIn >= stateDur;

    public void Transient(string name, SD data = null)
    {
        // The current state is saved only when it is not already a move-group transient, so
        // chained transients still return to the state that came before them.
        if (St == null || St.Group != "move")
        {
            resumeState = StateName;
            resumeSd = Sd;
        }
        SetState(name, data);
    }

    public void Resume()
    {
        string name = resumeState;
        SD data = resumeSd;
        resumeState = null;
        resumeSd = null;
        // Move-group states are never resumed, which avoids looping between transients. Without a
        // resumable state it falls back to Hunt.
        if (name != null && States.ByName.TryGetValue(name, out StateDef def) && def.Group != "move")
        {
            SetState(name, data);
            return;
        }
        Hunt();
    }

    private void Think(float dt)
    {
        // dt is capped at 0.1, so a long frame cannot carry the spider through walls in a single
        // step.
        dt = Mathf.Clamp(dt, 0f, 0.1f);
        float now = M.Now;
        if (!Dead)
            Perceive(now);
        if (PreferClimbUntil > 0f && now > PreferClimbUntil)
        {
            PreferClimb = false;
            PreferClimbUntil = 0f;
        }

        // Goal, speed and facing start empty on each tick, so only what Behave sets this tick
        // drives movement.
        MoveGoal = Vector3N.None;
        WantSpeed = 0f;
        FacePos = Vector3N.None;
        Sideways = false;
        Backward = false;

        // A spider caught in the air is forced into fall_airborne unless its state is allowed in
        // the air or it is dying.
        if (Air && !Brain.AirOK.Contains(StateName) && St.Group != "death")
            Transient("fall_airborne");
        if (States.CalmGroups.Contains(St.Group) && Target != Targets.None)
            SetState("stalk_assess");

        int serial = stateSerial;
        St.Behave?.Invoke(this, Sd, dt);
        // The timeout applies only if Behave left the state unchanged. Otherwise the new state's
        // fresh timer would be cut short.
        if (serial == stateSerial && Expired)
        {
            if (St.Timeout != null)
                St.Timeout.Invoke(this, Sd);
            else
                DefaultNext();
        }

        if (now < detourUntil && !Dead)
        {
            // A detour set by AntiStuck overrides whatever goal the state chose for its duration.
            MoveGoal = Pos + detour * 5.588f;
            WantSpeed = Mathf.Max(WantSpeed, RunSpeed * 0.6f);
        }

        // Cleared before moving, so AntiStuck sees whether this tick's step started inside
        // geometry.
        solidStep = false;
        if (Air)
            AirStep(dt);
        else
            MoveStep(dt);

        if (!Dead)
            AntiStuck(dt, now);

        BodyHeight = CurH;
        Airborne = Air;
    }

    private void DefaultNext()
    {
        // Idle, wander and flee have their own follow-ups, move resumes, death stays put, and
        // every other group goes back to Hunt.
        switch (St.Group)
        {
            case "idle":
                IdleNext();
                return;
            case "wander":
                WanderNext();
                return;
            case "move":
                Resume();
                return;
            case "death":
                return;
            case "flee":
                SetState("flee_recover");
                return;
            default:
                Hunt();
                return;
        }
    }

    public float RunSpeed => BaseRunSpeed * SpeedMult * Prefs.Speed;

    public string Surface
    {
        get
        {
            // Up.y above 0.6 is floor and below −0.6 is ceiling. Anything between, such as 0.5, is
            // wall.
            if (Up.y > 0.6f)
                return "floor";
            if (Up.y < -0.6f)
                return "ceiling";
            return "wall";
        }
    }

    // ----------------------------------------------------------- movement

    public float Goal(Vector3N pos, float frac = -1f)
    {
        // A frac of −1 uses the state's speed fraction. The returned value is the straight-line
        // distance, not the path length.
        if (!pos.Has)
            return float.MaxValue;
        MoveGoal = pos;
        LastGoal = pos;
        WantSpeed = (frac < 0f ? St.Speed : frac) * RunSpeed;
        return Vec.Distance(Pos, pos.V);
    }

    public void Face(Vec pos)
    {
        FacePos = pos;
    }

    public void Stop()
    {
        MoveGoal = Vector3N.None;
        WantSpeed = 0f;
    }

    public bool ClearPath(Vec a, Vec b)
    {
        return !Trace.Hull(a, b, HullR).Hit;
    }

    private Vec Navigate(Vec goal, byte ent)
    {
        float now = M.Now;
        // The cached point is reused for 0.25 s while the goal stays within about 1.63 of the
        // cached goal (2.6426 is that distance squared).
        if (now < navNext && navPoint.Has && navGoal.Has && (navGoal.V - goal).sqrMagnitude < 2.6425753f)
            return navPoint.V;

        navNext = now + 0.25f;
        navGoal = goal;
        // Order: a direct path when the hull sweep is clear, then a waypoint from the target's
        // trail, then navmesh corners refreshed every 1.2 s, and finally the raw goal.
        if (ClearPath(Pos, goal))
        {
            navPoint = goal;
            navPath = null;
            return goal;
        }

        if (ent != Targets.None && Trails.Waypoint(ent, Pos, ClearPath, 10, out Vec waypoint, out int _))
        {
            navPoint = waypoint;
            return waypoint;
        }

        if (navPath == null || now > navPathT)
        {
            navPath = NavPath(Pos, goal);
            navPathT = now + 1.2f;
        }
        if (navPath != null && navPath.Count > 0)
        {
            // Corners within 1.778 (3.1613 squared) count as reached and are dropped, but the last
            // one is always kept.
            while (navPath.Count > 1 && (Pos - navPath[0]).sqrMagnitude < 3.161284f)
                navPath.RemoveAt(0);
            navPoint = navPath[0];
            return navPath[0];
        }

        navPoint = goal;
        return goal;
    }

    private static List<Vec> NavPath(Vec from, Vec to)
    {
        try
        {
            // Both ends are snapped to the navmesh within 6. The first corner is the snapped start
            // and is skipped; the others are lifted 0.3, and the exact destination is appended.
            // Any failure or exception gives null.
            if (!NavMesh.SamplePosition(from, out NavMeshHit start, 6f, -1))
                return null;
            if (!NavMesh.SamplePosition(to, out NavMeshHit end, 6f, -1))
                return null;
            NavMeshPath path = navMeshPath ??= new NavMeshPath();
            if (!NavMesh.CalculatePath(start.position, end.position, -1, path))
                return null;
            Il2CppStructArray<Vec> corners = path.corners;
            if (corners == null || corners.Length == 0)
                return null;
            var list = new List<Vec>(corners.Length);
            for (int i = 1; i < corners.Length; i++)
                list.Add(corners[i] + Vec.up * 0.3f);
            list.Add(to);
            return list;
        }
        catch
        {
            return null;
        }
    }

    public float GoTo(Vector3N pos, float frac = -1f, byte defer = Targets.None)
    {
        if (!pos.Has)
            return float.MaxValue;
        // Steers at the next waypoint but records the real destination in LastGoal and returns the
        // distance to it.
        Vec next = Navigate(pos.V, defer);
        Goal(next, frac);
        LastGoal = pos;
        return Vec.Distance(Pos, pos.V);
    }

    public float Pursue(byte id, float frac = -1f)
    {
        if (!Targets.TryGet(id, out Target target))
            return float.MaxValue;
        // The target id is passed so Navigate can use that target's trail.
        float dist = GoTo(target.Center, frac, id);
        MaybeDropOnto(target.Center);
        return dist;
    }

    public bool MaybeDropOnto(Vec tp)
    {
        // Only while clinging to a ceiling-like surface (Up.y at or below −0.3). The drop must
        // exceed 1.016 and the horizontal offset stay under max(1.778, 0.45 × drop); a drop of 5
        // allows 2.25.
        if (Air || Up.y > -0.3f)
            return false;
        float drop = Pos.y - tp.y;
        float flat = M.Flat(tp - Pos).magnitude;
        if (drop > 1.016f && flat < Mathf.Max(1.778f, drop * 0.45f))
        {
            // The drop happens only when the line to the target does not report a Static hit.
            if (!Trace.Line(Pos, tp).Static)
            {
                Detach((tp - Pos).normalized * 3.175f);
                return true;
            }
        }
        return false;
    }

    public void Detach(Vec vel)
    {
        Air = true;
        // The push off the surface along Up clears the body from it before gravity takes over.
        Vel = vel + Up * 0.508f;
    }

    public void Leap(Vec target, float speed)
    {
        Vec start = Pos + Up * 0.1524f;
        Vec delta = target - start;
        Vec flat = M.Flat(delta);
        // Flight time is horizontal distance over speed, clamped to 0.18–1.1 s, and rise = dy/t +
        // g·t/2. For 6.6 flat at speed 6.6 and dy 3.3, t = 1 and rise = 3.3 + 7.5 = 10.8. Vertical
        // speed is capped at 17.78.
        float time = Mathf.Clamp(flat.magnitude / speed, 0.18f, 1.1f);
        float rise = delta.y / time + 0.5f * Gravity * time;
        Pos = start;
        Air = true;
        Vel = flat / time + Vec.up * Mathf.Min(rise, 17.78f);
    }

    private void ApplyOrientation()
    {
        // Keeps Fwd tangent to the surface. If it is parallel to Up it tries world forward, then
        // world right.
        Vec fwd = M.Flatten(Fwd, Up);
        if (fwd.sqrMagnitude < 0.0001f)
        {
            fwd = M.Flatten(Vec.forward, Up);
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = M.Flatten(Vec.right, Up);
        }
        Fwd = fwd.normalized;
    }

    private float DesiredHeight()
    {
        float rest = RestHeight;
        float want = rest * St.H;
        if (M.Now < squeezeUntil)
            want = Mathf.Min(want, rest * 0.3f);
        Vec feet = Pos - Up * CurH;
        float probe = rest * 1.4f + BodyTop;
        // Headroom is measured from the feet along Up over rest × 1.4 + BodyTop, plus 0.0508 for
        // the offset start, minus 0.2231. The wanted height is the lower of that and the posture
        // height, clamped to 22–140 percent of rest.
        float room = Trace.Line(feet + Up * 0.0508f, feet + Up * probe).Fraction * probe + 0.0508f - 0.22311361f;
        Cramped = room < rest * 0.75f;
        return Mathf.Clamp(Mathf.Min(want, room), rest * 0.22f, rest * 1.4f);
    }

    private void MoveStep(float dt)
    {
        Vec up = Up;
        Vec start = Pos;
        // Steering starts from last tick's travel direction, not from the facing, so sideways or
        // backward facing does not bend the path.
        Vec heading = hasMoveDir ? M.Flatten(moveDir, up) : Fwd;
        if (heading.sqrMagnitude < 0.0001f)
            heading = Fwd;
        heading.Normalize();
        Vec dir = heading;
        float want = 0f;

        if (MoveGoal.Has)
        {
            Vec toGoal = M.Flatten(MoveGoal.V - start, up);
            float dist = toGoal.magnitude;
            if (dist > 0.1016f)
            {
                Vec goalDir = toGoal / dist;
                // Direction and facing turn at limited rates toward the goal, so sharp goal
                // changes give curved paths.
                dir = M.RotateTowards(heading, goalDir, 22f * dt).normalized;
                want = WantSpeed;
                // Speed ranges from 30 percent when heading away from the goal to full when
                // aligned. Within 1.778 it is also capped at dist × 7, so 0.5 away allows 3.5.
                want *= 0.3f + 0.7f * Mathf.Max(0f, Vec.Dot(dir, goalDir));
                if (dist < 1.778f)
                    want = Mathf.Min(want, dist * 7f);
                Vec face = goalDir;
                if (Sideways)
                    face = M.SCross(up, goalDir);
                if (Backward)
                    face = -goalDir;
                Fwd = M.RotateTowards(Fwd, face, 11f * dt);
            }
        }
        moveDir = dir;
        hasMoveDir = true;

        if (FacePos.Has)
        {
            Vec toFace = M.Flatten(FacePos.V - start, up);
            if (toFace.sqrMagnitude > 0.00064516f)
                Fwd = M.RotateTowards(Fwd, toFace.normalized, 7f * dt);
        }

        // Acceleration is 4200 × 0.0127 ≈ 53.3 when speeding up and 5200 × 0.0127 ≈ 66.0 when
        // braking.
        float accel = (want > Speed ? 4200 : 5200) * SPD;
        Speed = M.Approach(Speed, want, accel * dt);
        CurH = M.Approach(CurH, DesiredHeight(), 3.556f * dt);

        Vec step = dir * (Speed * dt);
        float moved = step.magnitude;
        Vec next = start + step;

        if (moved > 0.00025399998f)
        {
            // The sweep reaches 0.1016 past the step, so walls are found slightly before contact.
            TraceResult hit = Trace.Hull(start, next + dir * 0.1016f, CrawlR);
            if (hit.Hit && !hit.StartSolid)
            {
                Vec normal = hit.Normal;
                // Surfaces steeper than the Up dot 0.55 are squeezed under, slid along, or
                // climbed, in that order of preference.
                if (Vec.Dot(normal, up) < 0.55f)
                {
                    if (TrySqueezeUnder(start, dir, moved))
                    {
                        next = start + step;
                    }
                    else if (!Climbable(hit))
                    {
                        // The step is projected onto the blocking plane and swept again. If that
                        // sweep starts solid the spider stays where it was.
                        Vec slide = step - normal * Vec.Dot(step, normal);
                        TraceResult slid = Trace.Hull(start, start + slide, CrawlR);
                        next = slid.StartSolid ? start : slid.HitPos;
                    }
                    else
                    {
                        string old = Surface;
                        // Climbing takes the wall normal as Up and the old Up flattened onto the
                        // wall as Fwd, so the spider faces straight up the wall.
                        Vec newFwd = M.Flatten(up, normal);
                        if (newFwd.sqrMagnitude < 0.001f)
                            newFwd = M.Flatten(dir, normal);
                        Up = normal;
                        Fwd = newFwd.normalized;
                        moveDir = Fwd;
                        next = hit.HitPos + normal * 0.0508f;
                        OnSurfaceChange(old, Surface, false);
                    }
                }
                else
                {
                    next = hit.HitPos;
                }
            }
            else if (hit.StartSolid)
            {
                // The step began inside geometry, so the spider nudges 0.0508 along Up and counts
                // the time toward the AntiStuck teleport.
                MemStuck++;
                solidTime += dt;
                solidStep = true;
                next = start + up * 0.0508f;
            }
        }

        up = Up;
        float probe = CurH + 1.0535921f;
        TraceResult ground = Trace.Line(next + up * 0.1524f, next - up * probe);
        // Ground counts as solid when Static, or when it is floor-like under an upright spider. A
        // hit that is not solid skips both the snap and the fall, leaving next as it is.
        bool solid = ground.Hit && (ground.Static || ground.Normal.y > 0.7f && up.y > 0.5f);
        if (!ground.Hit || solid)
        {
            if (ground.Hit)
            {
                Vec normal = ground.Normal;
                string old = Surface;
                bool sharp = Vec.Dot(normal, up) < 0.7f;
                // Up turns toward the ground normal, faster (14 against 7) across sharp changes,
                // and the body is held CurH above the hit.
                Up = M.RotateTowards(up, normal, (sharp ? 14 : 7) * dt).normalized;
                next = ground.HitPos + normal * CurH;
                if (Surface != old)
                    OnSurfaceChange(old, Surface, false);
            }
            else
            {
                // Nothing underneath: try to wrap around the ledge, else fall.
                Vec below = next - up * (CurH + 0.3556f);
                // Traces from below the new position back along −dir to find the face just stepped
                // off. If it is steep and climbable the spider wraps onto it, facing down it.
                TraceResult back = Trace.Line(below, below - dir * (CurH + 1.27f));
                if (back.Hit && Vec.Dot(back.Normal, up) < 0.6f && Climbable(back))
                {
                    string old = Surface;
                    Fwd = -up;
                    moveDir = Fwd;
                    Up = back.Normal;
                    next = back.HitPos + back.Normal * CurH;
                    OnSurfaceChange(old, Surface, true);
                }
                else
                {
                    Detach(dir * Speed);
                }
            }
        }

        if (MoveGoal.Has && WantSpeed > 0.635f)
        {
            // Progress under 15 percent of the expected distance adds to StuckTime. Only moves
            // with a goal and wanted speed above 0.635 are measured.
            if ((next - start).magnitude < WantSpeed * dt * 0.15f)
                StuckTime += dt;
            else
                StuckTime = Mathf.Max(0f, StuckTime - dt * 2f);
        }
        else
        {
            StuckTime = 0f;
        }

        Pos = next;
        ApplyOrientation();
    }

    private bool Climbable(TraceResult hit)
    {
        Vec normal = hit.Normal;
        // The surface must be Static. Four probes sit 0.434 out along two tangents, and at least
        // three must find static surface aligned within a 0.85 dot of the normal.
        TraceResult surface = Trace.Line(hit.HitPos + normal * BodyTop, hit.HitPos - normal * BodyTop);
        if (!surface.Static)
            return false;
        normal = surface.Normal;
        Vec t1 = Vec.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vec.up : Vec.right).normalized;
        Vec t2 = Vec.Cross(normal, t1);
        float spread = 0.43383202f;
        int support = 0;
        foreach (Vec offset in new[] { t1, -t1, t2, -t2 })
        {
            Vec from = surface.HitPos + normal * 0.1524f + offset * spread;
            TraceResult tr = Trace.Line(from, from - normal * 0.4064f);
            if (tr.Static && Vec.Dot(tr.Normal, normal) > 0.85f)
                support++;
        }
        return support >= 3;
    }

    private bool HullFree(Vec p)
    {
        return !Trace.Overlaps(p, HullR);
    }

    private Vec OpenDirection(Vector3N avoid)
    {
        Vec side = M.SCross(Fwd, Up);
        Vec best = Fwd;
        float bestScore = float.MinValue;
        for (int i = 0; i < 12; i++)
        {
            float ang = i / 12f * Mathf.PI * 2f;
            Vec dir = (Fwd * Mathf.Cos(ang) + side * Mathf.Sin(ang)).normalized;
            // Twelve directions around the body plane are scored by clear hull distance plus
            // noise. Directions toward avoid lose up to 0.3 and directions toward LastGoal gain up
            // to 0.35.
            float score = Trace.Hull(Pos, Pos + dir * 6.604f, HullR).Fraction + M.Rand(0f, 0.15f);
            if (avoid.Has)
                score -= Mathf.Max(0f, Vec.Dot(dir, avoid.V)) * 0.3f;
            if (LastGoal.Has)
                score += Mathf.Max(0f, Vec.Dot(dir, (LastGoal.V - Pos).normalized)) * 0.35f;
            if (score > bestScore)
            {
                best = dir;
                bestScore = score;
            }
        }
        return best;
    }

    private static bool Unseen(Vec p)
    {
        foreach (Target t in Targets.All)
        {
            // 4032.25 is 63.5 squared. A point is seen when it is within that distance of a
            // target's head with a clear line.
            if ((t.Head - p).sqrMagnitude < 4032.25f && !Trace.Line(t.Head, p).Hit)
                return false;
        }
        return true;
    }

    private void Unstick(string reason)
    {
        Main.Debug($"spider {Id} unstick: {reason}");
        // Candidates in order: old trail points far from the target, the last good position, then
        // 48 random points on rings 40 to 320 times U out. The first free and unseen candidate
        // wins; otherwise the first free one is used.
        var candidates = new List<Vec>();

        if (Target != Targets.None && Targets.TryGet(Target, out Target target))
        {
            List<Vec> trail = Trails.Get(Target);
            if (trail != null)
            {
                // Walks the trail from its end and adds up to nine points that are more than 8.89
                // (79.03 squared) from the target's feet, lifted to rest height.
                for (int i = trail.Count - 1; i >= 0 && candidates.Count <= 8; i--)
                {
                    if ((trail[i] - target.Feet).sqrMagnitude > 79.032104f)
                        candidates.Add(trail[i] + Vec.up * RestHeight);
                }
            }
        }

        // The last good position is used only if it is more than 0.762 away, so a spider stuck at
        // that spot does not return to it.
        if (hasGood && (goodPos - Pos).sqrMagnitude > 0.58064395f)
            candidates.Add(goodPos);

        for (float r = 40f; r <= 320f; r += 40f)
        {
            for (int i = 0; i < 6; i++)
                candidates.Add(Pos + UnityEngine.Random.onUnitSphere * (r * U));
        }

        Vector3N spot = Vector3N.None;
        foreach (Vec c in candidates)
        {
            if (!HullFree(c))
                continue;
            if (!spot.Has)
                spot = c;
            if (Unseen(c))
            {
                spot = c;
                break;
            }
        }
        if (!spot.Has)
            return;

        // The chosen spot is settled onto ground found within 15.24 below. If the body would
        // overlap there, the raw spot is kept.
        TraceResult down = Trace.Line(spot.V, spot.V - Vec.up * 15.24f);
        Up = down.Hit ? down.Normal : Vec.up;
        Vec pos = down.Hit ? down.HitPos + down.Normal * CurH : spot.V;
        if (!HullFree(pos))
            pos = spot.V;

        Pos = pos;
        Air = false;
        Speed = 0f;
        Vel = Vec.zero;
        StuckTime = 0f;
        solidTime = 0f;
        // Resets the progress window and the navigation cache, so old stuck history and waypoints
        // do not carry over to the new position.
        windowOpen = false;
        navPoint = Vector3N.None;
        navPath = null;
        ApplyOrientation();
    }

    private void AntiStuck(float dt, float now)
    {
        // Checks from most severe to least: falling out of the world, being inside geometry, then
        // being airborne too long. The progress-window check follows.
        if (Pos.y < spawnY - 300f)
        {
            Unstick("fell out of the world");
            return;
        }
        if (solidTime > 0.4f)
        {
            Unstick("inside geometry");
            return;
        }
        if (Air)
        {
            airTime += dt;
            if (airTime > 4f)
            {
                airTime = 0f;
                Unstick("airborne too long");
                return;
            }
        }
        else
        {
            airTime = 0f;
            // Time inside geometry wears off only on ticks whose step started clear.
            if (!solidStep)
                solidTime = Mathf.Max(0f, solidTime - dt);
            // While grounded it records a hull-free position at most twice per second for Unstick
            // to return to.
            if (now > nextGood)
            {
                nextGood = now + 0.5f;
                if (HullFree(Pos))
                {
                    goodPos = Pos;
                    hasGood = true;
                }
            }
        }

        // The window runs only while travelling: wanting more than 1.016 speed toward a goal more
        // than 1.778 away, grounded and alive. Losing the goal resets the escalation.
        bool travelling = MoveGoal.Has && WantSpeed > 1.016f && !Air && St.Group != "death"
                          && (MoveGoal.V - Pos).sqrMagnitude > 3.161284f;
        if (!travelling)
        {
            windowOpen = false;
            if (!MoveGoal.Has)
                stuckLvl = 0;
            return;
        }

        if (!windowOpen)
        {
            windowOpen = true;
            windowStart = now;
            windowPos = Pos;
            return;
        }
        if (now - windowStart < 1.1f)
            return;

        float progress = Vec.Distance(Pos, windowPos);
        windowStart = now;
        windowPos = Pos;
        // Moving more than 1.524 over 1.1 s counts as progress and resets the escalation.
        if (progress > 1.5239999f)
        {
            stuckLvl = 0;
            return;
        }

        stuckLvl++;
        Main.Debug($"spider {Id} stuck level {stuckLvl} in {StateName}");
        Vector3N avoid = hasMoveDir ? moveDir : Vector3N.None;
        if (stuckLvl == 1)
        {
            PreferClimb = !PreferClimb;
            detour = OpenDirection(avoid);
            detourUntil = now + 0.8f;
            return;
        }
        if (stuckLvl == 2)
        {
            // Leaps toward LastGoal, aiming 4.064 ahead and 3.302 up at speed 6.604.
            Vec dir = M.Flat((LastGoal.Has ? LastGoal.V : Pos + Fwd * 2.54f) - Pos);
            dir = dir.sqrMagnitude > 0.00064516f ? dir.normalized : Fwd;
            Leap(Pos + dir * 4.064f + Vec.up * 3.302f, 6.604f);
            return;
        }
        if (stuckLvl == 3)
        {
            detour = OpenDirection(avoid.Has ? -avoid.V : Vector3N.None);
            detourUntil = now + 1.4f;
            return;
        }
        stuckLvl = 0;
        Unstick("no progress");
    }

    private bool TrySqueezeUnder(Vec pos, Vec dir, float moved)
    {
        if (PreferClimb)
            return false;
        // Sweeps a thin hull 0.2057 above the feet past the step. If that is clear and the goal is
        // not more than 2.286 above along Up, the body drops to 30 percent of rest height and
        // holds it for 0.8 s.
        Vec low = pos - Up * CurH + Up * 0.20574f;
        if (Trace.Hull(low, low + dir * (moved + 1.016f), 0.127f).Hit)
            return false;
        if (MoveGoal.Has && Vec.Dot(MoveGoal.V - pos, Up) > 2.286f)
            return false;
        squeezeUntil = M.Now + 0.8f;
        CurH = Mathf.Min(CurH, RestHeight * 0.3f);
        return true;
    }

    private void AirStep(float dt)
    {
        Vec start = Pos;
        Vel += Vec.down * (Gravity * dt);
        float speed = Vel.magnitude;
        // Fall speed is capped at 27.94 overall, horizontal movement included.
        if (speed > 27.94f)
            Vel *= 27.94f / speed;
        Vec next = start + Vel * dt;
        TraceResult hit = Trace.Hull(start, next, HullR);

        Up = M.RotateTowards(Up, Vec.up, 6f * dt);
        Vec flat = M.Flat(Vel);
        if (flat.sqrMagnitude > 0.064516f)
            Fwd = M.RotateTowards(Fwd, flat.normalized, 6f * dt);

        // Landing adopts the hit normal as Up and keeps the velocity along the surface as heading
        // and speed, capped at RunSpeed. Impacts above 6.35 make a thud.
        if (hit.Hit && !hit.StartSolid)
        {
            float impact = Vel.magnitude;
            Air = false;
            Up = hit.Normal;
            Vec along = M.Flatten(Vel, Up);
            if (along.sqrMagnitude > 0.00016129f)
                Fwd = along.normalized;
            moveDir = Fwd;
            Speed = Mathf.Min(along.magnitude, RunSpeed);
            Pos = hit.HitPos + hit.Normal * CurH;
            ApplyOrientation();
            if (impact > 6.35f)
                Emit("thud", 0.5f, 0.7f, 0.85f);
            OnLand(impact);
            return;
        }

        if (hit.StartSolid)
        {
            // The sweep started inside geometry, so the spider moves up 0.1016 and drops all
            // horizontal and upward velocity.
            next = start + Vec.up * 0.1016f;
            Vel = new Vec(0f, Mathf.Min(Vel.y, 0f), 0f);
        }
        Pos = next;
        ApplyOrientation();
    }

    private void OnLand(float impact)
    {
        // A state's own Land callback takes precedence. Otherwise only move and react states
        // switch to a landing state.
        if (St.Land != null)
        {
            St.Land.Invoke(this, Sd, impact);
            return;
        }
        if (St.Group == "move" || St.Group == "react")
            SetState(M.Chance(0.3f) ? "fall_righting" : "fall_land");
    }

    private void OnSurfaceChange(string old, string now, bool wrapped)
    {
        // Only roaming groups react. Floor to wall, for example, enters climb_to_wall, and
        // wrapping around a ledge enters ledge_wrap.
        if (old == now)
            return;
        string group = St.Group;
        if (group == "idle" || group == "wander" || group == "stalk" || group == "track" || group == "chase" || group == "flee")
            Transient(wrapped ? "ledge_wrap" : "climb_to_" + now);
    }

    // ----------------------------------------------------------- perception

    public Vec EyePosW => Pos + Up * 0.247904f + Fwd * 0.681736f;

    public bool ValidTarget(byte id)
    {
        return id != Targets.None && !Targets.Immune(id) && Targets.TryGet(id, out _);
    }

    private bool CanSee(Target t)
    {
        return !Trace.Line(EyePosW, t.Head).Hit;
    }

    private static bool IsWatchedBy(Target t, Vec p)
    {
        Vec toP = p - t.Head;
        float dist = toP.magnitude;
        // Watched means within 76.2 and inside the target's aim cone, a dot above 0.62 (about 52
        // degrees).
        return Vec.Dot(t.Aim, toP / Mathf.Max(dist, 0.01f)) > 0.62f && dist < 76.2f;
    }

    private void Perceive(float now)
    {
        // Runs at most every 0.15 s.
        if (now < nextPerceive)
            return;
        nextPerceive = now + 0.15f;

        byte current = ValidTarget(Target) ? Target : Targets.None;
        byte best = Targets.None;
        float bestDist = float.MaxValue;
        foreach (Target t in Targets.All)
        {
            if (Targets.Immune(t.Id))
                continue;
            float dist = Vec.Distance(Pos, t.Center);
            // Hysteresis: the current target counts as 0.85 × dist − 1.016, so one at 20 scores
            // 15.98 and beats a newcomer at 16.
            if (t.Id == current)
                dist = dist * 0.85f - 1.016f;
            if (dist < bestDist)
            {
                best = t.Id;
                bestDist = dist;
            }
        }
        current = best;
        Target = best;

        TargetVisible = false;
        Watched = false;
        TargetHeard = Vector3N.None;
        if (current != Targets.None && Targets.TryGet(current, out Target target))
        {
            TargetVisible = CanSee(target);
            if (TargetVisible)
            {
                LastSeenPos = target.Center;
                LastSeenTime = now;
            }
            Watched = TargetVisible && IsWatchedBy(target, Pos);
            // LastSeenPos is seeded with the target's position even when it is unseen, so the
            // search states always have a place to go.
            if (!LastSeenPos.Has)
                LastSeenPos = target.Center;
            LastTarget = current;
        }

        if (Trails.Heard(Pos, noiseSince, out Trails.Noise noise))
        {
            noiseSince = now;
            HeardNoise = noise;
            HasHeardNoise = true;
            // A noise from a valid source gives a spider without a target that source as its
            // target, and returns early.
            if (current == Targets.None && ValidTarget(noise.Source))
            {
                Target = noise.Source;
                TargetHeard = noise.Pos;
                return;
            }
            if (current != Targets.None && noise.Source == current)
                TargetHeard = noise.Pos;
        }
    }

    public float TargetDist
    {
        get
        {
            if (!Targets.TryGet(Target, out Target target))
                return float.MaxValue;
            return Vec.Distance(Pos, target.Center);
        }
    }

    // ----------------------------------------------------------- combat

    public bool TryKill(byte id)
    {
        // Marks the target killed and clears its trail before the kill state starts.
        if (Fleeing || !ValidTarget(id) || !Targets.TryGet(id, out Target target))
            return false;
        Targets.MarkKilled(id);
        Trails.Forget(id);
        MemKills++;
        Main.KillTarget(this, target);
        SetState("strike_kill");
        return true;
    }

    public bool Fleeing => M.Now < FleeUntil;

    public void StartFleeing()
    {
        FleeUntil = M.Now + Prefs.FleeTime;
        SetState("flee_start");
    }

    public void TakeDamage(float amt, byte attacker)
    {
        // Damage is ignored once dead. Pain sounds are limited to one per 1.5 s, and reactions to
        // one per 1.2 s.
        if (Dead)
            return;
        Health -= amt;
        MemShot++;
        LastHurt = M.Now;
        LastAttacker = attacker;
        if (Health <= 0f)
        {
            Die();
            return;
        }
        if (M.Now > nextPainSound)
        {
            nextPainSound = M.Now + 1.5f;
            Emit("pain", 0.6f, 0.6f, 0.75f);
        }
        // A fleeing spider keeps fleeing: its target and aggression stay unchanged and it does not
        // react.
        if (Fleeing)
            return;
        if (ValidTarget(attacker))
            Target = attacker;
        Aggression = Mathf.Clamp01(Aggression + 0.03f);
        if (M.Now < nextReact)
            return;
        nextReact = M.Now + 1.2f;
        if (St.Group == "attack" || St.Group == "death")
            return;
        if (St.Group == "chase")
        {
            if (M.Chance(0.5f))
                SetState("chase_zigzag");
            return;
        }
        float r = UnityEngine.Random.value;
        // Shares: dodge left 25, dodge right 25, flinch 12, threat 18, and the remaining 20
        // retreat to the ceiling.
        if (r < 0.25f) { SetState("react_dodge_left"); return; }
        if (r < 0.5f) { SetState("react_dodge_right"); return; }
        if (r < 0.62f) { SetState("react_flinch"); return; }
        if (r < 0.8f) { SetState("react_threat"); return; }
        SetState("react_retreat_ceiling");
    }

    private void Die()
    {
        // Dead is set before entering the death state, so the death group check and the move logic
        // see it right away.
        Dead = true;
        Emit("death", 1f, 0.6f, 0.7f);
        SetState("death_spasm");
    }

    // ----------------------------------------------------------- lifecycle

    public Quaternion Rot => Quaternion.LookRotation(Fwd, Up);

    /// <summary>
    /// Rest body height is the skeleton body's z offset scaled.
    /// </summary>
    public float RestHeight => Skeleton.Body.z * Scale;

    public StateDef PostureState => States.ById(StateId);

    public static Spider Find(byte id)
    {
        foreach (Spider s in All)
        {
            if (s.Id == id)
                return s;
        }
        return null;
    }

    public static byte AllocId()
    {
        // Tries at most 255 ids from the cursor. It returns 0 when every id is taken, even though
        // 0 may then be in use.
        for (int i = 0; i < 255; i++)
        {
            byte id = nextId++;
            if (nextId == 255)
                nextId = 0;
            if (Find(id) == null)
                return id;
        }
        return 0;
    }

    public static Spider Create(byte id, Vec pos, Vec fwd, bool authority)
    {
        Spider existing = Find(id);
        if (existing != null)
            return existing;

        Vec flat = M.Flat(fwd);
        var s = new Spider
        {
            Id = id,
            Authority = authority,
            Pos = pos,
            Fwd = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vec.forward
        };
        s.BodyHeight = s.RestHeight;
        s.BuildVisuals();
        All.Add(s);
        // The authority instance starts simulating. Others seed one snapshot so Interpolate has a
        // pose before the first network update.
        if (authority)
            s.InitSim();
        else
            s.PushSnapshot(pos, s.Rot, s.BodyHeight);
        return s;
    }

    public void Destroy()
    {
        All.Remove(this);
        if (Root != null)
            UnityEngine.Object.Destroy(Root);
        Root = null;
    }

    public static void DestroyAll()
    {
        // Iterates a copy because Destroy removes from All.
        foreach (Spider s in All.ToArray())
            s.Destroy();
        All.Clear();
    }

    private void BuildVisuals()
    {
        Root = new GameObject("Huntsman_" + Id.ToString());
        // The audio source is made before the model loads, so sounds still play if loading fails.
        // In that case pieceT stays null and Place does nothing.
        audio = Root.AddComponent<AudioSource>();
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.minDistance = 1f;
        audio.maxDistance = 40f;
        audio.playOnAwake = false;

        if (!Model.Load() || !Model.EnsureMaterials())
            return;

        pieceT = new Transform[Model.Pieces.Count];
        for (int i = 0; i < Model.Pieces.Count; i++)
        {
            Piece piece = Model.Pieces[i];
            var go = new GameObject(piece.Name);
            go.transform.SetParent(Root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = piece.Eyes ? Model.EyeMat : Model.BodyMat;
            pieceT[i] = go.transform;
        }
    }

    public void PlaySound(string key, float vol = 1f, float pitchMin = 1f, float pitchMax = 1f)
    {
        AudioClip clip = Sounds.Pick(key);
        if (clip == null || audio == null)
            return;
        audio.pitch = M.Rand(pitchMin, pitchMax);
        audio.PlayOneShot(clip, vol * Prefs.Volume);
    }

    public void Emit(string key, float vol = 1f, float pitchMin = 1f, float pitchMax = 1f)
    {
        // The pitch is drawn once, so the local sound and the one sent to others match.
        float pitch = M.Rand(pitchMin, pitchMax);
        PlaySound(key, vol, pitch, pitch);
        if (Authority)
            FusionBridge.SendSound(Id, key, vol, pitch);
    }

    public void Update(float dt)
    {
        if (Authority)
            Think(dt);
        else
            Interpolate();
        // With no Root after Destroy, only simulation runs, without animation or placement.
        if (Root == null)
            return;
        Animate(dt);
        Place();
    }

    private void Place()
    {
        // Each piece's origin is a joint, and its axis runs toward the next joint. LookRotation
        // with look = axis × up makes the piece's local x point along the axis.
        if (pieceT == null)
            return;
        for (int i = 0; i < pieceT.Length; i++)
        {
            Piece piece = Model.Pieces[i];
            Vec origin, axis, up;
            float scale = Scale;
            switch (piece.Kind)
            {
                case PieceKind.Leg:
                    Vec[] joints = anim.Legs[piece.Leg].J;
                    origin = joints[piece.Seg];
                    axis = joints[piece.Seg + 1] - joints[piece.Seg];
                    up = anim.Legs[piece.Leg].Normal;
                    break;
                case PieceKind.Palp:
                    Vec[] palp = piece.PalpSide == 1 ? anim.PalpL : anim.PalpR;
                    origin = palp[piece.Seg];
                    axis = palp[piece.Seg + 1] - palp[piece.Seg];
                    up = anim.Lb;
                    break;
                case PieceKind.Abdomen:
                    origin = anim.AbO;
                    axis = anim.AbX;
                    up = anim.AbY;
                    scale *= anim.Breath;
                    break;
                default:
                    origin = anim.BodyPos;
                    axis = anim.Fb;
                    up = anim.Lb;
                    break;
            }
            axis = axis.normalized;
            // The up vector is made perpendicular to the axis. If it is parallel, world up crossed
            // with the axis is used instead.
            up -= axis * Vec.Dot(up, axis);
            if (up.sqrMagnitude < 1e-08f)
                up = Vec.Cross(Vec.up, axis);
            up.Normalize();
            Vec look = Vec.Cross(axis, up);
            Transform t = pieceT[i];
            t.SetPositionAndRotation(origin, Quaternion.LookRotation(look, up));
            t.localScale = new Vec(scale, scale, scale);
        }
    }

    // ----------------------------------------------------------- networking

    public void PushSnapshot(Vec pos, Quaternion rot, float h)
    {
        // The time stamp is the local receive time, so interpolation runs on the local clock.
        snaps[2] = snaps[1];
        snaps[1] = snaps[0];
        snaps[0] = new Snap { T = M.Now, P = pos, R = rot, H = h };
        snapCount = Mathf.Min(snapCount + 1, 3);
    }

    public void ApplyState(int stateId, bool dead, bool air, float health, float maxHealth)
    {
        StateId = stateId;
        Dead = dead;
        Airborne = air;
        Health = health;
        MaxHealth = maxHealth;
    }

    private void Interpolate()
    {
        if (snapCount == 0)
            return;
        // Renders 0.1 s in the past and walks from the newest snapshot to find a pair bracketing
        // that time. The fraction is clamped, so the pose never extrapolates past the newest
        // snapshot.
        float t = M.Now - InterpDelay;
        Snap older = snaps[0];
        Snap newer = snaps[0];
        for (int i = 0; i < snapCount - 1; i++)
        {
            older = snaps[i + 1];
            newer = snaps[i];
            if (snaps[i + 1].T <= t)
                break;
        }
        float span = newer.T - older.T;
        float f = span > 0.0001f ? Mathf.Clamp01((t - older.T) / span) : 1f;
        Pos = Vec.Lerp(older.P, newer.P, f);
        Quaternion rot = Quaternion.Slerp(older.R, newer.R, f);
        Fwd = rot * Vec.forward;
        Up = rot * Vec.up;
        BodyHeight = Mathf.Lerp(older.H, newer.H, f);
    }

    public bool RayHits(Vec o, Vec d, out float dist)
    {
        dist = 0f;
        // Box test in the spider's frame with half extents 0.682, 0.434 and 0.682. dist is the
        // entry parameter along d, or 0 when o starts inside, and hits beyond parameter 1000 are
        // ignored.
        Quaternion inv = Quaternion.Inverse(Rot);
        Vec origin = inv * (o - Pos);
        Vec dir = inv * d;
        Vec half = new Vec(22f, 14f, 22f) * 0.030988f;
        float tMin = 0f;
        float tMax = 1000f;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(dir[i]) < 1e-06f)
            {
                if (origin[i] < -half[i] || origin[i] > half[i])
                    return false;
            }
            else
            {
                float t1 = (-half[i] - origin[i]) / dir[i];
                float t2 = (half[i] - origin[i]) / dir[i];
                if (t1 > t2)
                {
                    float tmp = t2;
                    t2 = t1;
                    t1 = tmp;
                }
                tMin = Mathf.Max(tMin, t1);
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax)
                    return false;
            }
        }
        dist = tMin;
        return true;
    }

    // ----------------------------------------------------------- types

    private class LegAnim
    {
        /// <summary>
        /// HasFoot false means the next Animate snaps the foot to its spot.
        /// </summary>
        public bool HasFoot;
        public bool Stepping;
        /// <summary>
        /// False when the foot was left hanging without a surface, which makes Animate step again.
        /// </summary>
        public bool Planted;
        public Vec Foot;
        public Vec From;
        public Vec To;
        public Vec Normal;
        public float T0;
        public float Dur;
        /// <summary>
        /// Six joints from hip to tip, written by SolveLeg and read by Place.
        /// </summary>
        public Vec[] J = new Vec[6];
    }

    private class AnimState
    {
        public float Lift;
        public float Abdomen;
        public float Tremble;
        public float Curl;
        public float Lean;
        public float Reach;
        public float Tap;
        public Vec Vel;
        public Vec LastPos;
        public bool HasLast;
        public float Phase;
        public Vec BodyPos;
        public Vec Fb;
        public Vec Lb;
        public Vec Ub;
        public Vec AbO;
        public Vec AbX;
        public Vec AbY;
        /// <summary>
        /// Multiplier posture parameters start at 1 and Palps at 0.25, so the first frames blend
        /// from a neutral stance.
        /// </summary>
        public float H = 1f;
        public float Spread = 1f;
        public float Palps = 0.25f;
        public float Gait = 1f;
        public float Stride = 1f;
        public LegAnim[] Legs = new LegAnim[8];
        public float Breath = 1f;
        public Vec[] PalpL = new Vec[3];
        public Vec[] PalpR = new Vec[3];

        public AnimState()
        {
            for (int i = 0; i < 8; i++)
                Legs[i] = new LegAnim();
        }
    }

    private struct Snap
    {
        /// <summary>
        /// Receive time on the local clock, compared against the delayed render time.
        /// </summary>
        public float T;
        public Vec P;
        public Quaternion R;
        public float H;
    }
}
