// The example host: does BepInEx's part and the game's, no more. It points the config folder at
// the folder it is given (default: config beside it), loads the plug-in as the chainloader would,
// then steps frames as Unity does (Update, then LateUpdate, on every component AddComponent made)
// and prints what the plug-in logs.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config"));
        Directory.CreateDirectory(Paths.ConfigPath);
        Load();
        for (int i = 0; i < 60; i++) Frame();
        return 0;
    }

    /// <summary>The plug-in made and loaded as the chainloader does, and listed among the loaded ones.</summary>
    public static Map3D.Plugin Load()
    {
        var plugin = new Map3D.Plugin();
        var meta = typeof(Map3D.Plugin).GetCustomAttribute<BepInPlugin>();
        IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin, Location = typeof(Map3D.Plugin).Assembly.Location };
        plugin.Load();
        return plugin;
    }

    /// <summary>One frame at 60 a second: Update, then LateUpdate, on the active components.</summary>
    public static void Frame()
    {
        Time.frameCount++;
        Time.unscaledDeltaTime = 1f / 60;
        Time.unscaledTime += Time.unscaledDeltaTime;
        Time.realtimeSinceStartup = Time.unscaledTime;
        foreach (var step in new[] { "Update", "LateUpdate" })
            foreach (var c in UnityEngine.Scene.Live.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<MonoBehaviour>()))
                if (c.enabled) c.GetType().GetMethod(step, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
    }
}
