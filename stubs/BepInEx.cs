// Stand-in for the BepInEx 5 loader, which can't be had here: the plug-in attribute and base class,
// a working config file (written, read and reloaded), the log, and the Chainloader's part of
// creating each plug-in and calling its Awake.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>Marshals the config watcher's events to the main thread: they wait until the host's Update runs them.</summary>
    public static class ThreadingHelper
    {
        private static readonly Queue<Action> Queued = new();
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

        /// <summary>Runs what other threads queued, as BepInEx does once a frame.</summary>
        public static void Update()
        {
            while (true)
            {
                Action next;
                lock (Queued)
                {
                    if (Queued.Count == 0) return;
                    next = Queued.Dequeue();
                }
                next();
            }
        }

        private sealed class MainThread : ISynchronizeInvoke
        {
            /// <summary>
            /// Always true in this stub, so calls from the main thread are queued too; BepInEx
            /// answers true only off the main thread.
            /// </summary>
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                lock (Queued) Queued.Enqueue(() => method.DynamicInvoke(args));
                // Returns null where ISynchronizeInvoke expects an IAsyncResult, so a caller gets
                // no handle or result back.
                return null;
            }

            public object EndInvoke(IAsyncResult result) => null;
            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Creates each [BepInPlugin] class of the assembly on a host object; adding it calls its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            // BepInEx's Chainloader finds plug-ins in its folder and orders them by dependency;
            // here only the given assembly is scanned, with no dependency or process checks.
            var host = new GameObject("BepInEx_Manager");
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)host.AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx also has Fatal, Message and Debug levels with their own methods; this stub has only
    /// these three.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public LogEventArgs(object data, LogLevel level) { Data = data; Level = level; }
        public override string ToString() => $"[{Level}] {Data}";
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(this, new LogEventArgs(data, level));
            // BepInEx's ManualLogSource only raises LogEvent and leaves output to its listeners;
            // this stub also writes each message to standard error.
            System.Console.Error.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// BepInEx throws here when the maximum is below the minimum; this stub takes any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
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
            Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public ConfigFile ConfigFile { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
        }

        /// <summary>Numbers in the invariant culture, flags enums as "A, B".</summary>
        public string GetSerializedValue() =>
            BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue?.ToString() ?? "";

        public void SetSerializedValue(string text)
        {
            Type type = BoxedValue.GetType();
            try
            {
                BoxedValue = type == typeof(string) ? text
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // A value that doesn't parse keeps the entry as it is, as BepInEx does.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                object clamped = Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, clamped)) return;
                _value = (T)clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    /// <summary>A [section] header per section and "key = value" lines under each entry's description.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private Dictionary<(string, string), string> _loaded;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _loaded = Read();
            if (saveOnInit && !File.Exists(configPath)) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx returns the entry already bound for the same section and key; this stub adds
            // a new entry on every call.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_loaded.TryGetValue((section, key), out string text))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again and sets each entry, raising SettingChanged for those that change.</summary>
        public void Reload()
        {
            _loaded = Read();
            foreach (ConfigEntryBase entry in _entries)
                if (_loaded.TryGetValue((entry.Section, entry.Key), out string text))
                    entry.SetSerializedValue(text);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase e in section)
                {
                    // BepInEx also writes a file header and lines for the setting's type, default
                    // value and acceptable values; this stub writes only the description.
                    sb.Append("\n## ").Append(e.Description.Description).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq && eq > 0)
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
