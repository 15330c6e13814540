// Stand-in for BepInEx 6's IL2CPP plug-in side: the plug-in attributes, BasePlugin with its log
// and AddComponent, Paths, the chainloader's table of loaded plug-ins and the log sources, which
// print each line to the console.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = SemanticVersioning.Version.Parse(Version); }
        public string GUID { get; }
        public string Name { get; }
        public SemanticVersioning.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public object Instance { get; set; }
        public string Location { get; set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>the object the plug-ins' components are put on, as the loader's manager object.</summary>
        private static GameObject _manager;
        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = Logger.CreateLogSource(meta?.Name ?? GetType().Name);
        }
        public ManualLogSource Log { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
        public T AddComponent<T>() where T : MonoBehaviour
        {
            // BepInEx keeps its manager object across scene loads with DontDestroyOnLoad, but this
            // stub only creates a plain GameObject for it.
            _manager ??= new GameObject("BepInEx_Manager");
            return _manager.AddComponent<T>();
        }
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        /// <summary>the loaded plug-ins by GUID; the host adds those it loads.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>every line logged, in BepInEx's console form; writes to the console unless replaced.</summary>
        public static Action<string> Sink = Console.WriteLine;
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
        internal static void Write(LogLevel level, string source, object data)
        {
            var name = level.ToString();
            lock (Sink) Sink($"[{name,-7}:{source,10}] {data}");
        }
    }
}
