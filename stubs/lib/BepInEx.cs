// Stand-in for BepInEx 6 (the mod loader), which no registry here serves: the plug-in attribute, BasePlugin,
// Paths, a config file that really reads and writes BepInEx/config/<GUID>.cfg, and a console log.
using System;
using System.Collections.Generic;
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// The BepInEx folder of the game's folder, which is the working directory.
        public static string BepInExRootPath => Path.GetFullPath("BepInEx");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// A new T on a new GameObject that is kept across scenes, so the engine calls it every frame.
        public T AddComponent<T>() where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // A minimum above the maximum is accepted here, where BepInEx's AcceptableValueRange
            // throws an ArgumentException.
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract string Serialized { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T value, ConfigDescription description)
            : base(section, key, description) => Value = value;

        public T Value { get; internal set; }

        public override string Serialized => Value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString() ?? "",
        };
    }

    /// A file of `[Section]` headers and `Key = Value` lines; `#` starts a comment.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) { return; }
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); }
                else if (!line.StartsWith("#") && eq > 0) { _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim(); }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// The file's value when it holds one that parses, else the default; clamped to the description's
        /// acceptable values. The file is written back with every key.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key a second time adds another entry, so the key is
            // written twice; BepInEx instead returns the entry already bound for that definition.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out var raw))
            {
                try { entry.Value = (T)Parse(raw, typeof(T)); }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
            }
            if (description.AcceptableValues != null)
            {
                entry.Value = (T)description.AcceptableValues.Clamp(entry.Value);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only string, bool, float and enum values parse here, and an unsupported type throws only
        /// when the file holds its key, whereas BepInEx converts more types and rejects an
        /// unsupported one in Bind itself.
        /// </summary>
        private static object Parse(string raw, Type type) =>
            type == typeof(string) ? raw
            : type == typeof(bool) ? bool.Parse(raw)
            : type == typeof(float) ? float.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture)
            : type.IsEnum ? Enum.Parse(type, raw, true)
            : throw new NotSupportedException("No config values of type " + type.Name);

        private void Save()
        {
            var lines = new List<string>();
            var sections = _entries.Select(e => e.Section).Concat(_read.Keys.Select(k => k.Section)).Distinct();
            foreach (var section in sections)
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (var entry in _entries.Where(e => e.Section == section))
                {
                    // Only the description goes above each key, whereas BepInEx also writes
                    // comment lines for the setting's type, default value and acceptable values.
                    lines.Add("## " + entry.Description.Description);
                    lines.Add($"{entry.Key} = {entry.Serialized}");
                    lines.Add("");
                }
                // Keys that nothing has bound yet keep what the file holds.
                foreach (var ((_, key), value) in _read.Where(r => r.Key.Section == section
                             && !_entries.Any(e => e.Section == section && e.Key == r.Key.Key)))
                {
                    lines.Add($"{key} = {value}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}
