// Replacement for BepInEx's plugin types: the plugin base class, its attributes, its info, the folders and the input shim.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    // The plugin's info, logger and config exist before its Awake runs: the chainloader files the info first,
    // and the constructor (which AddComponent runs ahead of Awake) picks it up.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info.Instance)
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "config", meta.GUID + ".cfg"), true, meta);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
        public static string PluginPath { get; internal set; }
    }

    // Keys come from the Unity stand-in's input state.
    public class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();
        public bool GetKey(KeyCode key) => Input.GetKey(key);
    }
}
