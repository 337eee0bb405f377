// Stand-in for BepInEx, the mod loader of the BepInEx side: the plugin attribute and base class, the
// plugin's config file (BepInEx/config/<guid>.cfg under the current folder) and its log.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using LoaderSettings;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored in this stub; BepInEx keeps it on the attribute as a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly SettingsFile _file;

        public ConfigFile(string path) => _file = new SettingsFile(path);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null) =>
            _file.Bind(section, key, () => new ConfigEntry<T>(_file, section, key, defaultValue, configDescription?.AcceptableValues));
    }

    public sealed class ConfigEntry<T> : SettingsEntry<T>
    {
        internal ConfigEntry(SettingsFile file, string section, string key, T defaultValue, AcceptableValueBase? range)
            : base(file, section, key, defaultValue, value => range == null ? value : (T)range.Clamp(value!)) { }

        public event EventHandler? SettingChanged;

        protected override void Changed(T old, T value) => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags) =>
            AcceptableValues = acceptableValues;

        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// There is no check on the bounds here; BepInEx's AcceptableValueRange throws when minValue is
    /// not below maxValue.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) => SettingsFile.Clamp((T)value, minValue, maxValue);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object data) => Console.WriteLine($"[Info: {_name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error: {_name}] {data}");
    }
}
