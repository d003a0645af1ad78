// Stand-in for the BepInEx mod loader: the plug-in base class and attribute, a .cfg-backed
// ConfigFile with ConfigEntry<T>, AcceptableValueRange and ManualLogSource writing to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Folder the loader keeps plug-in configs in; the host sets it before adding the plug-in.</summary>
        public static string ConfigDirectory = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A class without the BepInPlugin attribute falls back to its type name for both the
            // log source and the config file here, whereas BepInEx refuses to create a plug-in
            // that lacks the attribute.
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(ConfigDirectory, (info?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line written, for the host and tests to read.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that MinValue lies below MaxValue, unlike BepInEx, whose constructor throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract object Boxed { get; set; }
        public event EventHandler SettingChanged;
        internal void OnChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            set
            {
                object clamped = Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, clamped)) return;
                _value = (T)clamped;
                File.Save();
                OnChanged();
            }
        }

        internal override object Boxed { get => _value; set => _value = (T)value; }
    }

    /// <summary>Binds entries to a .cfg file of [Section] and Key = Value lines, saved on every change.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            // saveOnInit is ignored: with no file on disk nothing is written until the first Bind
            // saves, whereas BepInEx writes the file at once when saveOnInit is true.
            if (!System.IO.File.Exists(_path)) return;
            string section = string.Empty;
            foreach (string raw in System.IO.File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int at = line.IndexOf('=');
                    _stored[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public string ConfigFilePath => _path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Each call builds and stores a fresh entry, even for a section and key already bound,
            // whereas BepInEx hands back the existing entry for the same key and type.
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description };
            object value = defaultValue;
            if (_stored.TryGetValue((section, key), out string text))
            {
                try { value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { value = defaultValue; }
            }
            entry.Boxed = description?.AcceptableValues != null ? description.AcceptableValues.Clamp(value) : value;
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            foreach (ConfigEntryBase entry in _entries)
                _stored[(entry.Section, entry.Key)] = Convert.ToString(entry.Boxed, CultureInfo.InvariantCulture);
            var text = new StringBuilder();
            foreach (var group in _stored.GroupBy(pair => pair.Key.Item1))
            {
                text.Append('[').Append(group.Key).AppendLine("]");
                foreach (var pair in group)
                {
                    ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == pair.Key.Item1 && e.Key == pair.Key.Item2);
                    if (entry?.Description?.Description != null) text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append(pair.Key.Item2).Append(" = ").AppendLine(pair.Value);
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            System.IO.File.WriteAllText(_path, text.ToString());
        }
    }
}
