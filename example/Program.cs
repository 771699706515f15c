using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Hacking;
using UnityEngine;

// The host's part, played on the stand-ins: BepInEx loads the plug-in, the game builds a small world, and a
// player hacks a door and a chest in a ward that is not theirs.
internal static class Program
{
    private static readonly string[] VanillaItems =
        ["Copper", "LeatherScraps", "Iron", "DeerHide", "Silver", "WolfPelt", "BlackMetal", "LoxPelt", "Carapace", "ScaleHide"];

    private static void Main(string[] args)
    {
        string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 ? args[i + 1] : fallback;

        var key = Enum.Parse<KeyCode>(Option("--key", "H"), true);
        Localization.instance.SetLanguage(Option("--language", "English"));
        Start();

        foreach (var prefab in ObjectDB.instance.m_items.Where(i => i.name.StartsWith("Picklock_")))
        {
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            var recipe = ObjectDB.instance.GetRecipe(prefab.GetComponent<ItemDrop>().m_itemData);
            var resources = recipe.m_resources.Select(r => $"{(r.m_resItem == null ? "?" : r.m_resItem.name)} x{r.m_amount}");
            Console.WriteLine($"{prefab.name}: {Localization.instance.Localize(shared.m_name)}, stack {shared.m_maxStackSize}\n  {shared.m_description}");
            Console.WriteLine($"  recipe: {recipe.m_amount} from {string.Join(", ", resources)}, {(recipe.m_enabled ? "enabled" : "disabled")}");
        }

        var (player, door, chest) = Place(float.Parse(Option("--armor", "0"), CultureInfo.InvariantCulture));
        foreach (var target in new Component[] { door, chest })
        {
            Console.WriteLine($"\n> {target.name}: {Hover(target)}\n> Holding {key} for 6 s");
            Hack(player, target, key);
            Console.WriteLine($"> Door: {Hover(door)}, state {door.m_nview.GetZDO().GetInt("state")}");
            Console.WriteLine($"> Dropped: {string.Join(", ", ItemDrop.s_instances.Select(d => $"{d.name} x{d.m_itemData.m_stack}"))}");
            Console.WriteLine($"> Chest holds: {chest.m_nview.GetZDO().GetString("items", "(not saved)")}");
            Console.WriteLine($"> Picklocks left: {player.GetAmmoItem().m_stack}, skill {player.GetSkillFactor(Plugin.HackingSkill) * 100:0.##}");
            Console.WriteLine($"> {target.name}: {Hover(target)}");
        }

        Console.WriteLine($"\n> {Plugin.Configuration.HackBlockTime.Value + 2} s later");
        for (var i = 0; i < Plugin.Configuration.HackBlockTime.Value + 2; i++)
            Time.Step(1);
        Console.WriteLine($"> {door.name}: {Hover(door)}\n> {chest.name}: {Hover(chest)}");
    }

    private static string Hover(Component target) =>
        (target is Door door ? door.GetHoverText() : ((Container)target).GetHoverText()).Replace("\n", " ");

    // Loads the plug-in, then builds the game's side and starts its network, where the plug-in applies its settings.
    internal static void Start()
    {
        Chainloader.LoadPlugin(typeof(Plugin).Assembly);
        new GameObject("ZNetScene").AddComponent<ZNetScene>().m_prefabs.AddRange([new("vfx_bowl_AddItem"), new("sfx_lootspawn")]);
        var objectDB = new GameObject("ObjectDB") { activeSelf = false };
        objectDB.AddComponent<ObjectDB>().m_items.AddRange(VanillaItems.Select(Item));
        objectDB.SetActive(true);
        new GameObject("ZNet").AddComponent<ZNet>();
        Time.Step(1);
    }

    private static GameObject Item(string name)
    {
        var item = new GameObject(name);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        return item;
    }

    // A player with copper picklocks equipped as ammo, and a ward not theirs with a wooden door and a guarded chest.
    internal static (Player, Door, Container) Place(float armor)
    {
        var player = Spawn("Player", new Vector3(0, 0, -2)).AddComponent<Player>();
        player.m_bodyArmor = armor;
        Player.m_localPlayer = player;
        player.m_ammoItem = Stack(ObjectDB.instance.GetItemPrefab("Picklock_Copper"), 10);
        player.GetInventory().AddItem(player.m_ammoItem);
        new GameObject("guard_stone").AddComponent<PrivateArea>();

        var door = Spawn("wood_door", Vector3.zero, "Wood door");
        var chest = Spawn("piece_chest_wood", new Vector3(2, 0, 0), "Chest");
        door.AddComponent<Door>();
        chest.AddComponent<Container>().m_checkGuardStone = true;
        foreach (var (name, amount) in new[] { ("Copper", 30), ("DeerHide", 12), ("Silver", 6) })
            chest.GetComponent<Container>().GetInventory().AddItem(Stack(ObjectDB.instance.GetItemPrefab(name), amount));
        door.SetActive(true);
        chest.SetActive(true);
        return (player, door.GetComponent<Door>(), chest.GetComponent<Container>());
    }

    private static ItemDrop.ItemData Stack(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        return item;
    }

    // A networked object, still inactive; a piece also gets its Piece and its wooden WearNTear.
    private static GameObject Spawn(string name, Vector3 position, string pieceName = null)
    {
        var gameObject = new GameObject(name) { activeSelf = pieceName == null };
        gameObject.transform.position = position;
        gameObject.AddComponent<ZNetView>();
        if (pieceName == null)
            return gameObject;
        gameObject.AddComponent<Piece>().m_name = pieceName;
        gameObject.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
        return gameObject;
    }

    // Looks at the target and holds the key for 6 s: long enough for the 5 s hacking action.
    internal static void Hack(Player player, Component target, KeyCode key)
    {
        player.m_hovering = target.gameObject;
        Input.SetKey(key, true);
        for (var i = 0; i < 60; i++)
            Time.Step(0.1f);
        Input.SetKey(key, false);
    }
}
