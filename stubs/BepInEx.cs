// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), which loads the plug-in in
// the game: the plug-in base class and attributes, the config file and the log that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx's attribute keeps it as a parsed version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The GUID and flags are ignored, so nothing is checked; BepInEx refuses to load a plug-in
        /// whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The log is named after the plug-in; its config lives at BepInEx/config/GUID.cfg under the working folder.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>
        /// saveOnInit is ignored; BepInEx writes the file at construction when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit) { ConfigFilePath = configPath; }
        public string ConfigFilePath { get; }

        // An entry holds the file's value where the file has one, else the default; the file is written.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase bound = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            if (Read().TryGetValue((section, key), out string text)) entry.Parse(text);
            Save();
            return entry;
        }

        // Reads the file again into every bound entry.
        public void Reload()
        {
            Dictionary<(string, string), string> values = Read();
            foreach (ConfigEntryBase e in entries)
                if (values.TryGetValue((e.Section, e.Key), out string text)) e.Parse(text);
        }

        Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        // BepInEx's layout; values of settings not bound (yet) are kept.
        public void Save()
        {
            Dictionary<(string, string), string> values = Read();
            foreach (ConfigEntryBase e in entries) values[(e.Section, e.Key)] = e.Serialized;
            var text = new StringBuilder();
            foreach (var section in values.GroupBy(v => v.Key.Item1).OrderBy(g => g.Key))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var v in section)
                {
                    ConfigEntryBase e = entries.FirstOrDefault(x => x.Section == v.Key.Item1 && x.Key == v.Key.Item2);
                    if (e != null) text.AppendLine("## " + e.Description);
                    text.AppendLine(v.Key.Item2 + " = " + v.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string Serialized { get; }
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        {
            this.file = file; Section = section; Key = key; this.value = value; Description = description;
        }
        // Setting a value saves the file, as BepInEx does by default.
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal override string Serialized => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        internal override void Parse(string text) => value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// These only write to the console; BepInEx's log source passes messages to its registered
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   : {SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {SourceName}] {data}");
    }
}
