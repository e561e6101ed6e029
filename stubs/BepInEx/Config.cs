// Stand-in for BepInEx's configuration: a .cfg file of [Section] and Key = Value lines, bound entries and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        // Values as read from the file, by section and key; converted only when bound.
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// This stub does not check that T can be written to the file, while BepInEx throws
        /// ArgumentException for a type its converters do not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase old = _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
            if (old != null)
            {
                return (ConfigEntry<T>)old;
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out string text) && ConfigEntryBase.TryRead(text, typeof(T), out object value))
            {
                try
                {
                    entry._value = entry.Clamp((T)value);
                }
                catch (Exception)
                {
                    // Unusable value: the default stays.
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings for " + _owner.Name + " " + _owner.Version + " (plug-in GUID " + _owner.GUID + ")").AppendLine();
            }
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    sb.AppendLine();
                    if (!string.IsNullOrEmpty(e.Description?.Description))
                    {
                        sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    }
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
                    if (e.Description?.AcceptableValues != null)
                    {
                        sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    }
                    sb.AppendLine(e.Definition.Key + " = " + e.GetSerializedValue());
                }
                sb.AppendLine();
            }
            // Values read but not bound (yet) stay in the file.
            foreach (IGrouping<string, KeyValuePair<(string, string), string>> section in _read
                .Where(kv => !_entries.Any(e => e.Definition.Section == kv.Key.Item1 && e.Definition.Key == kv.Key.Item2))
                .GroupBy(kv => kv.Key.Item1))
            {
                sb.AppendLine("[" + section.Key + "]");
                foreach (KeyValuePair<(string, string), string> kv in section)
                {
                    sb.AppendLine(kv.Key.Item2 + " = " + kv.Value);
                }
                sb.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Reads the file again; entries already bound take the values found there.
        public void Reload()
        {
            _read.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (eq > 0)
                {
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            foreach (ConfigEntryBase e in _entries)
            {
                if (_read.TryGetValue((e.Definition.Section, e.Definition.Key), out string text))
                {
                    e.SetSerializedValue(text);
                }
            }
        }
    }

    public class ConfigDefinition
    {
        /// <summary>
        /// This stub takes section and key as given. BepInEx throws on null, on leading or trailing
        /// spaces, and on characters such as '=', '[' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        // The whole "# Acceptable ..." line of the config file.
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that the minimum is below the maximum, while BepInEx throws
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        /// <summary>
        /// This stub accepts an empty list, while BepInEx throws ArgumentException when no
        /// acceptable value is given.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            _values = acceptableValues;
        }

        // A value not in the list becomes the first acceptable value.
        public override object Clamp(object value) => IsValid(value) ? value : _values[0];

        public override bool IsValid(object value) => value is T v && _values.Any(a => a.Equals(v));

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", _values.Select(v => ConfigEntryBase.Write(v)));
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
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

        public string GetSerializedValue() => Write(BoxedValue);

        // An unreadable value leaves the entry as it was.
        public void SetSerializedValue(string value)
        {
            if (TryRead(value, SettingType, out object read))
            {
                BoxedValue = read;
            }
        }

        internal static string Write(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            text = text.Trim();
            try
            {
                value = type == typeof(string) ? text
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            // This stub saves and raises SettingChanged on every set, even when the value is
            // unchanged. BepInEx returns early when the clamped value equals the current one.
            set
            {
                _value = Clamp(value);
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>
        /// This stub only tests that the listed modifiers are held. BepInEx's shortcut also fails
        /// while other keys are held.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        // For example "S + LeftControl": the main key, then the modifiers.
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// In this stub, a string that does not parse gives Empty without any message, while
        /// BepInEx also logs an error.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = str.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception)
            {
                return Empty;
            }
        }

        public override string ToString() => Serialize();
    }
}
