// Stand-in for BepInEx, the plugin loader: the plugin attribute, the plugin base class with its
// settings and logger. Settings live in memory; log lines go to the console.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid; Name = name; Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new PluginLogger(info?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; } = new ConfigFile();
        public PluginLogger Logger { get; }
    }

    public class PluginLogger
    {
        private readonly string source;

        public PluginLogger(string source) { this.source = source; }

        public void LogInfo(object message) { Console.WriteLine("[Info:{0}] {1}", source, message); }
        public void LogWarning(object message) { Console.WriteLine("[Warning:{0}] {1}", source, message); }
        public void LogError(object message) { Console.WriteLine("[Error:{0}] {1}", source, message); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// <summary>One entry per section and key; a later Bind returns the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            string id = section + "/" + key;
            if (!entries.TryGetValue(id, out object entry)) entries[id] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
