// Stand-in for the mod loader BepInEx (namespaces BepInEx, BepInEx.Configuration, BepInEx.Bootstrap,
// BepInEx.Logging), which cannot be had here. Only the members ClockDaddy and Configuration Manager
// call: plug-in loading, a settings file that is really read and written, keyboard shortcuts read
// off UnityEngine.Input, and a logger that writes each line to HostLog.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The game folder; the host's current directory unless it says otherwise.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public object Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Config, Logger and Info are made before Awake.</summary>
        protected BaseUnityPlugin()
        {
            // A plug-in class without a BepInPlugin attribute fails with a NullReferenceException
            // at meta.GUID in this stub. BepInEx instead throws an InvalidOperationException that
            // names the missing attribute.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>As the loader does: a new GameObject, AddComponent (Awake runs), then the plug-in is registered by GUID.</summary>
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            var plugin = new GameObject().AddComponent<T>();
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => HostLog.Write("[Info:" + _name + "] " + data);
        public void LogWarning(object data) => HostLog.Write("[Warning:" + _name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A settings file of <c>[Section]</c> headers and <c>Key = value</c> lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _saved = new Dictionary<string, string>();

        /// <summary>Reads the file if it exists, and writes nothing.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Read();
        }

        public string ConfigFilePath { get; }

        /// <summary>The bound entries, in the order they were bound.</summary>
        public IEnumerable<ConfigEntryBase> Entries => _entries;

        /// <summary>Takes the saved value, else the default, and saves the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            Load(entry);
            Save();
            return entry;
        }

        /// <summary>Re-reads the file into the bound entries.</summary>
        public void Reload()
        {
            Read();
            foreach (var entry in _entries) Load(entry);
        }

        /// <summary>
        /// This writes only section headers and Key = value lines. BepInEx also writes a header
        /// naming the plug-in and, above each setting, its description, type and default value.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var w = new StreamWriter(ConfigFilePath))
                foreach (var section in _entries.GroupBy(e => e.Section))
                {
                    w.WriteLine("[" + section.Key + "]");
                    foreach (var e in section) w.WriteLine(e.Key + " = " + e.GetSerializedValue());
                    w.WriteLine();
                }
        }

        private void Read()
        {
            _saved = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) _saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        private void Load(ConfigEntryBase entry)
        {
            if (!_saved.TryGetValue(entry.Section + "\n" + entry.Key, out var text)) return;
            // A value that does not read as the setting's type leaves the setting as it is.
            try { entry.SetValue(Text.Parse(text, entry.SettingType), false); }
            catch (FormatException) { }
        }
    }

    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile _file;

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        /// <summary>Setting it saves the file.</summary>
        public object BoxedValue
        {
            get => Get();
            // Setting a value here raises no SettingChanged event, unlike BepInEx, whose entries
            // raise one when their value changes.
            set => SetValue(value, true);
        }

        public string GetSerializedValue() => Text.Write(BoxedValue);

        internal void SetValue(object value, bool save)
        {
            Set(Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value);
            if (save) _file.Save();
        }

        protected abstract object Get();
        protected abstract void Set(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            Set(defaultValue);
        }

        public T Value
        {
            get => _value;
            set => BoxedValue = value;
        }

        protected override object Get() => _value;
        protected override void Set(object value) => _value = (T)value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        public override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;
        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }

        /// <summary>A value not on the list becomes the first listed one.</summary>
        public override object Clamp(object value) => _values.Contains((T)value) ? value : _values[0];
    }

    public struct KeyboardShortcut
    {
        private static readonly KeyCode[] ModifierKeys =
            { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt };

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>The main key went down this frame, every modifier is held, and no other Ctrl, Shift or Alt key is.</summary>
        public bool IsDown()
        {
            var mods = Modifiers.ToArray();
            return Input.GetKeyDown(MainKey) && mods.All(Input.GetKey)
                && !ModifierKeys.Any(k => Input.GetKey(k) && !mods.Contains(k));
        }

        /// <summary>"End", or "LeftControl + End" with a modifier.</summary>
        public override string ToString() => string.Join(" + ", Modifiers.Concat(new[] { MainKey }));

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }
    }

    /// <summary>How each setting type is written in the file and read back.</summary>
    internal static class Text
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n");
                case bool b: return b ? "true" : "false";
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static object Parse(string text, Type type)
        {
            try
            {
                if (type == typeof(string)) return Unescape(text);
                if (type.IsEnum) return Enum.Parse(type, text, true);
                if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
                if (type == typeof(Color))
                {
                    var c = Enumerable.Range(0, 4).Select(i => int.Parse(text.TrimStart('#').Substring(i * 2, 2), NumberStyles.HexNumber) / 255f).ToArray();
                    return new Color(c[0], c[1], c[2], c[3]);
                }
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is ArgumentException || e is OverflowException)
            {
                throw new FormatException(e.Message, e);
            }
        }

        private static string Unescape(string text)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                bool escaped = text[i] == '\\' && i + 1 < text.Length;
                if (escaped) i++;
                sb.Append(escaped && text[i] == 'n' ? '\n' : text[i]);
            }
            return sb.ToString();
        }
    }
}
