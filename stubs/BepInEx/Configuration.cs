// Stand-in for the plug-in loader's config file (BepInEx.Configuration): plain "key = value" lines under "[Section]" headers, read at start and rewritten when an entry is bound or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Bound entries and the raw text of values read from the file, both keyed by (section, key).
        readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();
        readonly Dictionary<(string Section, string Key), string> _read = new();
        readonly List<(string Section, string Key)> _order = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Returns the entry for section/key, creating it on first bind. A new entry takes the
        /// value read from the file when that text parses as T, otherwise the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            if (_entries.TryGetValue(id, out var existing))
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"{section}.{key} is already bound as {existing.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue(id, out var text) && TryParse(text, typeof(T), out var parsed)) entry.SetSilently((T)parsed);
            _entries.Add(id, entry);
            if (!_order.Contains(id)) _order.Add(id);
            Save();
            return entry;
        }

        internal void Reload()
        {
            _read.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                var id = (section, line.Substring(0, equals).Trim());
                _read[id] = line.Substring(equals + 1).Trim();
                if (!_order.Contains(id)) _order.Add(id);
            }
            foreach (var pair in _entries)
                if (_read.TryGetValue(pair.Key, out var text) && TryParse(text, pair.Value.SettingType, out var parsed))
                    pair.Value.SetBoxedSilently(parsed);
        }

        /// <summary>Writes every bound entry, and values read for keys not bound yet, grouped by section.</summary>
        internal void Save()
        {
            // Unlike BepInEx, which writes "# Setting type:" and "# Default value:" lines under
            // each entry's "## " description, this stub writes only the description lines and the
            // "key = value" line.
            var sections = new List<string>();
            foreach (var id in _order) if (!sections.Contains(id.Section)) sections.Add(id.Section);
            var text = new StringBuilder();
            foreach (var section in sections)
            {
                if (text.Length > 0) text.AppendLine();
                text.Append('[').Append(section).Append(']').AppendLine();
                foreach (var id in _order)
                {
                    if (id.Section != section) continue;
                    string value;
                    if (_entries.TryGetValue(id, out var entry))
                    {
                        text.AppendLine();
                        if (!string.IsNullOrEmpty(entry.Description))
                            foreach (var descriptionLine in entry.Description.Split('\n')) text.Append("## ").Append(descriptionLine.TrimEnd('\r')).AppendLine();
                        value = Format(entry.BoxedValue);
                    }
                    else value = _read[id];
                    text.Append(id.Key).Append(" = ").Append(value).AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        static string Format(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable formattable when value is not Enum => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException
                || exception is OverflowException || exception is InvalidCastException)
            {
                return false;
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        internal abstract object BoxedValue { get; }
        internal abstract void SetBoxedSilently(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }

        /// <summary>Setting a different value rewrites the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Unlike BepInEx, which also raises the entry's and the file's SettingChanged
                // events and saves only while SaveOnConfigSet is on, this stub raises no event and
                // always rewrites the file.
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);
        internal override object BoxedValue => _value;
        internal void SetSilently(T value) => _value = value;
        internal override void SetBoxedSilently(object value) => _value = (T)value;
    }
}
