// Stand-in for the settings files of both mod loaders (BepInEx's config and MelonLoader's
// preferences): "[Section]" lines, each followed by its "Key = Value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LoaderSettings
{
    public sealed class SettingsFile
    {
        private readonly string _path;
        // Each section's values: as read from the file, then as each bound entry holds them.
        private readonly Dictionary<string, Dictionary<string, Func<string>>> _sections = new();
        private readonly Dictionary<(string, string), object> _entries = new();

        public SettingsFile(string path)
        {
            _path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                var text = line.Trim();
                var equals = text.IndexOf('=');
                if (text.StartsWith('[') && text.EndsWith(']'))
                    section = text[1..^1];
                else if (equals > 0 && !text.StartsWith('#'))
                {
                    var value = text[(equals + 1)..].Trim();
                    Section(section)[text[..equals].Trim()] = () => value;
                }
            }
        }

        public static T Clamp<T>(T value, T min, T max) where T : IComparable =>
            value.CompareTo(min) < 0 ? min : value.CompareTo(max) > 0 ? max : value;

        // A key bound again returns the entry bound first.
        internal TEntry Bind<TEntry>(string section, string key, Func<TEntry> create) where TEntry : class
        {
            if (!_entries.TryGetValue((section, key), out var entry))
                _entries[(section, key)] = entry = create();
            return (TEntry)entry;
        }

        internal TEntry? Find<TEntry>(string section, string key) where TEntry : class =>
            _entries.GetValueOrDefault((section, key)) as TEntry;

        internal string? Read(string section, string key) =>
            _sections.GetValueOrDefault(section)?.GetValueOrDefault(key)?.Invoke();

        internal void Add(string section, string key, Func<string> value)
        {
            Section(section)[key] = value;
            Save();
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllLines(_path, _sections.SelectMany(section => section.Value
                .Select(entry => $"{entry.Key} = {entry.Value()}").Prepend($"[{section.Key}]").Append("")));
        }

        private Dictionary<string, Func<string>> Section(string name) =>
            _sections.TryGetValue(name, out var keys) ? keys : _sections[name] = new();
    }

    // A setting read from the file (else its default), clamped, and written back whenever it changes.
    public abstract class SettingsEntry<T>
    {
        private readonly SettingsFile _file;
        private readonly Func<T, T> _clamp;
        private T _value;

        protected SettingsEntry(SettingsFile file, string section, string key, T defaultValue, Func<T, T> clamp)
        {
            _file = file;
            _clamp = clamp;
            _value = clamp(Parse(file.Read(section, key), defaultValue));
            file.Add(section, key, () => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "");
        }

        public T Value
        {
            get => _value;
            set
            {
                var next = _clamp(value);
                if (EqualityComparer<T>.Default.Equals(next, _value)) return;
                var old = _value;
                _value = next;
                // Every change is saved at once here. BepInEx also saves on set by default, but
                // MelonLoader writes preferences only when MelonPreferences.Save runs, as it does
                // on quit.
                _file.Save();
                Changed(old, next);
            }
        }

        protected abstract void Changed(T old, T value);

        private static T Parse(string? text, T fallback)
        {
            try
            {
                return text == null ? fallback : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
                return fallback;
            }
        }
    }
}
