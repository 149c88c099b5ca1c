using System;
using System.IO;
using System.Reflection;
using MelonLoader;
using MelonLoader.Utils;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Huntsman.Tests;

/// <summary>Loads the mod once, as MelonLoader does, with its UserData in a fresh folder.</summary>
public static class Host
{
    static bool started;

    public static void Start()
    {
        if (started) return;
        started = true;
        MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "huntsman-tests-" + Guid.NewGuid().ToString("N"));
        var info = typeof(Main).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.Info = info;
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        MelonBase.RegisteredMelons.Add(mod);
        mod.OnInitializeMelon();
    }
}
