using System;
using System.Collections.Generic;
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
    public bool SynchronizedConfig = true;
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
    public object LocalBaseValue;
    public readonly string Identifier;
    public readonly Type Type;
    private object boxedValue;
    protected bool localIsOwner;
    public event Action ValueChanged;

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
    public readonly string Name;
    public string DisplayName;
    public string CurrentVersion;
    public string MinimumRequiredVersion;
    public event Action<bool> SourceOfTruthChanged;

    private readonly HashSet<OwnConfigEntryBase> allConfigs = new();
    private readonly HashSet<CustomSyncedValueBase> allCustomValues = new();

    public ConfigSync(string name)
    {
        Name = name;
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

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        var syncedEntry = new SyncedConfigEntry<T>(configEntry);
        allConfigs.Add(syncedEntry);
        return syncedEntry;
    }

    public void AddCustomValue(CustomSyncedValueBase customValue)
    {
        allCustomValues.Add(customValue);
    }
}
