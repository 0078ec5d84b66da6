// Replacement for BepInEx 6 (IL2CPP): the plugin attribute, the base plugin, console logging and
// a working .cfg file, with only the members that the plugin, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        // The host sets this; BepInEx/config under the working folder otherwise.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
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
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // Holds the namespace that the plugin imports and takes nothing from.
    public static class Empty
    {
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        /// <summary>
        /// Prints straight to the console here; BepInEx hands the message to its log listeners
        /// instead.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info: {_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new();
        // Values read from the file at start, so Bind takes what the user set.
        private readonly Dictionary<(string, string), string> _fileValues;

        public ConfigFile(string configPath)
        {
            _path = configPath;
            _fileValues = ReadFile();
        }

        public bool GenerateSettingDescriptions { get; set; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry in this stub, where
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue((section, key), out var text))
                entry.SetText(text, save: false);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            // No header is written here; BepInEx starts the file with comment lines naming the
            // plugin, its version and GUID.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using var writer = new StreamWriter(_path);
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    writer.WriteLine();
                    if (GenerateSettingDescriptions)
                    {
                        var d = entry.Description;
                        foreach (var line in d.Description.Split('\n')) writer.WriteLine("# " + line);
                        writer.WriteLine($"# Setting type: {entry.DefaultValue.GetType().Name}");
                        writer.WriteLine($"# Default value: {ConfigEntryBase.ToText(entry.DefaultValue)}");
                        // BepInEx labels this line "# Acceptable value range: From ... to ...";
                        // this stub writes "# Acceptable values: " before the same range text.
                        if (d.AcceptableValues != null) writer.WriteLine("# Acceptable values: " + d.AcceptableValues.Describe());
                    }
                    writer.WriteLine($"{entry.Key} = {ConfigEntryBase.ToText(entry.BoxedValue)}");
                }
                writer.WriteLine();
            }
        }

        public void Reload()
        {
            // Not saved, or the rewrite would fire the plugin's watcher again.
            foreach (var kv in ReadFile())
                _entries.FirstOrDefault(e => (e.Section, e.Key) == kv.Key)?.SetText(kv.Value, save: false);
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(_path)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (eq > 0) values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile _file;

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            BoxedValue = defaultValue;
        }

        internal string Section { get; }
        internal string Key { get; }
        internal object DefaultValue { get; }
        internal ConfigDescription Description { get; }
        internal object BoxedValue { get; private set; }

        internal static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void SetValue(object value, bool save)
        {
            value = Description.AcceptableValues?.Clamp(value) ?? value;
            if (Equals(value, BoxedValue)) return;
            BoxedValue = value;
            if (save && _file.SaveOnConfigSet) _file.Save();
        }

        // A value that can't be parsed leaves the entry as it is.
        internal void SetText(string text, bool save)
        {
            object value;
            try
            {
                value = Convert.ChangeType(text, DefaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                // A parse failure is silent here; BepInEx logs a warning before ignoring the
                // value.
                return;
            }
            SetValue(value, save);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
        }

        public T Value
        {
            get => (T)BoxedValue;
            set => SetValue(value, save: true);
        }
    }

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
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }

        internal override string Describe() =>
            $"From {ConfigEntryBase.ToText(_min)} to {ConfigEntryBase.ToText(_max)}";
    }
}
