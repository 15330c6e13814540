/*
 * Keeps two sets of area indexes: the areas some player's course node has been in, and the areas
 * one portal away from those that nobody has entered yet. Update runs at most every quarter second
 * of unscaled time, once LevelMesh is ready. It reads each player's course node, records a newly
 * entered area, removes it from the second set and adds the areas across its portals. When
 * anything was added it calls LevelMesh.Refresh. StateOf ranks Explored above Next above Rest, and
 * Clear empties both sets.
 */
using System.Collections.Generic;
using AIGraph;
using Player;
using UnityEngine;

namespace Map3D;

// Which areas the players have walked into, and the areas next to them.
internal static class Explored {
    public enum State { Explored, Next, Rest }

    /// <summary>
    /// an area is in at most one of the two sets, since entering it removes it from NextTo and
    /// AddNeighbours skips areas already entered.
    /// </summary>
    public static State StateOf(int area) => Been.Contains(area) ? State.Explored : NextTo.Contains(area) ? State.Next : State.Rest;

    public static int Count => Been.Count;

    private static readonly HashSet<int> Been = new HashSet<int>(), NextTo = new HashSet<int>();

    private static float _lookAt;
    private static int _errors;

    public static void Clear() { Been.Clear(); NextTo.Clear(); }

    public static void Update() {
        float now = Time.unscaledTime;
        if (now < _lookAt || !LevelMesh.Ready) return;
        _lookAt = now + 0.25f;
        try {
            bool grew = false;
            var players = PlayerManager.PlayerAgentsInLevel;
            for (int i = 0; players != null && i < players.Count; i++) {
                var player = players[i];
                var node = player != null ? player.CourseNode : null;
                int area = node != null ? LevelMesh.IndexOf(node.m_area) : -1;
                // Add returns false for an area already entered, so its neighbours are added only
                // once, and Refresh runs only when an area is new.
                if (area < 0 || !Been.Add(area)) continue;
                grew = true;
                NextTo.Remove(area);
                AddNeighbours(node);
                Plugin.L.LogInfo($"explored: {Name(node)} ({player.PlayerName}); {Been.Count} areas explored, {NextTo.Count} next to them");
            }
            if (grew) LevelMesh.Refresh();
        }
        catch (System.Exception e) { if (_errors++ < 5) Plugin.L.LogError($"explored: {e}"); }
    }

    private static void AddNeighbours(AIG_CourseNode node) {
        var portals = node.m_portals;
        for (int i = 0; portals != null && i < portals.Count; i++) {
            var portal = portals[i];
            if (portal == null) continue;
            foreach (var branch in new[] { portal.m_nodeA, portal.m_nodeB }) {
                // a portal lists the node itself as one of its ends, and that end is skipped.
                if (branch == null || branch.Pointer == node.Pointer) continue;
                int next = LevelMesh.IndexOf(branch.m_area);
                if (next >= 0 && !Been.Contains(next)) NextTo.Add(next);
            }
        }
    }

    public static string Name(AIG_CourseNode node) {
        if (node == null) return "";
        var zone = node.m_zone;
        var area = node.m_area;
        string zoneName = zone != null && zone.NavInfo != null ? $"{zone.NavInfo.PrefixLong} {zone.NavInfo.Number}".Trim() : "";
        string part = area != null && area.m_navInfo != null ? area.m_navInfo.Suffix : "";
        // gives the zone name, followed by three spaces and the area's suffix when there is one,
        // all in upper case.
        return part.Length > 0 ? zoneName.ToUpperInvariant() + "   AREA " + part.ToUpperInvariant() : zoneName.ToUpperInvariant();
    }
}
