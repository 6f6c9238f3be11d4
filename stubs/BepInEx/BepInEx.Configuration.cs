// Stand-in for BepInEx.Configuration: settings bound to a BepInEx-style .cfg text file.
using System.Globalization;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are stored unchecked here. BepInEx's ConfigDefinition throws on null and
        /// on characters such as '=', '[' or ']' and on surrounding whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// Null becomes empty text here, while BepInEx throws ArgumentNullException. This stub also
        /// has no acceptable values or tags.
        /// </summary>
        public ConfigDescription(string description) { Description = description ?? ""; }
        public static ConfigDescription Empty { get; } = new("");
    }

    /// <summary>A settings file: [Section] headers, "## description" comments and "Key = value" lines.</summary>
    public partial class ConfigFile
    {
        private readonly object m_lock = new();
        private readonly BepInPlugin m_owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) foreach (var kv in ReadFile()) m_orphans[kv.Key] = kv.Value;
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Makes the entry (or returns the bound one); the value in the file, as it is now, wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (m_lock)
            {
                if (m_entries.TryGetValue(configDefinition, out var bound)) return (ConfigEntry<T>)bound;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription ?? ConfigDescription.Empty);
                m_entries[configDefinition] = entry;
                // The file is read again on every Bind, so values written to it after construction
                // still reach entries bound later. BepInEx binds only from what the constructor or
                // Reload read.
                if (File.Exists(ConfigFilePath)) foreach (var kv in ReadFile()) if (!m_entries.ContainsKey(kv.Key) || kv.Key.Equals(configDefinition)) m_orphans[kv.Key] = kv.Value;
                if (m_orphans.Remove(configDefinition, out var text)) entry.SetSerializedValue(text);
                // Saves after every Bind. BepInEx saves only while SaveOnConfigSet is true, and
                // this stub has no such switch.
                Save();
                return entry;
            }
        }

        private Dictionary<ConfigDefinition, string> ReadFile()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var kv = line.Split('=', 2);
                if (kv.Length == 2) values[new ConfigDefinition(section, kv[0].Trim())] = kv[1].Trim();
            }
            return values;
        }

        public void Save()
        {
            lock (m_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
                var sb = new StringBuilder();
                if (m_owner != null)
                {
                    sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                    sb.AppendLine($"## Plugin GUID: {m_owner.GUID}");
                    sb.AppendLine();
                }
                var all = m_entries.Select(e => (Def: e.Key, Entry: e.Value, Text: e.Value.GetSerializedValue()))
                    .Concat(m_orphans.Select(o => (Def: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
                foreach (var section in all.GroupBy(x => x.Def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"[{section.Key}]");
                    foreach (var (def, entry, text) in section)
                    {
                        sb.AppendLine();
                        entry?.WriteDescription(sb);
                        sb.AppendLine($"{def.Key} = {text}");
                    }
                    sb.AppendLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => Save();
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Parses the text into the value; text that does not parse is reported and ignored, as BepInEx does.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logger.Write(LogLevel.Warning, "BepInEx", $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description)) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) { m_value = defaultValue; }

        public T Value
        {
            get => m_value;
            set
            {
                // There is no clamping and no SettingChanged event here. BepInEx first passes the
                // value through the description's AcceptableValues and raises SettingChanged on
                // the entry and the file.
                if (Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Text form of setting values as BepInEx writes them (invariant culture, lower-case bools, enum names).</summary>
    public static partial class TomlTypeConverter
    {
        public static bool CanConvert(Type t) => t.IsEnum || t == typeof(string) || t == typeof(bool) || t == typeof(float) || t == typeof(double)
            || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong) || t == typeof(short) || t == typeof(ushort) || t == typeof(byte) || t == typeof(sbyte);

        public static string ConvertToString(object value, Type t)
        {
            if (t == typeof(string)) return Escape((string)value ?? "");
            if (t == typeof(bool)) return value.ToString()!.ToLowerInvariant();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type t)
        {
            if (t == typeof(string)) return Unescape(value);
            if (t.IsEnum) return Enum.Parse(t, value, true);
            if (t == typeof(bool)) return bool.Parse(value);
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) => s.Replace("\\", @"\\").Replace("\"", "\\\"").Replace("\t", @"\t").Replace("\r", @"\r").Replace("\n", @"\n");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c switch { 't' => '\t', 'r' => '\r', 'n' => '\n', _ => c });
            }
            return sb.ToString();
        }
    }
}
