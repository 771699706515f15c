// Stand-in for Jotunn, the modding library: custom items and their recipes go into ObjectDB as the game
// creates it, skills are registered, and JSON texts feed the game's Localization for the language it sets up.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name, CraftingStation;
        public int Amount = 1;
        public bool Enabled = true;
        public RequirementConfig[] Requirements = [];
    }

    public class RequirementConfig(string item, int amount)
    {
        public string Item = item;
        public int Amount = amount;
    }

    public class SkillConfig
    {
        public string Identifier, Name, Description;
        public float IncreaseStep;
        public Sprite Icon;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public readonly GameObject ItemPrefab;
        public readonly ItemDrop ItemDrop;
        public readonly ItemConfig Config;

        public CustomItem(AssetBundle assetBundle, string assetName, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = assetBundle.LoadAsset<GameObject>(assetName);
            // A blank placeholder prefab has no ItemDrop of its own.
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>() ?? ItemPrefab.AddComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            Config = itemConfig;
        }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations = new();

        public void AddJsonFile(string language, string fileContent)
        {
            Translations[language] = JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent);
            Localization.instance.SetupLanguage(Localization.instance.GetSelectedLanguage());
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        private readonly List<CustomItem> items = new();

        private ItemManager() => new Harmony("Jotunn.ItemManager").Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)),
            postfix: new HarmonyMethod(typeof(ItemManager), nameof(RegisterItems)));

        /// <summary>
        /// Always accepts here, duplicates included; Jotunn rejects a duplicate or invalid item and
        /// returns false.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            items.Add(customItem);
            return true;
        }

        private static void RegisterItems(ObjectDB __instance)
        {
            foreach (var item in Instance.items)
            {
                __instance.m_items.Add(item.ItemPrefab);
                // The config's CraftingStation is not applied, so recipes here have no station,
                // unlike Jotunn.
                __instance.m_recipes.Add(new Recipe
                {
                    m_item = item.ItemDrop,
                    m_amount = item.Config.Amount,
                    m_enabled = item.Config.Enabled,
                    m_resources = item.Config.Requirements.Select(r => new Piece.Requirement
                    {
                        m_resItem = __instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount
                    }).ToArray()
                });
            }
        }
    }

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new();
        public readonly Dictionary<Skills.SkillType, SkillConfig> CustomSkills = new();

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            // Types here count up from 1000 in the order skills are added; Jotunn derives them
            // from a hash of the identifier.
            var skill = (Skills.SkillType)(1000 + CustomSkills.Count);
            CustomSkills[skill] = skillConfig;
            return skill;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        private readonly List<CustomLocalization> localizations = new();

        private LocalizationManager() => new Harmony("Jotunn.LocalizationManager").Patch(
            AccessTools.Method(typeof(Localization), nameof(Localization.SetupLanguage)),
            postfix: new HarmonyMethod(typeof(LocalizationManager), nameof(AddWords)));

        public void AddLocalization(CustomLocalization customLocalization) => localizations.Add(customLocalization);

        private static void AddWords(Localization __instance, string language)
        {
            foreach (var words in Instance.localizations.Select(l => l.Translations.GetValueOrDefault(language)).OfType<Dictionary<string, string>>())
            foreach (var word in words)
                __instance.AddWord(word.Key, word.Value);
        }
    }
}

namespace Jotunn.Utils
{
    // Imported by Plugin.cs; nothing in it is called.
    public static class AssetUtils;
}
