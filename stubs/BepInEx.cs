// Stand-in for the BepInEx 5 loader: plug-in attributes and base class, the chainloader, config files kept as plain
// text ([Section], Key = value), keyboard shortcuts and log sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is dropped here; BepInEx parses it and keeps it on the attribute as a Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// Flags are ignored here, and Chainloader.Start loads a plug-in even when a named
        /// dependency is absent, while BepInEx skips a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in member for the start: loads these plug-ins, each after the dependencies it names.</summary>
        public static void Start(params Type[] plugins)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager", SceneManager.Persistent);
            var loaded = new List<Type>();
            void Load(Type type)
            {
                if (loaded.Contains(type)) return;
                loaded.Add(type);
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                    foreach (Type other in plugins.Where(p => p.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID))
                        Load(other);
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
            foreach (Type type in plugins) Load(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public object[] Tags { get; }
        /// <summary>
        /// Acceptable values are dropped, so no value is ever checked or clamped, unlike BepInEx,
        /// which keeps values within them.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        internal string Text
        {
            get { return BoxedValue is KeyboardShortcut k ? k.Serialize() : BoxedValue is bool b ? (b ? "true" : "false") : BoxedValue.ToString(); }
            set
            {
                // Only string, bool, KeyboardShortcut and enum settings are read back here; any
                // other type goes to Enum.Parse and throws, so Bind leaves it at its default,
                // whereas BepInEx also converts numbers.
                BoxedValue = SettingType == typeof(string) ? value
                    : SettingType == typeof(bool) ? bool.Parse(value)
                    : SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
                    : Enum.Parse(SettingType, value, true);
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>A new value raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        internal void Load(T initial) => value = initial;
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        /// <summary>The entries bound so far, which the configuration manager lists.</summary>
        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf(" = ", StringComparison.Ordinal);
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (equals > 0) stored[(section, line.Substring(0, equals))] = line.Substring(equals + 3);
            }
        }

        /// <summary>A stored value that can't be read gives the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T> { ConfigFile = this, Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Load(defaultValue);
            if (stored.TryGetValue((section, key), out string text))
                try { entry.Text = text; } catch (Exception e) when (e is FormatException || e is ArgumentException) { }
            Entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in Entries) stored[(entry.Section, entry.Key)] = entry.Text;
            // Only section headers and Key = value lines are written; BepInEx also writes each
            // setting's description, type and default as comment lines above it.
            File.WriteAllLines(path, stored.GroupBy(s => s.Key.Item1)
                .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(s => s.Key.Item2 + " = " + s.Value)).Append("")));
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        /// <summary>True in a frame where the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
        internal string Serialize() => string.Join(" + ", Modifiers.Append(MainKey));

        internal static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Stand-in member for the start: where every log line goes.</summary>
        public static Action<string> Listener { get; set; } = Console.WriteLine;
    }

    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => Logger.Listener?.Invoke("[" + level.PadRight(7) + ":" + source.PadLeft(11) + "] " + data);
    }
}
