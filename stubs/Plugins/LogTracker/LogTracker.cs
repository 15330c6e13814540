// Stand-in for LogTracker, another plug-in (which terminals hold a log a player still needs to read):
// just what 3DMap asks of it by name. The host tells it, from its level file, which terminal's map icon
// holds a log and whose it is; a log of a player of this machine is marked in the colour 3DMap offers,
// another player's in that player's colour.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Player;
using UnityEngine;

namespace LogTracker;

[BepInPlugin("melravel.LogTracker", "LogTracker", "0.11.0")]
public sealed class Plugin : BasePlugin
{
    public override void Load() { }
}

public static class Api
{
    /// <summary>The player who still needs the log of each map icon.</summary>
    public static readonly Dictionary<uint, string> Needed = new();

    public static bool OnMap(uint mapIcon) => Needed.ContainsKey(mapIcon);

    public static bool Marked(uint mapIcon, Color yours, out Color colour)
    {
        colour = yours;
        if (!Needed.TryGetValue(mapIcon, out var who)) return false;
        foreach (var a in PlayerManager.PlayerAgentsInLevel)
            if (a != null && a.Owner != null && a.Owner.NickName == who && !a.Owner.IsLocal) colour = a.Owner.PlayerColor;
        return true;
    }
}
