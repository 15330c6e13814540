/*
 * Builds a spatial hash of the level's AI graph nodes, each placed in the 1 m column of x and z it
 * stands in and tagged with the area index LevelMesh gives its course node. Collect is called
 * again and again with a node budget and resumes where it stopped, until every course node has
 * been read. AreaAt then finds the nearest node to a spot, and AreaNear tries a few heights below
 * and above. Current is the one shared instance, and Clear replaces it with an empty one. FoundY
 * keeps the floor height from the last successful lookup.
 */
using System.Collections.Generic;
using AIGraph;
using UnityEngine;

namespace Map3D;

// The level's nodes, by where they are: which area, and the height of its floor under each place.
internal sealed class AreaGrid {
    public const float Cell = 1f;       // a cell a metre across
    public const float Reach = 2.5f;    // how far from a spot a node is looked for
    public const float Far = 7f;        // the wider reach, for a spot past its nodes
    private const float Below = 0.05f; // a node's spot is a little above its floor
    /// <summary>
    /// the course index and the node index within it, kept between calls to Collect so reading
    /// resumes at the node after the last one read.
    /// </summary>
    private int _node;
    private int _course;
    /// <summary>
    /// sum and count of the height from a spot to its nearest node, over the lookups made with
    /// count set; Describe prints their mean.
    /// </summary>
    private float _dySum;
    private int _dyCount;

    private readonly Dictionary<long, List<Node>> _cells = new Dictionary<long, List<Node>>();
    private struct Node { public float X, Y, Z; public int Area; }

    public AreaGrid() { }

    public int Count { get; private set; }

    public static AreaGrid Current { get; private set; } = new AreaGrid();
    public static void Clear() => Current = new AreaGrid();

    // the floor height under the last spot an area was found at
    public float FoundY;
    public static float Found => Current.FoundY;

    /// <summary>
    /// cx goes in the upper 32 bits and cz, as unsigned, in the lower, so a negative cz cannot
    /// spread its sign bits over cx; cx 1 and cz -1 give 0x1FFFFFFFF.
    /// </summary>
    private static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

    // some nodes a frame: there are none of them in the first frames, and the level's are thousands.
    public bool Collect(int budget) {
        var courses = AIG_CourseNode.s_allNodes;
        // with no node list yet there is nothing to read, and the method reports itself done.
        if (courses == null) return true;
        int nc = courses.Count;
        while (_course < nc && budget > 0) {
            var course = courses[_course];
            var list = course != null && course.m_area != null && course.m_nodeCluster != null ? course.m_nodeCluster.m_nodes : null;
            // a course without an area or a node cluster is passed over, and the node cursor is
            // reset for the next one.
            if (list == null) { _course++; _node = 0; continue; }
            int area = LevelMesh.IndexFor(course.m_area);
            int n = list.Count;
            while (_node < n && budget > 0) {
                var node = list[_node];
                if (node != null) {
                    var p = node.Position;
                    // Floor puts x = -0.5 in cell -1, where a plain cast would put it in cell 0.
                    long key = Key((int)Mathf.Floor(p.x / Cell), (int)Mathf.Floor(p.z / Cell));
                    if (!_cells.TryGetValue(key, out var bucket)) _cells[key] = bucket = new List<Node>(4);
                    bucket.Add(new Node { X = p.x, Y = p.y, Z = p.z, Area = area });
                    Count++;
                }
                // null nodes still use up budget, so each call visits at most budget nodes.
                _node++; budget--;
            }
            // the course advances only once all its nodes are read; if the budget ran out part
            // way, the next call resumes at _node in the same course.
            if (_node >= n) { _course++; _node = 0; }
        }
        return _course >= nc; // the level's nodes are all of them
    }

    public void EachNode(System.Action<float, float, float, int> f) {
        foreach (var bucket in _cells.Values)
            foreach (var n in bucket) f(n.X, n.Y - Below, n.Z, n.Area);
    }

    // The area of the node nearest the spot within reach, measured in three dimensions with the
    // height counting double, so that a floor above or below is farther than one at the same level.
    public int AreaAt(float x, float y, float z, bool count = true, float reach = Reach) {
        int cx = (int)Mathf.Floor(x / Cell), cz = (int)Mathf.Floor(z / Cell);
        // reach 2.5 gives r 3, so a 7 by 7 block of cells around the spot is searched.
        int r = (int)Mathf.Ceil(reach / Cell);
        // starting best at reach squared means that no node farther than reach, in the weighted
        // distance, is ever chosen.
        float best = reach * reach, dyBest = 0f;
        int area = -1;
        for (int dx = -r; dx <= r; dx++)
            for (int dz = -r; dz <= r; dz++) {
                if (!_cells.TryGetValue(Key(cx + dx, cz + dz), out var bucket)) continue;
                foreach (var n in bucket) {
                    float ddx = n.X - x, ddz = n.Z - z;
                    // a node's spot is a little over its floor
                    float dyWeighted = (n.Y - Below - y) * 2f;
                    // doubling the height means a node straight above at a floor gap of 1 m gives
                    // d 4 and is found, while one at 1.3 m gives 6.76, over the 6.25 limit.
                    float d = ddx * ddx + ddz * ddz + dyWeighted * dyWeighted;
                    if (d >= best) continue;
                    best = d; dyBest = n.Y - y; area = n.Area;
                }
            }
        if (area >= 0 && count) { _dySum += dyBest; _dyCount++; }
        // FoundY is the chosen node's own floor height, and it keeps its old value when no node is
        // found.
        if (area >= 0) FoundY = y + dyBest - Below;
        return area;
    }

    // the area at the spot, or at one a little below it, or else at one a little above it.
    public static int AreaNear(Vector3 p) {
        var grid = Current;
        // tries the spot, then 0.6, 1.2, 1.8 and 2.4 m below it; only if all five miss is 0.6 m
        // above tried.
        for (int level = 0; level < 5; level++) { // steps of 0.6 m below the spot
            int midair = grid.AreaAt(p.x, p.y - level * 0.6f, p.z, count: false, Reach);
            if (midair >= 0) return midair;
        }
        return grid.AreaAt(p.x, p.y + 0.6f, p.z, count: false, Reach);
    }

    public string Describe() =>
        $"{Count} nodes in {_cells.Count} cells, the nearest {(_dyCount > 0 ? _dySum / _dyCount : 0f):0.00} m above the floor on average";
}
