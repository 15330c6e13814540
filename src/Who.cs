/*
 * The local players, numbered 1 to 4. Where PadAssist is loaded, its players and their HUDs, asked
 * by name with no reference to it (PadAssist.Api: Numbers(), AgentOf(int), HudOf(int)); else the
 * game's own local player as player 1, with the game's HUD.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using Player;
using UnityEngine;

namespace Map3D;

internal static class Who
{
    private static readonly int[] One = { 1 };
    private static bool _looked;
    private static Type? _api;

    // PadAssist's Api type, looked up once; null without PadAssist.
    private static Type? Api
    {
        get
        {
            if (_looked) return _api;
            _looked = true;
            if (IL2CPPChainloader.Instance.Plugins.ContainsKey("melravel.PadAssist"))
                _api = Type.GetType("PadAssist.Api, PadAssist");
            return _api;
        }
    }

    private static object? Ask(string name, params object[] args) =>
        Api?.GetMethod(name, BindingFlags.Public | BindingFlags.Static)?.Invoke(null, args);

    public static IEnumerable<int> Numbers => Api != null ? Ask("Numbers") as int[] ?? Array.Empty<int>() : One;

    public static PlayerAgent? AgentOf(int n) =>
        Api != null ? Ask("AgentOf", n) as PlayerAgent : n == 1 ? PlayerManager.GetLocalPlayerAgent() : null;

    public static Transform? HudOf(int n) =>
        Api != null ? Ask("HudOf", n) as Transform : n == 1 ? GuiManager.PlayerLayer?.transform : null;

    // Whether the agent is one of the players of this machine.
    public static bool IsLocal(PlayerAgent a)
    {
        foreach (var n in Numbers)
            if (AgentOf(n) == a) return true;
        return false;
    }
}
