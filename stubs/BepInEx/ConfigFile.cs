// Stand-in for the BepInEx mod loader: its .cfg config file, really read and written, since BepInEx cannot run here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        internal static string Write(object value, Type type)
        {
            if (type == typeof(string))
                return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
                    char c = text[++i];
                    sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
                }
                return sb.ToString();
            }
            if (type == typeof(bool)) return bool.Parse(text);
            // Enums fail here because Convert.ChangeType cannot parse them from text, so such a
            // setting keeps its default; BepInEx's type converter reads enums by name.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal void WriteTo(StringBuilder sb)
        {
            if (Description.Description.Length > 0) sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(Write(DefaultValue, SettingType)).Append('\n');
            sb.Append(Definition.Key).Append(" = ").Append(Write(BoxedValue, SettingType)).Append("\n\n");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        // Parses a value read from the file; an unreadable one keeps the default.
        internal void Load(string text)
        {
            try { value = (T)Read(text, typeof(T)); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }

        public T Value
        {
            get => value;
            set
            {
                // This stub saves on every change and raises no SettingChanged event; BepInEx
                // raises that event and saves only while SaveOnConfigSet is on, which it is by
                // default.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file whose settings are not bound (yet); kept so they are written back.
        readonly List<(ConfigDefinition def, string value)> orphans = new List<(ConfigDefinition, string)>();
        readonly object gate = new object();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) ReadFile();
            else if (saveOnInit) Save();
        }

        void ReadFile()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                orphans.RemoveAll(o => o.def == def);
                orphans.Add((def, line.Substring(eq + 1).Trim()));
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            lock (gate)
            {
                var existing = entries.FirstOrDefault(e => e.Definition == definition);
                if (existing != null)
                    return existing as ConfigEntry<T> ?? throw new ArgumentException($"Setting {definition} is already bound with type {existing.SettingType.Name}.");
                var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
                int i = orphans.FindIndex(o => o.def == definition);
                if (i >= 0) { entry.Load(orphans[i].value); orphans.RemoveAt(i); }
                entries.Add(entry);
                Save();
                return entry;
            }
        }

        // Writes every setting: sections and keys in bind order, then unbound values read from the file.
        public void Save()
        {
            lock (gate)
            {
                var sb = new StringBuilder();
                if (owner != null)
                    sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
                // Sections come out in first-bind order in this stub; BepInEx writes them sorted
                // by name.
                var sections = entries.Select(e => e.Definition.Section).Concat(orphans.Select(o => o.def.Section)).Distinct();
                foreach (var section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    foreach (var e in entries.Where(e => e.Definition.Section == section)) e.WriteTo(sb);
                    foreach (var o in orphans.Where(o => o.def.Section == section)) sb.Append(o.def.Key).Append(" = ").Append(o.value).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }
}
