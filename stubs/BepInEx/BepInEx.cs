// Stand-in for BepInEx, the plug-in loader that puts the mod into the game: the plug-in base class
// with its logger, the plug-in attribute, a logger that writes to the console, the namespaces the
// mod imports, and the loading of a plug-in class that the host asks for.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info?.Name ?? GetType().Name);
        }

        public Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads a plug-in as the loader does: on a game object of its own, which wakes it.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var manager = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plug-in's settings file; the mod imports its namespace and keeps no setting.</summary>
    public sealed class ConfigFile { }
}
