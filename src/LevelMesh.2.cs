using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LevelGeneration;
using UnityEngine;

namespace Map3D;

/// <summary>
///     The level's map as one mesh, built from the game's own navmesh over several frames. The floor is cut into
///     one-metre pieces, and a low wall stands on each open edge. Every piece belongs to a game area, which sets its
///     colour and its sub-mesh by how far that area has been explored.
/// </summary>
internal static class LevelMesh
{
    public const float WallHeight = 0.6f; // the height of the wall drawn on top of the outline.

    public static readonly List<LG_Area> Areas = new();
    private static readonly Dictionary<IntPtr, int> AreaIndex = new();
    private static readonly List<Vector3> Pos = new();
    private static readonly List<int> PosArea = new(); // which area each position lies in, -1 if none.
    private static readonly List<int> Tris = new();
    private static readonly Stopwatch Clock = new();
    private static readonly Stopwatch Spent = new(); // all the time the part's work has taken.
    /// <summary>
    /// A triangle gains at most one vertex per cut, and four cuts make it at most 7, so 12 is
    /// enough room for every clip.
    /// </summary>
    private static readonly Vector3[] Tri3 = new Vector3[3], Col = new Vector3[12], Piece = new Vector3[12], Tmp = new Vector3[12];
    private static readonly List<float> Cross = new();
    private static Step _step = Step.Idle;
    private static Vector3[] _v;
    private static int[] _t;
    private static int _at;
    private static List<int>[] _floorsOf, _wallsOf; // per area: the pieces that make it up; the last one has the ones no area has.
    private static float[] _midX, _midY, _midZ;     // the middles of the pieces that have an area, to name its floor the way the map names it.
    private static int[] _midN;
    private static string[] _names;
    private static List<(int, int, int)> _edges;    // the edges used only once: the level's edge, each with the triangle it's in.
    private static int _pieces, _piecesNone, _wallPieces, _wallsNone, _wallsOpen; // how it's gone, for the driver's log.
    private static Dictionary<long, List<int>> _triCells;                         // which triangles are in a square of the ground, to ask where there's ground.
    private const float TriCell = 4f;
    private static float _startedAt;
    private static int _errors;
    public static float MinY, MaxY; // the highest and lowest points of the game's level ground (vertices, walls not): for the bigger view's height bar.
    public static Mesh Mesh { get; private set; }
    public static bool Ready => Mesh != null && !Mesh.WasCollected && _step == Step.Done;

    /// <summary>The index of a game area, -1 if it has none (yet).</summary>
    public static int IndexOf(LG_Area area) => area != null && AreaIndex.TryGetValue(area.Pointer, out var a) ? a : -1;
    public static int IndexFor(LG_Area area) // a piece's area, a new number the first time it's seen.
    {
        // Numbers are given in first-seen order and stay the same until Drop.
        if (AreaIndex.TryGetValue(area.Pointer, out var a)) return a;
        a = Areas.Count;
        Areas.Add(area);
        AreaIndex[area.Pointer] = a;
        return a;
    }

    /// <summary>How far the mesh has got, or what it was made of once it's done: for the log.</summary>
    public static string Describe() =>
        _step != Step.Done
            ? $"{_step}{(_step == Step.Floors ? $" {_at}/{_t?.Length / 3}" : "")}"
            : $"{_pieces} floor pieces ({_piecesNone} in no area), {_wallPieces} wall pieces ({_wallsNone} in no area; " +
              $"{_wallsOpen} more left out, the floor going on behind them), {Areas.Count} areas, heights {MinY:0.#} to {MaxY:0.#}; {AreaGrid.Describe()}";

    public static void Drop(string why)
    {
        if (_step != Step.Idle) Plugin.L.LogInfo($"level mesh: dropped ({why})");
        _step = Step.Idle;
        _v = null;
        _t = null;
        _edges = null;
        _triCells = null;
        Areas.Clear();
        AreaIndex.Clear();
        Pos.Clear();
        PosArea.Clear();
        Tris.Clear();
        _wallsOf = null;
        _floorsOf = null;
        _midN = null;
        AreaGrid.Clear();
        // An error here is swallowed, so Drop always finishes clearing.
        try { if (Mesh != null && !Mesh.WasCollected) UnityEngine.Object.Destroy(Mesh); } catch { }
        Mesh = null;
        Explored.Clear();
        Things.Clear();
        BigMap.Clear();
    }

