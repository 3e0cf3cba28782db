// Small working replacement for the BepInEx mod loader's plugin base, config file and logger:
// only the members the mod calls, doing their real work.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, where BepInEx's attribute keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // The config path here is relative to the working directory, where BepInEx uses its
            // own Paths.ConfigPath folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// The message goes straight to standard output, where BepInEx hands log events to its
        /// registered listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that the minimum lies below the maximum, where BepInEx throws
        /// an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string Describe() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file) => _file = file;

        public T Value
        {
            get => _value;
            set
            {
                // Every set saves the file and raises no SettingChanged event, even when the value
                // is unchanged, where BepInEx returns early on an equal value.
                _value = Description.AcceptableValues == null ? value : (T) Description.AcceptableValues.Clamp(value);
                _file.Save();
            }
        }

        internal override object BoxedValue => _value;
    }

    /// <summary>
    /// A file of [Section] headers and "Key = value" lines. Values found in the file on load are
    /// used by the entries bound later; every bind writes the whole file again.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _loaded = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                var section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    var equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && equals > 0)
                        _loaded[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing)
                return existing;
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            _entries.Add(entry);
            var value = defaultValue;
            if (_loaded.TryGetValue((section, key), out var text))
            {
                try
                {
                    value = (T) TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                }
            }
            entry.Value = value;
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            // Only bound entries are written, so keys read from the file but never bound are lost,
            // where BepInEx keeps them as orphaned entries.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (var entry in group)
                {
                    writer.WriteLine($"## {entry.Description.Description}");
                    writer.WriteLine($"# Setting type: {entry.DefaultValue.GetType().Name}");
                    writer.WriteLine($"# Default value: {Format(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null)
                        writer.WriteLine(entry.Description.AcceptableValues.Describe());
                    writer.WriteLine($"{entry.Key} = {Format(entry.BoxedValue)}");
                    writer.WriteLine();
                }
            }
        }

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
