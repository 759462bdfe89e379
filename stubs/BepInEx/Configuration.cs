// Stand-in for the mod loader's configuration API: a config file of typed entries bound by section
// and key, kept in a real text file ("[section]", "## description", "key = value"), with change
// events and reload from disk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Section and key are taken as given here; BepInEx throws ArgumentException for a section or
    /// key containing characters such as '=', '[', ']' or a line break.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The acceptable-values argument is dropped and no AcceptableValues property exists, so
        /// bound values are never clamped or checked. In BepInEx, the entry's value setter clamps
        /// through it.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        public string GetSerializedValue() => ConfigConverter.ToText(BoxedValue, SettingType);

        /// <summary>Sets the value from its text form; throws FormatException for text that does not convert.</summary>
        public void SetSerializedValue(string text) => BoxedValue = ConfigConverter.FromText(text, SettingType);

        protected void OnSettingChanged()
        {
            if (ConfigFile.SaveOnConfigSet)
            {
                ConfigFile.Save();
            }
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values in the file whose entry is not bound (yet); Bind reads them in, Save keeps them.
        private readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Whether setting an entry's value writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"[{section}] {key} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
            }
            if (!ConfigConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T).Name} is not supported by the config system.");
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (unbound.Remove(definition, out string text))
            {
                Apply(entry, text);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public bool TryGetEntry(string section, string key, out ConfigEntryBase entry) =>
            entries.TryGetValue(new ConfigDefinition(section, key), out entry);

        /// <summary>
        /// Re-reads the file: each bound entry takes the file's value, or its default where the file
        /// lacks it, raising SettingChanged where it changed.
        /// </summary>
        public void Reload()
        {
            bool saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                unbound.Clear();
                var inFile = new HashSet<ConfigDefinition>();
                foreach ((ConfigDefinition definition, string text) in Read(ConfigFilePath))
                {
                    inFile.Add(definition);
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        Apply(entry, text);
                    }
                    else
                    {
                        unbound[definition] = text;
                    }
                }
                foreach (ConfigEntryBase entry in entries.Values.Where(e => !inFile.Contains(e.Definition)))
                {
                    entry.BoxedValue = entry.DefaultValue;
                }
            }
            finally
            {
                SaveOnConfigSet = saveOnSet;
            }
        }

        /// <summary>Writes every entry (and every unbound value read from the file) to the file.</summary>
        public void Save()
        {
            // Only the description lines are written for an entry. BepInEx also writes a file
            // header and each setting's type and default value as comment lines.
            var lines = entries.Values.Select(e => (e.Definition, e.Description.Description, Text: e.GetSerializedValue()))
                .Concat(unbound.Select(u => (Definition: u.Key, Description: "", Text: u.Value)));
            var sb = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach ((ConfigDefinition definition, string description, string text) in section)
                {
                    foreach (string line in description.Split('\n').Where(l => l.Length > 0))
                    {
                        sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    }
                    sb.Append(definition.Key).Append(" = ").Append(text).Append("\n\n");
                }
            }
            string directory = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Sets the entry from the file's text unless the text says what it already holds.
        private static void Apply(ConfigEntryBase entry, string text)
        {
            try
            {
                object value = ConfigConverter.FromText(text, entry.SettingType);
                if (ConfigConverter.ToText(value, entry.SettingType) != entry.GetSerializedValue())
                {
                    entry.BoxedValue = value;
                }
            }
            catch (FormatException)
            {
                Log.LogWarning($"Config value '{text}' of [{entry.Definition.Section}] {entry.Definition.Key} is not a valid {entry.SettingType.Name}; keeping {entry.GetSerializedValue()}.");
            }
        }

        private static IEnumerable<(ConfigDefinition, string)> Read(string path)
        {
            if (!File.Exists(path))
            {
                yield break;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(path))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                {
                    continue;
                }
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                // Only the one space written after '=' is dropped, so a value's own leading spaces survive.
                string value = line.Substring(equals + 1);
                if (value.StartsWith(" "))
                {
                    value = value.Substring(1);
                }
                yield return (new ConfigDefinition(section, line.Substring(0, equals).Trim()), value);
            }
        }
    }

    /// <summary>Text forms of the supported setting types (invariant culture; Color as hex RRGGBBAA).</summary>
    internal static class ConfigConverter
    {
        /// <summary>
        /// Only these five types can be bound here. BepInEx's converter also handles enums, other
        /// number types and more of the engine's structs, so Bind throws here for types the real
        /// loader accepts.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type == typeof(Color);

        public static string ToText(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(string)) return (string)value ?? "";
            if (type == typeof(Color))
            {
                var c = (Color)value;
                return $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}{Byte(c.a):X2}";
            }
            throw new ArgumentException($"Type {type.Name} is not supported by the config system.");
        }

        public static object FromText(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type == typeof(int)) return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return text;
            if (type == typeof(Color))
            {
                string hex = text.Trim().TrimStart('#');
                if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint bits))
                {
                    throw new FormatException($"'{text}' is not a colour in the form RRGGBBAA.");
                }
                if (hex.Length == 6)
                {
                    bits = (bits << 8) | 0xFF;
                }
                return new Color((bits >> 24) / 255f, ((bits >> 16) & 0xFF) / 255f, ((bits >> 8) & 0xFF) / 255f, (bits & 0xFF) / 255f);
            }
            throw new ArgumentException($"Type {type.Name} is not supported by the config system.");
        }

        private static int Byte(float channel) => (int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);
    }
}
