// Stand-in for the BepInEx mod loader: only the members that the plug-in and its example host call.
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class BepInPlugin : System.Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx keeps it as the attribute's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : System.Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Both arguments are ignored here, while BepInEx stores them for the chainloader's
        /// dependency checks.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public static class Paths
    {
        // BepInEx/config under the working folder, as under the game.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path) => _path = path;

        // The value comes from a "Key = value" line under "[Section]" in the .cfg file, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes a new entry and never writes the file, while BepInEx returns the
            // entry already bound to the key and saves new keys.
            var entry = new ConfigEntry<T>(defaultValue);
            if (!File.Exists(_path)) return entry;
            var current = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line[1..^1].Trim();
                else if (current == section && line.IndexOf('=') is var split and > 0 && line[..split].Trim() == key)
                    entry.Value = (T)System.Convert.ChangeType(line[(split + 1)..].Trim(), typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(T value) => _value = value;

        public event System.EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, System.EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object message) => Write("Info", message);
        public void LogWarning(object message) => Write("Warning", message);
        private void Write(string level, object message) => System.Console.WriteLine($"[{level,-7}:{_name}] {message}");
    }
}
