/*
 * Checks that loading the plug-in writes the config file with its sections and default values,
 * gives each of the five picklocks a recipe that makes that picklock, and registers the hacking
 * skill under its text key.
 */
using System.IO;
using Hacking;
using Jotunn.Managers;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void LoadingThePluginWritesItsConfigAndRegistersItemsSkillAndTexts()
    {
        // Reading World.Config runs World's static constructor, which moves into a fresh folder
        // and starts the example, so the relative config path below resolves there.
        Assert.NotNull(World.Config);

        var config = File.ReadAllText("BepInEx/config/org.melderex.hacking.cfg");
        foreach (var line in new[] { "[1. Hacking]", "[2. Hack chance]", "[3. Picklocks]", "[4. Items]", "Key = H", "Copper picklock recipe = Copper:5,LeatherScraps:5" })
            Assert.Contains(line, config);

        foreach (var name in new[] { "Copper", "Iron", "Silver", "Blackmetal", "Carapace" })
        {
            var item = ObjectDB.instance.GetItemPrefab("Picklock_" + name).GetComponent<ItemDrop>();
            Assert.Same(item, ObjectDB.instance.GetRecipe(item.m_itemData).m_item);
        }

        Assert.Equal("$hacking_skill", SkillManager.Instance.CustomSkills[Plugin.HackingSkill].Name);
    }
}
