/*
 * Loader replacement: the plug-in attribute and base class, the game's folders, the step that
 * loads the plug-ins, and the log sources that print on the console. It also holds
 * Harmony.UnpatchSelf, which the loader's own Harmony build has and Lib.Harmony does not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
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

    public sealed class PluginInfo
    {
        /// <summary>Full path of the plug-in's DLL.</summary>
        public string Location { get; internal set; }
    }

    /// <summary>Everything here comes from the class's [BepInPlugin] attribute, set before Awake runs.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The game's folder: the start program's own, unless the host points it elsewhere.</summary>
        public static string GameRootPath { get; set; } = AppContext.BaseDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }

    public static class Chainloader
    {
        /// <summary>Adds each [BepInPlugin] class of these DLLs to a game object of its own, so that its Awake runs.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(params string[] dllPaths)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in dllPaths.SelectMany(path => Assembly.LoadFrom(path).GetTypes()))
            {
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                {
                    plugins.Add((BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type));
                }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level: source] message" lines on the console.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
