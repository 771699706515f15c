// Stand-in for the game's classes that the plug-in calls (public, as in a publicized game assembly). The
// local player owns every object, whose RPCs run at once; ZNet connects a server and its clients over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    public ZNetView m_nview;
    public List<MinorActionData> m_actionQueue = new();
    public float m_actionQueuePause, m_maxInteractDistance = 5f, m_bodyArmor;
    public GameObject m_hovering;
    public ItemDrop.ItemData m_ammoItem;
    private readonly Inventory m_inventory = new();
    private readonly SEMan m_seman = new();
    private readonly Dictionary<Skills.SkillType, float> m_skills = new();
    private static readonly List<Player> s_players = new();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public void Update() => UpdateActionQueue(Time.deltaTime);

    // Runs the first queued action for its duration, then drops it.
    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0)
            return;
        // Only the timing is kept here: no animation plays and nothing is equipped when the action
        // ends, unlike the game.
        var action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time > action.m_duration)
            m_actionQueue.RemoveAt(0);
    }

    /// <summary>
    /// Fixed here as never attacking and always taking input, where the game reads the player's
    /// state.
    /// </summary>
    public bool InAttack() => false;
    public bool TakeInput() => true;
    public GameObject GetHoverObject() => m_hovering;
    public float GetBodyArmor() => m_bodyArmor;
    public SEMan GetSEMan() => m_seman;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    // The level (0 to 100) grows by the amount raised; the factor is level / 100.
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetValueOrDefault(skill) / 100f;
    /// <summary>
    /// The level rises straight by value here, capped at 100; the game instead fills a progress
    /// counter and levels up one step at a time.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills[skill] = Math.Min(100f, m_skills.GetValueOrDefault(skill) + value);

    /// <summary>
    /// Printed to the console here after localizing, instead of shown on the game's message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {Localization.instance.Localize(msg)}");
    public void ShowRemovedMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, $"-{amount} {item.m_shared.m_name}");

    public class MinorActionData
    {
        public enum ActionType { Equip }

        public ActionType m_type;
        public string m_animation, m_progressText;
        public float m_duration, m_time;
    }
}

public class Skills
{
    public enum SkillType { None }
}

public class SEMan
{
    public readonly List<string> m_statusEffects = new();
    public bool HaveStatusEffect(string name) => m_statusEffects.Contains(name);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();

    public static void DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        s_instances.Add(drop);
    }

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name, m_description;
            public int m_maxStackSize = 1;
        }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble }

    public MaterialType m_materialType;
}

public class Door : MonoBehaviour
{
    public string m_name = "Door";
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetHoverText() => m_name + (m_nview.GetZDO().GetInt("state") == 0 ? " (closed)" : " (open)");

    // A closed door opens away from userDir's side; an open one closes.
    public void Open(Vector3 userDir) =>
        m_nview.GetZDO().Set("state", m_nview.GetZDO().GetInt("state") != 0 ? 0 : Vector3.Dot(transform.forward, userDir) < 0 ? 1 : -1);
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public bool m_checkGuardStone;
    public ZNetView m_nview;
    private readonly Inventory m_inventory = new();

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetHoverText() => $"{m_name} ({m_inventory.NrOfItems()} stacks)";
    public Inventory GetInventory() => m_inventory;

    public void Save() =>
        m_nview.GetZDO().Set("items", string.Join(", ", m_inventory.GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack}")));
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public bool m_permitted; // whether the local player is permitted on this ward

    private void Awake() => m_allAreas.Add(this);

    /// <summary>
    /// Every ward counts here whether it is enabled or not, and distance is measured in 3D; the
    /// game checks only enabled wards.
    /// </summary>
    public static bool CheckAccess(Vector3 point) =>
        m_allAreas.All(a => a.m_permitted || Vector3.Distance(a.transform.position, point) > a.m_radius);
}

public class Ship : MonoBehaviour;

public class Vagon : MonoBehaviour;

public class EffectList
{
    public EffectData[] m_effectPrefabs = [];

    /// <summary>
    /// Only prints each enabled effect that has a prefab; nothing is instantiated, unlike the game.
    /// </summary>
    public void Create(Vector3 basePos, Quaternion baseRot)
    {
        foreach (var effect in m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null))
            Console.WriteLine($"[Effect] {effect.m_prefab.name} at {basePos}");
    }

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new();
    private readonly Dictionary<string, Delegate> m_functions = new();

    /// <summary>
    /// Fixed here: every view is valid and owned locally, where the game takes ownership from the
    /// ZDO.
    /// </summary>
    public bool IsValid() => true;
    public bool IsOwner() => true;
    public ZDO GetZDO() => m_zdo;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(0, method, parameters);

