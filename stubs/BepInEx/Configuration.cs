// Stand-in for BepInEx.Configuration: entries bound, loaded from and saved to a plain INI .cfg file ("[Section]", "Key = value", "## description").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed partial record ConfigDefinition(string Section, string Key)
    {
        /// <summary>
        /// Unlike BepInEx, which rejects section and key names that contain characters such as '=',
        /// brackets or newlines, or that have spaces at either end, this record takes any strings.
        /// </summary>
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Unlike BepInEx, which throws when the minimum is greater than the maximum, this
        /// constructor accepts any pair without a check.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) { var v = (T)value; return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v; }
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigEntryBase.ToText(MinValue)} to {ConfigEntryBase.ToText(MaxValue)}";
    }

    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// Unlike BepInEx, which throws on an empty list, this constructor accepts one, and Clamp
        /// then lets every value through.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) || AcceptableValues.Length == 0 ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => ConfigEntryBase.ToText(x)));
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc) { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ToText(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = FromText(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected object Clamp(object v) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;

        internal static string ToText(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString()
        };
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length) { c = s[++i]; c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c; }
                sb.Append(c);
            }
            return sb.ToString();
        }
        internal static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return Unescape(s);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, typeof(T), defaultValue, desc) { _value = (T)Clamp(defaultValue); }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                value = (T)Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                // BepInEx raises the entry's event from inside the file's event, after it, with
                // the file as sender and SettingChangedEventArgs; this stub raises it first, with
                // the entry as sender and empty args.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath; _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload(); else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries.TryGetValue(key, out var e) ? e : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = e;
            if (_orphans.Remove(def, out var s)) e.SetSerializedValue(s);
            if (SaveOnConfigSet) Save();
            return e;
        }

        internal void OnSettingChanged(ConfigEntryBase e)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var val = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(val); else _orphans[def] = val;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var all = _entries.Select(kv => (kv.Key, kv.Value, Text: kv.Value.GetSerializedValue()))
                .Concat(_orphans.Select(kv => (kv.Key, Value: (ConfigEntryBase)null, Text: kv.Value)));
            foreach (var sec in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(sec.Key).Append("]\n\n");
                foreach (var (def, e, text) in sec.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                {
                    if (e != null)
                    {
                        if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).Append('\n');
                        // When no acceptable values are given for an enum setting, BepInEx writes
                        // the enum's names here as the acceptable values; this stub writes nothing
                        // for enums.
                        if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(def.Key).Append(" = ").Append(text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
