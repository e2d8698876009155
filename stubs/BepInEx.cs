// Stand-in for BepInEx (not its code): the plugin base with its info, logger and config file, the plugin
// attributes, and .cfg files in BepInEx/config/ that keep a user's stored values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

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
        /// <summary>
        /// The GUID is ignored here. BepInEx uses it to order plugin loading and to skip a plugin
        /// whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    // Info, Logger and Config are ready when the plugin is created, before its Awake.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        internal static string nextLocation;
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = nextLocation ?? GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), metadata);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => StandIn.Log.Write("Info:" + source, data);
        public void LogError(object data) => StandIn.Log.Write("Error:" + source, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        internal string section, key, description;
        internal object defaultValue;
        internal abstract object BoxedValue { get; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal override object BoxedValue => value;
        internal override Type SettingType => typeof(T);
        internal ConfigEntry(T value) { this.value = value; }
    }

    // Values stored in the file when it was read are kept until their entry is bound; the file is rewritten
    // with every bound entry after each Bind and each change of a value.
    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            path = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key with another type adds a further entry
            // here, whereas BepInEx throws.
            if (entries.FirstOrDefault(e => e.section == section && e.key == key) is ConfigEntry<T> existing) return existing;
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out string text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) { }
            var entry = new ConfigEntry<T>(value) { file = this, section = section, key = key, description = description, defaultValue = defaultValue };
            entries.Add(entry);
            Save();
            return entry;
        }

        static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only bound entries are written, so a stored value whose key is not yet bound is dropped
        /// from the file by the first save. BepInEx writes such orphaned values back as well.
        /// </summary>
        internal void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            foreach (var group in entries.GroupBy(e => e.section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var e in group.OrderBy(e => e.key, StringComparer.Ordinal))
                    text.AppendLine("## " + e.description).AppendLine("# Setting type: " + e.SettingType.Name).AppendLine("# Default value: " + Text(e.defaultValue))
                        .AppendLine(e.key + " = " + Text(e.BoxedValue)).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
