using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Hacking;
using UnityEngine;
using Xunit;

namespace Tests;

public class HackTests
{
    private static ItemDrop.ItemData Picklock(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

    [Fact]
    public void StartingTheNetworkAppliesTheSettings()
    {
        World.Config.PicklocksStack.Value = 7;
        World.Config.PicklockCopperChance.Value = 45;
        World.Config.PicklockIronRecipe.Value = "Iron:5,Nothing:2";
        World.Config.PicklockSilverRecipe.Value = "Silver";
        try
        {
            ZNet.instance.Start();

            var copper = Picklock("Picklock_Copper");
            Assert.Equal(7, copper.m_shared.m_maxStackSize);
            Assert.Contains("45%", copper.m_shared.m_description);
            var recipe = ObjectDB.instance.GetRecipe(copper);
            Assert.Equal(["Copper:5", "LeatherScraps:5"], recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}"));
            Assert.True(recipe.m_enabled);
            Assert.False(ObjectDB.instance.GetRecipe(Picklock("Picklock_Iron")).m_enabled);
            Assert.False(ObjectDB.instance.GetRecipe(Picklock("Picklock_Silver")).m_enabled);
        }
        finally
        {
            World.Config.PicklocksStack.Value = 20;
            World.Config.PicklockCopperChance.Value = 50;
            World.Config.PicklockIronRecipe.Value = "Iron:5,DeerHide:5";
            World.Config.PicklockSilverRecipe.Value = "Silver:5,WolfPelt:5";
            ZNet.instance.Start();
        }
    }

    [Fact]
    public void HoverOffersTheHackInsideAWardThenShowsTheTimeLeft()
    {
        var (player, door, _) = World.Place();
        Assert.Contains($"[<color=yellow>H</color>] Hack\nHack chance: <color=yellow>{0.25f:p}</color>", door.GetHoverText());

        Program.Hack(player, door, KeyCode.H);
        Assert.Contains("Can be hacked again in: <color=yellow>00:59:5", door.GetHoverText());
    }

    [Fact]
    public void HackingADoorOpensItAwayFromTheHackerUntilItResets()
    {
        var (player, door, _) = World.Place();
        var hackable = door.GetComponent<Hackable>();
        Player.m_debugMode = true;
        World.Config.HackBlockTime.Value = 10;
        try
        {
            Program.Hack(player, door, KeyCode.H);
            Assert.Equal(1, door.m_nview.GetZDO().GetInt("state"));
            Assert.Equal(9, player.GetAmmoItem().m_stack);
            Assert.Equal(12, World.Skill(player), 3);
            Assert.True(hackable.IsHacked());

            for (var i = 0; i < 12; i++)
                Time.Step(1);
            Assert.Equal(0, door.m_nview.GetZDO().GetInt("state"));
            Assert.False(hackable.IsHacked());
        }
        finally
        {
            Player.m_debugMode = false;
            World.Config.HackBlockTime.Value = 3600;
        }
    }

    [Fact]
    public void HackingAGuardedChestDropsPartOfItsStacksAndSavesIt()
    {
        var (player, _, chest) = World.Place();
        player.RaiseSkill(Plugin.HackingSkill, 100);
        ItemDrop.s_instances.Clear();
        Player.m_debugMode = true;
        try
        {
            Program.Hack(player, chest, KeyCode.H);
        }
        finally
        {
            Player.m_debugMode = false;
        }

        var left = chest.GetInventory().GetAllItems();
        Assert.InRange(ItemDrop.s_instances.Count, 1, 10);
        Assert.All(ItemDrop.s_instances, d => Assert.InRange(d.m_itemData.m_stack, 1, 9));
        Assert.Equal(48, ItemDrop.s_instances.Sum(d => d.m_itemData.m_stack) + left.Sum(i => i.m_stack));
        Assert.Equal(string.Join(", ", left.Select(i => $"{i.m_shared.m_name} x{i.m_stack}")), chest.m_nview.GetZDO().GetString("items"));
    }

    [Fact]
    public void HackChanceWeighsArmorAndSkillThenPieceAndShield()
    {
        var (player, door, _) = World.Place(armor: 30);
        var hackable = door.GetComponent<Hackable>();
        Assert.Equal(0.25f, hackable.GetHackChance(player), 3);
        player.m_bodyArmor = 50;
        Assert.Equal(0.125f, hackable.GetHackChance(player), 3);
        player.m_bodyArmor = 70;
        Assert.Equal(0f, hackable.GetHackChance(player), 3);

        player.m_bodyArmor = 0;
        player.RaiseSkill(Plugin.HackingSkill, 50);
        player.GetSEMan().m_statusEffects.Add("Staff_shield");
        Assert.Equal(0.1875f, hackable.GetHackChance(player), 3);

        World.Config.ItemChancesCustom.Value = "wood_door:40";
        ZNet.instance.Start();
        Assert.Equal(0.075f, hackable.GetHackChance(player), 3);
        World.Config.ItemChancesCustom.Value = "";
        ZNet.instance.Start();

        Player.m_debugMode = true;
        Assert.Equal(1f, hackable.GetHackChance(player));
        Player.m_debugMode = false;

        player.m_ammoItem = null;
        Assert.Equal(0f, hackable.GetHackChance(player));
        Assert.DoesNotContain("Hack", door.GetHoverText());
    }

    [Fact]
    public void AFailedHackKeepsTheDoorShutAndCannotBeRetriedBeforeTheReset()
    {
        World.Config.PicklockCopperChance.Value = 0;
        ZNet.instance.Start();
        try
        {
            var (player, door, _) = World.Place();
            Program.Hack(player, door, KeyCode.H);
            Assert.Equal(0, door.m_nview.GetZDO().GetInt("state"));
            Assert.Equal(3, World.Skill(player), 3);

            Program.Hack(player, door, KeyCode.H);
            Assert.Equal(9, player.GetAmmoItem().m_stack);
            Assert.Equal(3, World.Skill(player), 3);
        }
        finally
        {
            World.Config.PicklockCopperChance.Value = 50;
            ZNet.instance.Start();
        }
    }

    [Fact]
    public void OnlyAGuardedChestGetsHackable()
    {
        var chest = new GameObject("piece_chest_wood");
        chest.AddComponent<ZNetView>();
        chest.AddComponent<Container>();
        Assert.Null(chest.GetComponent<Hackable>());
    }

    [Fact]
    public void EveryTextKeyResolvesInEnglishAndRussian()
    {
        var keys = Directory.GetFiles(SourceFolder(), "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\$hacking_\w+")).Select(m => m.Value).Distinct().ToList();
        Assert.NotEmpty(keys);
        foreach (var language in new[] { "Russian", "English" })
        {
            Localization.instance.SetLanguage(language);
            Assert.All(keys, key => Assert.DoesNotContain("$", Localization.instance.Localize(key)));
        }
    }

    private static string SourceFolder([CallerFilePath] string path = "") => Path.Combine(Path.GetDirectoryName(path), "..", "src");
}
