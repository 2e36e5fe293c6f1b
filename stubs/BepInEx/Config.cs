// Replacement for BepInEx's configuration: a .cfg file of [section] headers and "Key = value" lines with their
// descriptions as comments, entries bound from code, values read back on a later start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.ToText(MinValue)} to {ConfigFile.ToText(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);

        public void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.FromText(text, SettingType); }
            catch (Exception e) { Console.Out.WriteLine($"[Warning:BepInEx] {Section}.{Key}: can't read \"{text}\" as {SettingType.Name}: {e.Message}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Only the entry's own SettingChanged fires here; this ConfigFile has no
                // file-level SettingChanged event, unlike BepInEx's.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file whose entries haven't been bound (yet): kept and written back.
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equal = line.IndexOf('=');
                if (equal <= 0) continue;
                string key = line.Substring(0, equal).Trim(), text = line.Substring(equal + 1).Trim();
                var entry = entries.Find(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerializedValue(text);
                else orphans[(section, key)] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var old = entries.Find(e => e.Section == section && e.Key == key);
            if (old != null)
                return old as ConfigEntry<T> ?? throw new ArgumentException($"{section}.{key} is bound already as {old.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (orphans.Remove((section, key), out string text))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.Find(e => e.Section == section && e.Key == key) as ConfigEntry<T>;
            return entry != null;
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
                text.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var sections = entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    foreach (string line in e.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var o in orphans.Where(o => o.Key.Item1 == section))
                    text.Append(o.Key.Item2).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string ToText(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            Color c => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(f => ((int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f)).ToString("X2"))),
            IFormattable f and not Enum => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object FromText(string text, Type type)
        {
            text = text.Trim();
            // Strings are read back as the trimmed text with no unescaping, and ToText writes them
            // unchanged. BepInEx escapes backslashes and line breaks on save and undoes that on
            // load, so a value holding them round-trips differently here.
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Color))
            {
                string hex = text.TrimStart('#');
                if (hex.Length == 6) hex += "FF";
                // Only six- or eight-digit hex is accepted in this stub. BepInEx hands the text to
                // Unity's ColorUtility.TryParseHtmlString, which also takes the short RGB and RGBA
                // forms and colour names.
                if (hex.Length != 8) throw new FormatException("not RRGGBBAA");
                float Part(int i) => int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
                return new Color(Part(0), Part(1), Part(2), Part(3));
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
