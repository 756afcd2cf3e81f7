// Stand-in for BepInEx's configuration (BepInEx can't be had here): a settings file of
// [Section] / Key = Value lines with each entry's description, type, default and allowed values
// as comments. Bind reads a stored value back, clamps it to the allowed values and saves the file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) { return value is T v && AcceptableValues.Contains(v) ? v : AcceptableValues[0]; }
        public override string ToDescriptionString() { return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.Write(v))); }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue); }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal T Default;

        public event EventHandler SettingChanged;
        public override Type SettingType { get { return typeof(T); } }
        public override object DefaultValue { get { return Default; } }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (File != null && File.SaveOnConfigSet) File.Save();
            }
        }

        internal void Load(T value) { _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (System.IO.File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Only an entry of the same type T is found here, so binding an already bound section
            // and key with another type adds a second entry, where BepInEx throws.
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription, Default = defaultValue };
            T value = defaultValue;
            if (_stored.TryGetValue(section + "\n" + key, out string raw))
            {
                try { value = (T)Read(raw, typeof(T)); } catch (Exception) { value = defaultValue; }
            }
            entry.Load(value);
            _entries.Add(entry);
            // Saves on every new bind whatever SaveOnConfigSet is, where BepInEx saves here only
            // when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public void Reload()
        {
            _stored.Clear();
            string section = string.Empty;
            foreach (string line in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                if (t.StartsWith("[") && t.EndsWith("]")) { section = t.Substring(1, t.Length - 2); continue; }
                int eq = t.IndexOf('=');
                if (eq > 0) _stored[section + "\n" + t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var text = new StringBuilder();
            // The sections start the file directly, with no header lines naming the owning plugin
            // as BepInEx writes for a plugin's file.
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) text.Append("## ").AppendLine(e.Description.Description.Replace("\n", "\n## "));
                    text.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(Write(e.DefaultValue));
                    if (e.Description?.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    text.Append(e.Key).Append(" = ").AppendLine(Write(e.BoxedValue)).AppendLine();
                }
            }
            // Values read from the file whose entries are not bound in this run are kept as they were.
            foreach (var orphan in _stored.Where(kv => !_entries.Any(e => e.Section + "\n" + e.Key == kv.Key)).GroupBy(kv => kv.Key.Split('\n')[0]))
            {
                text.Append('[').Append(orphan.Key).AppendLine("]");
                foreach (var kv in orphan) text.Append(kv.Key.Split('\n')[1]).Append(" = ").AppendLine(kv.Value);
                text.AppendLine();
            }
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static object Read(string raw, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, raw, true);
            if (type == typeof(string)) return raw;
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(raw);
        }
    }
}
