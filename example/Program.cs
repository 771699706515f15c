/*
 * Runs the plug-in end to end from the command line. Start loads it through the Chainloader, fills
 * the scene and the object database, and starts the network. Place then spawns a player and two
 * pieces, and Hack drives each target. Game time only moves through Time.Step, which runs one
 * frame of every awake behaviour, so all waiting is done by stepping frames. Start must run before
 * Place, because Place takes its item prefabs from ObjectDB.instance.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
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
        // Gives the argument after the first occurrence of the name, or the fallback when the name
        // is absent, so "--key J" yields "J".
        string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 ? args[i + 1] : fallback;

        // Parsing ignores case, so "h" gives KeyCode.H, which is 104 since A is 97.
        var key = Enum.Parse<KeyCode>(Option("--key", "H"), true);
        // "--connect host:2456" splits into the host and "2456". The default ":0" splits into ""
        // and "0", which gives a null host and port 0, that is, single-player.
        var server = Option("--connect", ":0").Split(':');
        Localization.instance.SetLanguage(Option("--language", "English"));
        // A port given with --server takes the place of the one from --connect. "--server 2456"
        // gives a null host on port 2456, so the game listens as a server.
        Start(server[0] == "" ? null : server[0], int.Parse(Option("--server", server[1])));
        if (args.Contains("--server"))
            Console.WriteLine($"Serving on port {ZNet.instance.m_port}");
        while (args.Contains("--server")) // a dedicated server runs until it is stopped
        {
            Time.Step(0.1f);
            Thread.Sleep(100);
        }

        PrintSettings("in force");

        // None of the VanillaItems that Start puts in begin with Picklock_.
        foreach (var prefab in ObjectDB.instance.m_items.Where(i => i.name.StartsWith("Picklock_")))
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData;
            var recipe = ObjectDB.instance.GetRecipe(item);
            // A resource with no item is printed as "?".
            var resources = recipe.m_resources.Select(r => $"{r.m_resItem?.name ?? "?"} x{r.m_amount}");
            Console.WriteLine($"{Localization.instance.Localize(item.m_shared.m_name)}, stack {item.m_shared.m_maxStackSize}: {item.m_shared.m_description}" +
                              $"\n  recipe: {recipe.m_amount} from {string.Join(", ", resources)}, enabled {recipe.m_enabled}");
        }

        // The armor is parsed with the invariant culture, so "2.5" reads the same under any
        // locale.
        var (player, door, chest) = Place(float.Parse(Option("--armor", "0"), CultureInfo.InvariantCulture));
        foreach (var target in new Component[] { door, chest })
        {
            Console.WriteLine($"\n> {target.name}: {Hover(target)}\n> Holding {key} for 6 s");
            Hack(player, target, key);
            // After each hack this shows the door's "state" int from its ZDO, the stack left in
            // the equipped ammo and the hacking skill as a percentage.
            Console.WriteLine($"> Door state {door.m_nview.GetZDO().GetInt("state")}, picklocks left {player.GetAmmoItem().m_stack}, " +
                              $"skill {player.GetSkillFactor(Plugin.HackingSkill) * 100:0.##}\n> Chest saved: {chest.m_nview.GetZDO().GetString("items")}" +
                              $"\n> Dropped: {string.Join(", ", ItemDrop.s_instances.Select(d => $"{d.name} x{d.m_itemData.m_stack}"))}\n> {target.name}: {Hover(target)}");
        }

        Console.WriteLine($"\n> {Plugin.Configuration.HackBlockTime.Value + 2} s later");
        // Steps one-second frames; a block time of 10 gives 12 frames, that is 12 s of game time.
        for (var i = 0; i < Plugin.Configuration.HackBlockTime.Value + 2; i++)
            Time.Step(1);
        Console.WriteLine($"> {door.name}: {Hover(door)}\n> {chest.name}: {Hover(chest)}");
        // With no peer there is nothing to disconnect. Otherwise the first peer is dropped and the
        // settings are printed again, to show them once it is gone.
        if (ZNet.instance.m_peers.Count == 0)
            return;
        ZNet.instance.Disconnect(ZNet.instance.m_peers[0]);
        PrintSettings("after disconnecting");
    }

    private static void PrintSettings(string when)
    {
        var config = Plugin.Configuration;
        Console.WriteLine($"Settings {when}: Key {config.HackKey.Value}, Block time {config.HackBlockTime.Value}, " +
                          $"Stack {config.PicklocksStack.Value}, Copper picklock chance {config.PicklockCopperChance.Value}");
    }

    /// <summary>
    /// Door and Container are both passed in, so GetHoverText is reached through dynamic, and
    /// newlines are flattened to keep each hover on one line.
    /// </summary>
    private static string Hover(dynamic target) => ((string)target.GetHoverText()).Replace("\n", " ");

    // Loads the plug-in, then builds the game's side and starts its network, where the plug-in applies its settings.
    internal static void Start(string host = null, int port = 0)
    {
        Chainloader.LoadPlugin(typeof(Plugin).Assembly);
        new GameObject("ZNetScene").AddComponent<ZNetScene>().m_prefabs.AddRange([new("vfx_bowl_AddItem"), new("sfx_lootspawn")]);
        // ObjectDB is created inactive so that its Awake runs only at SetActive(true), after
        // m_items holds the vanilla items.
        var objectDB = new GameObject("ObjectDB") { activeSelf = false };
        objectDB.AddComponent<ObjectDB>().m_items.AddRange(VanillaItems.Select(Item));
        objectDB.SetActive(true);
        StartNetwork(host, port);
    }

    // Single-player without a port; a server listening on the port; a client of host:port, until the server answers.
    internal static ZNet StartNetwork(string host, int port)
    {
        var network = new GameObject("ZNet").AddComponent<ZNet>();
        network.m_host = host;
        network.m_port = port;
        // Always runs at least one frame. It then keeps stepping while any peer is not ready, up
        // to 500 frames with 10 ms sleeps, about 5 s of wall time.
        for (var i = 0; i == 0 || i < 500 && network.m_peers.Exists(p => !p.IsReady()); i++)
        {
            Time.Step(1);
            Thread.Sleep(10);
        }

        return network;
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
        // Spawn leaves a non-piece active, so the Player's Awake runs as it is added.
        var player = Spawn("Player", new Vector3(0, 0, -2)).AddComponent<Player>();
        player.m_bodyArmor = armor;
        Player.m_localPlayer = player;
        // Ten copper picklocks are set as the ammo before they are added to the inventory.
        player.m_ammoItem = Stack(ObjectDB.instance.GetItemPrefab("Picklock_Copper"), 10);
        player.GetInventory().AddItem(player.m_ammoItem);
        new GameObject("guard_stone").AddComponent<PrivateArea>();

        // Both pieces stay inactive until the SetActive calls below, so the Awake of Door and
        // Container runs only after m_checkGuardStone and the chest's items are set.
        var door = Spawn("wood_door", Vector3.zero, "Wood door");
        var chest = Spawn("piece_chest_wood", new Vector3(2, 0, 0), "Chest");
        door.AddComponent<Door>();
        chest.AddComponent<Container>().m_checkGuardStone = true;
        // The chest holds 30 Copper, 12 DeerHide and 6 Silver.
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
        // The stub's Input reports GetKeyDown only in the first frame after the press, because
        // each Time.Step clears it. Every later frame sees the key as held, until it is released
        // after 60 frames of 0.1 s.
        Input.SetKey(key, true);
        for (var i = 0; i < 60; i++)
            Time.Step(0.1f);
        Input.SetKey(key, false);
    }
}