    /// <summary>A copy of the game's navmesh is taken, and the work on it starts over the next frames.</summary>
    private static void Take(Mesh nav)
    {
        // Everything from an earlier level is cleared first. With no navmesh the step stays Idle.
        Drop("a new level");
        if (nav == null || nav.WasCollected) { Plugin.L.LogWarning("level mesh: the game's map made no navmesh"); return; }
        // These are copied into arrays of its own, so the later steps never read the game's mesh.
        var v = nav.vertices;
        var t = nav.triangles;
        _v = new Vector3[v.Length];
        for (var i = 0; i < v.Length; i++) _v[i] = v[i];
        _t = new int[t.Length];
        for (var i = 0; i < t.Length; i++) _t[i] = t[i];
        MinY = float.MaxValue;
        MaxY = float.MinValue;
        foreach (var p in _v) { MinY = Math.Min(MinY, p.y); MaxY = Math.Max(MaxY, p.y); }
        _at = 0;
        _pieces = _piecesNone = _wallPieces = _wallsNone = _wallsOpen = 0;
        _startedAt = Time.realtimeSinceStartup;
        Spent.Reset();
        _step = Step.Nodes;
        Plugin.L.LogInfo($"level mesh: the game's navmesh taken: {_v.Length} vertices, {_t.Length / 3} triangles, heights {MinY:0.#} to {MaxY:0.#}");
    }

    /// <summary>Whether the game is in one of the states the mesh is worked on in.</summary>
    private static bool Built()
    {
        var s = (int)GameStateManager.CurrentStateName;
        return s >= 7 && s <= 10;
    }

    public static void Update()
    {
        // Outside the states 7 to 10 the work waits, and nothing done so far is lost.
        if (_step == Step.Idle || _step == Step.Done || !Built()) return;
        try
        {
            Clock.Restart();
            Spent.Start();
            // Work stops after 4 ms, but only between batches (1000 nodes, 200 triangles, 300
            // edges), so a frame can run over by one batch.
            while (_step != Step.Done && Clock.Elapsed.TotalMilliseconds < 4)
                switch (_step)
                {
                    case Step.Nodes:
                        // Prepare needs every area already found, so it runs only after Collect is
                        // through.
                        if (AreaGrid.Collect(1000)) { _step = Step.Floors; _at = 0; Prepare(); }
                        break;
                    case Step.Floors: Floors(); break;
                    case Step.Walls: WallPieces(); break;
                    case Step.Make: Make(); break;
                }
            Spent.Stop();
        }
        catch (Exception e)
        {
            Spent.Stop();
            // Drop never resets _errors, so at most five errors are logged since loading.
            if (_errors++ < 5) Plugin.L.LogError($"level mesh: {e}");
            Drop("an error");
        }
    }

    private static void Prepare()
    {
        // There is one slot more than there are areas: the last one holds pieces with no area.
        // Prepare runs once, when AreaGrid.Collect has finished, so every array here is sized
        // then.
        var n = Areas.Count + 1;
        _floorsOf = new List<int>[n];
        _wallsOf = new List<int>[n];
        for (var i = 0; i < n; i++) { _floorsOf[i] = new List<int>(); _wallsOf[i] = new List<int>(); }
        _midX = new float[n]; _midY = new float[n]; _midZ = new float[n]; _midN = new int[n];
        _names = new string[n];
        for (var i = 0; i < Areas.Count; i++) // the name the game gives the area: its zone's prefix and number, then the area's suffix.
        {
            var ld = Areas[i];
            var z = ld.m_zone;
            // Trim removes the space left when the prefix is empty.
            var prefix = z != null && z.NavInfo != null ? $"{z.NavInfo.PrefixLong} {z.NavInfo.Number}".Trim() : "";
            var suf = ld.m_navInfo != null ? ld.m_navInfo.Suffix : "";
            _names[i] = (prefix + suf).ToUpperInvariant();
        }
    }

