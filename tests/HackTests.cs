/*
 * xUnit tests that check the hacking feature by its visible effects: config values in items and
 * recipes, hover texts, door state, picklock use, skill gain, chest drops and translations. Most
 * take a player, door and chest from World.Place and hack with Program.Hack and the H key;
 * World.With runs a body with config pairs given beside it. Player.m_debugMode is a static shared
 * by all tests, so it is set only around a hack that must succeed and cleared right after.
 */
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
    /// <summary>
    /// Goes through the item's prefab in ObjectDB; an unknown name gives a null prefab and the call
    /// throws.
    /// </summary>
    private static ItemDrop.ItemData Picklock(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

    [Fact]
    public void StartingTheNetworkAppliesTheSettings() => World.With(() =>
        {
            var copper = Picklock("Picklock_Copper");
            Assert.Equal(7, copper.m_shared.m_maxStackSize);
            Assert.Contains("45%", copper.m_shared.m_description);
            var recipe = ObjectDB.instance.GetRecipe(copper);
            Assert.Equal(["Copper:5", "LeatherScraps:5"], recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}"));
            Assert.True(recipe.m_enabled);
            // Iron's recipe names an unknown item and Silver's lacks an amount; both end up
            // disabled while copper's stays enabled.
            Assert.False(ObjectDB.instance.GetRecipe(Picklock("Picklock_Iron")).m_enabled);
            Assert.False(ObjectDB.instance.GetRecipe(Picklock("Picklock_Silver")).m_enabled);
        }, (World.Config.PicklocksStack, 7), (World.Config.PicklockCopperChance, 45),
        (World.Config.PicklockIronRecipe, "Iron:5,Nothing:2"), (World.Config.PicklockSilverRecipe, "Silver"));

    [Fact]
    public void HoverOffersTheHackInsideAWardThenShowsTheTimeLeft()
    {
        var (player, door, _) = World.Place();
        Assert.Contains($"[<color=yellow>H</color>] Hack\nHack chance: <color=yellow>{0.25f:p}</color>", door.GetHoverText());

        Program.Hack(player, door, KeyCode.H);
        // Only the prefix 00:59:5 is checked, so a few seconds passing after the hack do not
        // matter.
        Assert.Contains("Can be hacked again in: <color=yellow>00:59:5", door.GetHoverText());
    }

    [Fact]
    public void HackingADoorOpensItAwayFromTheHackerUntilItResets() => World.With(() =>
        {
            var (player, door, _) = World.Place();
            var hackable = door.GetComponent<Hackable>();
            Player.m_debugMode = true;
            Program.Hack(player, door, KeyCode.H);
            Player.m_debugMode = false;
            Assert.Equal(1, door.m_nview.GetZDO().GetInt("state"));
            // A success takes one picklock, leaving 9, and gives skill 12, against 3 for a
            // failure.
            Assert.Equal(9, player.GetAmmoItem().m_stack);
            Assert.Equal(12, World.Skill(player), 3);
            Assert.True(hackable.IsHacked());

            // Twelve one-second steps pass the block time of 10 set for this test.
            for (var i = 0; i < 12; i++)
                Time.Step(1);
            Assert.Equal(0, door.m_nview.GetZDO().GetInt("state"));
            Assert.False(hackable.IsHacked());
        }, (World.Config.HackBlockTime, 10));

    [Fact]
    public void HackingAGuardedChestDropsPartOfItsStacksAndSavesIt()
    {
        var (player, _, chest) = World.Place();
        player.RaiseSkill(Plugin.HackingSkill, 100);
        ItemDrop.s_instances.Clear();
        Player.m_debugMode = true;
        Program.Hack(player, chest, KeyCode.H);
        Player.m_debugMode = false;

        var left = chest.GetInventory().GetAllItems();
        Assert.InRange(ItemDrop.s_instances.Count, 1, 10);
        Assert.All(ItemDrop.s_instances, d => Assert.InRange(d.m_itemData.m_stack, 1, 9));
        // Nothing is lost or duplicated: the 48 items are split between the drops and what stays
        // in the chest.
        Assert.Equal(48, ItemDrop.s_instances.Sum(d => d.m_itemData.m_stack) + left.Sum(i => i.m_stack));
        // The ZDO holds Container.Save's text for the remaining items, so the chest was saved
        // after the drop.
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

        player.m_bodyArmor = 0;
        player.RaiseSkill(Plugin.HackingSkill, 50);
        player.GetSEMan().m_statusEffects.Add("Staff_shield");
        Assert.Equal(0.1875f, hackable.GetHackChance(player), 3);

        // The wood_door entry takes 0.1875 down to 0.075, a factor of 0.4, only inside World.With.
        World.With(() => Assert.Equal(0.075f, hackable.GetHackChance(player), 3), (World.Config.ItemChancesCustom, "wood_door:40"));

        Player.m_debugMode = true;
        Assert.Equal(1f, hackable.GetHackChance(player));
        Player.m_debugMode = false;

        player.m_ammoItem = null;
        Assert.Equal(0f, hackable.GetHackChance(player));
        Assert.DoesNotContain("Hack", door.GetHoverText());
    }

    [Fact]
    public void AFailedHackKeepsTheDoorShutAndCannotBeRetriedBeforeTheReset() => World.With(() =>
        {
            var (player, door, _) = World.Place();
            Program.Hack(player, door, KeyCode.H);
            Assert.Equal(0, door.m_nview.GetZDO().GetInt("state"));
            Assert.Equal(3, World.Skill(player), 3);

            // A retry within the block time uses no picklock and gives no skill.
            Program.Hack(player, door, KeyCode.H);
            Assert.Equal(9, player.GetAmmoItem().m_stack);
            Assert.Equal(3, World.Skill(player), 3);
        }, (World.Config.PicklockCopperChance, 0));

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
            // Localize keeps an unknown $key as written, so a missing translation leaves a $ and
            // fails here.
            Assert.All(keys, key => Assert.DoesNotContain("$", Localization.instance.Localize(key)));
        }
    }

    /// <summary>
    /// CallerFilePath is filled at compile time, so the sources must sit at that path when the
    /// tests run.
    /// </summary>
    private static string SourceFolder([CallerFilePath] string path = "") => Path.Combine(Path.GetDirectoryName(path), "..", "src");
}
