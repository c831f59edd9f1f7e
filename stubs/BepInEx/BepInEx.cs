// Stand-in for BepInEx 5 (the plug-in loader ULTRAKILL mods run under): plug-in attributes, the plug-in base class,
// its log (printed to standard output) and its config file at BepInEx/config/<GUID>.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host hook: loads plug-in types onto the manager object that outlives every level, as BepInEx does, each
        // after the plug-ins it depends on.
        public static void Load(params Type[] pluginTypes)
        {
            var manager = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var pending = pluginTypes.ToList();
            while (pending.Count > 0)
            {
                // A dependency GUID not among the types passed in counts as met, so a plug-in
                // loads without its hard dependencies, which BepInEx instead skips with an error;
                // when no type is ready, the first pending one loads.
                Type next = pending.FirstOrDefault(t => Attribute.GetCustomAttributes(t, typeof(BepInDependency)).Cast<BepInDependency>()
                    .All(d => !pending.Any(p => Meta(p).GUID == d.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                var info = new PluginInfo { Metadata = Meta(next) };
                PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
        }

        static BepInPlugin Meta(Type t) => (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to standard output; BepInEx instead passes each message to its
        /// registered log listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase { }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; Description = description;
        }
        protected void OnSettingChanged() { ConfigFile.Save(); SettingChanged?.Invoke(this, EventArgs.Empty); }

        internal string Text
        {
            get => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue is bool b ? (b ? "true" : "false") : BoxedValue?.ToString() ?? "";
        }
        internal abstract void SetText(string text);

        // A setting's value from its text in the file (or as typed on a settings page).
        internal static T Parse<T>(string text)
            => typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) { value = defaultValue; }
        public T Value
        {
            get => value;
            // Values are stored without checking the description's AcceptableValues; BepInEx
            // clamps a value into an AcceptableValueRange and replaces one missing from an
            // AcceptableValueList with that list's first value.
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                OnSettingChanged();
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        internal override void SetText(string text) => value = Parse<T>(text);
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path; this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntryBase this[string section, string key]
            => entries.First(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a section and key again adds a second entry, and the indexer returns the first;
        /// BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (saved.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.SetText(text); } catch (Exception) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only bound entries, each with just its description; BepInEx also writes back
        /// lines read from the file that nothing has bound yet, plus setting-type and default-value
        /// comments.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var w = new StreamWriter(ConfigFilePath))
            {
                w.WriteLine("## Settings file was created by plugin " + owner?.Name + " v" + owner?.Version);
                w.WriteLine("## Plugin GUID: " + owner?.GUID);
                foreach (var group in entries.GroupBy(e => e.Definition.Section))
                {
                    w.WriteLine();
                    w.WriteLine("[" + group.Key + "]");
                    foreach (var e in group)
                    {
                        w.WriteLine();
                        w.WriteLine("## " + e.Description.Description);
                        w.WriteLine(e.Definition.Key + " = " + e.Text);
                    }
                }
            }
        }
    }
}
