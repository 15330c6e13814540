// Stand-in for BepInEx.Configuration: a ConfigFile that reads and writes its .cfg file for real
// (sections, keys, descriptions, acceptable ranges), keeps keys found in the file but not bound
// as OrphanedEntries and writes them back, saves on each set while SaveOnConfigSet is on, and
// raises SettingChanged.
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
        /// <summary>
        /// Unlike BepInEx, whose ConfigDefinition throws on a null section or key, on whitespace at
        /// either end and on characters such as '=', '[', ']' or a newline, this stub takes any
        /// strings, so a name the real loader rejects binds here without error.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => $"{Section}.{Key}";
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be larger than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {Convert(MinValue)} to {Convert(MaxValue)}";
        private static string Convert(T v) => TomlTypeConverter.ConvertToString(v, typeof(T));
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changed) => ChangedSetting = changed;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Strings are written as they are: BepInEx escapes backslashes, quotes and newlines in
        /// string values and unescapes them on reading, while this stub does neither and also trims
        /// the text it reads back.
        /// </summary>
        public static string ConvertToString(object value, Type type) => type == typeof(bool) ? value.ToString().ToLowerInvariant()
            : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        public static object ConvertToValue(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>an unreadable value leaves the entry as it was.</summary>
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(text, SettingType); }
            catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx", $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        internal void WriteDescription(StringBuilder s)
        {
            if (Description.Description.Length > 0) s.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            s.AppendLine("# Setting type: " + SettingType.Name);
            s.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) s.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) s.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly object _lock = new();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>the keys read from the file that no Bind has claimed, kept to be written back.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx's Bind throws when TomlTypeConverter has no converter for T, but this stub
            // binds any type; such a value only fails later, when text from the file cannot go
            // through Convert.ChangeType and SetSerializedValue logs a warning instead.
            var def = new ConfigDefinition(section, key);
            lock (_lock)
            {
                if (_entries.TryGetValue(def, out var had)) return (ConfigEntry<T>)had;
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries[def] = entry;
                if (OrphanedEntries.TryGetValue(def, out var text))
                {
                    _loading = true;
                    try { entry.SetSerializedValue(text); } finally { _loading = false; }
                    OrphanedEntries.Remove(def);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>reads the file again: bound keys take its values, the others become orphans.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                // Unlike BepInEx, this stub raises no ConfigReloaded event once the file has been
                // read.
                OrphanedEntries.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line[..eq].Trim());
                    var value = line[(eq + 1)..].Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var s = new StringBuilder();
                if (OwnerMetadata != null) s.AppendLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}").AppendLine($"## Plugin GUID: {OwnerMetadata.GUID}").AppendLine();
                var all = _entries.Keys.Select(d => (d, bound: true)).Concat(OrphanedEntries.Keys.Select(d => (d, bound: false)));
                foreach (var group in all.GroupBy(e => e.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    s.AppendLine($"[{group.Key}]").AppendLine();
                    foreach (var (d, bound) in group)
                    {
                        if (bound) { _entries[d].WriteDescription(s); s.AppendLine($"{d.Key} = {_entries[d].GetSerializedValue()}"); }
                        else s.AppendLine($"{d.Key} = {OrphanedEntries[d]}");
                        s.AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, s.ToString());
            }
        }

        internal void OnSettingChanged(ConfigEntryBase changed)
        {
            if (_loading) return;
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changed));
        }
    }
}