    /// <summary>An area's middle, a little above its floor, and its name: false while there's none yet.</summary>
    public static bool Middle(int area, out Vector3 at, out string name)
    {
        at = default;
        name = "";
        // _midN is null until Prepare. An area with no pieces has no middle.
        if (_midN == null || area < 0 || area >= Areas.Count || _midN[area] == 0) return false;
        float n = _midN[area];
        // The middle is half a metre above the mean height of its pieces.
        at = new Vector3(_midX[area] / n, _midY[area] / n + 0.5f, _midZ[area] / n);
        name = _names[area] ?? "";
        return true;
    }

    /// <summary>The navmesh's triangles cut into one-metre squares, a few hundred triangles per call.</summary>
    private static void Floors()
    {
        var n = _t.Length / 3;
        var end = Math.Min(n, _at + 200);
        while (_at < end)
        {
            var i = _at * 3;
            Tri3[0] = _v[_t[i]]; Tri3[1] = _v[_t[i + 1]]; Tri3[2] = _v[_t[i + 2]];
            var x0 = MathF.Min(Tri3[0].x, MathF.Min(Tri3[1].x, Tri3[2].x));
            var x1 = MathF.Max(Tri3[0].x, MathF.Max(Tri3[1].x, Tri3[2].x));
            // Each column, from gx to gx + 1, is clipped from the triangle, and then each row. For
            // x from 0.3 to 2.7 that is columns 0, 1 and 2.
            for (int gx = (int)MathF.Floor(x0), gx1 = (int)MathF.Floor(x1); gx <= gx1; gx++)
            {
                var m = Cut(Tri3, 3, Tmp, true, gx, 1);
                m = Cut(Tmp, m, Col, true, gx + 1, -1);
                // Fewer than three vertices is a line or nothing, with no floor in this column.
                if (m < 3) continue;
                float z0 = float.MaxValue, z1 = float.MinValue;
                for (var k = 0; k < m; k++) { z0 = MathF.Min(z0, Col[k].z); z1 = MathF.Max(z1, Col[k].z); }
                for (int gz = (int)MathF.Floor(z0), gz1 = (int)MathF.Floor(z1); gz <= gz1; gz++)
                {
                    var c = Cut(Col, m, Tmp, false, gz, 1);
                    c = Cut(Tmp, c, Piece, false, gz + 1, -1);
                    if (c >= 3) AddPiece(Piece, c);
                }
            }
            _at++;
        }
        // FindEdges does its whole pass in this one call, outside the batches.
        if (_at >= n) { _step = Step.Walls; _at = 0; FindEdges(); }
    }

