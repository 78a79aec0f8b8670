// Stand-in for BepInEx, the plugin loader: the plugin attribute and base class, its logger and
// the plugin folder. Loading a plugin is a GameObject with the plugin component added.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        private static string _pluginPath;

        /// <summary>A writable folder; the host may point it elsewhere.</summary>
        public static string PluginPath
        {
            // This stub makes a BepInEx/plugins folder under the temp path; in BepInEx it is the
            // plugins folder in the game's BepInEx folder.
            get => _pluginPath ??= Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BepInEx", "plugins")).FullName;
            set => _pluginPath = value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>
        /// Messages go straight to the console here; BepInEx passes them to registered listeners
        /// such as the console and log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads each [BepInPlugin] class of the assembly: a GameObject with the plugin added.</summary>
        public static BaseUnityPlugin[] LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t))
                .ToArray();
        }
    }
}
