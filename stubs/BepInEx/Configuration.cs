/*
 * Loader replacement: the plug-in's config file. Bind gives the file's value where the file holds
 * that section and key, else the default; keys that nothing binds are kept and written back. Values
 * are stored as text: bool, int, float (invariant culture), and Color as RRGGBBAA hex.
 */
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
        private readonly string _path;
        private readonly List<(ConfigDefinition Definition, string Description, Func<string> Text)> _entries =
            new List<(ConfigDefinition Definition, string Description, Func<string> Text)>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (File.Exists(configPath))
            {
                Read();
            }
        }

        /// <summary>When true, each set of a Value saves the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Keys read from the file that nothing binds; Save writes them back.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription.AcceptableValues);
            // Binding a section and key a second time adds another entry, which Save writes again.
            // BepInEx instead returns the entry already bound for that definition.
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                entry.Load(text);
                OrphanedEntries.Remove(definition);
            }
            _entries.Add((definition, configDescription.Description, entry.ToText));
            return entry;
        }

        /// <summary>Writes each section with its keys, each key under its description as a comment.</summary>
        public void Save()
        {
            var orphans = OrphanedEntries.Select(o => (Definition: o.Key, Description: (string)null, Text: (Func<string>)(() => o.Value)));
            var file = new StringBuilder();
            foreach (var section in _entries.Concat(orphans).GroupBy(e => e.Definition.Section).OrderBy(s => s.Key, StringComparer.Ordinal))
            {
                file.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var entry in section)
                {
                    if (entry.Description != null)
                    {
                        file.AppendLine("# " + entry.Description);
                    }
                    file.AppendLine(entry.Definition.Key + " = " + entry.Text()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
        }

        private void Read()
        {
            string section = "";
            foreach (var line in File.ReadAllLines(_path).Select(l => l.Trim()))
            {
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && split > 0)
                {
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly AcceptableValueBase _acceptableValues;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, AcceptableValueBase acceptableValues)
        {
            _file = file;
            _acceptableValues = acceptableValues;
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }
        public event EventHandler SettingChanged;

        /// <summary>Brought inside the acceptable values; SettingChanged is raised only when the value changes.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Accept(value);
                if (EqualityComparer<T>.Default.Equals(value, _value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (_file.SaveOnConfigSet)
                {
                    _file.Save();
                }
            }
        }

        /// <summary>A value read from the file passes the same check; text that does not parse gives the default.</summary>
        internal void Load(string text)
        {
            // Only a FormatException falls back to the default here, so an int such as 99999999999
            // throws OverflowException out of Bind. BepInEx logs a warning and ignores any value
            // it cannot convert.
            try
            {
                _value = Accept(typeof(T) == typeof(Color) ? (T)(object)ParseColor(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                _value = DefaultValue;
            }
        }

        internal string ToText()
        {
            switch (_value)
            {
                case bool flag:
                    return flag ? "true" : "false";
                case Color color:
                    return string.Concat(new[] { color.r, color.g, color.b, color.a }.Select(c => Mathf.RoundToInt(Mathf.Clamp01(c) * 255f).ToString("X2")));
                default:
                    return Convert.ToString(_value, CultureInfo.InvariantCulture);
            }
        }

        private T Accept(T value) => _acceptableValues == null ? value : (T)_acceptableValues.Clamp(value, DefaultValue);

        private static Color ParseColor(string text)
        {
            // Only eight hex digits parse here. BepInEx passes the text to
            // ColorUtility.TryParseHtmlString with a leading '#', which also accepts shorter forms
            // such as RRGGBB.
            if (text.Length != 8)
            {
                throw new FormatException();
            }
            var c = Enumerable.Range(0, 4).Select(i => int.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f).ToArray();
            return new Color(c[0], c[1], c[2], c[3]);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value, object defaultValue);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        /// <summary>
        /// The bounds are not checked here. BepInEx throws ArgumentException when minValue is not
        /// below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        internal override object Clamp(object value, object defaultValue) =>
            ((T)value).CompareTo(_minValue) < 0 ? _minValue : ((T)value).CompareTo(_maxValue) > 0 ? _maxValue : value;
    }

    /// <summary>Takes only the listed values; another gives the default.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _acceptableValues;

        public AcceptableValueList(params T[] acceptableValues)
        {
            _acceptableValues = acceptableValues;
        }

        /// <summary>
        /// A value outside the list gives the entry's default here, whereas BepInEx gives the first
        /// listed value.
        /// </summary>
        internal override object Clamp(object value, object defaultValue) =>
            Array.IndexOf(_acceptableValues, (T)value) >= 0 ? value : defaultValue;
    }

    /// <summary>Equal when section and key are equal.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Any section or key text is accepted here. BepInEx throws ArgumentException for names
        /// holding characters such as '=', '[', ']' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }
}
