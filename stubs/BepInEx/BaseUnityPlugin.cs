// Stand-in for the plug-in loader's plug-in base, attribute and paths (BepInEx): the host sets Paths, then adds the plug-in component; see README.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plug-in class: its GUID (config file name), display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>
    /// The loader's folders. The host sets BepInExRootPath (and, if it wants another place,
    /// ConfigPath) before it adds a plug-in; ConfigPath defaults to BepInExRootPath/config.
    /// </summary>
    public static class Paths
    {
        static string _configPath;

        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(BepInExRootPath, "config");
            set => _configPath = value;
        }
    }

    /// <summary>
    /// Base of a plug-in component. Config and Logger are made on first use from the class's
    /// [BepInPlugin]: Config is Paths.ConfigPath/GUID.cfg, Logger is named after the plug-in.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ConfigFile _config;
        ManualLogSource _logger;

        BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), true);

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Metadata.Name);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's start-up stage. The plug-in only imports this namespace; nothing in it is called.</summary>
    public static class Chainloader
    {
    }
}
