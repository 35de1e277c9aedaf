// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in base class and
// attributes, a config file read from config/<GUID>.cfg, and log sources that print to the console.
// Not the loader itself: Host.LoadPlugins does the loader's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // The path is relative to the working directory rather than BepInEx's config folder,
            // and this stub never writes the file, unlike BepInEx, which saves bound entries to
            // it.
            Config = new BepInEx.Configuration.ConfigFile(Path.Combine("config", info.GUID + ".cfg"));
        }

        public BepInEx.Configuration.ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are dropped here; BepInEx keeps them on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        /// <summary>
        /// Both arguments are ignored, so nothing checks that the dependency is loaded, as the
        /// BepInEx loader does.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        // Reads "[Section]" headers and "Key = value" lines; a missing file leaves every default.
        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out object bound))
            {
                return (ConfigEntry<T>)bound;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
            if (fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // A value that does not parse leaves the default.
                }
            }
            entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(ConfigDescription description)
        {
            this.description = description;
        }

        // Kept in the acceptable range, both when read from the file and when set.
        public T Value
        {
            get => value;
            set => this.value = description?.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            T given = (T)value;
            return given.CompareTo(min) < 0 ? min : given.CompareTo(max) > 0 ? max : given;
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        // Every line that a log source printed, for the host to read back.
        public static readonly List<string> Lines = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            string line = $"[Info   :{sourceName}] {data}";
            Logger.Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
