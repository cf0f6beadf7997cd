// Stand-in for the mod loader (BepInEx): the plug-in attribute, the plug-in base class with its
// config file and console logger, and the folder that config files go to.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>The folder that plug-ins' config files are kept in; the host sets it.</summary>
        public static string ConfigPath { get; set; } = "config";
    }

    /// <summary>
    /// A plug-in: its config file is GUID.cfg in Paths.ConfigPath, its log source its name.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console, as the mod loader's console does.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}
