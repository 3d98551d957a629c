// Replacement for the BepInEx loader's plug-in API (BaseUnityPlugin, BepInPlugin, Paths, ConfigFile,
// ConfigEntry, ManualLogSource): a file-backed config in BepInEx's .cfg layout and log lines on
// standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// BepInEx's Paths.ConfigPath has no public setter and is filled by the loader; in this stub,
    /// the host assigns it before any plug-in is constructed.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder that holds each plug-in's GUID.cfg; set by the host.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Writes straight to standard output, whereas BepInEx's ManualLogSource raises LogEvent
        /// for its registered listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        /// <summary>Setting a value writes the whole file.</summary>
        public T Value { get { return value; } set { this.value = value; file.Save(); } }
        internal override string Text { get { return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture); } }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Reads the `Key = value` lines of each `[Section]` of an existing file.</summary>
        public ConfigFile(string path)
        {
            this.path = path; string section = "";
            if (File.Exists(path)) foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Trim(); int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        /// <summary>The entry holds the file's value where the file has a readable one, else the default; the file is then written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue; string text;
            if (stored.TryGetValue(section + "." + key, out text)) {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (Exception e) when (e is FormatException || e is OverflowException) { }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            entries.Add(entry); Save();
            return entry;
        }
        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section)) {
                text.Append("[").Append(section.Key).Append("]\n");
                // Only the description line comes before each key in this stub, whereas BepInEx's
                // own file adds a plug-in header and setting-type and default-value comment lines.
                foreach (var entry in section) text.Append("\n## ").Append(entry.Description).Append('\n').Append(entry.Key).Append(" = ").Append(entry.Text).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
