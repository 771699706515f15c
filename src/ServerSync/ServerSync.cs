/*
 * Keeps BepInEx config values and custom values on clients the same as on the server. On the
 * server, a changed entry or custom value is packed and sent to all peers, and a new peer gets the
 * package while its peer info is handled. A receiving client stops being the source of truth: it
 * sets its own values aside, makes entries read-only and stops saving, then applies the server's
 * values. On disconnect the local values come back. Peers also exchange versions on connection,
 * and one below MinimumRequiredVersion is disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    public abstract ConfigEntryBase BaseConfig { get; }
    /// <summary>
    /// Entries with this off are neither sent nor overwritten.
    /// </summary>
    public bool SynchronizedConfig = true;
    /// <summary>
    /// Non-null only while the server is the source of truth; it holds the local value to restore
    /// afterward.
    /// </summary>
    public object LocalBaseValue;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig;

    public override ConfigEntryBase BaseConfig => SourceConfig;

    public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
    {
        SourceConfig = sourceConfig;
    }

    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    /// <summary>
    /// While the server's values are in force, the local value is only stored and takes effect on
    /// disconnect; otherwise it is applied at once.
    /// </summary>
    public void AssignLocalValue(T value)
    {
        if (LocalBaseValue == null)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}

internal abstract class CustomSyncedValueBase
{
    /// <summary>
    /// Holds the local value while the server's is in force; null otherwise.
    /// </summary>
    public object LocalBaseValue;
    public readonly string Identifier;
    public readonly Type Type;
    private object boxedValue;
    /// <summary>
    /// Kept in step with ConfigSync.IsSourceOfTruth through its SourceOfTruthChanged event.
    /// </summary>
    protected bool localIsOwner;
    public event Action ValueChanged;

    /// <summary>
    /// Setting it, including from a received package, raises ValueChanged, which ConfigSync uses to
    /// broadcast.
    /// </summary>
    public object BoxedValue
    {
        get => boxedValue;
        set
        {
            boxedValue = value;
            ValueChanged?.Invoke();
        }
    }

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
    {
        Identifier = identifier;
        Type = type;
        configSync.AddCustomValue(this);
        localIsOwner = configSync.IsSourceOfTruth;
        configSync.SourceOfTruthChanged += truth => localIsOwner = truth;
    }
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public T Value
    {
        get => (T)BoxedValue;
        set => BoxedValue = value!;
    }

    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier, typeof(T))
    {
        Value = value;
    }

    public void AssignLocalValue(T value)
    {
        if (localIsOwner)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}

internal class ConfigurationManagerAttributes
{
    [UsedImplicitly] public bool? ReadOnly = false;
}

[PublicAPI]
internal class ConfigSync
{
    /// <summary>
    /// Every instance; the connection patches read it to register handlers and send data for each
    /// one.
    /// </summary>
    internal static readonly HashSet<ConfigSync> configSyncs = new();

    public readonly string Name;
    public string DisplayName;
    public string CurrentVersion;
    public string MinimumRequiredVersion;
    public event Action<bool> SourceOfTruthChanged;

    private readonly HashSet<OwnConfigEntryBase> allConfigs = new();
    private readonly HashSet<CustomSyncedValueBase> allCustomValues = new();
    /// <summary>
    /// SaveOnConfigSet for each file as it was before the server took over; it is restored
    /// afterward.
    /// </summary>
    private readonly Dictionary<ConfigFile, bool> localSaveOnConfigSet = new();

    public ConfigSync(string name)
    {
        Name = name;
        configSyncs.Add(this);
    }

    public bool IsSourceOfTruth
    {
        get;
        private set
        {
            field = value;
            SourceOfTruthChanged?.Invoke(value);
        }
    } = true;

    /// <summary>
    /// The description is rebuilt through its backing field with a ConfigurationManagerAttributes
    /// tag appended, which SetSourceOfTruth later finds to toggle ReadOnly. Every change to the
    /// entry then triggers Broadcast.
    /// </summary>
    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        var syncedEntry = new SyncedConfigEntry<T>(configEntry);
        var description = configEntry.Description;
        AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField").SetValue(configEntry,
            new ConfigDescription(description.Description, null, [.. description.Tags, new ConfigurationManagerAttributes()]));
        configEntry.SettingChanged += (_, _) => Broadcast();
        allConfigs.Add(syncedEntry);
        return syncedEntry;
    }

    public void AddCustomValue(CustomSyncedValueBase customValue)
    {
        allCustomValues.Add(customValue);
        customValue.ValueChanged += Broadcast;
    }

    private void Broadcast()
    {
        // Only the server sends; on a client, value changes, including those made by received
        // packages, are not sent anywhere.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;
        var package = Package();
        foreach (var peer in ZNet.instance.m_peers)
            peer.m_rpc.Invoke(Name + " ConfigSync", package);
    }

    /// <summary>
    /// Layout: a count, then section, key and serialized value for each synchronized entry; then a
    /// count, then identifier and TOML string for each custom value. RPC_FromServer reads it in the
    /// same order.
    /// </summary>
    private ZPackage Package()
    {
        var package = new ZPackage();
        var entries = allConfigs.Where(c => c.SynchronizedConfig).Select(c => c.BaseConfig).ToList();
        package.Write(entries.Count);
        foreach (var entry in entries)
        {
            package.Write(entry.Definition.Section);
            package.Write(entry.Definition.Key);
            package.Write(entry.GetSerializedValue());
        }

        package.Write(allCustomValues.Count);
        foreach (var customValue in allCustomValues)
        {
            package.Write(customValue.Identifier);
            package.Write(TomlTypeConverter.ConvertToString(customValue.BoxedValue, customValue.Type));
        }

        return package;
    }

    // On a client: the server's values take the place of the local ones, which are kept aside.
    private void RPC_FromServer(ZRpc rpc, ZPackage package)
    {
        if (ZNet.instance.IsServer())
            return;
        // Switching first stores the still-local values, before the server's overwrite them.
        SetSourceOfTruth(false);

        for (var i = package.ReadInt(); i > 0; i--)
        {
            var (section, key, value) = (package.ReadString(), package.ReadString(), package.ReadString());
            // Entries that are not found or not synchronized are skipped, but their strings have
            // already been read, so the package position stays right.
            allConfigs.FirstOrDefault(c => c.SynchronizedConfig && c.BaseConfig.Definition.Section == section && c.BaseConfig.Definition.Key == key)
                ?.BaseConfig.SetSerializedValue(value);
        }

        for (var i = package.ReadInt(); i > 0; i--)
        {
            var (identifier, value) = (package.ReadString(), package.ReadString());
            var customValue = allCustomValues.FirstOrDefault(c => c.Identifier == identifier);
            if (customValue != null)
                customValue.BoxedValue = TomlTypeConverter.ConvertToValue(value, customValue.Type);
        }
    }

    // Keeps the local values aside while the server's are in force (unsaved, read-only), and brings them back.
    private void SetSourceOfTruth(bool truth)
    {
        // Does nothing on a repeat, so a second package doesn't overwrite the stored local values
        // with server ones.
        if (truth == IsSourceOfTruth)
            return;

        // Files are handled before entries. Saving is off while the server rules, so its values
        // don't reach the local file; on return the stored setting comes back before the local
        // values are restored.
        foreach (var file in allConfigs.Select(c => c.BaseConfig.ConfigFile).Distinct())
        {
            if (!truth)
                localSaveOnConfigSet[file] = file.SaveOnConfigSet;
            file.SaveOnConfigSet = truth && localSaveOnConfigSet[file];
        }

        foreach (var entry in allConfigs.Where(c => c.SynchronizedConfig))
        {
            // First() relies on the tag that AddConfigEntry added.
            entry.BaseConfig.Description.Tags.OfType<ConfigurationManagerAttributes>().First().ReadOnly = !truth;
            // On return the local value is put back before being cleared; going the other way, the
            // current value, which is still local, is stored.
            if (truth)
                entry.BaseConfig.BoxedValue = entry.LocalBaseValue;
            entry.LocalBaseValue = truth ? null : entry.BaseConfig.BoxedValue;
        }

        foreach (var customValue in allCustomValues)
        {
            if (truth)
                customValue.BoxedValue = customValue.LocalBaseValue;
            customValue.LocalBaseValue = truth ? null : customValue.BoxedValue;
        }

        // Set last, so listeners such as CustomSyncedValueBase hear of it after the values have
        // been swapped.
        IsSourceOfTruth = truth;
    }

    /// <summary>
    /// Versions compare as System.Version, e.g. "1.0.0" &lt; "1.0.1"; a string that doesn't parse
    /// throws.
    /// </summary>
    private void CheckVersion(ZNetPeer peer, string version)
    {
        if (new Version(version) >= new Version(MinimumRequiredVersion))
            return;
        Log.Error($"{DisplayName}: the peer has version {version}, {MinimumRequiredVersion} is required (this is {CurrentVersion}); disconnecting");
        ZNet.instance.Disconnect(peer);
    }

    [HarmonyPatch]
    private static class Patches
    {
        // Each side gives its version to the other as they connect.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static void ZNet_OnNewConnection(ZNetPeer peer)
        {
            // Registers the sync and version handlers on the new peer, then sends its own version,
            // so each side checks the other.
            foreach (var configSync in configSyncs)
            {
                peer.m_rpc.Register<ZPackage>(configSync.Name + " ConfigSync", configSync.RPC_FromServer);
                peer.m_rpc.Register<string>(configSync.Name + " Version", (_, version) => configSync.CheckVersion(peer, version));
                peer.m_rpc.Invoke(configSync.Name + " Version", configSync.CurrentVersion);
            }
        }

        // The server's values reach the client before the server's peer info answer does.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        private static void ZNet_RPC_PeerInfo(ZRpc rpc)
        {
            if (ZNet.instance.IsServer())
                foreach (var configSync in configSyncs)
                    rpc.Invoke(configSync.Name + " ConfigSync", configSync.Package());
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static void ZNet_Disconnect()
        {
            // Any disconnect on a client brings back the local values.
            if (!ZNet.instance.IsServer())
                foreach (var configSync in configSyncs)
                    configSync.SetSourceOfTruth(true);
        }
    }
}
