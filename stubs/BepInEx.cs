// Stand-in for BepInEx, the plug-in loader: plug-in attributes, BaseUnityPlugin with its Logger and Config, the config file and logging. Not the real BepInEx.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a class as a plug-in and gives its id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Names another plug-in this one needs. Only recorded here; nothing is checked.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    /// <summary>
    /// Base of every plug-in. Its constructor reads the class's BepInPlugin attribute to name the
    /// Logger after the plug-in and to place Config at BepInEx/config/GUID.cfg under the current
    /// directory.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message as one line "[Level:Source] text" to Console.Out.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of "[Section]" headers and "Key = Value" lines. The file is read once when
    /// the object is made and rewritten in full after every Bind and every Value change.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        // What the file held when it was read: section -> key -> value text, in file order.
        private readonly OrderedDictionary<string, OrderedDictionary<string, string>> fileValues = new();
        // Bound entries by (section, key), and their writers grouped by section in first-bound order.
        private readonly Dictionary<(string Section, string Key), object> entries = new();
        private readonly OrderedDictionary<string, List<Action<StringBuilder>>> boundSections = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;

            string section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (section == null || eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                if (key.Length == 0) continue;
                if (!fileValues.TryGetValue(section, out var keys))
                {
                    keys = new OrderedDictionary<string, string>();
                    fileValues.Add(section, keys);
                }
                keys[key] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description, null));

        /// <summary>
        /// Returns the entry for section/key, making it on first call: its value is the one the
        /// file held when that parses as T, else defaultValue, then passed through the acceptable
        /// values. Writes the file afterwards.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue((section, key), out object found)) return (ConfigEntry<T>)found;

            string text = fileValues.TryGetValue(section, out var keys) && keys.TryGetValue(key, out string t) ? t : null;
            T initial = TryParse(text, out T parsed) ? parsed : defaultValue;
            var entry = new ConfigEntry<T>(this, key, defaultValue,
                description ?? new ConfigDescription(string.Empty, null), initial);

            entries.Add((section, key), entry);
            if (!boundSections.TryGetValue(section, out var writers))
            {
                writers = new List<Action<StringBuilder>>();
                boundSections.Add(section, writers);
            }
            writers.Add(entry.WriteTo);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes bound sections first (first-bound order), then sections that only the file had.
        /// Values the file held for keys not bound follow the bound entries of their section.
        /// </summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var (section, writers) in boundSections)
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var write in writers) write(sb);
                AppendUnbound(sb, section);
            }
            foreach (string section in fileValues.Keys)
            {
                if (boundSections.ContainsKey(section)) continue;
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                AppendUnbound(sb, section);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }

        private void AppendUnbound(StringBuilder sb, string section)
        {
            if (!fileValues.TryGetValue(section, out var keys)) return;
            bool any = false;
            foreach (var (key, value) in keys)
            {
                if (entries.ContainsKey((section, key))) continue;
                sb.Append(key).Append(" = ").AppendLine(value);
                any = true;
            }
            if (any) sb.AppendLine();
        }

        /// <summary>Text of a value as written to the file, e.g. 0.35f -> "0.35", true -> "true", KeyCode.F10 -> "F10".</summary>
        internal static string ToText(object value) => value switch
        {
            null => string.Empty,
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        /// <summary>
        /// Parses file text as T (int, float, bool, string, or an enum by name, ignoring case).
        /// Null text fails. Throws for any other T, so an unsupported Bind fails every time.
        /// </summary>
        internal static bool TryParse<T>(string text, out T value)
        {
            Type type = typeof(T);
            object result = null;
            bool ok;
            if (type == typeof(string))
            {
                ok = text != null;
                result = text;
            }
            else if (type == typeof(int))
            {
                ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i);
                result = i;
            }
            else if (type == typeof(float))
            {
                ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
                result = f;
            }
            else if (type == typeof(bool))
            {
                ok = bool.TryParse(text, out bool b);
                result = b;
            }
            else if (type.IsEnum)
            {
                // By name only: numbers and "A, B" lists are refused.
                string name = Array.Find(Enum.GetNames(type), n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
                ok = name != null;
                if (ok) result = Enum.Parse(type, name);
            }
            else
            {
                throw new NotSupportedException("Config values of type " + type.Name + " are not supported.");
            }
            value = ok ? (T)result : default;
            return ok;
        }
    }

    /// <summary>One bound setting. Setting Value passes it through the acceptable values and rewrites the file.</summary>
    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private readonly string key;
        private T value;

        internal ConfigEntry(ConfigFile file, string key, T defaultValue, ConfigDescription description, T initial)
        {
            this.file = file;
            this.key = key;
            DefaultValue = defaultValue;
            Description = description;
            value = Accept(initial);
        }

        public T DefaultValue { get; }
        public ConfigDescription Description { get; }

        public T Value
        {
            get => value;
            set
            {
                this.value = Accept(value);
                file.Save();
            }
        }

        /// <summary>Clamps through the acceptable values; a value they reject becomes DefaultValue.</summary>
        private T Accept(T candidate)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            if (acceptable == null) return candidate;
            if (acceptable.Clamp(candidate) is not T clamped) return DefaultValue;
            if (acceptable is IValueValidator validator && !validator.IsValid(clamped)) return DefaultValue;
            return clamped;
        }

        internal void WriteTo(StringBuilder sb)
        {
            sb.Append("## ").AppendLine((Description.Description ?? string.Empty).Replace("\n", "\n## "));
            sb.Append("# Setting type: ").AppendLine(typeof(T).Name);
            sb.Append("# Default value: ").AppendLine(ConfigFile.ToText(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            sb.Append(key).Append(" = ").AppendLine(ConfigFile.ToText(value));
            sb.AppendLine();
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>Returns the value brought within the accepted values where that is possible.</summary>
        public abstract object Clamp(object value);

        /// <summary>The comment line written to the config file above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Lets a ConfigEntry ask whether a value is accepted as it is (one that is not becomes the default).</summary>
    internal interface IValueValidator
    {
        bool IsValid(object value);
    }

    /// <summary>Accepts MIN to MAX inclusive; Clamp moves values outside to the nearer end (1000 with 10..500 gives 500).</summary>
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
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
            if (value is not T v) return value;
            if (min.CompareTo(v) > 0) return min;
            if (max.CompareTo(v) < 0) return max;
            return v;
        }

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ConfigFile.ToText(min) + " to " + ConfigFile.ToText(max);
    }

    /// <summary>
    /// Accepts only the listed values. Clamp leaves a value unchanged (the list does not know the
    /// entry's default); IsValid says whether it is listed, and ConfigEntry uses its default if not.
    /// </summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase, IValueValidator where T : IEquatable<T>
    {
        private readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            values = (T[])(acceptableValues ?? Array.Empty<T>()).Clone();
        }

        public override object Clamp(object value) => value;

        public bool IsValid(object value)
        {
            if (value is not T v) return false;
            foreach (T allowed in values)
            {
                if (v.Equals(allowed)) return true;
            }
            return false;
        }

        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", Array.ConvertAll(values, x => ConfigFile.ToText(x)));
    }
}
