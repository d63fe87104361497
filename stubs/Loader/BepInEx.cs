// Stand-in for the BepInEx plug-in loader: BaseUnityPlugin, BepInPlugin, configuration files and paths.
// A plug-in's Config is the file <Paths.ConfigPath>/<GUID>.cfg, read when first used and written whenever an
// entry is bound or set; its Logger prints to the console.
// Stand-in only: Paths.SetRoot(string) sets the game's folder (GameRootPath, the current directory until it
// is set), which holds BepInEx/ and BepInEx/config/; PluginLoader.Load(Assembly) does the loader's part:
// it adds every [BepInPlugin] class of the assembly to one GameObject kept across scenes (their Awake runs).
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is kept here as the string given; in BepInEx the attribute parses it into a
        /// System.Version.
        /// </summary>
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

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private ConfigFile m_config;
        private ManualLogSource m_logger;

        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");

        public ConfigFile Config => m_config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"));
        protected ManualLogSource Logger => m_logger ??= new ManualLogSource(Metadata.Name);
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetRoot(string gameRootPath) => GameRootPath = Path.GetFullPath(gameRootPath);
    }

    public static class PluginLoader
    {
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract
                && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            var manager = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return types.Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Only Info, Warning and Error exist in this stub and they print straight to the console;
        /// a BepInEx ManualLogSource hands its messages to the registered log listeners.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal ConfigDefinition Definition { get; }
        internal object DefaultValue { get; }
        internal ConfigDescription Description { get; }
        internal abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description) => m_value = Clamp(defaultValue);

        internal override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        public T Value
        {
            get => m_value;
            // A changed value is clamped and saves the whole file, as in BepInEx, but this stub
            // raises no SettingChanged event.
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(m_value, clamped)) return;
                m_value = clamped;
                ConfigFile.Save();
            }
        }

        internal void Load(string text) => m_value = Clamp((T)ConfigFile.Parse(text, typeof(T)));
        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new();
        // Values read from the file whose entries are not bound (yet); they are written back as they were.
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new();

        internal ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    m_orphans[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => m_entries.Keys;
        public ConfigEntryBase this[string section, string key] => m_entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase bound))
                return bound as ConfigEntry<T> ?? throw new ArgumentException($"[{section}] {key} is bound as {bound.SettingType}, not {typeof(T)}.");
            ConfigEntry<T> entry = new(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (m_orphans.Remove(definition, out string text))
            {
                try { entry.Load(text); }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
                {
                    System.Console.WriteLine($"[Warning:    Config] [{section}] {key} = {text} is not a {typeof(T).Name}; the default is used.");
                }
            }
            m_entries[definition] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// The file is rebuilt from the bound entries and the kept orphans; unlike BepInEx, this
        /// stub writes no header naming the plug-in and its GUID.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new();
            var sections = m_entries.Keys.Concat(m_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var entry in m_entries.Values.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in entry.Description.Description.Split('\n')) if (line.Trim().Length > 0) text.Append("## ").Append(line.Trim()).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Format(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(Format(entry.BoxedValue)).Append("\n\n");
                }
                foreach (var orphan in m_orphans.Where(o => o.Key.Section == section))
                    text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Format(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static object Parse(string text, Type type) =>
            type == typeof(string) ? text
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
