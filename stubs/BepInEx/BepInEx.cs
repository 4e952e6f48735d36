// Stand-in for BepInEx 5: the plugin attribute, BaseUnityPlugin with its Logger and Info, the log
// source, Paths, and the chainloader that loads the plugin DLLs and adds each plugin to one manager
// GameObject, as BepInEx does at game start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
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
        public BepInPlugin Metadata { get; internal set; }

        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Throws when the GUID is not in PluginInfos, so only plugins added by
            // Chainloader.Start can be built; BepInEx builds the info itself when the GUID is
            // missing.
            Info = Bootstrap.Chainloader.PluginInfos[GetType().GetCustomAttribute<BepInPlugin>().GUID];
            Logger = new ManualLogSource(Info.Metadata.Name);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx's ManualLogSource raises LogEvent for
        /// its listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plugin DLL under &lt;gameDir&gt;/BepInEx/plugins and starts its plugins.</summary>
        public static void Start(string gameDir)
        {
            Paths.PluginPath = Path.GetFullPath(Path.Combine(gameDir, "BepInEx", "plugins"));
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                // A process holds one copy of an assembly: one already loaded is handed back.
                var name = AssemblyName.GetAssemblyName(file).Name;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
                MapWindowsImports(assembly);
                foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    // A duplicate GUID replaces this entry and its plugin still starts; BepInEx
                    // skips such a plugin.
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = file };
                    log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    ManagerObject.AddComponent(type);
                }
            }
        }

        /// <summary>Points an assembly's DllImports of kernel32.dll and user32.dll at the winapi stand-in.</summary>
        public static void MapWindowsImports(Assembly assembly)
        {
            var library = Path.Combine(Path.GetDirectoryName(typeof(Chainloader).Assembly.Location), "libwinapi.so");
            NativeLibrary.SetDllImportResolver(assembly, (name, _, _) =>
                name == "kernel32.dll" || name == "user32.dll" ? NativeLibrary.Load(library) : IntPtr.Zero);
        }
    }
}
