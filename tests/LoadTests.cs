using System.IO;
using System.Linq;
using Hacking;
using Jotunn.Managers;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void LoadingThePluginWritesItsConfigAndRegistersItemsSkillAndTexts()
    {
        Assert.IsType<Plugin>(World.Plugin);

        var config = File.ReadAllText("BepInEx/config/org.melderex.hacking.cfg");
        foreach (var line in new[] { "[1. Hacking]", "[2. Hack chance]", "[3. Picklocks]", "[4. Items]", "Key = H", "Copper picklock recipe = Copper:5,LeatherScraps:5" })
            Assert.Contains(line, config);

        var picklocks = new[] { "Copper", "Iron", "Silver", "Blackmetal", "Carapace" };
        foreach (var name in picklocks)
        {
            var item = ObjectDB.instance.GetItemPrefab("Picklock_" + name).GetComponent<ItemDrop>();
            var recipe = ObjectDB.instance.GetRecipe(item.m_itemData);
            Assert.Equal(5, recipe.m_amount);
            Assert.Equal(10, recipe.m_resources.Single().m_amount);
        }

        Assert.Equal("$hacking_skill", SkillManager.Instance.CustomSkills[Hacking.Plugin.HackingSkill].Name);
        Localization.instance.SetLanguage("Russian");
        Assert.Equal("Взлом", Localization.instance.Localize("$hacking_skill"));
        Localization.instance.SetLanguage("English");
        Assert.Equal("Hacking", Localization.instance.Localize("$hacking_skill"));
    }
}
