/*
 * Sets up the mod: synced configuration, logging, Harmony patches, localization, a new skill and
 * five craftable picklock items. Picklock chances, stack sizes, descriptions and recipes come from
 * configuration. They are applied to ObjectDB after ZNet.Start and after peer info is handled, so
 * values synced from the server take effect. The static _chances table maps item names to percent
 * chances, and Hackable reads it through GetItemChance, GetPicklockChance and IsPicklock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using ServerSync;
using UnityEngine;

namespace Hacking;

[BepInPlugin(Guid, Name, Version)]
internal class Plugin : BaseUnityPlugin
{
    private const string Guid = "org.melderex.hacking";
    public const string Name = "Hacking";
    public const string Version = "1.0.1";
    /// <summary>
    /// Set in Awake before anything else reads it.
    /// </summary>
    internal static Configuration Configuration { get; private set; }
    /// <summary>
    /// Filled by InitializeSkill during LoadAssets.
    /// </summary>
    internal static Skills.SkillType HackingSkill;

    /// <summary>
    /// Maps picklock shared names, and prefab names from ItemChancesCustom, to whole-percent
    /// chances. ApplyConfiguration rebuilds it; until then it is empty, so nothing counts as a
    /// picklock.
    /// </summary>
    internal static Dictionary<string, int> _chances = new();

    /// <summary>
    /// Configuration must exist before LoadAssets, which reads the crafting station and amount from
    /// it.
    /// </summary>
    private void Awake()
    {
        // MinimumRequiredVersion equals Version, so CheckVersion disconnects a peer with a lower
        // version.
        var configSync = new ConfigSync(Guid)
        {
            DisplayName = Name, CurrentVersion = Version, MinimumRequiredVersion = Version
        };

        Configuration = new Configuration(Config, configSync);

        Log.CreateInstance(Logger);

        Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), Guid);

        LoadLocalization();
        LoadAssets();
    }

    /// <summary>
    /// Each picklock initially costs 10 of one material; SetRecipe later replaces the requirements
    /// from configuration.
    /// </summary>
    private void LoadAssets()
    {
        using var stream = Helper.GetResourcesStream("hacking");
        var bundle = AssetBundle.LoadFromStream(stream);
        InitializeSkill(bundle);

        ItemManager.Instance.AddItem(new CustomItem(bundle, "Picklock_Copper", false,
            new ItemConfig
            {
                Name = "$hacking_picklock_copper",
                CraftingStation = Configuration.PicklocksCraftingStation.Value,
                Amount = Configuration.PicklocksCraftingAmount.Value,
                Enabled = true,
                Requirements = new[]
                {
                    new RequirementConfig("Copper", 10)
                }
            }));

        ItemManager.Instance.AddItem(new CustomItem(bundle, "Picklock_Iron", false,
            new ItemConfig
            {
                Name = "$hacking_picklock_iron",
                CraftingStation = Configuration.PicklocksCraftingStation.Value,
                Amount = Configuration.PicklocksCraftingAmount.Value,
                Enabled = true,
                Requirements = new[]
                {
                    new RequirementConfig("Iron", 10)
                }
            }));

        ItemManager.Instance.AddItem(new CustomItem(bundle, "Picklock_Silver", false,
            new ItemConfig
            {
                Name = "$hacking_picklock_silver",
                CraftingStation = Configuration.PicklocksCraftingStation.Value,
                Amount = Configuration.PicklocksCraftingAmount.Value,
                Enabled = true,
                Requirements = new[]
                {
                    new RequirementConfig("Silver", 10)
                }
            }));

        ItemManager.Instance.AddItem(new CustomItem(bundle, "Picklock_Blackmetal", false,
            new ItemConfig
            {
                Name = "$hacking_picklock_blackmetal",
                CraftingStation = Configuration.PicklocksCraftingStation.Value,
                Amount = Configuration.PicklocksCraftingAmount.Value,
                Enabled = true,
                Requirements = new[]
                {
                    new RequirementConfig("BlackMetal", 10)
                }
            }));

        ItemManager.Instance.AddItem(new CustomItem(bundle, "Picklock_Carapace", false,
            new ItemConfig
            {
                Name = "$hacking_picklock_carapace",
                CraftingStation = Configuration.PicklocksCraftingStation.Value,
                Amount = Configuration.PicklocksCraftingAmount.Value,
                Enabled = true,
                Requirements = new[]
                {
                    new RequirementConfig("Carapace", 10)
                }
            }));

        // false keeps the assets already loaded from the bundle, which the items and skill icon
        // still use.
        bundle.Unload(false);
    }

    /// <summary>
    /// Texts for the $hacking tokens in English and Russian, read from embedded resources.
    /// </summary>
    private void LoadLocalization()
    {
        var loc = new CustomLocalization();
        LocalizationManager.Instance.AddLocalization(loc);
        loc.AddJsonFile("English", Helper.LoadTextFromResources("English.json"));
        loc.AddJsonFile("Russian", Helper.LoadTextFromResources("Russian.json"));
    }

    private void InitializeSkill(AssetBundle bundle)
    {
        HackingSkill = SkillManager.Instance.AddSkill(new SkillConfig
        {
            Identifier = Name,
            Name = "$hacking_skill",
            Description = "$hacking_skill_desc",
            IncreaseStep = 1f,
            Icon = bundle.LoadAsset<Sprite>("hacking_icon")
        });
    }

    /// <summary>
    /// Resolution order: a custom entry for the prefab name, then the chance for the WearNTear
    /// material type, then 0. Any material other than the four named uses ItemChanceMarible.
    /// </summary>
    internal static int GetItemChance(GameObject prefab)
    {
        var name = Utils.GetPrefabName(prefab);
        
        if (_chances.TryGetValue(name, out var value))
            return value;
        
        if(prefab.TryGetComponent<WearNTear>(out var wearntear))
            return wearntear.m_materialType switch
            {
                WearNTear.MaterialType.Wood => Configuration.ItemChanceWood.Value,
                WearNTear.MaterialType.HardWood => Configuration.ItemChanceHardWood.Value,
                WearNTear.MaterialType.Stone => Configuration.ItemChanceStone.Value,
                WearNTear.MaterialType.Iron => Configuration.ItemChanceIron.Value,
                _ => Configuration.ItemChanceMarible.Value
            };

        return 0;
    }

    /// <summary>
    /// Null ammo, or an item missing from the table, gives 0.
    /// </summary>
    internal static int GetPicklockChance(ItemDrop.ItemData ammo)
    {
        return ammo is not null && _chances.TryGetValue(ammo.m_shared.m_name, out var value) ? value : 0;
    }
    
    internal static bool IsPicklock(ItemDrop.ItemData ammo)
    {
        return ammo is not null && _chances.ContainsKey(ammo.m_shared.m_name);
    }

    /// <summary>
    /// Rebuilds _chances from scratch. The Clear matters because SetConfig uses Add, which throws
    /// on a key that is already present. Custom entries come last and overwrite by key, so they can
    /// also change a picklock's chance if keyed by its shared name.
    /// </summary>
    private static void ApplyConfiguration()
    {
        var db = ObjectDB.instance;

        // Sets the stack size, writes the chance into the {chance} placeholder of the localized
        // description, and records the chance under the item's shared name.
        void SetConfig(string name, int chance, int maxStack)
        {
            var item = db.GetItemPrefab(name).GetComponent<ItemDrop>();
            item.m_itemData.m_shared.m_maxStackSize = maxStack;
            item.m_itemData.m_shared.m_description =
                Localization.instance
                    .Localize("$hacking_picklock_description")
                    .Replace("{chance}", chance.ToString());
            _chances.Add(item.m_itemData.m_shared.m_name, chance);
        }

        _chances.Clear();

        var stack = Configuration.PicklocksStack.Value;
        SetConfig("Picklock_Copper", Configuration.PicklockCopperChance.Value, stack);
        SetRecipe("Picklock_Copper", Configuration.PicklockCopperRecipe.Value);
        
        SetConfig("Picklock_Iron", Configuration.PicklockIronChance.Value, stack);
        SetRecipe("Picklock_Iron", Configuration.PicklockIronRecipe.Value);
        
        SetConfig("Picklock_Silver", Configuration.PicklockSilverChance.Value, stack);
        SetRecipe("Picklock_Silver", Configuration.PicklockSilverRecipe.Value);
        
        SetConfig("Picklock_Blackmetal", Configuration.PicklockBlackmetalChance.Value, stack);
        SetRecipe("Picklock_Blackmetal", Configuration.PicklockBlackmetalRecipe.Value);
        
        SetConfig("Picklock_Carapace", Configuration.PicklockCarapaceChance.Value, stack);
        SetRecipe("Picklock_Carapace", Configuration.PicklockCarapaceRecipe.Value);
        
        // ItemChancesCustom uses the same name:number,name:number form as the recipes; if it fails
        // to parse, no custom entry is applied.
        if(TryParseTwoValues(Configuration.ItemChancesCustom.Value, out var result))
            foreach (var pair in result)
                _chances[pair.Key] = pair.Value;
        
        Log.Info("Config applied");
    }

    /// <summary>
    /// Recipe text such as "Copper:10,Wood:2" becomes the requirement list, each entry recoverable,
    /// with the configured crafted amount. If the text doesn't parse, or names a prefab ObjectDB
    /// lacks, the recipe is disabled and the item can't be crafted.
    /// </summary>
    private static void SetRecipe(string itemName, string recipeText)
    {
        var db = ObjectDB.instance;
        var item = db.GetItemPrefab(itemName)?.GetComponent<ItemDrop>();
        var recipe = db.GetRecipe(item.m_itemData);
        
        if (TryParseTwoValues(recipeText, out var results))
        {
            recipe.m_amount = Configuration.PicklocksCraftingAmount.Value;
            recipe.m_resources = results
                .Select(r => new Piece.Requirement
                {
                    m_resItem = db.GetItemPrefab(r.Key)?.GetComponent<ItemDrop>(),
                    m_amount = r.Value,
                    m_recover = true
                })
                .ToArray();
            recipe.m_enabled = true;
            
            if (recipe.m_resources.Any(r => r.m_resItem == null))
            {
                Log.Warning($"Invalid recipe of {itemName} - {recipeText}");
                recipe.m_enabled = false;
            }
        }
        else
        {
            recipe.m_enabled = false;
        }
    }

    /// <summary>
    /// Splits on commas, then each part on a colon into a name and an int. A missing number, a
    /// non-number, a duplicate name or null text throws; the exception is caught and logged, and
    /// the method returns false with a null result.
    /// </summary>
    private static bool TryParseTwoValues(string text, out Dictionary<string, int> resources)
    {
        try
        {
            resources = new Dictionary<string, int>();
        
            var resourcesStr = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        
            foreach (var resourceStr in resourcesStr)
            {
                var split = resourceStr.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                resources.Add(split[0], int.Parse(split[1]));
            }
        
            return true;
        }
        catch
        {
            Log.Error($"Cannot parse {text}");
            resources = null;
            return false;
        }
    }

    [HarmonyPatch]
    private class ApplyConfigPatch
    {
        /// <summary>
        /// Finalizer, so it runs after both methods; by the end of RPC_PeerInfo a client already
        /// holds the server's synced values.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Start))]
        private static void ZNet_Finalizers()
        {
            ApplyConfiguration();
        }
    }
}
