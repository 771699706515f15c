/*
 * Declares the mod's settings as BepInEx config entries in four numbered sections: hacking
 * behaviour, hack-chance weighting, picklock crafting and per-material piece chances. The
 * constructor creates every entry through the private Bind helper, which reads each value from the
 * config file (or falls back to the default) and registers it with ServerSync. Every entry except
 * the hack key is marked as synchronized. Other code reads the settings through the public fields.
 */
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace Hacking;

internal class Configuration
{
    public ConfigEntry<int> HackBlockTime;
    public ConfigEntry<KeyCode> HackKey;
    public ConfigEntry<float> IncreaseLevelSpeed;
    public ConfigEntry<float> SuccessSkillMultiplier;
    public ConfigEntry<int> MaxItemsFromChest;
    /// <summary>
    /// A fraction rather than an item count; the default 0.33 is described as allowing at most 33
    /// items out of a stack of 100 in the chest.
    /// </summary>
    public ConfigEntry<float> MaxStackFromChest;
    /// <summary>
    /// Paired with ArmorThresholdMin to form an armor range, 30 to 70 by default; per their
    /// descriptions, armor at the max disables hacking and armor at the min gives the highest
    /// chance.
    /// </summary>
    public ConfigEntry<int> ArmorThresholdMax;
    public ConfigEntry<int> ArmorThresholdMin;
    public ConfigEntry<int> HackingArmorWeight;
    public ConfigEntry<int> HackingSkillWeight;
    public ConfigEntry<float> ShieldChanceDebuff;

    public ConfigEntry<int> PicklocksCraftingAmount;
    public ConfigEntry<int> PicklocksStack;
    public ConfigEntry<string> PicklocksCraftingStation;
    /// <summary>
    /// Recipe strings are comma-separated Name:Amount pairs, as the defaults show, for example five
    /// Copper and five LeatherScraps.
    /// </summary>
    public ConfigEntry<string> PicklockCopperRecipe;
    /// <summary>
    /// Chance values are plain integers; the defaults rise by 10 per material tier, from 50 for
    /// copper to 90 for carapace.
    /// </summary>
    public ConfigEntry<int> PicklockCopperChance;
    public ConfigEntry<string> PicklockIronRecipe;
    public ConfigEntry<int> PicklockIronChance;
    public ConfigEntry<string> PicklockSilverRecipe;
    public ConfigEntry<int> PicklockSilverChance;
    public ConfigEntry<string> PicklockBlackmetalRecipe;
    public ConfigEntry<int> PicklockBlackmetalChance;
    public ConfigEntry<string> PicklockCarapaceRecipe;
    public ConfigEntry<int> PicklockCarapaceChance;

