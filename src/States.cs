/*
 * Builds the static table of spider behaviour states once, in the static constructor, and offers
 * lookup by name or by numeric id. Each call to S registers a StateDef in both List and ByName and
 * gives it the next Id, so Id always equals its index in List. Pose fields a state does not set
 * keep StateDef's defaults: H, Spread, Gait and Stride at 1, Palps at 0.25, the rest at 0. No
 * state here sets the Enter, Behave, Timeout, Exit or Land actions.
 */
using System.Collections.Generic;

namespace Huntsman;

// Named animation states: each one is a group, a duration range and a small set
// of pose weights. Unknown names and ids fall back to idle_rest.
public static class States
{
    /// <summary>
    /// Field initializers run before the static constructor body, so both collections exist when S
    /// starts filling them.
    /// </summary>
    public static readonly List<StateDef> List = new();
    public static readonly Dictionary<string, StateDef> ByName = new();

    // Groups it is always safe to preempt.
    public static readonly HashSet<string> CalmGroups = new() { "idle", "wander" };

    /// <summary>
    /// Registering the same name twice would add two entries to List while ByName kept only the
    /// last, so Get and ById would disagree; each name here is distinct.
    /// </summary>
    static StateDef S(string name, string group, float dmin, float dmax)
    {
        var s = new StateDef { Name = name, Group = group, Id = List.Count, DurMin = dmin, DurMax = dmax };
        List.Add(s);
        ByName[name] = s;
        return s;
    }

    /// <summary>
    /// Relies on idle_rest being registered; an unknown name, such as a misspelling, quietly yields
    /// idle_rest instead of throwing.
    /// </summary>
    public static StateDef Get(string name) => ByName.TryGetValue(name, out var s) ? s : ByName["idle_rest"];
    /// <summary>
    /// An id of -1, the starting value of SD.Idx, or any id at or past List.Count gives idle_rest.
    /// </summary>
    public static StateDef ById(int id) => id >= 0 && id < List.Count ? List[id] : ByName["idle_rest"];

