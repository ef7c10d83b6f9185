// Stand-in for BepInEx.Configuration.ConfigFile: settings bound to a real .cfg file, with sections, keys
// and descriptions; values read from the file for keys nobody bound yet are kept as orphans and written back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reading one entry through the indexer is the only dictionary access given; BepInEx's
    /// ConfigFile also acts as a dictionary of its entries, with Keys, Count, ContainsKey and
    /// Remove.
    /// </summary>
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        protected internal Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values in the file whose keys are not bound (yet).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } =
            new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return Entries[key]; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    entry.SetSerializedValue(text);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take their values from it, the rest stay as orphans.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                // No ConfigReloaded event is raised after the file is read, unlike BepInEx, which
                // raises one at the end of Reload.
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
        }

        /// <summary>Writes every bound entry, with its description, type and default, and every orphan.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    text.AppendLine("## Plugin GUID: " + _owner.GUID);
                    text.AppendLine();
                }
                var all = Entries.Select(e => new { e.Key, e.Value, Orphan = (string)null })
                    .Concat(OrphanedEntries.Select(o => new { o.Key, Value = (ConfigEntryBase)null, Orphan = o.Value }));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + group.Key + "]");
                    text.AppendLine();
                    foreach (var item in group)
                    {
                        if (item.Value != null)
                        {
                            ConfigEntryBase entry = item.Value;
                            if (!string.IsNullOrEmpty(entry.Description.Description))
                                text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                            text.AppendLine("# Setting type: " + entry.SettingType.Name);
                            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                            // For a flags enum no note on combining values is written, unlike
                            // BepInEx, which adds a line saying several values can be set at once,
                            // separated by commas.
                            if (entry.Description.AcceptableValues != null)
                                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                            else if (entry.SettingType.IsEnum)
                                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                            text.AppendLine(item.Key.Key + " = " + entry.GetSerializedValue());
                        }
                        else
                            text.AppendLine(item.Key.Key + " = " + item.Orphan);
                        text.AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (!Entries.ContainsKey(changedEntry.Definition)) return;
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        }
    }
}
