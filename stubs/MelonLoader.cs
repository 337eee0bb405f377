// Stand-in for MelonLoader, the mod loader of the MelonLoader side: the assembly's mod attribute and
// the mod base class, the preferences file (UserData/MelonPreferences.cfg under the current folder)
// and the log.
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using LoaderSettings;
using MelonLoader.Preferences;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version and author are dropped in this stub; MelonLoader keeps both as properties of the
        /// attribute.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            var name = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()!.Name;
            LoggerInstance = new MelonLogger.Instance(name);
            HarmonyInstance = new Harmony(name);
        }

        public MelonLogger.Instance LoggerInstance { get; }
        public Harmony HarmonyInstance { get; }

        public virtual void OnInitializeMelon() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Warning(string txt) => Console.WriteLine($"[{_name}] [Warning] {txt}");
            public void Error(string txt) => Console.WriteLine($"[{_name}] [Error] {txt}");
        }
    }

    public static class MelonPreferences
    {
        private static SettingsFile? _file;

        // Reads the file again: a category made again stands for a new start of the game.
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name) =>
            new(identifier, _file = new SettingsFile(Path.Combine("UserData", "MelonPreferences.cfg")));

        public static MelonPreferences_Entry<T>? GetEntry<T>(string category_identifier, string entry_identifier) =>
            _file?.Find<MelonPreferences_Entry<T>>(category_identifier, entry_identifier);
    }

    public sealed class MelonPreferences_Category
    {
        private readonly string _identifier;
        private readonly SettingsFile _file;

        internal MelonPreferences_Category(string identifier, SettingsFile file)
        {
            _identifier = identifier;
            _file = file;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null,
            string? description = null, bool is_hidden = false, bool dont_save_default = false,
            ValueValidator? validator = null, string? oldIdentifier = null) =>
            _file.Bind(_identifier, identifier,
                () => new MelonPreferences_Entry<T>(_file, _identifier, identifier, default_value, validator));
    }

    public sealed class MelonPreferences_Entry<T> : SettingsEntry<T>
    {
        internal MelonPreferences_Entry(SettingsFile file, string category, string identifier, T defaultValue, ValueValidator? validator)
            : base(file, category, identifier, defaultValue, value => validator == null ? value : (T)validator.EnsureValid(value!)) { }

        public MelonEvent<T, T> OnEntryValueChanged { get; } = new();

        protected override void Changed(T old, T value) => OnEntryValueChanged.Invoke(old, value);
    }

    public sealed class MelonEvent<T1, T2>
    {
        private Action<T1, T2>? _subscribers;

        public void Subscribe(Action<T1, T2> action) => _subscribers += action;

        internal void Invoke(T1 first, T2 second) => _subscribers?.Invoke(first, second);
    }
}

namespace MelonLoader.Preferences
{
    public abstract class ValueValidator
    {
        public abstract object EnsureValid(object value);
    }

    public sealed class ValueRange<T>(T min, T max) : ValueValidator where T : IComparable
    {
        public override object EnsureValid(object value) => SettingsFile.Clamp((T)value, min, max);
    }
}
