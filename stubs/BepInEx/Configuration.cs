// Stand-in for BepInEx's configuration: a ConfigFile that writes and reads a real .cfg file
// (sections, "## description", "# Default value:", "key = value"), its entries, descriptions,
// acceptable values and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;

        public string Key { get; } = key;

        public override bool Equals(object obj) => obj is ConfigDefinition other && other.Section == Section && other.Key == Key;

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description ?? "";

        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;

        public object[] Tags { get; } = tags ?? Array.Empty<object>();
    }

    public abstract class AcceptableValueBase(Type valueType)
    {
        public Type ValueType { get; } = valueType;

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception ex)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {ex.Message}; Value: {value}");
            }
        }

        internal void WriteDescription(StringBuilder writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                writer.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            }

            writer.AppendLine("# Setting type: " + SettingType.Name);
            writer.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                // Flags enums get no extra line about combining values here, which BepInEx adds.
                writer.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_typedValue = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_typedValue;
            set
            {
                if (Description.AcceptableValues != null)
                {
                    value = (T)Description.AcceptableValues.Clamp(value);
                }

                if (Equals(m_typedValue, value))
                {
                    return;
                }

                m_typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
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

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            ConfigEntry<T> entry = new(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            m_entries[definition] = entry;
            if (m_orphans.Remove(definition, out string serialized))
            {
                entry.SetSerializedValue(serialized);
            }

            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }

                    string[] split = line.Split('=', 2);
                    if (split.Length != 2)
                    {
                        continue;
                    }

                    ConfigDefinition definition = new(section, split[0].Trim());
                    if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(split[1].Trim());
                    }
                    else
                    {
                        m_orphans[definition] = split[1].Trim();
                    }
                }
            }
            finally
            {
                SaveOnConfigSet = save;
            }

        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            StringBuilder writer = new();
            if (m_owner != null)
            {
                writer.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                writer.AppendLine($"## Plugin GUID: {m_owner.GUID}");
                writer.AppendLine();
            }

            var all = m_entries.Select(e => (e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                .Concat(m_orphans.Select(o => (o.Key, Entry: (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.AppendLine($"[{section.Key}]");
                writer.AppendLine();
                foreach (var (definition, entry, value) in section)
                {
                    entry?.WriteDescription(writer);
                    writer.AppendLine($"{definition.Key} = {value}");
                    writer.AppendLine();
                }
            }

            File.WriteAllText(ConfigFilePath, writer.ToString());
        }

        /// <summary>
        /// Only saves: this ConfigFile has no SettingChanged or ConfigReloaded event, which
        /// BepInEx's raises on a changed entry and after Reload.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    /// <summary>
    /// With no converter for this type here, a bound shortcut is saved as the type name and reading
    /// it back only logs a warning; BepInEx writes the key names joined by " + ", main key first,
    /// and parses them back.
    /// </summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_allKeys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray();
        }

        public KeyCode MainKey => m_allKeys is { Length: > 0 } ? m_allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => m_allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            // Any type is accepted: one with no converter falls back to ToString, and on reading
            // to Convert.ChangeType, where BepInEx throws for a type it has no converter for.
            // Strings escape only backslash and newline; BepInEx also escapes tabs, quotes and
            // other control characters.
            return value switch
            {
                null => "",
                float f => f.ToString(CultureInfo.InvariantCulture),
                double d => d.ToString(CultureInfo.InvariantCulture),
                bool b => b ? "true" : "false",
                string s => s.Replace("\\", "\\\\").Replace("\n", "\\n"),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return value.Replace("\\n", "\n").Replace("\\\\", "\\");
            }

            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }

            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
