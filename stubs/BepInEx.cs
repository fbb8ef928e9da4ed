// Stand-in for BepInEx, the plugin loader: plugin attributes, the config file kept in
// BepInEx/config/<GUID>.cfg under the working folder, and the Chainloader's list of loaded plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) =>
            (this.DependencyGUID, this.Flags) = (DependencyGUID, Flags);

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    /// <summary>Loading a plugin is adding it to a GameObject: its config is opened and it joins the Chainloader's list.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = this };
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);
        public T MinValue { get; }
        public T MaxValue { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
            (Description, AcceptableValues, Tags) = (description, acceptableValues, tags);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        private T _value;

        /// <summary>Setting it writes the file again.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                // Unlike BepInEx, which clamps a value to the description's AcceptableValueRange
                // and raises SettingChanged, this stub stores any value as given and only rewrites
                // the file.
                File.Save();
            }
        }

        internal void Init(T value) => _value = value;
        internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>An ini-style file: [Section] headers, then Key = Value lines.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                    _read[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
        }

        /// <summary>A value already in the file wins over the default; the file is written with every entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription };
            var value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            entry.Init(value);
            // Binding the same section and key twice adds a second entry here, which is written to
            // the file twice. BepInEx instead hands back the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                    lines.AddRange(new[] { "", "## " + e.Description?.Description, $"{e.Key} = {e.Text}" });
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }
}
