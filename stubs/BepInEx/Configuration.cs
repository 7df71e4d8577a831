// Stand-in for BepInEx's configuration (ConfigFile and its entries, read from and saved to a .cfg file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin ownerMetadata;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, kept so that saving does not drop settings not bound (yet).
        private readonly List<(string Section, string Key, string Value)> fileValues = new List<(string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            this.ownerMetadata = ownerMetadata;
            Read();
            if (saveOnInit && !File.Exists(configPath)) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            string text = fileValues.FirstOrDefault(v => v.Section == section && v.Key == key).Value;
            T value = text != null && TryParse(text, out T parsed) ? parsed : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            if (ownerMetadata != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                sb.AppendLine($"## Plugin GUID: {ownerMetadata.GUID}");
                sb.AppendLine();
            }
            var unbound = fileValues.Where(v => !entries.Any(e => e.Section == v.Section && e.Key == v.Key)).ToList();
            foreach (string section in entries.Select(e => e.Section).Concat(unbound.Select(v => v.Section)).Distinct())
            {
                sb.AppendLine($"[{section}]");
                foreach (ConfigEntryBase e in entries.Where(e => e.Section == section))
                {
                    sb.AppendLine();
                    if (!string.IsNullOrEmpty(e.Description))
                        sb.AppendLine("## " + e.Description.Replace("\r", "").Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + Format(e.BoxedDefault));
                    sb.AppendLine($"{e.Key} = {Format(e.BoxedValue)}");
                }
                foreach (var v in unbound.Where(v => v.Section == section))
                    sb.AppendLine().AppendLine($"{v.Key} = {v.Value}");
                sb.AppendLine();
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Read()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && section != null)
                {
                    string key = line.Substring(0, eq).Trim();
                    // A repeated key keeps its first value here, while in BepInEx's reader a later
                    // line overrides it.
                    if (!fileValues.Any(v => v.Section == section && v.Key == key))
                        fileValues.Add((section, key, line.Substring(eq + 1).Trim()));
                }
            }
        }

        /// <summary>
        /// Only string, bool, int and float are read, so any other type, enums included, keeps its
        /// default, while BepInEx also converts enums and more types.
        /// </summary>
        private static bool TryParse<T>(string text, out T value)
        {
            object result = null;
            Type type = typeof(T);
            if (type == typeof(string)) result = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) result = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) result = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) result = f;
            value = result is T t ? t : default;
            return result != null;
        }

        private static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract Type SettingType { get; }
        internal abstract object BoxedDefault { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, string description, T defaultValue, T value)
            : base(configFile, section, key, description)
        {
            DefaultValue = defaultValue;
            this.value = value;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => value;
            // Every set saves, with no SettingChanged event or acceptable-value clamp, both of
            // which BepInEx's entries have.
            set { this.value = value; ConfigFile.Save(); }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override Type SettingType => typeof(T);
        internal override object BoxedDefault => DefaultValue;
    }
}
