// Stand-in for BepInEx, the mod loader: the plug-in attribute, the plug-in base class with its config
// file and log, the config file (read from and written to BepInEx/config/<GUID>.cfg under the working
// folder) and the log source (lines to standard output in BepInEx's format).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description) : base(section, key, description)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            // Every set saves the file here, even to an unchanged value, and raises no
            // SettingChanged event, unlike BepInEx.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string Text => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        /// <summary>
        /// saveOnInit is ignored in this stub, where BepInEx saves a new file at once when it is
        /// true; here the file is first written by the first Bind.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    _read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException)
                {
                }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Each entry gets only its description and its key line, without the setting type and
        /// default value comments that BepInEx writes.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            using StreamWriter w = new StreamWriter(_path);
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{section.Key}]");
                w.WriteLine();
                foreach (ConfigEntryBase e in section)
                {
                    w.WriteLine($"## {e.Description}");
                    w.WriteLine($"{e.Key} = {e.Text}");
                    w.WriteLine();
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to standard output, where BepInEx passes each message to its log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}
