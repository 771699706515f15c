using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Hacking;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The plug-in loads once a process, as in the game, in a fresh folder of its own.
internal static class World
{
    public static readonly BaseUnityPlugin Plugin;

    static World()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Plugin = Chainloader.LoadPlugin(typeof(Plugin).Assembly);
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
    }
}
