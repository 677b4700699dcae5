// Stand-in for the mod loader (BepInEx, IL2CPP flavour): the plug-in attributes, the plug-in base
// class with its log and config file, keyboard shortcuts and the chainloader's plug-in list.
// Written from the plug-in's calls; the real loader is supplied by the game install.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Configuration;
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
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
        }
    }

    /// <summary>One loaded plug-in, as the chainloader records it.</summary>
    public sealed class PluginInfo
    {
        public object? Instance { get; set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level  :Source] text" lines to the console, as the loader's console does.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A "[Section]" / "Key = value" file. Values are read when the file is opened; every bound
    /// entry (and any other line read) is written back whenever an entry is bound or set.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> _values = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    Section(section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (Section(section).TryGetValue(key, out string? text))
            {
                try
                {
                    value = (T)Parse(text, typeof(T));
                }
                catch (FormatException)
                {
                    // An unreadable value falls back to the default, which is written back below.
                }
            }
            var entry = new ConfigEntry<T>(this, section, key, value);
            Set(section, key, value!);
            return entry;
        }

        internal void Set(string section, string key, object value)
        {
            Section(section)[key] = value switch
            {
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? "",
            };
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllLines(ConfigFilePath, _values.SelectMany(s =>
                new[] { "[" + s.Key + "]" }.Concat(s.Value.Select(kv => kv.Key + " = " + kv.Value)).Append("")));
        }

        private Dictionary<string, string> Section(string name)
        {
            if (!_values.TryGetValue(name, out var section))
                _values[name] = section = new Dictionary<string, string>();
            return section;
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut))
                return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section;
        private readonly string _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file;
            _section = section;
            _key = key;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Set(_section, _key, value!);
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>
    /// The class a plug-in derives from. Its log is named after the plug-in and its config file is
    /// BepInEx/config/&lt;GUID&gt;.cfg under the working directory.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                       ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => true;
    }

    /// <summary>The loader's list of loaded plug-ins, keyed by GUID; the host fills it.</summary>
    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP.Configuration
{
    /// <summary>
    /// A main key with modifiers. It is down when the main key went down this frame, every modifier
    /// is held, and no other modifier key is held; its text form is "F9 + LeftAlt".
    /// </summary>
    public readonly struct KeyboardShortcut
    {
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift,
        };

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IReadOnlyList<KeyCode> Modifiers { get; }

        public bool IsDown()
        {
            var modifiers = Modifiers;
            return Input.GetKeyDown(MainKey)
                   && modifiers.All(Input.GetKey)
                   && !ModifierKeys.Any(k => Input.GetKey(k) && !modifiers.Contains(k));
        }

        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(k => Enum.TryParse(k, out KeyCode code) ? code : throw new FormatException("Unknown key " + k))
                .ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
