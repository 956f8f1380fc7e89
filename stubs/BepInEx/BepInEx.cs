// Plain stand-in of the BepInEx loader's plugin, config and logger types, written from the mod's
// calls; not BepInEx's code. A plugin is a component the host adds; its Config binds entries in
// memory; its Logger prints BepInEx-style lines to standard output.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumDependencyVersion = MinimumDependencyVersion;
        }

        public string DependencyGUID { get; }
        public string MinimumDependencyVersion { get; }
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        private void Log(string level, object data)
        {
            System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogInfo(object data) { Log("Info", data); }

        public void LogWarning(object data) { Log("Warning", data); }

        public void LogError(object data) { Log("Error", data); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // A plugin type without BepInPlugin falls back to its type name here. BepInEx itself
            // refuses to create such a plugin and throws InvalidOperationException.
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T held = (T)value;
            return held.CompareTo(MinValue) < 0 ? MinValue : held.CompareTo(MaxValue) > 0 ? MaxValue : held;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public sealed class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
            Value = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public T Value
        {
            get { return value; }
            // Setting Value here only clamps it. Unlike BepInEx, this stub has no SettingChanged
            // event, so nothing is notified when a value changes.
            set { this.value = Description != null && Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out object found)) return (ConfigEntry<T>)found;
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            entries[(section, key)] = entry;
            return entry;
        }
    }
}
