// Stand-in for BepInEx's settings file. BepInEx cannot be had here; this is written from the calls
// in this repository. The file is read when it is made and written again whenever a setting is
// bound or set: each setting under its [section], with its description and default.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps settings as text under section and key, reading the file once when made and rewriting
    /// it from the bound entries on every Bind and every Value set; binding an already bound
    /// section and key with the same type returns that entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly string configFilePath;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            configFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string line in File.ReadAllLines(configPath).Select(line => line.Trim()))
            {
                int separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && separator > 0)
                {
                    fileValues[section + "\n" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Returns the entry already bound under that section and key; else a new one, whose value
        /// is the file's when the file's text reads as T, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(bound => bound.Section == section && bound.Key == key);
            if (entry != null)
            {
                return entry;
            }

            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            string text;
            T value = fileValues.TryGetValue(section + "\n" + key, out text) && converter.IsValid(text)
                ? (T)converter.ConvertFromInvariantString(text)
                : defaultValue;
            entry = new ConfigEntry<T>(this, section, key, defaultValue, value, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so a key read from the file but never bound is lost on
        /// save, whereas BepInEx keeps such orphaned entries.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add(string.Empty);
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("## " + entry.Description);
                    lines.Add("# Default value: " + entry.DefaultText);
                    lines.Add(entry.Key + " = " + entry.ValueText);
                    lines.Add(string.Empty);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(configFilePath));
            File.WriteAllLines(configFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }

        internal string Key { get; }

        internal string Description { get; }

        internal abstract string DefaultText { get; }

        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile configFile;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, T value, string description)
            : base(section, key, description)
        {
            this.configFile = configFile;
            this.defaultValue = defaultValue;
            this.value = value;
        }

        /// <summary>
        /// Setting the value saves the file.
        /// </summary>
        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                configFile.Save();
            }
        }

        internal override string DefaultText
        {
            get { return TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(defaultValue); }
        }

        internal override string ValueText
        {
            get { return TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value); }
        }
    }
}
