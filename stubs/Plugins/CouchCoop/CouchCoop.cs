// Stand-in for CouchCoop, another plug-in (the map page split into a part for each local player): just
// the members 3DMap asks of it by name. The host calls BeforeDraw for each part as the page is drawn.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Player;

namespace CouchCoop;

[BepInPlugin("melravel.CouchCoop", "CouchCoop", "1.0.0")]
public sealed class Plugin : BasePlugin
{
    public override void Load() { }
}

public static class MapPart
{
    /// <summary>Part n is about to be drawn; 3DMap follows it with a postfix.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void BeforeDraw(int n) { }

    /// <summary>Whether part n is a player of this machine.</summary>
    public static bool IsOwner(int n)
    {
        int locals = 0;
        foreach (var a in PlayerManager.PlayerAgentsInLevel)
            if (a != null && a.Owner != null && a.Owner.IsLocal) locals++;
        return n >= 1 && n <= locals;
    }
}
