// Stand-in for BepInEx's config file: each bound setting is written under its [section] with its
// description, type, default and value, and a value the user wrote in the file is read back.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// In this stub, binding the same section and key again adds a second entry, which is then
        /// written twice; BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_fileValues.TryGetValue((section, key), out string text))
                entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// This stub writes only entries bound so far, so values read from the file but never bound
        /// are lost on save, whereas BepInEx keeps such orphaned entries.
        /// </summary>
        private void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    sb.AppendLine($"## {e.Description}")
                      .AppendLine($"# Setting type: {e.SettingType.Name}")
                      .AppendLine($"# Default value: {e.Format(e.DefaultValue)}")
                      .AppendLine($"{e.Key} = {e.Format(e.BoxedValue)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract System.Type SettingType { get; }
        public abstract object BoxedValue { get; }
        internal string Format(object value) => TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description) => Value = defaultValue;

        public T Value { get; set; }
        public override System.Type SettingType => typeof(T);
        public override object BoxedValue => Value;
    }
}
