/*
 * Drives the mod: startup wiring, per-frame updates, spawning, player kills, gunshot damage,
 * network message handling and the options menu. Each frame updates targets, lets the authority
 * update trails, steps every spider, and, when the authority is in a server, sends snapshots at
 * most every 0.05 s. Spawns and clears go through the authority: a client sends a request instead,
 * and OnNetMessage on the authority runs the same methods. A gunshot is resolved by the peer
 * holding the gun, which damages the spider directly when it owns it and otherwise sends the
 * damage to the server.
 */
using UnityEngine;
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;

[assembly: MelonInfo(typeof(Huntsman.Main), "Huntsman", "1.1.0", "Huntsman")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace Huntsman;

public class Main : MelonMod
{
    /// <summary>
    /// Set in OnInitializeMelon; the logging helpers do nothing before then.
    /// </summary>
    static MelonLogger.Instance log;
    /// <summary>
    /// Trace.Init waits for the first frame that has a rig, and runs again after each level reset.
    /// </summary>
    static bool traceReady;
    /// <summary>
    /// Time.time at which the next round of snapshots may go out.
    /// </summary>
    static float nextSnapshot;
    /// <summary>
    /// Time at which forced mortality ends; 0 means there is nothing to restore.
    /// </summary>
    static float restoreMortalAt;
    /// <summary>
    /// Health mode the player had before a forced kill, kept until RestoreMortality puts it back.
    /// </summary>
    static Health.HealthMode? restoreMode;

    public static void Log(string s) => log?.Msg(s);
    public static void Error(string s) => log?.Error(s);
    public static void Debug(string s) { if (Prefs.DebugLog) log?.Msg(s); }

    public override void OnInitializeMelon()
    {
        log = LoggerInstance;
        // Prefs load before BuildMenu, which reads them as the starting menu values.
        Prefs.Init();
        Brain.Init();
        Sounds.Load();
        FusionBridge.Init();

        // Both loading and unloading a level reset spider, target and trail state.
        Hooking.OnLevelLoaded += _ => ResetLevel();
        Hooking.OnLevelUnloaded += ResetLevel;
        Hooking.OnPostFireGun += OnGunFired;
        BuildMenu();
    }

    static void ResetLevel()
    {
        Spider.DestroyAll();
        Targets.Clear();
        Trails.Clear();
        traceReady = false;
    }

    public override void OnUpdate()
    {
        // Nothing runs until the player rig exists.
        if (Player.RigManager == null) return;
        if (!traceReady) { Trace.Init(); traceReady = true; }
        Targets.Update();
        var authority = FusionBridge.IsAuthority;
        if (authority) Trails.Update();
        float dt = Time.deltaTime;
        // Loops over a copy so a spider removed by Despawn cannot disturb the loop. A crashing
        // spider is removed on its own, and the rest keep updating.
        foreach (var s in Spider.All.ToArray())
            try { s.Update(dt); }
            catch (System.Exception e) { Main.Error($"spider {s.Id} crashed, removing it: {e}"); Despawn(s); }
        if (authority && FusionBridge.InServer && Time.time >= nextSnapshot)
        {
            // Timed from the frame that sent the last round; at 90 fps (about 11 ms a frame) a
            // round goes roughly every fifth frame.
            nextSnapshot = Time.time + 0.05f;
            foreach (var s in Spider.All) FusionBridge.SendSnapshot(s);
        }
        if (restoreMortalAt > 0 && Time.time > restoreMortalAt) RestoreMortality();
    }

    // ---- spawning -------------------------------------------------------------

    public static void Spawn(Vector3 pos, Vector3 fwd)
    {
        // A non-authority peer only asks the server; the cap check and creation happen on the
        // authority.
        if (!FusionBridge.IsAuthority) { FusionBridge.RequestSpawn(pos, fwd); return; }
        // With MaxSpiders at 4 and four spiders present, a fifth spawn is logged and dropped.
        if (Spider.All.Count >= Prefs.MaxSpiders) { Log($"already {Spider.All.Count} huntsmen (max {Prefs.MaxSpiders})"); return; }
        var s = Spider.Create(Spider.AllocId(), pos, fwd, true);
        FusionBridge.SendSpawn(s);
    }

    public static void Despawn(Spider s)
    {
        s.Destroy();
        // Only the authority's spiders are announced; a client that destroys a remote spider sends
        // nothing.
        if (s.Authority) FusionBridge.SendDespawn(s.Id);
    }

    public static void ClearAll()
    {
        if (!FusionBridge.IsAuthority) { FusionBridge.RequestClear(); return; }
        // Loops over a copy because Despawn destroys spiders during the loop.
        foreach (var s in Spider.All.ToArray()) Despawn(s);
    }

    /// <summary>4 m ahead on the flat, dropped onto the floor if there is one below.</summary>
    static void SpawnInFront()
    {
        var head = Player.Head;
        if (head == null) return;
        Vector3 fwd = M.Flat(head.forward).normalized;
        Vector3 p = head.position + fwd * 4f;
        var r = Trace.Line(p, p + Vector3.down * 6f);
        // With no hit within 6 m, the spider appears at the raw point at head height. Facing -fwd
        // turns it back toward the player.
        Spawn(r.Hit ? r.HitPos + Vector3.up * 0.5f : p, -fwd);
    }

    /// <summary>A place on the ground 12-40 m from the player, preferably out of every target's sight.</summary>
    static void SpawnHidden()
    {
        var head = Player.Head;
        if (head == null) return;
        Vector3? backup = null;
        for (int attempt = 0; attempt < 60; attempt++)
        {
            // Random yaw, a distance of 12-40 m and a height of -4 to +6 m relative to the head.
            Vector3 raw = head.position + M.YawDir(M.Rand(0f, 360f)) * M.Rand(12f, 40f) + Vector3.up * M.Rand(-4f, 6f);
            Vector3 p;
            // The NavMesh within 6 m is preferred; otherwise a 20 m trace down must find ground,
            // or the attempt is skipped.
            if (UnityEngine.AI.NavMesh.SamplePosition(raw, out var h, 6f, UnityEngine.AI.NavMesh.AllAreas)) p = h.position + Vector3.up * 0.3f;
            else
            {
                var d = Trace.Line(raw, raw + Vector3.down * 20f);
                if (!d.Hit) continue;
                p = d.HitPos + Vector3.up * 0.3f;
            }
            // Rejects spots where a 0.25 m sphere 0.4 m above the point overlaps something.
            if (Trace.Overlaps(p + Vector3.up * 0.4f, 0.25f)) continue;
            bool seen = false;
            // A spot counts as seen when any target's head has a clear line to it.
            foreach (var t in Targets.All)
                if (!Trace.Line(t.Head, p + Vector3.up * 0.4f).Hit) { seen = true; break; }
            if (!seen) { Spawn(p, M.Flat(head.position - p).normalized); return; }
            // Keeps the first spot that was free but seen. After 60 attempts that spot is used,
            // and SpawnInFront runs only when no attempt got that far.
            backup ??= p;
        }
        if (backup.HasValue) Spawn(backup.Value, M.Flat(head.position - backup.Value).normalized);
        else SpawnInFront();
    }

    // ---- kill and player damage ----------------------------------------------

    public static void KillTarget(Spider s, Target t)
    {
        s.Emit("kill", 1f, 0.9f, 1.1f);
        // A remote victim is killed on its own peer through a Kill message.
        if (t.IsLocal) KillLocalPlayer();
        else FusionBridge.SendKill(s.Id, t.Id);
    }

    /// <summary>
    /// A blow far above the player's health, then the kill damage if that was not enough. When the
    /// player is invincible and the option is on, mortality is forced for ten seconds and then restored.
    /// </summary>
    static void KillLocalPlayer()
    {
        // TryCast gives null when the rig's health is not Player_Health, and then nothing happens.
        var ph = BoneLib.Player.RigManager?.health?.TryCast<Player_Health>();
        if (ph == null) return;
        if (ph.healthMode == Health.HealthMode.Invincible && Prefs.ForceKill)
        {
            FusionBridge.ForceMortal(true);
            // ??= keeps the first saved mode, so a second kill within the ten seconds does not
            // save Mortal over the real mode.
            restoreMode ??= ph.healthMode;
            ph.SetHealthMode((int)Health.HealthMode.Mortal);
            restoreMortalAt = Time.time + 10f;
        }
        // Current health plus ten times max: with 100 of 100 that is 1100 damage.
        ph.TAKEDAMAGE(ph.curr_Health + ph.max_Health * 10f);
        if (ph.curr_Health > 0) ph.ApplyKillDamage();
    }

    static void RestoreMortality()
    {
        // Clearing the timer first means the restore runs once for each forced-kill window.
        restoreMortalAt = 0;
        FusionBridge.ForceMortal(false);
        var ph = BoneLib.Player.RigManager?.health;
        if (ph != null && restoreMode != null) ph.SetHealthMode((int)restoreMode.Value);
        restoreMode = null;
    }

    // ---- hitting us ------------------------------------------------------------

    /// <summary>Runs on every peer. Damage counts only where the gun is actually held locally.</summary>
    static void OnGunFired(Gun gun)
    {
        if (gun == null || gun.firePointTransform == null) return;
        var o = gun.firePointTransform.position;
        var fwd = gun.firePointTransform.forward;
        // On the authority, every shot, local or remote, adds a trail noise at the muzzle, tied to
        // the target within 1.5 m if there is one.
        if (FusionBridge.IsAuthority) Trails.AddNoise(o, 76.2f, Targets.NearestTo(o, 1.5f));
        if (!HeldLocally(gun)) return;
        Spider best = null;
        // Only spiders hit within 200 m along the ray count, and the nearest one wins.
        float bd = 200f;
        foreach (var s in Spider.All)
        {
            if (s.Dead) continue;
            if (s.RayHits(o, fwd, out float d) && d < bd) { best = s; bd = d; }
        }
        // Level geometry hit before the spider blocks the shot.
        if (best == null || Trace.Line(o, o + fwd * bd).Hit) return;
        if (best.Authority) best.TakeDamage(Prefs.Damage, FusionBridge.LocalId);
        else FusionBridge.SendDamage(best.Id, Prefs.Damage);
    }

    static bool HeldLocally(Gun gun)
    {
        // Without hands, a gun counts as local only when not in a server.
        if (!Player.HandsExist) return !FusionBridge.InServer;
        if (Player.GetComponentInHand<Gun>(Player.LeftHand) == gun) return true;
        if (Player.GetComponentInHand<Gun>(Player.RightHand) == gun) return true;
        // As a last resort, a gun within 0.9 m of either hand counts as held; the squared
        // distances are compared against 0.81.
        var p = gun.transform.position;
        return (Player.LeftHand.transform.position - p).sqrMagnitude < 0.9f * 0.9f
            || (Player.RightHand.transform.position - p).sqrMagnitude < 0.9f * 0.9f;
    }

    // ---- receiving ---------------------------------------------------------------

    public static void OnNetMessage(NetMsg m, byte sender)
    {
        // s is null when no spider has that id; every case that uses s checks for null or creates
        // the spider first.
        var s = Spider.Find(m.Spider);
        switch (m.Kind)
        {
            case NetMsg.Spawn:
                if (!FusionBridge.IsAuthority) Spider.Create(m.Spider, m.Pos, m.Fwd, false);
                break;
            case NetMsg.Despawn:
                // A received Despawn never destroys a spider this peer is the authority for.
                if (s != null && !s.Authority) s.Destroy();
                break;
            case NetMsg.Snapshot:
                if (!FusionBridge.IsAuthority)
                {
                    // A client that missed the Spawn still gets the spider from its first
                    // snapshot.
                    if (s == null) s = Spider.Create(m.Spider, m.Pos, m.Fwd, false);
                    // The rotation is rebuilt from the sent forward and up vectors.
                    s.PushSnapshot(m.Pos, Quaternion.LookRotation(m.Fwd, m.Up), m.H);
                    s.ApplyState(m.StateId, (m.Flags & 1) != 0, (m.Flags & 2) != 0, m.Health, m.MaxHealth);
                }
                break;
            case NetMsg.Sound:
                s?.PlaySound(m.Key, m.Vol, m.Pitch, m.Pitch);
                break;
            case NetMsg.Kill:
                // Every peer marks the victim, but only the victim's own peer kills its player.
                Targets.MarkKilled(m.Victim);
                if (m.Victim == FusionBridge.LocalId) KillLocalPlayer();
                break;
            case NetMsg.Damage:
                // Only the spider's authority applies damage, clamped whatever a client sent; for
                // example, 900 becomes 500.
                if (s != null && s.Authority) s.TakeDamage(Mathf.Clamp(m.Amount, 0, 500), sender);
                break;
            case NetMsg.RequestSpawn:
                if (FusionBridge.IsAuthority) Spawn(m.Pos, m.Fwd);
                break;
            case NetMsg.RequestClear:
                if (FusionBridge.IsAuthority) ClearAll();
                break;
        }
    }

    // ---- in-game menu --------------------------------------------------------------

    static void BuildMenu()
    {
        var p = Page.Root.CreatePage("Huntsman", new Color(0.75f, 0.1f, 0.08f));
        p.CreateFunction("Spawn in front of me", Color.white, SpawnInFront);
        p.CreateFunction("Spawn somewhere hidden", Color.white, SpawnHidden);
        p.CreateFunction("Remove all huntsmen", Color.red, ClearAll);

        // Each change saves at once. The numbers are the starting value, step, minimum and
        // maximum.
        p.CreateFloat("Speed", Color.white, Prefs.Speed, 0.1f, 0.1f, 5f, v => { Prefs.Speed = v; Prefs.Save(); });
        p.CreateFloat("Health", Color.white, Prefs.Health, 50f, 50f, 10000f, v => { Prefs.Health = v; Prefs.Save(); });
        p.CreateFloat("Damage per shot", Color.white, Prefs.Damage, 5f, 1f, 500f, v => { Prefs.Damage = v; Prefs.Save(); });
        p.CreateFloat("Run away after kill (s)", Color.white, Prefs.FleeTime, 1f, 0f, 60f, v => { Prefs.FleeTime = v; Prefs.Save(); });
        p.CreateInt("Max huntsmen", Color.white, Prefs.MaxSpiders, 1, 1, 16, v => { Prefs.MaxSpiders = v; Prefs.Save(); });
        p.CreateBool("Kill even when invincible", Color.white, Prefs.ForceKill, v => { Prefs.ForceKill = v; Prefs.Save(); });
        p.CreateFloat("Volume", Color.white, Prefs.Volume, 0.1f, 0f, 2f, v => { Prefs.Volume = v; Prefs.Save(); });
        p.CreateFunction("Reload sounds", Color.white, () => Sounds.Load());
    }
}
