// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin, and the config file
// and logger that a plug-in gets from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, while the real BepInEx attribute keeps it
        /// as a Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();
        protected ConfigFile Config => _config ?? (_config =
            new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Info.GUID + ".cfg")));
        protected ManualLogSource Logger => _logger ?? (_logger = new ManualLogSource(Info.Name));
    }

    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        // "Section.Key" -> text after the '=' in the file.
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#"))
                    _values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Unlike BepInEx, which keeps one entry per key and writes each bound default into the
        /// file, this stub returns a new entry on every call and never writes the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            return new ConfigEntry<T>(_values.TryGetValue(section + "." + key, out text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value) { Value = value; }

        public T Value { get; set; }
    }
}