    /// <summary>
    /// The target peer is ignored: the handler registered under the name runs at once with sender
    /// 0, and an unknown name does nothing; the game routes the call to the owner.
    /// </summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters) =>
        m_functions.GetValueOrDefault(method)?.DynamicInvoke([0L, .. parameters]);
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new();

    public void Set(string name, object value) => m_values[name] = value;
    public float GetFloat(string name, float defaultValue = 0) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public long GetOwner() => 0;
    /// <summary>
    /// A value stored under another type makes this cast throw; the game keeps each type in its own
    /// table, so a get of the wrong type returns the default.
    /// </summary>
    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var value) ? (T)value : defaultValue;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    public void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = [];
}

public class Localization
{
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, string> m_translations = new();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        SetupLanguage(language);
    }

    // The game's own texts are not here; mods add theirs after this, for the language set up.
    public bool SetupLanguage(string language)
    {
        m_translations.Clear();
        return true;
    }

    public void AddWord(string key, string value) => m_translations[key] = value;
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_translations.GetValueOrDefault(m.Groups[1].Value, m.Value));
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Split('(')[0].Trim();
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => Vector3.Distance(new(v0.x, 0, v0.z), new(v1.x, 0, v1.z));
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_host; // the server a client connects to; null on a server
    public int m_port; // where a server listens or a client connects; 0: no network
    public readonly List<ZNetPeer> m_peers = new();
    private readonly int m_uid = UnityEngine.Random.Range(1, int.MaxValue);
    private TcpListener m_listener;

    private void Awake() => instance = this;
    public bool IsServer() => m_host == null;
    /// <summary>
    /// Local Unity time here, where the game returns its network-synced time.
    /// </summary>
    public double GetTimeSeconds() => Time.time;

    public void Start()
    {
        if (m_port == 0)
            return;
        if (IsServer())
            (m_listener = new TcpListener(IPAddress.Any, m_port)).Start();
        else
            OnNewConnection(new ZNetPeer(new ZRpc(new TcpClient(m_host, m_port))));
    }

    private void Update()
    {
        while (m_listener?.Pending() == true)
            OnNewConnection(new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient())));
        foreach (var peer in m_peers.ToList())
            if (!peer.m_rpc.Update())
                Disconnect(peer);
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (!IsServer())
            SendPeerInfo(peer.m_rpc);
    }

    // The client sends its peer info first; the server answers with its own.
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        m_peers.Find(p => p.m_rpc == rpc).m_uid = pkg.ReadInt();
        if (IsServer())
            SendPeerInfo(rpc);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(m_uid);
        rpc.Invoke("PeerInfo", pkg);
    }

    public void Disconnect(ZNetPeer peer)
    {
        peer.m_rpc.m_socket.Close();
        m_peers.Remove(peer);
    }
}

public class ZNetPeer(ZRpc rpc)
{
    public readonly ZRpc m_rpc = rpc;
    public int m_uid;
    public bool IsReady() => m_uid != 0;
}

// Messages over a TCP connection: each a length, the method's name and its one argument.
public class ZRpc(TcpClient socket)
{
    public readonly TcpClient m_socket = socket;
    private readonly Dictionary<string, Delegate> m_functions = new();

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = f;

    public void Invoke(string method, object parameter)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        if (parameter is ZPackage package)
            pkg.Write(package);
        else
            pkg.Write((string)parameter);
        var data = pkg.GetArray();
        m_socket.GetStream().Write([.. BitConverter.GetBytes(data.Length), .. data]);
    }

    // Runs the messages that have come in, on the host's frame; false once the connection is closed.
    public bool Update()
    {
        var reader = new BinaryReader(m_socket.GetStream());
        while (m_socket.Connected && m_socket.Available > 0)
        {
            var pkg = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
            var f = m_functions.GetValueOrDefault(pkg.ReadString());
            f?.DynamicInvoke(this, f.GetType().GetGenericArguments()[1] == typeof(string) ? pkg.ReadString() : pkg.ReadPackage());
        }

        return m_socket.Connected && !(m_socket.Client.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage(byte[] data = null)
    {
        m_stream.Write(data ?? []);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);

    public void Write(ZPackage pkg)
    {
        m_writer.Write(pkg.GetArray().Length);
        m_writer.Write(pkg.GetArray());
    }

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public ZPackage ReadPackage() => new(m_reader.ReadBytes(m_reader.ReadInt32()));
    public byte[] GetArray() => m_stream.ToArray();
}