    /// <summary>The navmesh's open edges, and which triangles lie in each square of the ground.</summary>
    private static void FindEdges()
    {
        var first = new Dictionary<(int, int, int), int>(_v.Length);
        var rep = new int[_v.Length];
        // Without this weld, vertices repeated at one spot would make every shared edge look used
        // once, and a wall would stand on every triangle's side.
        for (var i = 0; i < _v.Length; i++) // vertices at the same spot are taken as one.
        {
            var p = _v[i];
            var k = (Round(p.x), Round(p.y), Round(p.z));
            if (!first.TryGetValue(k, out var r)) { r = i; first[k] = i; }
            rep[i] = r;
        }
        // the number of triangles each edge is in, and one of them: the edge used once is the level's edge.
        var edges = new Dictionary<long, (int n, int a, int b, int tri)>(_t.Length);
        for (var t = 0; t < _t.Length / 3; t++)
            for (var k = 0; k < 3; k++)
            {
                var a = rep[_t[t * 3 + k]];
                var b = rep[_t[t * 3 + (k + 1) % 3]];
                // Both ends welded into one vertex: the edge has no length and is left out.
                if (a == b) continue;
                // The smaller vertex goes in the high 32 bits, so both windings of a shared edge
                // get one key; for vertices 3 and 7 it is always 3 << 32 | 7.
                var key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
                edges[key] = edges.TryGetValue(key, out var e) ? (e.n + 1, e.a, e.b, e.tri) : (1, a, b, t);
            }
        _edges = new List<(int, int, int)>();
        foreach (var e in edges.Values)
        {
            // Only an edge in exactly one triangle is open. Edges in two or more triangles get no
            // wall.
            if (e.n != 1) continue;
            _edges.Add((e.a, e.b, e.tri));
        }
        // The triangles in each square of the ground: where there's ground, for the walls.
        _triCells = new Dictionary<long, List<int>>();
        for (var t = 0; t < _t.Length / 3; t++)
        {
            var a = _v[_t[t * 3]];
            var b = _v[_t[t * 3 + 1]];
            var c = _v[_t[t * 3 + 2]];
            var x0 = (int)MathF.Floor(MathF.Min(a.x, MathF.Min(b.x, c.x)) / TriCell);
            var x1 = (int)MathF.Floor(MathF.Max(a.x, MathF.Max(b.x, c.x)) / TriCell);
            var z0 = (int)MathF.Floor(MathF.Min(a.z, MathF.Min(b.z, c.z)) / TriCell);
            var z1 = (int)MathF.Floor(MathF.Max(a.z, MathF.Max(b.z, c.z)) / TriCell);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    // The same key as in FloorAt: x in the high bits, z as uint in the low 32, so
                    // negative cells keep their own key. The two must stay alike.
                    var k = (long)x << 32 ^ (uint)z;
                    if (!_triCells.TryGetValue(k, out var l)) _triCells[k] = l = new List<int>(8);
                    l.Add(t);
                }
        }
    }

    /// <summary>Whether any navmesh floor is there, within the given height of (x, y, z).</summary>
    private static bool FloorAt(float x, float y, float z, float reach)
    {
        var k = (long)(int)MathF.Floor(x / TriCell) << 32 ^ (uint)(int)MathF.Floor(z / TriCell);
        // No triangle in this cell means no floor.
        if (!_triCells.TryGetValue(k, out var l)) return false;
        foreach (var t in l)
        {
            var a = _v[_t[t * 3]];
            var b = _v[_t[t * 3 + 1]];
            var c = _v[_t[t * 3 + 2]];
            // Barycentric test on x and z only. The height is then taken from the triangle and
            // compared to reach. A triangle with no area seen from above is skipped, as it would
            // divide by nearly zero.
            var d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (MathF.Abs(d) < 1e-9f) continue;
            var u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d;
            var v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
            var w = 1 - u - v;
            if (u < 0 || v < 0 || w < 0) continue;
            if (MathF.Abs(u * a.y + v * b.y + w * c.y - y) <= reach) return true;
        }
        return false;
    }

    /// <summary>A wall on each open edge, cut at the one-metre grid's lines, a few hundred edges per call.</summary>
    private static void WallPieces()
    {
        var end = Math.Min(_edges.Count, _at + 300);
        while (_at < end)
        {
            var (a, b, tri) = _edges[_at];
            var p = _v[a];
            var q = _v[b];
            var i = tri * 3;
            var c0 = _v[_t[i]];
            var c1 = _v[_t[i + 1]];
            var c2 = _v[_t[i + 2]];
            float cx = (c0.x + c1.x + c2.x) / 3, cz = (c0.z + c1.z + c2.z) / 3;
            float nx = -(q.z - p.z), nz = q.x - p.x, l = MathF.Sqrt(nx * nx + nz * nz);
            // The normal is flipped to point away from its triangle's middle, so the probe below
            // looks past the edge. If the edge has no length, the probe is skipped.
            if (l > 1e-5f) { nx /= l; nz /= l; if (nx * (cx - (p.x + q.x) * 0.5f) + nz * (cz - (p.z + q.z) * 0.5f) > 0) { nx = -nx; nz = -nz; } }
            // the edge cut where it crosses the grid's lines.
            Cross.Clear();
            Cross.Add(0);
            AddCrossings(p.x, q.x, 1f);
            AddCrossings(p.z, q.z, 1f);
            Cross.Add(1);
            Cross.Sort();
            for (var k = 0; k + 1 < Cross.Count; k++)
            {
                var u0 = Cross[k];
                var u1 = Cross[k + 1];
                // A grid corner crossed on x and z at once gives two equal t values; the empty
                // part between them is skipped.
                if (u1 - u0 < 1e-4f) continue;
                var e0 = Lerp(p, q, u0);
                var e1 = Lerp(p, q, u1);
                var ux = (e0.x + e1.x) * 0.5f;
                var uy = (e0.y + e1.y) * 0.5f;
                var uz = (e0.z + e1.z) * 0.5f;
                // Floor just past the edge: the ground goes on there, so no wall.
                var off = 0.06f;
                // Ground within half a metre in height, 6 cm outside the edge, means this is a
                // seam between navmesh pieces rather than the level's edge. It is counted in
                // _wallsOpen and given no wall.
                if (l > 1e-5f && FloorAt(ux + nx * off, uy, uz + nz * off, 0.5f)) { _wallsOpen++; continue; }
                // The wall's middle moved a little toward its triangle's middle, to find its area.
                var week = 0.35f;
                float vx = cx - ux, vz = cz - uz, d = MathF.Sqrt(vx * vx + vz * vz);
                // A point on the edge itself can fall between two areas. Moving it 0.35 m toward
                // its triangle's middle looks up the area on its own floor.
                if (d > 1e-4f) { ux += vx / d * week; uz += vz / d * week; }
                var area = AreaGrid.AreaAt(ux, uy, uz, true, 2.5f);
                if (area < 0) area = AreaGrid.AreaAt(ux, uy, uz, false, 7f);
                _wallPieces++;
                if (area < 0) _wallsNone++;
                var v0 = Pos.Count;
                Pos.Add(e0);
                Pos.Add(e1);
                Pos.Add(new Vector3(e1.x, e1.y + WallHeight, e1.z));
                Pos.Add(new Vector3(e0.x, e0.y + WallHeight, e0.z));
                for (var j = 0; j < 4; j++) PosArea.Add(area);
                // This records the first of six indices; Make and Refresh read Tris[t] to Tris[t +
                // 5] for each wall.
                _wallsOf[area < 0 ? Areas.Count : area].Add(Tris.Count);
                Tris.Add(v0); Tris.Add(v0 + 1); Tris.Add(v0 + 2);
                Tris.Add(v0); Tris.Add(v0 + 2); Tris.Add(v0 + 3);
            }
            _at++;
        }
        if (_at >= _edges.Count) _step = Step.Make;
    }

    /// <summary>The mesh itself, coloured per area, out of the pieces collected.</summary>
    private static void Make()
    {
        var n = Areas.Count;
        var nverts = Pos.Count;
        // The colours, once per area, and which vertices belong to walls.
        var floorColor = new Color32[n + 1];
        var wallColor = new Color32[n + 1];
        for (var i = 0; i <= n; i++)
        {
            var (h, bw) = Hue(i);
            floorColor[i] = Linear(bw ? (0.36f, 0.38f, 0.41f) : Hsv(h, 0.42f, 0.58f), 0.74f);
            wallColor[i] = Linear(bw ? (0.7f, 0.73f, 0.76f) : Hsv(h, 0.16f, 1f), 0.96f);
        }
        var colors = new Color32[nverts];
        var isWall = new bool[nverts];
        for (var a = 0; a <= n; a++)
            foreach (var t in _wallsOf[a])
                for (var k = 0; k < 6; k++) isWall[Tris[t + k]] = true;
        for (var i = 0; i < nverts; i++)
        {
            // -1, no area, takes the last colour, the grey one.
            var j = PosArea[i] < 0 ? n : PosArea[i];
            colors[i] = isWall[i] ? wallColor[j] : floorColor[j];
        }
        Mesh = new Mesh
        {
            name = "3DMap level",
            hideFlags = HideFlags.HideAndDontSave,
            indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            vertices = Pos.ToArray(),
            colors32 = colors,
            subMeshCount = (int)Sub.Count,
            bounds = new Bounds(Vector3.zero, Vector3.one * 100000f),
        };
        // Done must be set before Refresh, which does nothing until Ready.
        _step = Step.Done;
        _v = null;
        _edges = null;
        _triCells = null;
        Refresh();
        Plugin.L.LogInfo($"level mesh: made in {Time.realtimeSinceStartup - _startedAt:0.00} s ({Spent.Elapsed.TotalMilliseconds:0} ms of work): {Describe()}, {nverts} vertices, {Tris.Count / 3} triangles");
    }

    /// <summary>Sort the finished surface into its six bits again now a part was explored or its state changed (Explored/Next/Rest and which skin).</summary>
    public static void Refresh()
    {
        if (!Ready) return;
        var subs = new List<int>[(int)Sub.Count];
        for (var i = 0; i < subs.Length; i++) subs[i] = new List<int>();
        for (var i = 0; i <= Areas.Count; i++)
        {
            // The last slot, pieces with no area, is always sorted as explored.
            var s = i < Areas.Count ? Explored.StateOf(i) : Explored.State.Explored;
            var floor = subs[(int)(s == Explored.State.Explored ? Sub.FloorExplored : s == Explored.State.Next ? Sub.FloorNext : Sub.FloorRest)];
            var wall = subs[(int)(s == Explored.State.Explored ? Sub.WallExplored : s == Explored.State.Next ? Sub.WallNext : Sub.WallRest)];
            foreach (var t in _floorsOf[i])
            {
                floor.Add(Tris[t]);
                floor.Add(Tris[t + 1]);
                floor.Add(Tris[t + 2]);
            }
            foreach (var t in _wallsOf[i])
                for (var k = 0; k < 6; k++) wall.Add(Tris[t + k]);
        }
        for (var s = 0; s < subs.Length; s++) Mesh.SetIndices(subs[s].ToArray(), MeshTopology.Triangles, s, false);
    }

    /// <summary>One convex piece of floor, unless it's too small: its area found from its middle, and its triangles added.</summary>
    private static void AddPiece(Vector3[] poly, int n)
    {
        float area = 0, cx = 0, cy = 0, cz = 0;
        var o = poly[0];
        for (var i = 1; i + 1 < n; i++)
        {
            var a = poly[i];
            var b = poly[i + 1];
            var ux = a.x - o.x;
            var uy = a.y - o.y;
            var uz = a.z - o.z;
            var vx = b.x - o.x;
            var vy = b.y - o.y;
            var vz = b.z - o.z;
            var nx = uy * vz - uz * vy;
            var ny = uz * vx - ux * vz;
            var nz = ux * vy - uy * vx;
            area += MathF.Sqrt(nx * nx + ny * ny + nz * nz) * 0.5f;
        }
        // Slivers under 5 cm² left by cutting along a line are dropped and given no vertices.
        if (area < 5e-4f) return;
        for (var i = 0; i < n; i++)
        {
            cx += poly[i].x;
            cy += poly[i].y;
            cz += poly[i].z;
        }
        // Which area the piece's middle is in: first nearby, then further off.
        var area_ = AreaGrid.AreaAt(cx / n, cy / n, cz / n, true, 2.5f);
        if (area_ < 0) area_ = AreaGrid.AreaAt(cx / n, cy / n, cz / n, false, 7f);
        _pieces++;
        if (area_ < 0) _piecesNone++;
        else
        {
            // Every piece with an area counts toward that area's middle.
            _midX[area_] += cx / n;
            _midY[area_] += cy / n;
            _midZ[area_] += cz / n;
            _midN[area_]++;
        }
        var start = Pos.Count;
        for (var i = 0; i < n; i++)
        {
            Pos.Add(poly[i]);
            PosArea.Add(area_);
        }
        var l = _floorsOf[area_ < 0 ? Areas.Count : area_];
        for (var i = 1; i + 1 < n; i++) // fan triangulation: the pieces are convex by the division above.
        {
            // This records the first of three indices; Refresh reads Tris[t] to Tris[t + 2].
            l.Add(Tris.Count);
            Tris.Add(start);
            Tris.Add(start + i);
            Tris.Add(start + i + 1);
        }
    }

    /// <summary>Clip a polygon to one side of a grid line on x or z, the side given by the sign.</summary>
    private static int Cut(Vector3[] src, int n, Vector3[] dst, bool onX, float at, float sign)
    {
        var m = 0;
        for (var i = 0; i < n; i++)
        {
            var p = src[i];
            var q = src[i + 1 < n ? i + 1 : 0];
            var pd = sign * ((onX ? p.x : p.z) - at);
            var qd = sign * ((onX ? q.x : q.z) - at);
            // A vertex on the line (pd == 0) is kept, so pieces on either side share it.
            if (pd >= 0) dst[m++] = p;
            if (pd >= 0 != qd >= 0)
            {
                // The signs differ here, so pd - qd is never zero. For pd 0.3 and qd -0.1, t is
                // 0.75.
                var t = pd / (pd - qd);
                dst[m++] = new Vector3(p.x + (q.x - p.x) * t, p.y + (q.y - p.y) * t, p.z + (q.z - p.z) * t);
            }
        }
        return m;
    }

    /// <summary>Where, from 0 to 1, the way from u to w crosses the grid's lines c apart.</summary>
    private static void AddCrossings(float u, float w, float c)
    {
        if (MathF.Abs(w - u) < 1e-6f) return;
        var lo = MathF.Min(u, w);
        var hi = MathF.Max(u, w);
        // The loop starts at the first line at or above lo. Only t strictly between 0 and 1 is
        // kept, since 0 and 1 are added by the caller. For u 0.5 and w 2.5, t is 0.25 and 0.75.
        for (var g = MathF.Ceiling(lo / c) * c; g < hi; g += c)
        {
            var t = (g - u) / (w - u);
            if (t > 0 && t < 1) Cross.Add(t);
        }
    }

    private static Vector3 Lerp(Vector3 a, Vector3 b, float t) => new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);

    /// <summary>An area's hue by its zone's number, or grey for no area.</summary>
    private static (float, bool) Hue(int area)
    {
        if (area < 0 || area >= Areas.Count) return (0, true);
        var z = Areas[area].m_zone;
        var n = z != null && z.NavInfo != null ? z.NavInfo.Number : area;
        // Zone numbers stepped by 0.618 and wrapped spread the hues apart, all in 0.4 to 0.78.
        // Zone 1 gives about 0.635, and zone 2 about 0.49.
        return (0.4f + n * 0.6180339f % 1f * 0.38f, false);
    }

    private static (float, float, float) Hsv(float h, float s, float v)
    {
        var i = h * 6;
        // The % 6 takes h = 1 back to the first case.
        var n = (int)i % 6;
        i -= MathF.Floor(i);
        var p = v * (1 - s);
        var q = v * (1 - s * i);
        var t = v * (1 - s * (1 - i));
        return n switch
        {
            0 => (v, t, p),
            1 => (q, v, p),
            2 => (p, v, t),
            3 => (p, q, v),
            4 => (t, p, v),
            _ => (v, p, q),
        };
    }

    /// <summary>
    /// The colours are picked in sRGB and stored as linear, then rounded and clamped to a byte
    /// each.
    /// </summary>
    private static Color32 Linear((float, float, float) c, float alpha) =>
        new() { r = Byte(ToLinear(c.Item1)), g = Byte(ToLinear(c.Item2)), b = Byte(ToLinear(c.Item3)), a = Byte(alpha) };

    /// <summary>sRGB to linear.</summary>
    private static float ToLinear(float s) => s <= 0.04045f ? s / 12.92f : MathF.Pow((s + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// One step is 1/50 m, so 1.234 and 1.24 both give 62 and are welded.
    /// </summary>
    private static int Round(float v) => (int)MathF.Round(v * 50); // two centimetres: the faces' collapse's vertex noise, not a real corner.

    private static byte Byte(float x) => (byte)Math.Clamp((int)(x * 255f + 0.5f), 0, 255);

    [HarmonyPatch(typeof(MapDetails), nameof(MapDetails.OnLevelCleanup))]
    private static class Cleanup
    {
        private static void Postfix() => Drop("the level was cleaned up");
    }

    [HarmonyPatch(typeof(MapDetails), nameof(MapDetails.Extract))]
    private static class Taken
    {
        private static void Postfix(MapDetails __instance)
        {
            try { Take(__instance != null ? __instance.m_navmesh : null); }
            catch (Exception e) { if (_errors++ < 5) Plugin.L.LogError($"level mesh: {e}"); Drop("an error"); }
        }
    }

    public enum Sub
    {
        FloorExplored, FloorNext, FloorRest, WallExplored, WallNext, WallRest, Count
    }

    /// <summary>Where the work on the mesh is: nothing started, areas, floors, walls, the mesh made, done.</summary>
    private enum Step { Idle, Nodes, Floors, Walls, Make, Done }
}