    /// <summary>
    /// Registration order fixes every Id: idle_rest, registered first, is 0, and inserting a state
    /// anywhere shifts the ids of all later ones, so stored ids must not outlive a reordering.
    /// </summary>
    static States()
    {
        // ---- idle ---------------------------------------------------------------
        S("idle_rest",        "idle",    2,   5);
        var groomPalps = S("idle_groom_palps", "idle", 1.5f, 3);
        groomPalps.Palps = 1;
        groomPalps.Lean = 0.15f;
        var groomFront = S("idle_groom_front", "idle", 1.5f, 2.5f);   // leans forward, drags a palp
        groomFront.Lift = 0.35f;
        groomFront.Palps = 0.8f;
        var groomRear  = S("idle_groom_rear", "idle",  1.5f, 2.5f);   // tips back over the abdomen
        groomRear.Abdomen = 0.5f;
        groomRear.Lean = 0.2f;
        // S returns the registered object itself, so setting a field on its result changes the
        // table entry.
        S("idle_tap",         "idle",    1,   2) .Tap = 1;
        // The only idle state with a nonzero Speed.
        S("idle_shift",       "idle",  0.6f, 1.2f).Speed = 0.08f;
        var flatten     = S("idle_flatten", "idle", 2,   4);          // settles onto the surface
        flatten.H = 0.55f;
        flatten.Spread = 1.15f;
        var senseAir    = S("idle_sense_air", "idle", 1.5f, 2.5f);    // rears up, reaches
        senseAir.Lift = 0.8f;
        senseAir.Palps = 1;
        senseAir.H = 1.1f;
        S("idle_turn",        "idle",    1,   2) .Gait = 0.6f;
        S("idle_twitch",      "idle",  0.2f, 0.5f).Tremble = 1;
        // Palps drops to 0 from the default 0.25.
        S("idle_listen",      "idle",  1.5f, 3).Palps = 0;
        // doze has the longest idle range, 4 to 8 s.
        var doze        = S("idle_doze", "idle", 4,   8);
        doze.H = 0.7f;
        doze.Palps = 0.05f;

        // ---- wander -------------------------------------------------------------
        var walk        = S("wander_walk", "wander", 3,   7);
        walk.Speed = 0.16f;
        walk.Gait = 0.8f;
        // wander_pause sets nothing, so it keeps every default pose value and has Speed 0.
        S("wander_pause",           "wander",  0.6f, 1.8f);
        var sniffTrail  = S("wander_sniff_trail", "wander", 4,   8);
        sniffTrail.Speed = 0.2f;
        sniffTrail.Lean = 0.25f;
        sniffTrail.Palps = 0.9f;
        S("wander_wall_hug",        "wander",  3,   6).Speed = 0.18f;
        S("wander_climb_wall",      "wander",  3,   6).Speed = 0.22f;
        S("wander_ceiling_crawl",   "wander",  3,   7).Speed = 0.16f;
        var cornerPeek  = S("wander_corner_peek", "wander", 4,   8);
        cornerPeek.Speed = 0.2f;
        cornerPeek.H = 0.8f;
        var exploreVent = S("wander_explore_vent", "wander", 4,   9);
        exploreVent.Speed = 0.18f;
        exploreVent.H = 0.6f;
        // Spread 1.3 is the widest value in the table, shared with several squeeze states,
        // track_check_vent and flee_squeeze_hide.
        exploreVent.Spread = 1.3f;

        // ---- ambush -------------------------------------------------------------
        // Waits run 12-30 s, flattened with the palps folded.
        S("ambush_select",         "ambush", 0.05f, 0.1f);
        var movingAmbush = S("ambush_move", "ambush", 4,   9);
        movingAmbush.Speed = 0.45f;
        movingAmbush.H = 0.85f;
        // Ceiling waits run longest of the ambush waits, 15 to 30 s; the other four run 12 to 25
        // s.
        var ceilWait    = S("ambush_wait_ceiling", "ambush", 15, 30);
        ceilWait.H = 0.5f;
        ceilWait.Spread = 1.10f;
        ceilWait.Palps = 0.05f;
        var wallWait    = S("ambush_wait_wall", "ambush", 12, 25);
        wallWait.H = 0.55f;
        wallWait.Spread = 1.10f;
        wallWait.Palps = 0.05f;
        var cornerWait  = S("ambush_wait_corner", "ambush", 12, 25);
        cornerWait.H = 0.6f;
        // The corner wait is the only ambush wait that narrows Spread below 1, and 0.75 is the
        // smallest Spread in the whole table.
        cornerWait.Spread = 0.75f;
        cornerWait.Palps = 0.05f;
        var flatWait    = S("ambush_wait_flat", "ambush", 12, 25);
        flatWait.H = 0.4f;
        flatWait.Spread = 1.20f;
        flatWait.Palps = 0;
        var doorWait    = S("ambush_wait_doorway", "ambush", 12, 25);
        doorWait.H = 0.5f;
        doorWait.Palps = 0;
        var trackAmbush = S("ambush_track_target", "ambush", 0.5f, 1.5f);
        trackAmbush.H = 0.55f;
        trackAmbush.Gait = 0.4f;
        // DurMin equals DurMax, so ambush_drop always lasts exactly 1.5 s.
        S("ambush_drop",           "ambush",  1.5f, 1.5f).Curl = 0.3f;
        S("ambush_abort",          "ambush",  0.2f, 0.30f);

        // ---- stalk --------------------------------------------------------------
        S("stalk_assess",         "stalk", 0.15f, 0.4f).Palps = 0.6f;
        var stalkApproach   = S("stalk_approach", "stalk", 1,   2);
        stalkApproach.Speed = 0.6f;
        stalkApproach.H = 0.8f;
        stalkApproach.Gait = 1.3f;
        S("stalk_freeze",         "stalk", 0.5f, 1.4f).Palps = 0;
        // The left and right flanks carry identical numbers, so nothing in this table tells the
        // two sides apart; the same holds for the two dodges further down.
        var stalkLeft       = S("stalk_flank_left", "stalk", 1,   2);
        stalkLeft.Speed = 0.8f;
        stalkLeft.H = 0.75f;
        stalkLeft.Gait = 1.4f;
        var stalkRight      = S("stalk_flank_right", "stalk", 1,   2);
        stalkRight.Speed = 0.8f;
        stalkRight.H = 0.75f;
        stalkRight.Gait = 1.4f;
        var stalkBehind     = S("stalk_behind", "stalk", 1, 2.2f);
        stalkBehind.Speed = 0.85f;
        stalkBehind.H = 0.75f;
        stalkBehind.Gait = 1.4f;
        var stalkReach      = S("stalk_leg_reach", "stalk", 1.2f, 2.2f);
        // The only state with a nonzero Reach.
        stalkReach.Reach = 1;
        stalkReach.H = 0.65f;
        var stalkClose      = S("stalk_close", "stalk", 0.8f, 1.6f);
        stalkClose.Speed = 0.95f;
        stalkClose.H = 0.7f;
        stalkClose.Gait = 1.5f;

        // ---- track --------------------------------------------------------------
        var trackFollow = S("track_follow_footsteps", "track", 3,   6);
        trackFollow.Speed = 0.85f;
        trackFollow.Lean = 0.2f;
        trackFollow.Palps = 0.8f;
        trackFollow.Gait = 1.4f;
        var sniff       = S("track_sniff", "track", 0.35f, 0.8f);
        sniff.Lean = 0.35f;
        sniff.Palps = 1;
        // Tap is nonzero only here and in idle_tap.
        sniff.Tap = 0.6f;
        var lost        = S("track_lost", "track", 0.6f, 1.2f);
        lost.Palps = 1;
        lost.Lift = 0.4f;
        S("track_search_last",    "track", 2,   5) .Speed = 0.5f;
        S("track_search_sweep",   "track", 5,   9) .Speed = 0.5f;
        var listen      = S("track_listen", "track", 1.5f, 2.5f);
        listen.Palps = 0;
        listen.Lift = 0.25f;
        S("track_noise",          "track", 2,   5) .Speed = 0.55f;
        var checkVent   = S("track_check_vent", "track", 3,   6);
        checkVent.Speed = 0.3f;
        checkVent.H = 0.4f;
        checkVent.Spread = 1.3f;
        // track_reacquire and ambush_select share the shortest range in the table, 0.05 to 0.1 s.
        S("track_reacquire", "track", 0.05f, 0.1f);

        // ---- chase --------------------------------------------------------------
        // Most chase states share gait 1.6 / stride 1.3.
        var sprint      = S("chase_sprint", "chase", 3,   6);
        // Speed 1.0 here; only burst in this group goes higher, to 1.3.
        sprint.Speed = 1.0f;
        sprint.H = 0.85f;
        sprint.Gait = 1.6f;
        sprint.Stride = 1.3f;
        var wallRun     = S("chase_wall_run", "chase", 1.5f, 3);
        wallRun.Speed = 1.0f;
        wallRun.H = 0.8f;
        wallRun.Gait = 1.6f;
        wallRun.Stride = 1.3f;
        var ceilRun     = S("chase_ceiling_run", "chase", 2,   4);
        ceilRun.Speed = 0.95f;
        ceilRun.H = 0.75f;
        ceilRun.Gait = 1.6f;
        ceilRun.Stride = 1.3f;
        var cutCorner   = S("chase_cut_corner", "chase", 1,   2);
        cutCorner.Speed = 1.0f;
        cutCorner.H = 0.85f;
        cutCorner.Gait = 1.6f;
        cutCorner.Stride = 1.3f;
        var climbLedge  = S("chase_climb_ledge", "chase", 1,   3);
        climbLedge.Speed = 0.9f;
        climbLedge.H = 0.8f;
        climbLedge.Gait = 1.6f;
        // chase_climb_ledge never sets Stride, so it keeps 1, and chase_drop_down sets nothing,
        // keeping Speed 0 and every default; both fall outside the shared gait and stride.
        S("chase_drop_down",     "chase", 1.2f, 1.2f);
        var zigzag      = S("chase_zigzag", "chase", 1,   2.5f);
        zigzag.Speed = 1.0f;
        zigzag.H = 0.8f;
        zigzag.Gait = 1.7f;
        zigzag.Stride = 1.2f;
        // burst pairs the group's top Speed, 1.3, with Gait 2.0 and Stride 1.4, the highest Stride
        // in the table.
        var burst       = S("chase_burst", "chase", 0.6f, 1.2f);
        burst.Speed = 1.3f;
        burst.H = 0.75f;
        burst.Gait = 2.0f;
        burst.Stride = 1.4f;
        var lostSight   = S("chase_lost_sight", "chase", 1,   2.5f);
        lostSight.Speed = 1.0f;
        lostSight.H = 0.85f;
        lostSight.Gait = 1.6f;
        lostSight.Stride = 1.3f;

        // ---- squeeze ------------------------------------------------------------
        // Confined locomotion with a low, spread body.
        var squeezeFlat = S("squeeze_flatten", "squeeze", 0.3f, 0.5f);
        // 0.28 is the lowest H in the table, shared only with squeeze_crawl.
        squeezeFlat.H = 0.28f;
        squeezeFlat.Spread = 1.2f;
        var foldLegs    = S("squeeze_fold_legs", "squeeze", 0.3f, 0.5f);
        foldLegs.H = 0.3f;
        foldLegs.Spread = 1.3f;
        var crawl       = S("squeeze_crawl", "squeeze", 1,   4);
        crawl.Speed = 0.3f;
        crawl.H = 0.28f;
        crawl.Spread = 1.3f;
        crawl.Gait = 1.2f;
        var sidewaysS    = S("squeeze_sideways", "squeeze", 1,   3);
        sidewaysS.Speed = 0.3f;
        sidewaysS.H = 0.35f;
        sidewaysS.Spread = 1.3f;
        sidewaysS.Gait = 1.2f;
        S("squeeze_exit",          "squeeze", 0.3f, 0.5f).H = 0.6f;
        var stuck       = S("squeeze_stuck", "squeeze", 0.5f, 1);
        stuck.Tremble = 0.6f;
        stuck.H = 0.35f;
        stuck.Spread = 1.3f;
        var wedgeWait   = S("squeeze_wedge_wait", "squeeze", 8,  16);
        wedgeWait.H = 0.3f;
        wedgeWait.Spread = 1.3f;
        wedgeWait.Palps = 0;                              // crushed in: palps folded

        // ---- attack -------------------------------------------------------------
        // Crouch, spring, land.
        var crouch      = S("pounce_windup", "attack", 0.12f, 0.25f);
        crouch.H = 0.55f;
        crouch.Lift = 0.3f;
        // The only negative Lean in the table; every other Lean is zero or positive.
        crouch.Lean = -0.3f;
        // Fixed at 1.5 s, the same fixed length as ambush_drop and jump_up.
        var airborne    = S("pounce_leap", "attack", 1.5f, 1.5f);
        airborne.Lift = 1;
        airborne.Spread = 1.2f;
        var land        = S("pounce_land", "attack", 0.15f, 0.25f);
        land.H = 0.7f;
        var missAir     = S("pounce_miss", "attack", 0.15f, 0.30f);
        missAir.Tremble = 0.3f;
        var lunge       = S("strike_lunge", "attack", 0.25f, 0.4f);
        // Speed 1.5 is the highest in the table, matched only by the two dodges.
        lunge.Speed = 1.5f;
        lunge.Lift = 0.6f;
        lunge.H = 0.9f;
        lunge.Gait = 2.0f;
        var kill        = S("strike_kill", "attack", 0.5f, 0.7f);   // raring up over the fallen target
        kill.Lean = 0.5f;
        kill.Lift = 1;
        kill.Palps = 1;
        // H 1.15 is second only to react_threat's 1.25.
        kill.H = 1.15f;
        kill.Tremble = 0.5f;

        // ---- flee ---------------------------------------------------------------
        var fleeStart   = S("flee_start", "flee", 0.1f, 0.2f);
        fleeStart.H = 0.9f;
        fleeStart.Tremble = 0.6f;
        var fleeRun     = S("flee_sprint", "flee", 1.5f, 3);
        // Speed 1.1 and Gait 1.8 put flee_sprint above the chase sprint's 1.0 and 1.6.
        fleeRun.Speed = 1.1f;
        fleeRun.H = 0.8f;
        fleeRun.Gait = 1.8f;
        fleeRun.Stride = 1.3f;
        var fleeWall    = S("flee_wall", "flee", 1,   2.5f);
        fleeWall.Speed = 1.0f;
        fleeWall.H = 0.75f;
        fleeWall.Gait = 1.8f;
        var fleeCeil    = S("flee_ceiling", "flee", 1,   3);
        fleeCeil.Speed = 1.0f;
        fleeCeil.H = 0.7f;
        fleeCeil.Gait = 1.8f;
        var fleeHide    = S("flee_hide", "flee", 4,   8);
        fleeHide.H = 0.5f;
        // Spread 0.9 is below the default 1; only the corner ambush wait goes lower.
        fleeHide.Spread = 0.9f;
        fleeHide.Palps = 0;
        var fleeSqHide  = S("flee_squeeze_hide", "flee", 4,   9);   // fled into a seam
        fleeSqHide.H = 0.3f;
        fleeSqHide.Spread = 1.3f;
        fleeSqHide.Palps = 0;
        var recover     = S("flee_recover", "flee", 1,   2);
        recover.Tremble = 0.3f;
        recover.Palps = 0.6f;

        // ---- react --------------------------------------------------------------
        var flinch      = S("react_flinch", "react", 0.15f, 0.25f);
        flinch.H = 0.75f;
        flinch.Tremble = 1;
        flinch.Curl = 0.2f;
        var dodgeL      = S("react_dodge_left", "react", 0.2f, 0.3f);
        dodgeL.Speed = 1.5f;
        dodgeL.H = 0.7f;
        // Gait 2.2 is the highest in the table, and react_dodge_right repeats every value.
        dodgeL.Gait = 2.2f;
        var dodgeR      = S("react_dodge_right", "react", 0.2f, 0.3f);
        dodgeR.Speed = 1.5f;
        dodgeR.H = 0.7f;
        dodgeR.Gait = 2.2f;
        var retreat     = S("react_retreat_ceiling", "react", 1,   2.5f);
        retreat.Speed = 1.0f;
        retreat.H = 0.75f;
        retreat.Gait = 1.8f;
        var threat      = S("react_threat", "react", 0.8f, 1.4f);
        threat.H = 1.25f;
        threat.Lift = 1;
        // Abdomen is nonzero only here and in idle_groom_rear.
        threat.Abdomen = 0.8f;
        threat.Palps = 1;
        threat.Tremble = 0.3f;
        var curious     = S("react_curious", "react", 0.8f, 1.5f);
        curious.Lift = 0.5f;
        curious.Palps = 1;

        // ---- move ---------------------------------------------------------------
        // Surface transitions, jumps and falls.
        var intoWall    = S("climb_to_wall", "move", 0.25f, 0.25f);
        // The four surface transitions here all last exactly 0.25 s and share Gait 1.4, differing
        // only in H.
        intoWall.H = 0.8f;
        intoWall.Gait = 1.4f;
        var intoRoof    = S("climb_to_ceiling", "move", 0.25f, 0.25f);
        intoRoof.H = 0.75f;
        intoRoof.Gait = 1.4f;
        var intoFloor   = S("climb_to_floor", "move", 0.25f, 0.25f);
        intoFloor.H = 0.9f;
        intoFloor.Gait = 1.4f;
        var wrap        = S("ledge_wrap", "move", 0.25f, 0.25f);
        wrap.H = 0.7f;
        wrap.Gait = 1.4f;
        var jump        = S("jump_up", "move", 1.5f, 1.5f);
        jump.Lift = 0.6f;
        jump.Spread = 1.15f;
        var fall        = S("fall_airborne", "move", 5,   5);
        fall.Spread = 1.25f;
        fall.Lift = 0.4f;
        fall.Tremble = 0.4f;
        S("fall_land", "move", 0.15f, 0.3f) .H = 0.55f;
        var righting    = S("fall_righting", "move", 0.35f, 0.5f);
        righting.Curl = 0.4f;
        righting.Tremble = 0.6f;

        // ---- death --------------------------------------------------------------
        var spasm = S("death_spasm", "death", 1,   1.4f);
        // Tremble 1 matches idle_twitch and react_flinch, the strongest Tremble in the table.
        spasm.Tremble = 1;
        spasm.Curl = 0.4f;
        spasm.H = 0.5f;
        var curl = S("death_curl", "death", 1.5f, 2);
        // Curl reaches its full 1 only here and in dead; elsewhere it stays at 0.4 or below.
        curl.Curl = 1;
        curl.H = 0.35f;
        curl.Tremble = 0.15f;
        // dead is fixed at 30 s, the longest fixed duration; its pose repeats death_curl's Curl
        // and sits lower, with H 0.30 and Palps 0.
        var deadPose = S("dead", "death", 30, 30);
        deadPose.Curl = 1;
        deadPose.H = 0.30f;
        deadPose.Palps = 0;
    }
}
