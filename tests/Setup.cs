using System;
using System.IO;
using MelonLoader.Utils;
using Huntsman.Example;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Huntsman.Tests;

/// <summary>Boots the example host once, its UserData in a fresh folder whose preferences file sets RespawnGrace.</summary>
public static class Setup
{
    static bool started;

    public static void Start()
    {
        if (started) return;
        started = true;
        MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "huntsman-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        File.WriteAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"), "[Huntsman]\nRespawnGrace = 3.5\n");
        Host.Boot(false);
    }
}
