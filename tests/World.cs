using System.IO;
using Hacking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The plug-in loads once a process, in a fresh folder of its own, into the world the example builds.
internal static class World
{
    static World()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Program.Start();
    }

    public static Configuration Config => Plugin.Configuration;

    public static (Player, Door, Container) Place(float armor = 0) => Program.Place(armor);

    public static float Skill(Player player) => player.GetSkillFactor(Plugin.HackingSkill) * 100;
}
