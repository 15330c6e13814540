using System.Collections.Generic;
using LevelGeneration;
using UnityEngine;

namespace Map3D
{
    // The nodes of the game's nav graph, kept in a grid of cells by their x and z,
    // each with the index of the area it belongs to: the area at a position is
    // that of the nearest node around it.
    internal static class AreaGrid
    {
        // The width of a cell, in metres.
        public const float Cell = 1f;

        // How far from the position a node still counts.
        private const float Reach = 2.5f;

        public const float Far = 7f;

        // How far below a node's own height its floor is taken to be.
        private const float Below = 0.05f;

        private struct Node
        {
            public float X, Y, Z;
            public int Area;
        }

        // The cells by their own key.
        private static readonly Dictionary<long, List<Node>> Cells = new Dictionary<long, List<Node>>();

        // Where the collecting stands: which course node, which of its own nodes.
        private static int _course, _node;

        public static int Count { get; private set; }

        public static int CellCount => Cells.Count;

        // The sum and count of the heights of the matched nodes above the
        // positions asked for, for their average.
        private static float _dySum;
        private static int _dyCount;

        public static void Clear()
        {
            Cells.Clear();
            // Resets where collecting stands, so the next Collect starts from the first course
            // node.
            Count = _node = _course = 0;
            _dySum = 0;
            _dyCount = 0;
        }

        /// <summary>
        /// The cell's x fills the high 32 bits and its z the low 32, unsigned. With cx 1 and cz -1
        /// the key is 0x1FFFFFFFF. Without the uint cast, -1 would fill all 64 bits and flip cx's
        /// half.
        /// </summary>
        private static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

        // The floor's height found at the last matched position.
        public static float FoundY;

        // One pass of the graph this frame, spending at most the budget's nodes;
        // true once every course node has been collected.
        public static bool Collect(int budget)
        {
            var courses = AIGraph.AIG_CourseNode.s_allNodes;
            // With no graph yet, collecting counts as done.
            if (courses == null) return true;

            int courseCount = courses.Count;
            while (_course < courseCount && budget > 0)
            {
                AIGraph.AIG_CourseNode node = courses[_course];
                var nodes = node != null && node.m_area != null && node.m_nodeCluster != null ? node.m_nodeCluster.m_nodes : null;
                if (nodes == null) { _course++; _node = 0; continue; }

                int index = LevelMesh.IndexFor(node.m_area);
                int nodeCount = nodes.Count;
                // Null nodes use up budget too. _node is kept between calls, so a cluster cut
                // short resumes at the same node next frame.
                for (; _node < nodeCount && budget > 0; budget--)
                {
                    AIGraph.AIG_INode target = nodes[_node];
                    if (target != null)
                    {
                        Vector3 position = target.Position;

                        // Floor, not truncation, so x of -0.5 falls in cell -1, not cell 0.
                        long key = Key((int)Mathf.Floor(position.x / Cell), (int)Mathf.Floor(position.z / Cell));
                        if (!Cells.TryGetValue(key, out List<Node> cell)) Cells[key] = cell = new List<Node>(4);
                        cell.Add(new Node { X = position.x, Y = position.y, Z = position.z, Area = index });
                        Count++;
                    }
                    _node++;
                }

                // Moves to the next course node only once this cluster is finished.
                if (_node >= nodeCount) { _course++; _node = 0; }
            }

            return _course >= courseCount;
        }

        // The area of the nearest node within the reach of a position; -1 for none.
        // A match is counted in the average unless count is false.
        public static int AreaAt(float x, float y, float z, bool count = true, float reach = Reach)
        {
            int cx = (int)Mathf.Floor(x / Cell), cz = (int)Mathf.Floor(z / Cell);
            // Cells searched on each side. With reach 2.5 and cells of 1 m, that is 3, a 7 by 7
            // block.
            int span = (int)Mathf.Ceil(reach / Cell);

            // The height counts twice in the distance.
            float reach2 = reach * reach, best = 0;
            int found = -1;
            for (int i = -span; i <= span; i++) for (int j = -span; j <= span; j++)
            {
                if (!Cells.TryGetValue(Key(cx + i, cz + j), out List<Node> cell)) continue;
                foreach (Node n in cell)
                {
                    // The node is lowered by Below, and its height difference doubled: a node 1 m
                    // above weighs like one 2 m away across.
                    float dx = n.X - x, dz = n.Z - z, dy = (n.Y - Below - y) * 2;
                    float d = dx * dx + dz * dz + dy * dy;
                    // reach2 shrinks to the best distance so far. A tie keeps the node found
                    // first.
                    if (d >= reach2) continue;

                    reach2 = d;
                    // The node's height above the position, without Below.
                    best = n.Y - y;
                    found = n.Area;
                }
            }
            if (found >= 0 && count)
            {
                _dySum += best;
                _dyCount++;
            }
            // FoundY changes only on a match and otherwise keeps its last value.
            if (found >= 0) FoundY = y + best - Below;
            return found;
        }

        // For the count: the nodes, the cells and the average height of a match
        // above the position. Zero when nothing has matched yet.
        public static string Describe() => $"{Count} nodes in {Cells.Count} cells, the nearest {(_dyCount > 0 ? _dySum / _dyCount : 0):0.00} m above the floor on average";

        // AreaAt, tried at the position and in steps of 0.6 m down to 2.4 m below
        // it, then 0.6 m above it; not counted in the average.
        public static int AreaNear(Vector3 p)
        {
            for (int step = 0; step < 5; step++)
            {
                // Heights tried are 0, 0.6, 1.2, 1.8 and 2.4 m below the position.
                int found = AreaAt(p.x, p.y - step * 0.6f, p.z, false);
                if (found >= 0) return found;
            }
            return AreaAt(p.x, p.y + 0.6f, p.z, false);
        }
    }
}
