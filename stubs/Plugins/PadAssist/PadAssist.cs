// Stand-in for PadAssist, another plug-in (more than one local player on one machine): just what 3DMap
// asks of it by name. Its players are the level's local players in the game's order, numbered from 1;
// player 1 has the game's HUD, each other one a HUD of its own the size of the game's.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Player;
using TMPro;
using UnityEngine;

namespace PadAssist;

[BepInPlugin("melravel.PadAssist", "PadAssist", "1.0.0")]
public sealed class Plugin : BasePlugin
{
    public override void Load() { }
}

public static class Api
{
    static readonly Dictionary<int, Transform> Huds = new();

    static List<PlayerAgent> Locals()
    {
        var locals = new List<PlayerAgent>();
        foreach (var a in PlayerManager.PlayerAgentsInLevel)
            if (a != null && a.Owner != null && a.Owner.IsLocal) locals.Add(a);
        return locals;
    }

    public static int[] Numbers() => Enumerable.Range(1, Locals().Count).ToArray();

    public static PlayerAgent AgentOf(int n)
    {
        var locals = Locals();
        return n >= 1 && n <= locals.Count ? locals[n - 1] : null;
    }

    public static Transform HudOf(int n)
    {
        if (n == 1) return GuiManager.PlayerLayer?.transform;
        if (AgentOf(n) == null) return null;
        if (Huds.TryGetValue(n, out var hud) && hud != null) return hud;
        var go = new GameObject($"PadAssist HUD {n}");
        go.AddComponent<RectTransform>().sizeDelta = GuiManager.PlayerLayer.GetComponent<RectTransform>().sizeDelta;
        var text = new GameObject("hud text").AddComponent<TextMeshPro>();
        text.transform.SetParent(go.transform, false);
        text.text = "HEALTH";
        return Huds[n] = go.transform;
    }
}
