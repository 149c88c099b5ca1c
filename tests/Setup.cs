using System;
using System.IO;
using System.Linq;
using Huntsman.Example;
using Il2CppSLZ.Marrow;
using MelonLoader.Utils;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Huntsman.Tests;

/// <summary>
/// Boots the example host once, its UserData in a fresh folder whose preferences file sets
/// RespawnGrace, and puts the level back the way it started before each test.
/// </summary>
public static class Setup
{
    public static string BootLog;

    public static void Start()
    {
        if (BootLog == null)
        {
            MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "huntsman-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"), "[Huntsman]\nRespawnGrace = 3.5\n");
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            Host.Boot(false);
            Console.SetOut(console);
            BootLog = log.ToString();
        }
        Spider.DestroyAll();
        Targets.Clear();
        Trails.Clear();
        Host.Health.alive = true;
        Host.Health.curr_Health = Host.Health.max_Health;
        Host.Health.SetHealthMode((int)Health.HealthMode.Mortal);
        Host.Goto(Host.Start);
        Host.Look(Host.Head.position + Vector3.forward);
        UnityEngine.Random.InitState(7);
        Host.Frames(1);
    }

    public static void Run(string command, int times = 1)
    {
        for (int i = 0; i < times; i++) Host.Run(command);
    }

    public static Spider SpawnInFront()
    {
        Run("press Spawn in front of me");
        return Spider.All.Last();
    }

    /// <summary>Runs frames until the condition holds, at most n; false if it never did.</summary>
    public static bool FramesUntil(int n, Func<bool> done)
    {
        for (int i = 0; i < n && !done(); i++) Host.Frames(1);
        return done();
    }
}
