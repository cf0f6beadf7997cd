// Stand-in for the mod loader's settings (BepInEx.Configuration): a config file of "[Section]" and
// "Key = value" lines. Values read from the file wait as orphaned entries until a Bind claims them;
// Save writes the bound entries and the orphans. The file saves when an entry is bound and when a
// value is set. Strings, bools, ints, floats (invariant culture) and enums round-trip.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws here when minValue is not lower than maxValue; this stub accepts any
        /// pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    /// <summary>A value outside the list becomes the list's first value.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// BepInEx rejects a null or empty list here. This stub accepts it, and Clamp would then
        /// fail when it indexes [0].
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => value is T t && AcceptableValues.Contains(t) ? value : AcceptableValues[0];
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            object v = BoxedValue;
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Parses the text as the setting's type; text that doesn't parse throws.</summary>
        public void SetSerializedValue(string value)
        {
            string s = value.Trim();
            if (SettingType == typeof(string)) BoxedValue = value;
            else if (SettingType.IsEnum) BoxedValue = Enum.Parse(SettingType, s, true);
            else BoxedValue = Convert.ChangeType(s, SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigFile
    {
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntryBase this[string section, string key] => Entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Returns the entry already bound under that definition, or binds a new one,
        /// taking its value from an orphan of the same definition.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (Entries.TryGetValue(configDefinition, out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = e;
            if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
            {
                OrphanedEntries.Remove(configDefinition);
                try { e.SetSerializedValue(saved); } catch (Exception) { }
            }
            if (SaveOnConfigSet) Save();
            return e;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Writes every bound entry, with its description, and every orphan, by section.</summary>
        public void Save()
        {
            var rows = Entries.Values.Select(e => (def: e.Definition, desc: e.Description.Description, value: e.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (def: o.Key, desc: (string)null, value: o.Value)));
            var sb = new StringBuilder();
            foreach (var sec in rows.GroupBy(r => r.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(sec.Key).Append("]\n\n");
                foreach (var r in sec)
                {
                    if (!string.IsNullOrEmpty(r.desc))
                        foreach (string d in r.desc.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                    sb.Append(r.def.Key).Append(" = ").Append(r.value).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
