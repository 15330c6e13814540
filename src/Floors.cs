/*
 * Holds the level's floor triangles handed over by Set, with each 4 m cell of x and z listing the
 * triangles in it, and per-triangle flags for isolated pieces and their size. Hit walks a ray
 * through these cells in order and tests each listed triangle with Meets. Under and LeftOutUnder
 * find the faces straight below a spot using barycentric coordinates in x and z. Shown decides
 * whether a point counts as drawn by asking AreaGrid for its area and Explored for that area's
 * state, under Settings.Reveal and Settings.Inaccessible. Before Set and after Clear, Ready is
 * false and the queries return false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map3D;

// The level's floor faces, in cells, for finding where a ray meets the floor and how high
// the floor is under a spot, counting only the faces whose area is drawn.
internal static class Floors {
    public const float CellSize = 4f;
    private static Vector3[] _v;
    private static int[] _t;
    /// <summary>
    /// maps a cell key to the triangles listed there; triangle i's corners are _v[_t[3i]],
    /// _v[_t[3i+1]] and _v[_t[3i+2]].
    /// </summary>
    private static Dictionary<long, List<int>> _cells;
    /// <summary>
    /// _island and _pieceArea are indexed by triangle, like the lists in _cells.
    /// </summary>
    private static bool[] _island;
    private static float[] _pieceArea;

    public static bool Ready => _v != null;

    public static void Set(Vector3[] v, int[] t, Dictionary<long, List<int>> cells, bool[] island, float[] pieceArea) {
        _v = v; _t = t; _cells = cells; _island = island; _pieceArea = pieceArea;
    }

    // whether the area at the spot is drawn: the explored areas, those next to them, or all of them.
    public static bool Shown(float x, float y, float z) {
        var reveal = Settings.Reveal;
        var grid = AreaGrid.Current;
        int area = grid.AreaAt(x, y, z, count: false);
        // a spot near a room's edge can lie farther than 2.5 m from any node, so the 7 m reach is
        // tried before giving up.
        if (area < 0) area = grid.AreaAt(x, y, z, count: false, reach: AreaGrid.Far); // the corner of a place, past its nodes'
        // a point with no area within 7 m is drawn only when the inaccessible setting is on.
        if (area < 0) return Settings.Inaccessible;
        if (reveal == Reveal.Whole) return true;
        var s = Explored.StateOf(area);
        // outside Whole, explored areas are always drawn, and the areas next to them only under
        // Reveal.Next.
        return s == Explored.State.Explored || (reveal == Reveal.Next && s == Explored.State.Next);
    }

    public static void Clear() { _v = null; _t = null; _cells = null; _island = null; _pieceArea = null; }

    private static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

    // where a ray meets the floor, for a dot to be drawn there rather than floating above it.
    // The cells the ray passes through are walked in order, and the nearest face met in a cell
    // whose area is drawn is the hit.
    public static bool Hit(Vector3 from, Vector3 dir, float t0, float t1, out Vector3 at) {
        at = default;
        if (_v == null || t1 <= t0) return false;
        // the walk starts from the ray's point at t0, in the cell holding it.
        float px = from.x + dir.x * t0, pz = from.z + dir.z * t0;
        int cx = (int)Mathf.Floor(px / CellSize), cz = (int)Mathf.Floor(pz / CellSize);
        // when a component of dir is zero its step does not matter, because its boundary time
        // stays at float.MaxValue and is never chosen.
        int stepX = dir.x > 0f ? 1 : -1, stepZ = dir.z > 0f ? 1 : -1;
        // the t at which the ray crosses the next x boundary: from.x 1 and dir.x 2 in cell 0 cross
        // x = 4 at t 1.5, and every 2 after that (tDX = 4 / 2).
        float tMaxX = Mathf.Abs(dir.x) > 1e-6f ? ((cx + (stepX > 0 ? 1 : 0)) * CellSize - from.x) / dir.x : float.MaxValue;
        float tMaxZ = Mathf.Abs(dir.z) > 1e-6f ? ((cz + (stepZ > 0 ? 1 : 0)) * CellSize - from.z) / dir.z : float.MaxValue;
        float tDX = Mathf.Abs(dir.x) > 1e-6f ? CellSize / Mathf.Abs(dir.x) : float.MaxValue;
        float tDZ = Mathf.Abs(dir.z) > 1e-6f ? CellSize / Mathf.Abs(dir.z) : float.MaxValue;
        float entered = t0;
        bool any = Settings.Inaccessible; // an isolated place's floor is drawn only if it is asked for
        // 4096 steps caps the walk even if t1 lies very far away.
        for (int step = 0; step < 4096 && entered <= t1; step++) {
            float cellEnd = Mathf.Min(Mathf.Min(tMaxX, tMaxZ), t1);
            if (_cells.TryGetValue(Key(cx, cz), out var bucket)) {
                float best = float.MaxValue;
                foreach (int tri in bucket) {
                    if (!any && _island != null && _island[tri]) continue;
                    // a triangle listed in several cells counts only in the cell where the ray
                    // meets it, so the first cell holding a hit holds the nearest one.
                    if (!Meets(from, dir, tri, out float fit) || fit < entered - 0.01f || fit > cellEnd + 0.01f) continue;
                    if (fit < t0 || fit >= best) continue;
                    var point = new Vector3(from.x + dir.x * fit, from.y + dir.y * fit, from.z + dir.z * fit);
                    // a face whose area is not drawn is passed over, so the ray can go on to a
                    // floor that is shown.
                    if (!Shown(point.x, point.y, point.z)) continue; // its place is shut
                    best = fit; at = point;
                }
                if (best < float.MaxValue) return true;
            }
            // steps into whichever neighbouring cell the ray reaches first, recording the t at
            // which it enters.
            if (tMaxX < tMaxZ) { cx += stepX; entered = tMaxX; tMaxX += tDX; }
            else { cz += stepZ; entered = tMaxZ; tMaxZ += tDZ; }
        }
        return false;
    }

    // the ray's point on a triangle, Moeller & Trumbore
    private static bool Meets(Vector3 o, Vector3 d, int tri, out float t) {
        // rays parallel to the face's plane, points outside the triangle and hits at or behind the
        // origin all return false.
        t = 0f;
        var a = _v[_t[tri * 3]];
        var b = _v[_t[tri * 3 + 1]];
        var c = _v[_t[tri * 3 + 2]];
        float e1x = b.x - a.x, e1y = b.y - a.y, e1z = b.z - a.z;
        float e2x = c.x - a.x, e2y = c.y - a.y, e2z = c.z - a.z;
        float px = d.y * e2z - d.z * e2y, py = d.z * e2x - d.x * e2z, pz = d.x * e2y - d.y * e2x;
        float det = e1x * px + e1y * py + e1z * pz;
        if (Mathf.Abs(det) < 1e-9f) return false;
        float inv = 1f / det;
        float tx = o.x - a.x, ty = o.y - a.y, tz = o.z - a.z;
        float u = (tx * px + ty * py + tz * pz) * inv;
        if (u < 0f || u > 1f) return false;
        float qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
        float v = (d.x * qx + d.y * qy + d.z * qz) * inv;
        if (v < 0f || u + v > 1f) return false;
        t = (e2x * qx + e2y * qy + e2z * qz) * inv;
        return t > 0f;
    }

    // Whether the floor face nearest in height to the spot, within a metre, belongs to an isolated
    // piece, and the size of that piece.
    public static bool LeftOutUnder(Vector3 p, out float size) {
        size = 0f;
        // only the cell holding the spot is searched.
        if (_v == null || _island == null || !_cells.TryGetValue(Key((int)Mathf.Floor(p.x / CellSize), (int)Mathf.Floor(p.z / CellSize)), out var bucket)) return false;
        // best starting at 1 keeps faces more than a metre above or below the spot out.
        float best = 1f;
        bool any = false;
        foreach (int tri in bucket) {
            var a = _v[_t[tri * 3]];
            var b = _v[_t[tri * 3 + 1]];
            var c = _v[_t[tri * 3 + 2]];
            // denom is twice the face's signed area seen from above; a face seen edge-on from
            // above has none and is skipped.
            float denom = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(denom) < 1e-9f) continue;
            float u = ((b.z - c.z) * (p.x - c.x) + (c.x - b.x) * (p.z - c.z)) / denom;
            float v = ((c.z - a.z) * (p.x - c.x) + (a.x - c.x) * (p.z - c.z)) / denom;
            float w = 1f - u - v;
            if (u < 0f || v < 0f || w < 0f) continue;
            float gap = Mathf.Abs(u * a.y + v * b.y + w * c.y - p.y);
            if (gap < best) {
                best = gap;
                // only the face nearest in height decides the result, so a closer face that is not
                // isolated sets it back to false.
                any = _island[tri];
                size = _pieceArea != null ? _pieceArea[tri] : 0f;
            }
        }
        return any;
    }

    // the floor height under a spot nearest to the given one, among the faces whose area is drawn;
    // failing those, the nearest face at all.
    public static bool Under(float x, float z, float near, out float y) {
        // y keeps the given height when nothing is found.
        y = near;
        if (_v == null || !_cells.TryGetValue(Key((int)Mathf.Floor(x / CellSize), (int)Mathf.Floor(z / CellSize)), out var bucket)) return false;
        float bestGap = float.MaxValue, noLevelGap = float.MaxValue, noLevelHeight = near;
        bool any = Settings.Inaccessible;
        foreach (int tri in bucket) {
            // isolated faces are left out of both the answer and the fallback unless the
            // inaccessible setting is on.
            if (!any && _island != null && _island[tri]) continue; // among the floors that are not drawn
            var a = _v[_t[tri * 3]];
            var b = _v[_t[tri * 3 + 1]];
            var c = _v[_t[tri * 3 + 2]];
            float denom = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(denom) < 1e-9f) continue;
            float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / denom;
            float v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / denom;
            float w = 1f - u - v;
            if (u < 0f || v < 0f || w < 0f) continue;
            float height = u * a.y + v * b.y + w * c.y;
            float gap = Mathf.Abs(height - near);
            // the nearest face is tracked whether or not it is shown, as the fallback.
            if (gap < noLevelGap) { noLevelGap = gap; noLevelHeight = height; }
            // with faces at heights 0 and 3 and near 2.5, the one at 3 is taken if shown, else the
            // one at 0 if shown; if neither is shown, the fallback gives 3.
            if (gap >= bestGap || !Shown(x, height, z)) continue; // its place is shut
            bestGap = gap; y = height;
        }
        if (bestGap < float.MaxValue) return true;
        if (noLevelGap < float.MaxValue) { y = noLevelHeight; return true; }
        return false;
    }
}