    public ConfigEntry<int> ItemChanceWood;
    public ConfigEntry<int> ItemChanceHardWood;
    public ConfigEntry<int> ItemChanceStone;
    public ConfigEntry<int> ItemChanceIron;
    public ConfigEntry<int> ItemChanceMarible;
    /// <summary>
    /// Uses the same comma-separated Name:Value format as the recipes but maps piece names to
    /// chances; the default empty string means no custom entries.
    /// </summary>
    public ConfigEntry<string> ItemChancesCustom;
    public Configuration(ConfigFile config, ConfigSync sync)
    {
        // With this set, changing any entry's Value writes the config file straight away instead
        // of waiting for an explicit Save.
        config.SaveOnConfigSet = true;

        // Passing false leaves the key out of server synchronization, so each player keeps their
        // own binding while every other setting follows the server.
        HackKey = Bind(config, sync, "1. Hacking", "Key", KeyCode.H, "Key using for hack the object", false);
        HackBlockTime = Bind(config, sync, "1. Hacking", "Block time", 3600, "Time before object can be hacked next time");
        IncreaseLevelSpeed = Bind(config, sync, "1. Hacking", "Learning speed", 3f, "Increase skill level multiplier");
        SuccessSkillMultiplier = Bind(config, sync, "1. Hacking", "Success multiplier", 4f, "Skill learn multiplier when success hack");
        MaxItemsFromChest = Bind(config, sync, "1. Hacking", "Max items", 10, "Max item can hacker get from chest. Depends on skill");
        MaxStackFromChest = Bind(config, sync, "1. Hacking", "Max stack", 0.33f, "Max items stack size can be takenregarding the quantity in the chest (0.33 = max 33 of 100 in chest)");

        HackingArmorWeight = Bind(config, sync, "2. Hack chance", "Weight (armor)", 1, "Dependence of the chance of hacking on the armor");
        HackingSkillWeight = Bind(config, sync, "2. Hack chance", "Weight (skill)", 1, "Dependence of the chance of hacking on the skill level");
        ArmorThresholdMax = Bind(config, sync, "2. Hack chance", "Armor threshold (max)", 70, "Armor value when hacking is unavailable");
        ArmorThresholdMin = Bind(config, sync, "2. Hack chance", "Armor threshold (min)", 30, "Armor value when hacking chance is maximum");
        ShieldChanceDebuff = Bind(config, sync, "2. Hack chance", "Shield multiplier", 0.5f, "Chance multiplier when magic shield is up");

        PicklocksStack = Bind(config, sync, "3. Picklocks", "Stack", 20, "Number of picklocks in stack");
        PicklocksCraftingAmount = Bind(config, sync, "3. Picklocks", "Crafting amount", 5, "Number of picklocks per craft");
        PicklocksCraftingStation = Bind(config, sync, "3. Picklocks", "Crafting station", "forge", "Crafting station where picklocks can be crafted");
        PicklockCopperChance = Bind(config, sync, "3. Picklocks", "Copper picklock chance", 50, "Chance of hack with Copper picklock");
        PicklockCopperRecipe = Bind(config, sync, "3. Picklocks", "Copper picklock recipe", "Copper:5,LeatherScraps:5", "Copper picklock crafting recipe");
        PicklockIronChance = Bind(config, sync, "3. Picklocks", "Iron picklock chance", 60, "Chance of hack with Iron picklock");
        PicklockIronRecipe = Bind(config, sync, "3. Picklocks", "Iron picklock recipe", "Iron:5,DeerHide:5", "Iron picklock crafting recipe");
        PicklockSilverChance = Bind(config, sync, "3. Picklocks", "Silver picklock chance", 70, "Chance of hack with Silver picklock");
        PicklockSilverRecipe = Bind(config, sync, "3. Picklocks", "Silver picklock recipe", "Silver:5,WolfPelt:5", "Silver picklock crafting recipe");
        PicklockBlackmetalChance = Bind(config, sync, "3. Picklocks", "Blackmetal picklock chance", 80, "Chance of hack with Blackmetal picklock");
        PicklockBlackmetalRecipe = Bind(config, sync, "3. Picklocks", "Blackmetal picklock recipe", "BlackMetal:5,LoxPelt:5", "Blackmetal picklock crafting recipe");
        PicklockCarapaceChance = Bind(config, sync, "3. Picklocks", "Carapace picklock chance", 90, "Chance of hack with Carapace picklock");
        PicklockCarapaceRecipe = Bind(config, sync, "3. Picklocks", "Carapace picklock recipe", "Carapace:5,ScaleHide:5", "Carapace picklock crafting recipe");

        ItemChanceWood = Bind(config, sync, "4. Items", "Wood", 100, "Max chance to hack wood pieces");
        ItemChanceHardWood = Bind(config, sync, "4. Items", "Hard wood", 90, "Max chance to hack hardwood pieces");
        ItemChanceStone = Bind(config, sync, "4. Items", "Stone", 90, "Max chance to hack stone pieces");
        ItemChanceIron = Bind(config, sync, "4. Items", "Iron", 80, "Max chance to hack iron pieces");
        ItemChanceMarible = Bind(config, sync, "4. Items", "Marible", 75, "Max chance to hack marible pieces");
        ItemChancesCustom = Bind(config, sync, "4. Items", "Custom chances", "", "Custom item chances (example piece_chest:50,piece_chest_wood:75)");

    }

    /// <summary>
    /// Binds one entry under the given section and key and registers it with ConfigSync.
    /// synchronizedSetting defaults to true, so only callers that pass false get a client-local
    /// entry.
    /// </summary>
    ConfigEntry<T> Bind<T>(ConfigFile config, ConfigSync configSync, string group, string name, T value, string description, bool synchronizedSetting = true)
    {
        ConfigEntry<T> configEntry = config.Bind(group, name, value, description);
        // AddConfigEntry returns ServerSync's wrapper for the entry, and its SynchronizedConfig
        // flag controls whether the server's value overrides the client's.
        configSync.AddConfigEntry(configEntry).SynchronizedConfig = synchronizedSetting;
        return configEntry;
    }
}
