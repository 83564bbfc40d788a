// Stand-in for BepInEx (not the real loader): BaseUnityPlugin with Config (a ConfigFile that really
// writes and reads <Paths.ConfigPath>/<plugin GUID>.cfg in a plain BepInEx-like text format) and Logger
// (a ManualLogSource writing "[Level:Source] message" to the console and to ManualLogSource.Lines), the
// plugin attributes, Paths, and BepInEx's Harmony.CreateAndPatchAll as a static extension member.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // Version stays the raw string in this stub, while BepInEx parses it into a
            // System.Version.
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency exists in this stub, while BepInEx also defines SoftDependency.
        /// </summary>
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// These paths are settable and rooted at the application folder in this stub, while
        /// BepInEx sets them from its own root folder at startup.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute, this stub uses the type name for the log source and
            // the config file name, while BepInEx throws instead.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false, meta);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// A null description becomes empty in this stub, while BepInEx throws
        /// ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        // Setting the value saves the file.
        public T Value
        {
            get { return value; }
            // This stub saves on every set, even when the value is unchanged, and raises no
            // SettingChanged event. BepInEx skips unchanged values, raises SettingChanged and
            // saves only when SaveOnConfigSet is on.
            set { this.value = value; ConfigFile.Save(); }
        }

        public override object BoxedValue
        {
            get { return value; }
            set { Value = (T)value; }
        }

        internal void Load(T loaded) { value = loaded; }
    }

    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet: kept and written back.
        readonly List<(string section, string key, string value)> unclaimed = new List<(string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) unclaimed.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
        }

        // The value in the file, when present and readable as T, wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in entries)
                if (e.Definition.Section == section && e.Definition.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
            int i = unclaimed.FindIndex(u => u.section == section && u.key == key);
            if (i >= 0)
            {
                try { entry.Load((T)Parse(unclaimed[i].value, typeof(T))); }
                catch (Exception) { }
                unclaimed.RemoveAt(i);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version)
                  .AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            var sections = new List<string>();
            foreach (var e in entries) if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (var u in unclaimed) if (!sections.Contains(u.section)) sections.Add(u.section);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]").AppendLine();
                foreach (var e in entries)
                {
                    if (e.Definition.Section != section) continue;
                    if (e.Description.Description.Length > 0)
                        foreach (string line in e.Description.Description.Split('\n')) sb.AppendLine("## " + line.TrimEnd('\r'));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name)
                      .AppendLine("# Default value: " + Format(e.DefaultValue))
                      .AppendLine(e.Definition.Key + " = " + Format(e.BoxedValue)).AppendLine();
                }
                foreach (var u in unclaimed)
                    if (u.section == section) sb.AppendLine(u.key + " = " + u.value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        static string Format(object v)
            => v is bool b ? (b ? "true" : "false") : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        static object Parse(string s, Type t)
            => t == typeof(string) ? s : t == typeof(bool) ? bool.Parse(s) : t.IsEnum ? Enum.Parse(t, s, true) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line written by any source, for a test to read.
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// This stub writes lines straight to the console and the static list, not through
        /// BepInEx's registered log listeners.
        /// </summary>
        void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace HarmonyLib
{
    public static class BepInExHarmonyExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? Guid.NewGuid().ToString());
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
