// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry, ConfigDescription,
// AcceptableValueBase): the mod loader can't be had here. Entries are bound and kept in memory;
// no .cfg file is read or written.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ICollection<ConfigDefinition> Keys => m_entries.Keys;

        public ConfigEntryBase this[string section, string key] => m_entries[new ConfigDefinition(section, key)];

        /// <summary>Binding the same section and key again gives the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription ?? new ConfigDescription(""));
            m_entries[definition] = entry;
            return entry;
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken unchecked here; BepInEx's ConfigDefinition throws on a null
        /// value, on whitespace at either end and on characters a .cfg line can't hold.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }

        public object DefaultValue { get; }

        public ConfigDescription Description { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, defaultValue, description)
        {
            m_value = defaultValue;
        }

        /// <summary>A value outside the entry's acceptable values is not taken.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                // An unacceptable value is dropped and no SettingChanged event is raised here;
                // BepInEx instead clamps the value through AcceptableValues and raises
                // SettingChanged when the value changes.
                if (Description.AcceptableValues == null || Description.AcceptableValues.IsValid(value))
                {
                    m_value = value;
                }
            }
        }
    }
}
