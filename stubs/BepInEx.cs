// Stand-in for BepInEx, the plug-in loader: the plug-in attribute and base class, config files, logging, and
// the loader (BepInEx.Bootstrap.Chainloader) that starts a plug-in as BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// The version argument is dropped here; BepInEx keeps it on the attribute as its Version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Starts the [BepInPlugin] class of a plug-in assembly on a GameObject, as BepInEx does.
        public static BaseUnityPlugin LoadPlugin(Assembly assembly) =>
            (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(assembly.GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin))));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// Logs go straight to the console here instead of through BepInEx's log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogFatal(object data) => Log("Fatal", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> readValues = new();

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath)
        {
            path = configPath;
            string section = null;
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
                if (line.StartsWith('['))
                    section = line.Trim().Trim('[', ']');
                else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
                    readValues[(section, key.Trim())] = value.Trim();
        }

        /// <summary>
        /// Each call here adds a new entry, even for a section and key already bound, whereas
        /// BepInEx hands back the existing entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
            entries.Add(entry);
            if (readValues.TryGetValue((section, key), out var value))
                entry.SetSerializedValue(value);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Definition.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var entry in section)
                    text.AppendLine($"## {entry.Description.Description}").AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
    }

    /// <summary>
    /// Acceptable values are ignored here, so no value is clamped or checked, unlike BepInEx's
    /// AcceptableValues.
    /// </summary>
    public class ConfigDescription(string description, object acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public object[] Tags { get; } = tags;
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T>(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(configFile, definition, typeof(T), defaultValue, description)
    {
        private T value = defaultValue;
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value))
                    return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet)
                    ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Every type goes through Convert here, so bools are written True and False, where BepInEx
        /// writes true and false.
        /// </summary>
        public static string ConvertToString(object value, Type valueType) => Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object ConvertToValue(string value, Type valueType) =>
            valueType.IsEnum ? Enum.Parse(valueType, value, true) : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }
}
