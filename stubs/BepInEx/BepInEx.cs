// Stand-in for the BepInEx mod loader (BepInEx.dll), which no registry serves: the plugin attribute,
// the plugin base class with its logger and config file, and the config file itself, a plain text
// file of [Section] headers and "Key = Value" lines with each description as a comment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>The setter is stand-in only: the host's part points it at a folder of its own.</summary>
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to standard output; real BepInEx hands the message to its log listeners,
        /// which write it to the console and to its log file.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        T value;

        /// <summary>Kept inside the acceptable range; the file is written only while SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (File.SaveOnConfigSet) File.Save();
            }
        }

        internal override object BoxedValue => Value;
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> inFile = new Dictionary<string, string>();   // "Section.Key" -> text
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) inFile[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Takes the value already in the file, if it reads as a T, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription };
            entries.Add(entry);
            T value = defaultValue;
            if (inFile.TryGetValue(section + "." + key, out var text))
            {
                try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
            entry.Value = value;
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new StreamWriter(path))
                foreach (var section in entries.GroupBy(e => e.Section))
                {
                    w.WriteLine("[" + section.Key + "]");
                    foreach (var e in section)
                    {
                        w.WriteLine();
                        // Writes only the description; real BepInEx also writes the setting's
                        // type, its default value and any acceptable range as comments under it.
                        w.WriteLine("## " + e.Description.Description);
                        object v = e.BoxedValue;
                        w.WriteLine(e.Key + " = " + (v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture)));
                    }
                    w.WriteLine();
                }
        }
    }
}
