/*
 * Drives the mod end to end through the host imported from Setup. Each test presses BoneMenu
 * elements by name through Run, advances frames and then checks spiders, preferences, loaded
 * sounds or network messages. The sound tests first write WAV files into Sounds.Folder with Wav
 * and read the loaded clips back with Samples. Tests that lower or toggle a setting undo it in a
 * finally block, so the change does not carry into other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BoneLib.BoneMenu;
using Huntsman.Example;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Xunit;
using static Huntsman.Tests.Setup;

namespace Huntsman.Tests;

/// <summary>One test a job, driven as the host joins the mod: menu elements, frames, hooks, messages.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so Start runs before each one.
    /// </summary>
    public JobTests() => Start();

    [Fact]
    public void Load_BuildsTheHuntsmanPageInOrder()
    {
        var page = Page.Root.Elements.OfType<Page>().Single(p => p.ElementName == "Huntsman");
        Assert.Equal(new[] { "Spawn in front of me", "Spawn somewhere hidden", "Remove all huntsmen", "Speed", "Health",
            "Damage per shot", "Run away after kill (s)", "Max huntsmen", "Kill even when invincible", "Volume", "Reload sounds" },
            page.Elements.Select(e => e.ElementName));
    }

    [Fact]
    public void SpawnInFront_StandsOnTheFloorAheadAndKeepsTheCap()
    {
        var s = SpawnInFront();
        Host.Frames(1);
        Assert.Equal(s.RestHeight, s.Pos.y, 0.05f);
        // The spider must land 4 m from the head measured flat, give or take 0.1 m, with every
        // model piece placed.
        Assert.Equal(4f, M.Flat(s.Pos - Host.Head.position).magnitude, 0.1f);
        Assert.Equal(Model.Pieces.Count, Host.PiecesPlaced(s));

        while (Spider.All.Count < Prefs.MaxSpiders) SpawnInFront();
        SpawnInFront();
        Assert.Equal(Prefs.MaxSpiders, Spider.All.Count);
    }

    [Fact]
    public void SpawnHidden_LandsOutOfThePlayersSight()
    {
        Run("press Spawn somewhere hidden", 4);
        // The assertion expects one spider for each of the four repeats.
        Assert.Equal(4, Spider.All.Count);
        foreach (var s in Spider.All)
        {
            Assert.InRange(Vector3.Distance(s.Pos, Host.Head.position), 10f, 42f);
            // A line from the head to 0.4 m above each spider has to hit something, so no spider
            // is in plain view.
            Assert.True(Trace.Line(Host.Head.position, s.Pos + Vector3.up * 0.4f).Hit);
        }
    }

    [Fact]
    public void RemoveAll_RemovesEverySpiderAndItsModel()
    {
        SpawnInFront();
        SpawnInFront();
        Run("press Remove all huntsmen");
        Assert.Empty(Spider.All);
        // The stub's FindObjectsOfType searches only live GameObjects, so finding no MeshFilter
        // shows that every model's GameObject was destroyed.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MeshFilter>());
    }

    [Fact]
    public void Settings_ChangeLiveAndAreSavedAndReadFromTheFile()
    {
        int max = Prefs.MaxSpiders;
        Run("down Max huntsmen", 2);
        try
        {
            // Two steps lower the cap by exactly 2, so each step is 1.
            Assert.Equal(max - 2, Prefs.MaxSpiders);
            for (int i = 0; i < max; i++) SpawnInFront();
            // Asking for the old maximum gives only max - 2 spiders, so the new cap holds at once,
            // without a reload.
            Assert.Equal(max - 2, Spider.All.Count);
            var file = File.ReadAllText(Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"));
            Assert.Contains($"MaxSpiders = {max - 2}", file);
            Assert.Equal(3.5f, Prefs.RespawnGrace);
        }
        finally { Run("up Max huntsmen", 2); }
    }

    /// <summary>
    /// Builds a WAV file with a sample rate of 8000, a byte rate of 8000 * channels * bits / 8
    /// (64000 for 2 channels of 32 bits) and a block align of channels * bits / 8. Any extra bytes
    /// in before go between WAVE and fmt, so the loader has to skip unknown chunks.
    /// </summary>
    static void Wav(string name, int format, int channels, int bits, byte[] data, byte[] before = null)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        bool ext = format == 0xFFFE;
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        if (before != null) w.Write(before);
        w.Write("fmt "u8); w.Write(ext ? 40 : 16);
        w.Write((ushort)format); w.Write((ushort)channels); w.Write(8000); w.Write(8000 * channels * bits / 8);
        w.Write((ushort)(channels * bits / 8)); w.Write((ushort)bits);
        // WAVE_FORMAT_EXTENSIBLE: valid bits, channel mask, and the sub-format GUID starting with the real code.
        if (ext) { w.Write((ushort)22); w.Write((ushort)bits); w.Write(0); w.Write((ushort)3); w.Write(new byte[14]); }
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        Directory.CreateDirectory(Sounds.Folder);
        File.WriteAllBytes(Path.Combine(Sounds.Folder, name), ms.ToArray());
    }

    static float[] Samples(string key)
    {
        var c = Sounds.Pick(key);
        // The buffer holds samples * channels floats, one for each channel of each frame.
        var d = new float[c.samples * c.channels];
        c.GetData(d, 0);
        return d;
    }

    [Fact]
    public void Sounds_LoadEveryFormatUnderItsKey()
    {
        // Little-endian 16-bit: 0x4000 is 16384 / 32768 = 0.5, and 0x8000 is -32768, which gives
        // -1.
        Wav("hiss1.wav", 1, 1, 16, new byte[] { 0x00, 0x40, 0x00, 0x80 });
        // 24-bit: 0x400000 / 0x800000 = 0.5 and 0xC00000 = -0.5. Together with hiss1.wav, this
        // name shows that the key drops trailing digits and underscores and is lower-cased.
        Wav("Step_2.wav", 1, 1, 24, new byte[] { 0x00, 0x00, 0x40, 0x00, 0x00, 0xC0 });
        // Two floats across two channels make a single frame, which is why kill has a sample count
        // of 1.
        Wav("kill.wav", 0xFFFE, 2, 32, BitConverter.GetBytes(0.25f).Concat(BitConverter.GetBytes(-0.75f)).ToArray());
        // 8-bit samples are unsigned around 128: (192 - 128) / 128 = 0.5 and (64 - 128) / 128 =
        // -0.5.
        Wav("pain.wav", 1, 1, 8, new byte[] { 192, 64 });
        // A file that is not a RIFF file must load nothing, so Pick gives null for its key.
        File.WriteAllText(Path.Combine(Sounds.Folder, "death.wav"), "not a RIFF file but long enough to be read as one");

        Run("press Reload sounds");
        Assert.Equal(new[] { 0.5f, -1f }, Samples("hiss"));
        Assert.Equal(new[] { 0.5f, -0.5f }, Samples("step"));
        Assert.Equal(new[] { 0.25f, -0.75f }, Samples("kill"));
        Assert.Equal(1, Sounds.Pick("kill").samples);
        Assert.Equal(new[] { 0.5f, -0.5f }, Samples("pain"));
        Assert.Null(Sounds.Pick("death"));
    }

    [Fact]
    public void Sounds_SkipThePaddingByteAfterAnOddSizedChunk()
    {
        // The LIST chunk declares 3 bytes, "abc", followed by one pad byte; a loader that skips
        // only 3 would read the fmt header one byte off.
        Wav("talk.wav", 1, 1, 16, new byte[] { 0x00, 0x40 }, "LIST\x03\0\0\0abc\0"u8.ToArray());
        Run("press Reload sounds");
        Assert.Equal(new[] { 0.5f }, Samples("talk"));
    }

    [Fact]
    public void Hunting_LeavesTheIdleGroupAndClosesIn()
    {
        var s = SpawnInFront();
        // Stepping 8 m back puts distance in front of the spider, so it has to travel toward the
        // player.
        Host.Goto(Host.Start - Vector3.forward * 8f);
        float d0 = Vector3.Distance(s.Pos, Host.Head.position);
        // Within 120 frames the spider must leave every calm state group and be more than 1 m
        // closer than it started.
        Assert.True(FramesUntil(120, () => !States.CalmGroups.Contains(s.St.Group) && Vector3.Distance(s.Pos, Host.Head.position) < d0 - 1f));

        // A post beside a spider walking on the floor starts every step inside geometry: after
        // 0.4 s of that the spider is put somewhere free.
        Assert.True(FramesUntil(300, () => !s.Air && s.Speed > 1f));
        // The post is 0.05 m thick, 0.1 m to the spider's right and 3 m tall.
        var post = Host.Box("post", s.Pos + Vector3.right * 0.1f, new Vector3(0.05f, 3, 0.05f));
        var stuckAt = s.Pos;
        // Moving more than 0.3 m counts as having been put somewhere free.
        try { Assert.True(FramesUntil(40, () => Vector3.Distance(s.Pos, stuckAt) > 0.3f)); }
        finally { UnityEngine.Object.Destroy(post); }
    }

    [Fact]
    public void Kill_MortalAndInvinciblePlayers()
    {
        SpawnInFront();
        Assert.True(FramesUntil(300, () => !Host.Health.alive));

        Start();
        Run("god on");
        SpawnInFront();
        // With god mode on the player still dies, so the option to kill an invincible player
        // starts out on.
        Assert.True(FramesUntil(300, () => !Host.Health.alive));
        Assert.Equal(Health.HealthMode.Mortal, Host.Health.healthMode);
        // After 610 frames the player must be invincible again, so the switch to mortal during the
        // kill does not last.
        Host.Frames(610);
        Assert.Equal(Health.HealthMode.Invincible, Host.Health.healthMode);

        Start();
        Run("god on");
        // Toggling the option off means the killing strike still plays but the player lives.
        Run("toggle Kill even when invincible");
        try
        {
            var s = SpawnInFront();
            Assert.True(FramesUntil(300, () => s.StateName == "strike_kill"));
            Assert.True(Host.Health.alive);
        }
        finally { Run("toggle Kill even when invincible"); }
    }

    [Fact]
    public void Shooting_CostsDamagePerShotAndKills()
    {
        // After eleven steps down, a spider's maximum health is 50, as the next assertion shows.
        Run("down Health", 11);
        try
        {
            var s = SpawnInFront();
            Host.Look(s.Pos);
            Run("fire");
            Assert.Equal(50 - Prefs.Damage, s.Health);

            Run("fire");
            var seen = new List<string>();
            Assert.True(FramesUntil(3000, () =>
            {
                // Records each state once, when it changes, so the list gives the order of the
                // death states.
                if (seen.LastOrDefault() != s.StateName) seen.Add(s.StateName);
                return !Spider.All.Contains(s);
            }));
            Assert.Equal(new[] { "death_spasm", "death_curl", "dead" }, seen);
        }
        finally { Run("up Health", 11); }
    }

    [Fact]
    public void LevelReload_ClearsSpidersTargetsAndTrails()
    {
        SpawnInFront();
        Host.Frames(10);
        // Ten frames after a spawn, a trail exists at index 0 for the reload to clear.
        Assert.NotNull(Trails.Get(0));
        Run("reload");
        Assert.Empty(Spider.All);
        Assert.Empty(Targets.All);
        Assert.Null(Trails.Get(0));
    }

    [Fact]
    public void Multiplayer_AClientMirrorsTheHostsSnapshots()
    {
        // Port 0 makes the OS pick a free port, which is handed on through FUSION_PORT.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        Environment.SetEnvironmentVariable("FUSION_PORT", ((IPEndPoint)server.LocalEndpoint).Port.ToString());
        var fusion = new LabFusion.FusionMelon { Info = new MelonInfoAttribute(typeof(LabFusion.FusionMelon), "LabFusion", "0", "") };
        // Putting it at index 0 of the registered melons lets the bridge find Fusion ahead of the
        // mod.
        MelonBase.RegisteredMelons.Insert(0, fusion);
        try
        {
            // The Fusion page is kept from an earlier run, so it is initialised only once.
            if (!Page.Root.Elements.Any(e => e.ElementName == "Fusion")) fusion.OnInitializeMelon();
            FusionBridge.Init();
            Run("press Join server");
            Assert.False(FusionBridge.IsAuthority);

            var pos = new Vector3(5, 0.76f, 5);
            // Sender 0 delivers a snapshot for spider 9 with health 250 of 600 in the chase_burst
            // state.
            Main.OnNetMessage(new NetMsg { Kind = NetMsg.Snapshot, Spider = 9, Pos = pos, Up = Vector3.up, Fwd = Vector3.right,
                H = 0.7f, StateId = (byte)States.Get("chase_burst").Id, Health = 250, MaxHealth = 600 }, 0);
            Host.Frames(10);
            var s = Spider.Find(9);
            Assert.False(s.Authority);
            Assert.Equal("chase_burst", s.PostureState.Name);
            Assert.Equal(250f, s.Health);
            // The mirrored position has to match to 2 decimal places.
            Assert.Equal(0f, Vector3.Distance(pos, s.Pos), 2);
        }
        finally
        {
            Run("press Disconnect");
            MelonBase.RegisteredMelons.Remove(fusion);
            server.Stop();
        }
    }

    [Fact]
    public void Multiplayer_MessagesKeepTheirFieldsAndDamageReachesTheAuthority()
    {
        // This steps through every code from Spawn to RequestClear, so those byte codes must be
        // contiguous.
        for (byte kind = NetMsg.Spawn; kind <= NetMsg.RequestClear; kind++)
        {
            var m = new NetMsg { Kind = kind, Spider = 3, Pos = new(1, 2, 3), Up = new(0, 1, 0), Fwd = new(0, 0, 1), H = 0.5f, StateId = 4,
                Flags = 3, Health = 100, MaxHealth = 600, Key = "hiss", Vol = 0.8f, Pitch = 1.1f, Victim = 1, Amount = 30 };
            var ms = new MemoryStream();
            // The same Serialize call writes with a writer and reads with a reader, so one method
            // serves both directions of the round trip.
            new HuntsmanData { M = m }.Serialize(new LabFusion.Network.Serializer(new BinaryWriter(ms)));
            var back = new HuntsmanData();
            back.Serialize(new LabFusion.Network.Serializer(new BinaryReader(new MemoryStream(ms.ToArray()))));
            var r = back.M;
            Assert.Equal((kind, (byte)3), (r.Kind, r.Spider));
            // Only the fields that each kind carries are compared.
            if (kind is NetMsg.Spawn or NetMsg.RequestSpawn or NetMsg.Snapshot) Assert.Equal((m.Pos, m.Fwd), (r.Pos, r.Fwd));
            if (kind == NetMsg.Snapshot) Assert.Equal((m.Up, m.H, m.StateId, m.Flags, m.Health, m.MaxHealth), (r.Up, r.H, r.StateId, r.Flags, r.Health, r.MaxHealth));
            if (kind == NetMsg.Sound) Assert.Equal((m.Key, m.Vol, m.Pitch), (r.Key, r.Vol, r.Pitch));
            if (kind == NetMsg.Kill) Assert.Equal(m.Victim, r.Victim);
            if (kind == NetMsg.Damage) Assert.Equal(m.Amount, r.Amount);
        }

        var s = SpawnInFront();
        // A Damage message from peer 1 has to lower health on the spider's authority, here from
        // its maximum by 40.
        Main.OnNetMessage(new NetMsg { Kind = NetMsg.Damage, Spider = s.Id, Amount = 40 }, 1);
        Assert.Equal(s.MaxHealth - 40, s.Health);
    }

    [Fact]
    public void SinglePlayer_WithoutFusionTheModIsItsOwnAuthority()
    {
        // Start must have logged that Fusion is missing, so these checks run without it.
        Assert.Contains("Fusion not found - single player only", BootLog);
        Assert.False(FusionBridge.InServer);
        Assert.True(FusionBridge.IsAuthority);
        Assert.True(SpawnInFront().Authority);
    }
}
