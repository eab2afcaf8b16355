// Stand-in for BepInEx 6 (IL2CPP), the plugin loader: the plugin attribute and base class, the
// config file under BepInEx/config, the log, the chainloader that creates and loads the plugins,
// and the coroutine helper for plain IEnumerators.
using System;
using System.Collections;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    /// <summary>
    /// Lines of "[Section]" and "Key = Value", read when the file is opened and written by Save.
    /// Values are written and read in the invariant culture.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> onDisk = new();
        readonly OrderedDictionary<(string Section, string Key), ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var eq)
                    onDisk[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        // Binding a key again hands back the entry bound first.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (onDisk.TryGetValue((section, key), out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries[(section, key)] = entry;
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = entries.GroupBy(e => e.Key.Section).SelectMany(g => g.Select(e =>
                $"{e.Key.Key} = {Convert.ToString(e.Value.BoxedValue, CultureInfo.InvariantCulture)}").Prepend($"[{g.Key}]").Append(""));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;

        public void LogMessage(object data) => Write("Message", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => Console.WriteLine($"[{level}:{source}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }
        public abstract void Load();
    }

    public sealed class PluginInfo
    {
        public object Instance { get; internal set; }
    }

    /// <summary>
    /// Does the host's part: finds each BasePlugin carrying [BepInPlugin] in the plugin assemblies,
    /// creates it with its log and its config file (BepInEx/config/GUID.cfg under the game folder),
    /// registers it under its GUID and calls Load().
    /// </summary>
    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        public void Execute(string gameFolder, params Assembly[] pluginAssemblies)
        {
            foreach (var type in pluginAssemblies.SelectMany(a => a.GetTypes()))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Log = new ManualLogSource(meta.Name);
                plugin.Config = new ConfigFile(Path.Combine(gameFolder, "BepInEx", "config", meta.GUID + ".cfg"));
                Plugins[meta.GUID] = new PluginInfo { Instance = plugin };
                plugin.Load();
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        public static void StartCoroutine(this MonoBehaviour self, IEnumerator coroutine) => self.RunCoroutine(coroutine);
    }
}
