// Stand-in for the host: BepInEx's plug-in model (BaseUnityPlugin, its attributes, PluginInfo, Paths, the Chainloader's
// list of loaded plug-ins), so a plug-in gets its Config, Logger and Info as the loader gives them.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public System.Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// No overload takes a minimum version, so dependency versions are never checked here,
        /// unlike in BepInEx.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
        public string IncompatibilityGUID { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = Array.Empty<BepInIncompatibility>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // As the loader does: the plug-in's info, its own settings file and its own log source, before Awake.
        protected BaseUnityPlugin()
        {
            var metadata = MetadataHelper.GetMetadata(this);
            if (metadata == null) throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location, TypeName = GetType().FullName };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());
        public static BepInPlugin GetMetadata(Type pluginType) =>
            (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
        public static T[] GetAttributes<T>(Type pluginType) where T : Attribute => (T[])pluginType.GetCustomAttributes(typeof(T), true);
    }

    /// <summary>The loader's folders, all under the root the host starts with.</summary>
    public static class Paths
    {
        public static void SetRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
            foreach (var folder in new[] { ConfigPath, PluginPath, PatcherPluginPath, CachePath }) Directory.CreateDirectory(folder);
        }

        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        public static string PatcherPluginPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "patchers");
        public static string CachePath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "cache");
        public static string BepInExConfigPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "BepInEx.cfg");
        public static string ExecutablePath => Environment.ProcessPath ?? string.Empty;
        public static string ProcessName => Path.GetFileNameWithoutExtension(ExecutablePath);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static List<BaseUnityPlugin> Plugins
        {
            get
            {
                var list = new List<BaseUnityPlugin>();
                foreach (var info in PluginInfos.Values) if (info.Instance != null) list.Add(info.Instance);
                return list;
            }
        }

        public static GameObject ManagerObject { get; internal set; }

        /// <summary>Loads one plug-in class the way the loader does: its info is listed, then its component is made on
        /// the manager object (the engine calls Awake). Refuses it, with an error, if a hard dependency is missing or an
        /// incompatible plug-in is loaded.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var metadata = MetadataHelper.GetMetadata(pluginType);
            if (metadata == null) throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.");
            var log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
            // BepInProcess attributes are never read. BepInEx skips a plug-in whose process list
            // does not name the running game.
            var dependencies = MetadataHelper.GetAttributes<BepInDependency>(pluginType);
            var incompatibilities = MetadataHelper.GetAttributes<BepInIncompatibility>(pluginType);
            // A hard dependency must already be listed when Load runs, so plug-ins have to be
            // loaded in dependency order. BepInEx sorts plug-ins by their dependencies itself.
            foreach (var d in dependencies)
                if ((d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                {
                    log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has missing dependencies: " + d.DependencyGUID);
                    return null;
                }
            foreach (var i in incompatibilities)
                if (PluginInfos.ContainsKey(i.IncompatibilityGUID))
                {
                    log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it is incompatible with: " + i.IncompatibilityGUID);
                    return null;
                }
            // Loading a second type with the same GUID replaces the listed info. BepInEx loads one
            // plug-in per GUID and skips the others.
            PluginInfos[metadata.GUID] = new PluginInfo
            {
                Metadata = metadata,
                Dependencies = dependencies,
                Incompatibilities = incompatibilities,
                Location = pluginType.Assembly.Location,
                TypeName = pluginType.FullName,
            };
            log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }

        /// <summary>Lists a plug-in that the stand-in itself provides (the modding library), so dependencies on it hold.</summary>
        public static void Provide(string guid, string name, string version, Type type)
        {
            PluginInfos[guid] = new PluginInfo
            {
                Metadata = new BepInPlugin(guid, name, version),
                Location = type.Assembly.Location,
                TypeName = type.FullName,
            };
        }
    }
}
