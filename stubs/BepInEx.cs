/*
 * Stand-in for the BepInEx mod loader: a small working replacement. A plugin gets its logger and
 * its config file (<Paths.ConfigPath>/<GUID>.cfg) when it is created, as the loader gives them,
 * and ConfigFile really keeps its values in that file, read back on the next start. The loader's
 * own build of Harmony can unpatch a Harmony instance's patches with UnpatchSelf; the extension
 * below gives the same on the real Lib.Harmony.
 */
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { System.Console.WriteLine($"[Info   :{SourceName}] {data}"); }
        public void LogWarning(object data) { System.Console.WriteLine($"[Warning:{SourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public object[] Tags { get; }
        /// <summary>
        /// The acceptableValues argument is dropped here and values are never clamped, whereas
        /// BepInEx keeps it as the entry's AcceptableValues and clamps each value set to that range
        /// or list.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { Description = description; Tags = tags; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public T Value
        {
            get { return _value; }
            // Each set saves the whole file and raises no SettingChanged event. BepInEx raises
            // SettingChanged on a changed value and saves only while the file's SaveOnConfigSet is
            // on.
            set { _value = value; _file.Save(); }
        }

        internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>An ini-style file: [Section] headers, "## description" lines and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && eq > 0) _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (_stored.TryGetValue(section + "\n" + key, out string text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = configDescription };
            // Binding a section and key a second time adds another entry, written again on save,
            // whereas BepInEx returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase e in _entries.OrderBy(x => x.Section, StringComparer.Ordinal))
            {
                if (e.Section != section) sb.Append(section == null ? "" : "\n").Append('[').Append(section = e.Section).Append("]\n");
                sb.Append("## ").Append(e.Description?.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.Text).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
