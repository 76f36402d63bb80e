/*
 * Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
 * plugin attribute and base class, a config file of `Key = Value` lines under [Section] headers,
 * and log sources that print "[Level: Name] message".
 */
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }

    /// <summary>
    /// Unlike BepInEx, where the loader fills ConfigPath and the setter is private, this stub lets
    /// the host set it, and it starts as an empty string.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder of the plugins' config files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = "";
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
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Value can be set only inside this stub and raises no event. The BepInEx entry has a
        /// public setter that clamps the value and raises SettingChanged.
        /// </summary>
        public T Value { get; internal set; }
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly bool missing;
        readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string value, string description)> bound = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            missing = !File.Exists(path);
            if (missing) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is int at && at > 0)
                    values[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The file's value when it has one, else the default, clamped by the acceptable values;
        /// a file that was missing is written with the settings bound so far.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = defaultValue;
            if (values.TryGetValue((section, key), out string text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            if (description.AcceptableValues != null) value = (T)description.AcceptableValues.Clamp(value);
            string written = value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            bound.Add((section, key, written, description.Description));
            // The stub writes the file only when it was missing at construction. BepInEx, with
            // SaveOnConfigSet on by default, saves on every Bind.
            if (missing) Save();
            return new ConfigEntry<T> { Value = value };
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, bound.GroupBy(b => b.section).SelectMany(group =>
                new[] { $"[{group.Key}]", "" }.Concat(group.SelectMany(b => new[] { $"## {b.description}", $"{b.key} = {b.value}", "" }))));
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel is a flags enum with None and All and power-of-two values; here the
    /// members are plainly numbered 0 to 5.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public static class Logger
    {
        /// <summary>Every line that a log source writes, as printed.</summary>
        public static event Action<string> Logged;
        internal static void Write(string line)
        {
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write($"[{level}: {SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}
