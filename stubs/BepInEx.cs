// Stand-in for the mod loader (BepInEx), which no package registry here serves: only the members that
// the plug-in calls, doing the plain work (a plug-in's logger and its settings file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Base of every plug-in: its logger and settings file come from its own BepInPlugin attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder, here the current directory.</summary>
        public static string ConfigPath { get; set; } = Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source)
        {
            _source = source;
        }

        /// <summary>
        /// Messages go straight to standard output, where the host's writer adds its clock and peer
        /// name; BepInEx itself passes them to its registered log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of "[Section]" headers and "Key = value" lines. A key that the file lacks is
    /// written to it with its default value and description, so a user changes a setting by editing it.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> _writtenSections = new List<string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#", StringComparison.Ordinal) && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    _values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = defaultValue;
            if (_values.TryGetValue(section + "." + key, out string text))
            {
                // Values are converted with Convert.ChangeType under the invariant culture,
                // whereas BepInEx converts settings through its own TOML type converters.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            else
            {
                string range = description.AcceptableValues == null ? string.Empty : "# " + description.AcceptableValues.Describe() + "\n";
                string defaultText = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
                string header = _writtenSections.Contains(section) ? string.Empty : "\n[" + section + "]\n";
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Only the missing key is appended to the file, whereas BepInEx rewrites the whole
                // settings file when it saves.
                File.AppendAllText(_path, header + "\n## " + description.Description + "\n" + range +
                                          "# Default value: " + defaultText + "\n" + key + " = " + defaultText + "\n");
                _writtenSections.Add(section);
            }
            if (description.AcceptableValues != null) value = (T)description.AcceptableValues.Clamp(value);
            return new ConfigEntry<T>(value);
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value has no setter here, unlike BepInEx's ConfigEntry, whose Value can be changed at
        /// run time.
        /// </summary>
        public T Value { get; }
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T min, T max)
        {
            _min = min;
            _max = max;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            return _max.CompareTo(value) < 0 ? _max : value;
        }

        public override string Describe() =>
            string.Format(CultureInfo.InvariantCulture, "Acceptable value range: From {0} to {1}", _min, _max);
    }
}
