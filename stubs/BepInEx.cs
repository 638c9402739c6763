// Stand-in for BepInEx, the plug-in loader, which no registry serves. It holds only what the
// plug-in calls and what the example host needs to load it: the plug-in attribute, the base
// class with its config file and log, a .cfg file that is really read and written, and the
// converter between values and their text in that file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    /// <summary>Where the loader keeps its files. The host sets the config folder.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }
        public Logging.ManualLogSource Logger { get; }

        /// <summary>The config file is named after the plug-in's GUID, the log after its name.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
            Logger = new Logging.ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to standard output with its level and source.</summary>
    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            // Every level, Debug included, goes straight to standard output here. In BepInEx,
            // messages go to the log listeners, whose settings decide what is shown.
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Throws FormatException on a text that is no value of the type.</summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            value = (value ?? "").Trim();
            if (valueType.IsEnum)
            {
                object parsed;
                if (value.Length == 0 || char.IsDigit(value[0]) || value[0] == '-'
                    || !Enum.TryParse(valueType, value, true, out parsed) || !Enum.IsDefined(valueType, parsed))
                    throw new FormatException("'" + value + "' is not one of " + string.Join(", ", Enum.GetNames(valueType)) + ".");
                return parsed;
            }
            if (valueType == typeof(bool)) return bool.Parse(value);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        protected readonly ConfigFile File;

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, string description)
        {
            File = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? "";
        }

        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        /// <summary>Setting a new value saves the file.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                // Sets and saves the file on every real change but raises no SettingChanged event
                // and applies no acceptable-value clamp, unlike BepInEx.
                if (Equals(_value, value)) return;
                _value = value;
                File.Save();
            }
        }

        public override object BoxedValue { get { return _value; } set { Value = (T)value; } }
    }

    /// <summary>A .cfg file: [Section] headers, "Key = value" lines, '#' comments.</summary>
    public sealed class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file, kept until an entry is bound to them.
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (System.IO.File.Exists(configPath)) Load();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here; BepInEx returns the
            // entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            string text;
            if (_read.TryGetValue(section + "\n" + key, out text))
            {
                try { entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, typeof(T)); }
                catch (Exception) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Load()
        {
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) _read[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Values read from the file that no entry is bound to are left out of the text and so
        /// lost. BepInEx writes such orphaned entries back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n## Plugin GUID: " + _owner.GUID + "\n");
            var sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries)
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            sections.Sort(StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append("\n[" + section + "]\n");
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Section != section) continue;
                    text.Append("\n## " + entry.Description + "\n# Setting type: " + entry.SettingType.Name + "\n# Default value: "
                        + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType) + "\n");
                    if (entry.SettingType.IsEnum)
                        text.Append("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)) + "\n");
                    text.Append(entry.Key + " = " + TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType) + "\n");
                }
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
