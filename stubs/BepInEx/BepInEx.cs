// Stand-in for the BepInEx loader: the plugin attribute, the plugin base class with its logger, the
// loader's paths and the chain loader that creates the plugins. Written from what the plugin and the
// example host call; not BepInEx's own code.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set here, not in Awake, so the plugin's own Awake already has it.
        protected BaseUnityPlugin() =>
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        protected Logging.ManualLogSource Logger { get; }
    }

    // Where the game and the loader live; the host sets them before it loads plugins.
    public static class Paths
    {
        private static string _bepInEx;
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get => _bepInEx ?? Path.Combine(GameRootPath, "BepInEx"); set => _bepInEx = value; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly Logging.ManualLogSource Log = new("BepInEx");

        // Each [BepInPlugin] class of the assembly goes on one manager object that outlives scene loads.
        public static BaseUnityPlugin[] LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var loaded = new System.Collections.Generic.List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                loaded.Add((BaseUnityPlugin)manager.AddComponent(type));
            }
            return loaded.ToArray();
        }
    }
}
