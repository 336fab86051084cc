// Stand-in for the BepInEx mod loader's plug-in API (BepInEx, BepInEx.Configuration,
// BepInEx.Logging): the plug-in attribute and base class, the settings file and the log.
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
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// Version is dropped here, while the loader's attribute keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        // BepInEx/config/<GUID>.cfg under the game's folder, the working directory.
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;

        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; protected set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            this.file = file;
            value = defaultValue;
            DefaultValue = defaultValue;
        }

        public T Value
        {
            get => value;
            // This saves on every set, even when the value is unchanged, and raises no
            // SettingChanged; the loader's entry returns early on an equal value.
            set
            {
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public bool SaveOnConfigSet { get; set; } = true;

        // Reads the "Key = value" lines under each [Section] of the file, if there is one.
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#"))
                    saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        // Gives the value saved in the file, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice gives a second, separate entry here, and Save
            // then writes both; the loader gives back the entry that is already bound.
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (saved.TryGetValue(section + "." + key, out string text))
            {
                try { entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            return entry;
        }

        // Writes every entry under its section with its description.
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (var e in section)
                    sb.Append("\n## ").Append(e.Description).Append('\n').Append(e.Key).Append(" = ")
                      .Append(Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    // Prints to the console with the source's name, as the loader's console does.
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}
