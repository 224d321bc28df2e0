// Stand-in for the BepInEx mod loader's config files (BepInEx.Configuration): sections of
// "Key = value" lines, each bound entry written with its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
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
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Accepts a minimum above the maximum, unlike BepInEx, which throws ArgumentException
        /// unless minValue is below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }
        public object DefaultValue { get; protected set; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Definition = definition;
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
            value = Clamped(defaultValue);
        }

        /// <summary>Setting it clamps the value to its acceptable range and saves the file.</summary>
        public T Value
        {
            get => value;
            // Saves on every set, even of an equal value, and raises no SettingChanged, unlike
            // BepInEx, which returns early on an equal value, raises SettingChanged and saves only
            // while SaveOnConfigSet is on.
            set
            {
                this.value = Clamped(value);
                file.Save();
            }
        }

        public override object BoxedValue => Value;
        internal override Type SettingType => typeof(T);

        internal T Clamped(T v) => Description.AcceptableValues is null ? v : (T)Description.AcceptableValues.Clamp(v);
        /// <summary>
        /// Parses with Convert.ChangeType, so only IConvertible types such as numbers, bools and
        /// strings read back; BepInEx's TomlTypeConverter also reads enums and Unity colours and
        /// vectors.
        /// </summary>
        internal void Load(string saved) => value = Clamped((T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture));
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Reads the file, if there is one.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Entries read from the file that no Bind has taken.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        private void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value saved in the file is taken over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                try { entry.Load(saved); }
                catch (FormatException) { }
                OrphanedEntries.Remove(definition);
            }
            Save();
            return entry;
        }

        /// <summary>Writes the bound entries, each with its description, and the orphans left.</summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (string section in entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase e in entries.Values.Where(e => e.Definition.Section == section))
                {
                    text.AppendLine($"## {e.Description.Description}");
                    text.AppendLine($"# Setting type: {e.SettingType.Name}");
                    text.AppendLine($"# Default value: {Write(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{e.Definition.Key} = {Write(e.BoxedValue)}").AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
