/*
 * Stand-in for BepInEx, the plugin loader: the plugin attributes, BaseUnityPlugin with its Config and
 * Logger, the config file (BepInEx/config/<GUID>.cfg under the game folder) and the chainloader that
 * puts each [BepInPlugin] class of a plugin folder's DLLs on a GameObject. Only the members the
 * plugin uses, doing the plain work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The dependency GUID and flags are dropped in this stub. BepInEx keeps them, orders
        /// plugins by their hard dependencies and skips a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        /// <summary>
        /// The GUID is ignored in this stub. BepInEx skips a plugin when a plugin it names as
        /// incompatible is loaded.
        /// </summary>
        public BepInIncompatibility(string IncompatibilityGUID) { }
    }

    /// <summary>The game folder: the config files go under BepInEx/config there.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(metadata.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console in this stub. BepInEx passes each message to its log
        /// listeners, such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   : " + SourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  : " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    /// <summary>Clamps with the comparison operators, so a NaN float fails both tests and is kept as it is.</summary>
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable, IComparisonOperators<T, T, bool>
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v < MinValue ? MinValue : v > MaxValue ? MaxValue : v;
        }
        internal override string Describe() => "From " + Format(MinValue) + " to " + Format(MaxValue);
        private static string Format(T v) => Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal abstract object Boxed { get; set; }
        internal abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        public T DefaultValue { get; }
        internal ConfigEntry(ConfigFile file, T defaultValue) { this.file = file; DefaultValue = defaultValue; }
        public T Value
        {
            get => value;
            // Unlike BepInEx, this stub raises no SettingChanged event, and it saves the file even
            // when the new value equals the old one.
            set
            {
                this.value = Clamped(value);
                if (file.SaveOnConfigSet) file.Save();
            }
        }
        private T Clamped(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        internal override object Boxed { get => value; set => this.value = Clamped((T)value); }
        internal override object DefaultBoxed => DefaultValue;
    }

    /// <summary>
    /// Reads the file once when made; Bind returns the stored value when the key is in it, else the
    /// default. Save writes every bound entry under its [section] with its description.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int split = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && split > 0)
                        stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            entry.Boxed = defaultValue;
            if (stored.TryGetValue((section, key), out string text) && TryParse(text, typeof(T), out object parsed)) entry.Boxed = parsed;
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Keys that were read from the file but never bound are not written back in this stub,
        /// while BepInEx keeps them as orphaned entries. The plugin header lines that BepInEx puts
        /// at the top of the file are missing too.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in group)
                {
                    text.Append("## ").Append(entry.Description.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.DefaultBoxed.GetType().Name).Append('\n');
                    text.Append("# Default value: ").Append(Write(entry.DefaultBoxed)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        text.Append("# Acceptable value range: ").Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(Write(entry.Boxed)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only string, bool, int and float are read in this stub, so a stored value of any other
        /// type leaves the default in place. BepInEx converts many more types.
        /// </summary>
        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            return value != null;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject manager;

        /// <summary>Loads every plugin class of the DLLs in a plugin folder; an assembly already loaded by name is reused.</summary>
        public static void LoadFolder(string folder)
        {
            foreach (string path in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
            {
                AssemblyName name = AssemblyName.GetAssemblyName(path);
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
                    ?? Assembly.LoadFrom(path);
                Load(assembly, path);
            }
        }

        public static void Load(Assembly assembly, string location)
        {
            // Plugins start in the order their types are listed in the assembly. Unlike BepInEx,
            // this stub does no sorting by dependency.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                if (!manager)
                {
                    manager = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(manager);
                }
                var info = new PluginInfo { Metadata = metadata, Location = location };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }

        public static void Reset()
        {
            if (manager) UnityEngine.Object.Destroy(manager);
            PluginInfos.Clear();
        }
    }
}
