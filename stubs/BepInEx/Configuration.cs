// Stand-in for BepInEx.Configuration: a cfg file of [Section] and `Key = value` lines, typed entries and keyboard shortcuts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration {
public sealed class ConfigDefinition : IEquatable<ConfigDefinition> {
    public string Section { get; }
    public string Key { get; }
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section + "/" + Key).GetHashCode();
    public override string ToString() => Section + "." + Key;
}

public abstract class AcceptableValueBase {
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    public T MinValue { get; }
    public T MaxValue { get; }
    /// <summary>
    /// The bounds are not checked in this stub; BepInEx throws an ArgumentException unless minValue
    /// is lower than maxValue.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override string ToString() => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue) + " to " + TomlTypeConverter.ConvertToString(MaxValue);
}

public sealed class ConfigDescription {
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    /// <summary>
    /// The tags are ignored in this stub; BepInEx keeps them in the description's Tags.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
}

public abstract class ConfigEntryBase {
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description) {
        ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
    }
    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue);
    /// <summary>An unreadable value leaves the setting as it was.</summary>
    public void SetSerializedValue(string value) {
        object parsed;
        // A parse failure is dropped silently here, while BepInEx logs a warning that names the
        // setting and the value before ignoring it.
        try { parsed = TomlTypeConverter.ConvertToValue(value, SettingType); } catch (Exception) { return; }
        BoxedValue = parsed;
    }
    protected object ClampValue(object value) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase {
    T value;
    public event EventHandler SettingChanged;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description) { value = (T)ClampValue(defaultValue); }
    public T Value {
        get => value;
        set {
            T clamped = (T)ClampValue(value);
            if (Equals(this.value, clamped)) return;
            this.value = clamped;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>> {
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null) {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public void Reload() {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            ConfigDefinition key = new ConfigDefinition(section, line.Substring(0, eq).Trim());
            string value = line.Substring(eq + 1).Trim();
            if (entries.TryGetValue(key, out ConfigEntryBase entry)) entry.SetSerializedValue(value); else orphans[key] = value;
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
        ConfigDefinition definition = new ConfigDefinition(section, key);
        if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
        ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        entries[definition] = entry;
        if (orphans.TryGetValue(definition, out string stored)) { orphans.Remove(definition); entry.SetSerializedValue(stored); }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

    /// <summary>
    /// Nothing is written before the first section, so ownerMetadata goes unused; BepInEx opens the
    /// file with comment lines giving the owning plug-in's name, version and GUID.
    /// </summary>
    public void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        using (StreamWriter writer = new StreamWriter(ConfigFilePath)) {
            IEnumerable<(ConfigDefinition Key, string Value, ConfigEntryBase Entry)> all = entries.Select(e => (e.Key, e.Value.GetSerializedValue(), e.Value))
                .Concat(orphans.Select(o => (o.Key, o.Value, (ConfigEntryBase)null)));
            foreach (IGrouping<string, (ConfigDefinition Key, string Value, ConfigEntryBase Entry)> section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                writer.WriteLine("[" + section.Key + "]");
                writer.WriteLine();
                foreach ((ConfigDefinition key, string value, ConfigEntryBase entry) in section) {
                    if (entry != null) {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) writer.WriteLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                        writer.WriteLine("# Setting type: " + entry.SettingType.Name);
                        writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue));
                        if (entry.Description?.AcceptableValues != null) writer.WriteLine(entry.Description.AcceptableValues);
                    }
                    writer.WriteLine(key.Key + " = " + value);
                    writer.WriteLine();
                }
            }
        }
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class TomlTypeConverter {
    /// <summary>
    /// Strings are written as they are in this stub; BepInEx escapes them first.
    /// </summary>
    public static string ConvertToString(object value) {
        switch (value) {
            case null: return "";
            case bool b: return b ? "true" : "false";
            case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
            default: return value.ToString();
        }
    }
    /// <summary>
    /// Other types fall back to Convert.ChangeType here, and strings come back unescaped; BepInEx
    /// converts only the types it has converters for, throws for any other, and unescapes strings.
    /// </summary>
    public static object ConvertToValue(string value, Type type) {
        if (type == typeof(string)) return value;
        if (type == typeof(bool)) return bool.Parse(value);
        if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
        if (type.IsEnum) return Enum.Parse(type, value, true);
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}

public struct KeyboardShortcut {
    readonly KeyCode[] keys;
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray(); }
    public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;
    public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
    /// <summary>Reads `R`, `R + LeftShift` or `None`; anything else unreadable is None.</summary>
    public static KeyboardShortcut Deserialize(string text) {
        try {
            KeyCode[] parsed = text.Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return parsed.Length == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        } catch (ArgumentException) {
            return Empty;
        }
    }
    public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", keys.Select(k => k.ToString()));
    public override bool Equals(object obj) => obj is KeyboardShortcut other && ToString() == other.ToString();
    public override int GetHashCode() => ToString().GetHashCode();
}
}
