// Stand-in for BepInEx 5 (BepInEx.dll): the plugin attribute, the plugin base class with its
// Logger and Config, config entries holding their values, and a log source that prints each line
// with its level and the plugin's name.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
            Config = new ConfigFile();
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>
        /// Bind here ignores section, key and description and returns a new entry holding the
        /// default; BepInEx reads and saves the value in the plugin's .cfg file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
        public object DefaultValue { get; private set; }
        public ConfigEntry(T defaultValue) { Value = defaultValue; DefaultValue = defaultValue; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data); }
    }
}
