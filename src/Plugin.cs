/*
 * Starts the mod when the loader calls Load: the log is kept first, the settings file is bound,
 * and the per-frame driver is added. Then each class of this assembly that carries HarmonyPatch is
 * patched on its own, so one failure is logged and the rest still go in.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace Map3D;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("melravel.PadAssist", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("melravel.CouchCoop", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("melravel.LogTracker", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string Guid = "melravel.3DMap";
    public const string Name = "3DMap";
    public const string Version = "0.5.4";

    /// <summary>
    /// This is set first in Load because Settings.Init, called right after, can already log through
    /// it while carrying over an old key.
    /// </summary>
    internal static ManualLogSource L = null!;

    public override void Load()
    {
        L = Log;
        Settings.Init(new ConfigFile(Path.Combine(Paths.ConfigPath, "3DMap.cfg"), saveOnInit: true,
            new BepInPlugin(Guid, Name, Version)));
        AddComponent<Driver>();
        var harmony = new Harmony(Guid);
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { L.LogError($"patch {type.FullName} failed: {e.Message}"); }
        // BigMap is hooked only when CouchCoop is among the loaded plugins.
        if (IL2CPPChainloader.Instance.Plugins.ContainsKey("melravel.CouchCoop"))
            BigMap.Hook(harmony);
        L.LogInfo($"{Name} {Version} loaded: {Settings.Describe()}; " +
                  $"players from {(IL2CPPChainloader.Instance.Plugins.ContainsKey("melravel.PadAssist") ? "PadAssist (CouchCoop's too)" : "the game (player 1 alone)")}.");
    }
}
