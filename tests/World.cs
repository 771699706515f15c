using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Hacking;
using ServerSync;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The plug-in loads once a process, in a fresh folder of its own, into the world the example builds.
internal static class World
{
    public static readonly ZNet Network;

    static World()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Program.Start();
        Network = ZNet.instance;
    }

    public static ConfigSync Sync => ConfigSync.configSyncs.Single();

    public static Configuration Config => Plugin.Configuration;

    public static (Player, Door, Container) Place(float armor = 0) => Program.Place(armor);

    // Runs the test with the settings changed and applied, then puts their defaults back.
    public static void With(Action test, params (ConfigEntryBase Entry, object Value)[] settings)
    {
        foreach (var (entry, value) in settings)
            entry.BoxedValue = value;
        Network.Start();
        try
        {
            test();
        }
        finally
        {
            foreach (var (entry, _) in settings)
                entry.BoxedValue = entry.DefaultValue;
            Network.Start();
        }
    }

    public static float Skill(Player player) => player.GetSkillFactor(Plugin.HackingSkill) * 100;
}
