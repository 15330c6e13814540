using System;
using System.Collections.Generic;
using AIGraph;
using Player;
using UnityEngine;

namespace Map3D
{
    // The areas the players have walked into, and those next to them.
    internal static class Explored
    {
        // When the players' areas are next looked at: every quarter of a second.
        private static float _lookAt;

        /// <summary>
        /// The indices of the areas walked into.
        /// </summary>
        private static readonly HashSet<int> Been = new HashSet<int>();

        // Adjacent to one that was walked into.
        private static readonly HashSet<int> NextTo = new HashSet<int>();

        private static int _errors;

        public static int Count => Been.Count;

        /// <summary>
        /// An explored area counts as explored even if it is also next to one.
        /// </summary>
        public static State StateOf(int area) => Been.Contains(area) ? State.Explored : NextTo.Contains(area) ? State.Next : State.Rest;

        /// <summary>
        /// The timer and the error count are not reset.
        /// </summary>
        public static void Clear()
        {
            Been.Clear();
            NextTo.Clear();
        }

        // Adds the areas under the players.
        public static void Update()
        {
            float now = Time.unscaledTime;
            // Until the level mesh is ready, _lookAt is not moved on, so the check repeats every
            // frame.
            if (now < _lookAt || !LevelMesh.Ready) return;

            // Moved on before the try, so a pass that throws still waits its quarter of a second.
            _lookAt = now + 0.25f;
            try
            {
                bool grew = false;
                var agents = PlayerManager.PlayerAgentsInLevel;
                for (int i = 0; agents != null && i < agents.Count; i++)
                {
                    var player = agents[i];
                    var node = player != null ? player.CourseNode : null;
                    var index = node != null ? LevelMesh.IndexOf(node.m_area) : -1;
                    // Areas already explored add nothing.
                    if (index < 0 || !Been.Add(index)) continue;

                    grew = true;
                    // An area walked into is no longer only next to one.
                    NextTo.Remove(index);
                    AddNeighbours(node);
                    Plugin.L.LogInfo($"explored: {Name(node)} ({player.PlayerName}); {Been.Count} areas explored, {NextTo.Count} next to them");
                }
                // The mesh is refreshed once per pass, and only when a new area was added.
                if (grew) LevelMesh.Refresh();
            }
            catch (Exception e)
            {
                if (_errors++ < 5) Plugin.L.LogError($"explored: {e}");
            }
        }

        // An area is next to another when a portal joins them.
        private static void AddNeighbours(AIG_CourseNode node)
        {
            var portals = node.m_portals;
            for (int i = 0; portals != null && i < portals.Count; i++)
            {
                AIG_CoursePortal portal = portals[i];
                if (portal == null) continue;

                foreach (AIG_CourseNode adjacent in new[] { portal.m_nodeA, portal.m_nodeB })
                {
                    // A portal lists both its ends; the node's own end is skipped.
                    if (adjacent == null || adjacent.Pointer == node.Pointer) continue;

                    int index = LevelMesh.IndexOf(adjacent.m_area);
                    // Explored areas are never added as neighbours.
                    if (index >= 0 && !Been.Contains(index)) NextTo.Add(index);
                }
            }
        }

        // The zone followed by the area - "GLOO 18   AREA F"; just the zone's
        // when the area has no name; "" for no node.
        public static string Name(AIG_CourseNode node)
        {
            var zone = node?.m_zone;
            var area = node?.m_area;
            // Trim drops the space when the prefix or the number is empty.
            string zoneName = zone != null && zone.NavInfo != null ? $"{zone.NavInfo.PrefixLong} {zone.NavInfo.Number}".Trim() : "";
            string areaName = area != null && area.m_navInfo != null ? area.m_navInfo.Suffix : "";
            return areaName.Length > 0 ? zoneName.ToUpperInvariant() + "   AREA " + areaName.ToUpperInvariant() : zoneName.ToUpperInvariant();
        }

        public enum State { Explored, Next, Rest }
    }
}
