// Stand-in for BepInEx's config system: the <GUID>.cfg file, its entries and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + Toml.ToText(MinValue, typeof(T)) + " to " + Toml.ToText(MaxValue, typeof(T));
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = mainKey == KeyCode.None
                ? new[] { KeyCode.None }
                : new[] { mainKey }.Concat(modifiers.Where(k => k != mainKey && k != KeyCode.None).Distinct().OrderBy(k => (int)k)).ToArray();
        }

        public KeyCode MainKey { get { return allKeys != null ? allKeys[0] : KeyCode.None; } }
        public IEnumerable<KeyCode> Modifiers { get { return allKeys != null ? allKeys.Skip(1) : Enumerable.Empty<KeyCode>(); } }

        /// <summary>
        /// Only the main key's press and the held modifiers are tested, so the shortcut also fires
        /// while other keys are held. In BepInEx, IsDown also returns false when another
        /// modifier-type key outside the shortcut is held down.
        /// </summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode modifier in Modifiers)
            {
                if (!Input.GetKey(modifier)) return false;
            }
            return true;
        }

        public string Serialize()
        {
            return string.Join(" + ", (allKeys ?? new[] { KeyCode.None }).Select(k => k.ToString()));
        }

        /// <summary>
        /// An unknown key name makes Enum.Parse throw here, whereas BepInEx catches the failure,
        /// logs an error and returns Empty. Inside SetSerializedValue the throw is caught and
        /// logged as a warning, and the entry keeps its old value.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override int GetHashCode() { return Serialize().GetHashCode(); }
        public override string ToString() { return Serialize(); }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() { return Toml.ToText(BoxedValue, SettingType); }

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = Toml.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                ManualLogSource.Core.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        internal void WriteDescription(StringBuilder b)
        {
            if (!string.IsNullOrEmpty(Description.Description)) b.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            b.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            b.Append("# Default value: ").Append(Toml.ToText(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) b.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) b.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get { return typedValue; }
            // Every accepted change saves the whole file at once. BepInEx saves only while
            // ConfigFile.SaveOnConfigSet is true and also raises the ConfigFile's own
            // SettingChanged event, neither of which this stub has.
            set
            {
                value = (T)ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                ConfigFile.Save();
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Lines of the file that no Bind has claimed yet; kept in the file when it is saved.
        private readonly List<KeyValuePair<ConfigDefinition, string>> orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public IEnumerable<ConfigDefinition> Keys { get { return entries.Select(e => e.Definition).ToList(); } }

        /// <summary>
        /// A definition that was never bound makes First throw InvalidOperationException here,
        /// where BepInEx's dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[ConfigDefinition key] { get { return entries.First(e => e.Definition.Equals(key)); } }

        public ConfigEntryBase this[string section, string key] { get { return this[new ConfigDefinition(section, key)]; } }

        /// <summary>
        /// Any T binds here, and Toml falls back to Convert.ChangeType, while BepInEx's Bind throws
        /// ArgumentException for a type its TOML converter cannot handle. Like the Value setter,
        /// this Bind saves without a SaveOnConfigSet check.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries.Add(entry);
            int orphan = orphans.FindIndex(o => o.Key.Equals(definition));
            if (orphan >= 0)
            {
                string text = orphans[orphan].Value;
                orphans.RemoveAt(orphan);
                entry.SetSerializedValue(text);
            }
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                var definition = new ConfigDefinition(section, split[0].Trim());
                orphans.RemoveAll(o => o.Key.Equals(definition));
                orphans.Add(new KeyValuePair<ConfigDefinition, string>(definition, split[1].Trim()));
            }
        }

        public void Save()
        {
            var b = new StringBuilder();
            if (owner != null)
            {
                b.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
                b.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n').Append('\n');
            }
            var all = entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e))
                .Concat(orphans.Select(o => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(o.Key, null)));
            foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                b.Append('[').Append(section.Key).Append(']').Append('\n');
                foreach (var item in section)
                {
                    b.Append('\n');
                    string value;
                    if (item.Value != null)
                    {
                        item.Value.WriteDescription(b);
                        value = item.Value.GetSerializedValue();
                    }
                    else
                    {
                        value = orphans.First(o => o.Key.Equals(item.Key)).Value;
                    }
                    b.Append(item.Key.Key).Append(" = ").Append(value).Append('\n');
                }
                b.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, b.ToString());
        }
    }

    // Text form of setting values as BepInEx's TomlTypeConverter writes and reads them.
    internal static class Toml
    {
        internal static string ToText(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            if (text == null) return "";
            var b = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '"': b.Append("\\\""); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }

        private static string Unescape(string text)
        {
            var b = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    b.Append(c);
                    continue;
                }
                char n = text[++i];
                b.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return b.ToString();
        }
    }
}
