/*
 * Lazily builds and caches the materials and meshes the map draws with, plus two helpers that
 * rewrite the depth row of a projection matrix. Each getter checks its cached object with Gone, so
 * anything Unity has destroyed or collected is rebuilt on the next access instead of being
 * returned dead. Ready prefers the internal coloured shader and falls back to the sprite shader,
 * recording in Depth which one won. The four shared materials differ only in blend factors, depth
 * writing and depth test. The meshes are centred on the origin and carry white or grey vertex
 * colours.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Map3D;

internal static class Gpu
{
    /// <summary>
    /// Fraction of the inscribed circle's radius within which Round's vertices stay fully opaque;
    /// the fade spans the remaining 0.24 of the radius.
    /// </summary>
    public const float RoundEdge = 0.76f;
    /// <summary>
    /// Built together by Ready, which checks only _solid to decide whether the whole set must be
    /// remade.
    /// </summary>
    static Material _solid, _shade, _mark, _ghost, _show;
    static Mesh _arrow, _square, _quad, _box, _round, _soft;
    // Whether the shader offered can test against the depth. True for Unity's internal coloured
    // shader; false for the sprite shader.
    static bool _depth;
    /// <summary>
    /// Keeps the shader choice from being logged more than once, even when Ready rebuilds the
    /// materials later.
    /// </summary>
    static bool _said;
    static readonly Color32 White = new Color32(255, 255, 255, 255);

    /// <summary>
    /// Unity's overloaded null comparison catches destroyed objects; WasCollected also catches a
    /// wrapper that compares non-null after its object was collected.
    /// </summary>
    static bool Gone(Object o) => o == null || o.WasCollected;
    public static bool Depth => _depth;

    /// <summary>
    /// Blend, depth-write, depth-test and cull properties are set only for the internal coloured
    /// shader, so a sprite-shader material keeps that shader's own blending; _Color is set to white
    /// either way.
    /// </summary>
    static Material Make(Shader s, int src, int dst, bool zwrite, int ztest)
    {
        Material m = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        if (s.name == "Hidden/Internal-Colored")
        {
            m.SetInt("_SrcBlend", src);
            m.SetInt("_DstBlend", dst);
            m.SetInt("_ZWrite", zwrite ? 1 : 0);
            m.SetInt("_ZTest", ztest);
            m.SetInt("_Cull", (int)CullMode.Off);
        }
        m.SetColor("_Color", Color.white);
        return m;
    }

    /// <summary>
    /// The check looks at _solid only, so the other three materials are remade exactly when _solid
    /// is.
    /// </summary>
    static void Ready()
    {
        if (!Gone(_solid))
            return;
        Shader coloured = Shader.Find("Hidden/Internal-Colored");
        Shader sprites = Shader.Find("Sprites/Default");
        Shader s = coloured != null ? coloured : sprites;
        _depth = coloured != null;
        if (!_said)
        {
            _said = true;
            Plugin.L.LogInfo("draw: "
                + (coloured != null ? "Unity's coloured shader (with depth)"
                   : sprites != null ? "Unity's sprite shader (no depth: floors over each other drawn in order)"
                   : "no shader found"));
        }
        // With neither shader found, the materials stay null and the getters return null; since
        // _solid is still gone, the next access searches again.
        if (s == null)
            return;
        // Opaque: source replaces destination (One, Zero), writes depth and passes where nearer or
        // equal.
        _solid = Make(s, (int)BlendMode.One, (int)BlendMode.Zero, true, (int)CompareFunction.LessEqual);
        // Multiplies what is already drawn by the source colour (DstColor, Zero), darkening it,
        // without writing depth.
        _shade = Make(s, (int)BlendMode.DstColor, (int)BlendMode.Zero, false, (int)CompareFunction.LessEqual);
        // Ordinary alpha blending that ignores depth, so it draws over everything already there.
        _mark = Make(s, (int)BlendMode.SrcAlpha, (int)BlendMode.OneMinusSrcAlpha, false, (int)CompareFunction.Always);
        // Blends with the source added as already multiplied by alpha (One, OneMinusSrcAlpha),
        // also ignoring depth.
        _ghost = Make(s, (int)BlendMode.One, (int)BlendMode.OneMinusSrcAlpha, false, (int)CompareFunction.Always);
        // _show comes from the sprite shader even when the coloured one exists; Show copies it as
        // a template.
        if (sprites != null)
            _show = new Material(sprites) { hideFlags = HideFlags.HideAndDontSave };
    }

    public static Material Solid { get { Ready(); return _solid; } }
    public static Material Shade { get { Ready(); return _shade; } }
    public static Material Mark { get { Ready(); return _mark; } }
    public static Material Ghost { get { Ready(); return _ghost; } }

    // A material that draws a texture with the sprite shader. Not shared: each call makes a new one.
    public static Material Show(Texture t)
    {
        Ready();
        // Returns null whenever the sprite shader is missing, even if the coloured shader was
        // found.
        if (_show == null)
            return null;
        return new Material(_show) { hideFlags = HideFlags.HideAndDontSave, mainTexture = t };
    }

    // A mesh of the given points and triangles, every vertex white.
    static Mesh Flat(string name, Vector3[] v, int[] t)
    {
        Mesh m = new Mesh { hideFlags = HideFlags.HideAndDontSave, name = name };
        m.vertices = v;
        Color32[] colours = new Color32[v.Length];
        for (int i = 0; i < colours.Length; i++)
            colours[i] = White;
        m.colors32 = colours;
        m.triangles = t;
        // Fixed bounds of a 4-unit cube about the origin instead of bounds computed from the
        // points, covering any mesh within ±2 on each axis.
        m.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
        return m;
    }

    public static Mesh Arrow
    {
        get
        {
            // Flat arrow in the XZ plane pointing to +Z: tip at z 0.6, back corners at -0.4 and a
            // notch at -0.18, split into triangles 0-1-2 and 0-2-3.
            if (Gone(_arrow))
                return _arrow = Flat("3DMap arrow", new[]
                {
                    new Vector3(0f, 0f, 0.6f), new Vector3(0.42f, 0f, -0.4f),
                    new Vector3(0f, 0f, -0.18f), new Vector3(-0.42f, 0f, -0.4f)
                }, new[] { 0, 1, 2, 0, 2, 3 });
            return _arrow;
        }
    }

    public static Mesh Square
    {
        get
        {
            // Unit square lying flat at y 0, centred on the origin.
            if (Gone(_square))
                return _square = Flat("3DMap square", new[]
                {
                    new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                    new Vector3(0.5f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0.5f)
                }, new[] { 0, 2, 1, 0, 3, 2 });
            return _square;
        }
    }

    // A unit box standing on its base, each face shaded by a fixed grey in its vertex colours.
    public static Mesh Box
    {
        get
        {
            if (!Gone(_box))
                return _box;
            // Each face owns its four vertices so its grey does not blend into its neighbours: 6 ×
            // 4 = 24 vertices and 6 × 2 triangles × 3 = 36 indices.
            Vector3[] points = new Vector3[24];
            Color32[] colours = new Color32[24];
            int[] tris = new int[36];
            (Vector3 a, Vector3 b, Vector3 c, Vector3 d, byte shade)[] faces =
            {
                (new Vector3(-0.5f, 1f, -0.5f), new Vector3(0.5f, 1f, -0.5f), new Vector3(0.5f, 1f, 0.5f), new Vector3(-0.5f, 1f, 0.5f), 255),
                (new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 1f, -0.5f), new Vector3(-0.5f, 1f, -0.5f), 150),
                (new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 1f, 0.5f), new Vector3(-0.5f, 1f, 0.5f), 150),
                (new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(-0.5f, 1f, 0.5f), new Vector3(-0.5f, 1f, -0.5f), 190),
                (new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 1f, 0.5f), new Vector3(0.5f, 1f, -0.5f), 190),
                (new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0.5f), 120),
            };
            // Face f fills vertices 4f to 4f+3 and indices 6f to 6f+5; for f = 2 that is vertices
            // 8 to 11 and triangles (8, 9, 10) and (8, 10, 11). Greys: top 255, two sides 190, the
            // other two 150, bottom 120.
            for (int f = 0; f < 6; f++)
            {
                int v = f * 4;
                points[v] = faces[f].a;
                points[v + 1] = faces[f].b;
                points[v + 2] = faces[f].c;
                points[v + 3] = faces[f].d;
                for (int k = 0; k < 4; k++)
                    colours[v + k] = new Color32(faces[f].shade, faces[f].shade, faces[f].shade, 255);
                int t = f * 6;
                tris[t] = v;
                tris[t + 1] = v + 1;
                tris[t + 2] = v + 2;
                tris[t + 3] = v;
                tris[t + 4] = v + 2;
                tris[t + 5] = v + 3;
            }
            // Built directly rather than through Flat, which would colour every vertex white.
            _box = new Mesh { hideFlags = HideFlags.HideAndDontSave, name = "3DMap box" };
            _box.vertices = points;
            _box.colors32 = colours;
            _box.triangles = tris;
            _box.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
            return _box;
        }
    }

    public static Mesh Quad
    {
        get
        {
            // Upright unit quad in the XY plane, with each corner's UV equal to its corner so a
            // texture maps exactly once.
            if (!Gone(_quad))
                return _quad;
            _quad = Flat("3DMap quad", new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            }, new[] { 0, 2, 1, 0, 3, 2 });
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            return _quad;
        }
    }

    // A textured quad whose vertex alpha fades from full inside RoundEdge of the radius to none
    // at the rim of the inscribed circle.
    public static Mesh Round
    {
        get
        {
            if (!Gone(_round))
                return _round;
            // A 28 × 28 grid of cells: 29 × 29 = 841 vertices and 28 × 28 × 2 triangles = 4704
            // indices.
            const int N = 28;
            Vector3[] points = new Vector3[(N + 1) * (N + 1)];
            Vector2[] uv = new Vector2[points.Length];
            Color32[] colours = new Color32[points.Length];
            int[] tris = new int[N * N * 6];
            for (int row = 0; row <= N; row++)
            {
                for (int col = 0; col <= N; col++)
                {
                    int i = row * (N + 1) + col;
                    float x = col / (float)N;
                    float y = row / (float)N;
                    points[i] = new Vector3(x - 0.5f, y - 0.5f, 0f);
                    uv[i] = new Vector2(x, y);
                    // Distance from the centre doubled, so r is 1 on the inscribed circle and
                    // about 1.41 at the corners.
                    float r = MathF.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f)) * 2f;
                    // s is 1 for r up to 0.76 and 0 from r = 1 outward; the smoothstep s²(3 − 2s)
                    // then rounds it. For r = 0.88, s = 0.12 / 0.24 = 0.5 and the smoothstep gives
                    // 0.5, so alpha = (byte)(127.5 + 0.5) = 128.
                    float s = Math.Clamp((1f - r) / (1f - RoundEdge), 0f, 1f);
                    colours[i] = new Color32(255, 255, 255, (byte)(s * s * (3f - 2f * s) * 255f + 0.5f));
                }
            }
            for (int row = 0; row < N; row++)
            {
                for (int col = 0; col < N; col++)
                {
                    // v is a cell's lower-left vertex; v + 1 is to its right, v + N + 1 above it
                    // and v + N + 2 diagonally up-right.
                    int v = row * (N + 1) + col;
                    int t = (row * N + col) * 6;
                    tris[t] = v;
                    tris[t + 1] = v + N + 2;
                    tris[t + 2] = v + 1;
                    tris[t + 3] = v;
                    tris[t + 4] = v + N + 1;
                    tris[t + 5] = v + N + 2;
                }
            }
            _round = new Mesh { hideFlags = HideFlags.HideAndDontSave, name = "3DMap round quad" };
            _round.vertices = points;
            _round.uv = uv;
            _round.colors32 = colours;
            _round.triangles = tris;
            _round.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            return _round;
        }
    }

    // A textured quad, opaque inside and transparent along its border, the border `edge` wide
    // across and `edge * aspect` (at most 0.4) high. Made once.
    public static Mesh Soft(float edge, float aspect)
    {
        if (!Gone(_soft))
            return _soft;
        // Three bands per axis: xs and ys cut at the border widths. For edge 0.1 and aspect 2 the
        // height is 0.2; for aspect 5 it is 0.5, capped to 0.4, so the rows are split at 0.4 and
        // 0.6.
        float across = edge;
        float high = Math.Min(edge * aspect, 0.4f);
        float[] xs = { 0f, across, 1f - across, 1f };
        float[] ys = { 0f, high, 1f - high, 1f };
        Vector3[] points = new Vector3[16];
        Vector2[] uv = new Vector2[16];
        Color32[] colours = new Color32[16];
        int[] tris = new int[54];
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                int i = row * 4 + col;
                points[i] = new Vector3(xs[col] - 0.5f, ys[row] - 0.5f, 0f);
                uv[i] = new Vector2(xs[col], ys[row]);
                // The 12 rim vertices are transparent and the 4 inner ones opaque, so alpha ramps
                // across each border band.
                bool outer = col == 0 || col == 3 || row == 0 || row == 3;
                colours[i] = new Color32(255, 255, 255, (byte)(outer ? 0 : 255));
            }
        }
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                // Rows hold 4 vertices, so v + 4 is above v and v + 5 diagonally up-right; 9 cells
                // × 6 indices = 54.
                int v = row * 4 + col;
                int t = (row * 3 + col) * 6;
                tris[t] = v;
                tris[t + 1] = v + 5;
                tris[t + 2] = v + 1;
                tris[t + 3] = v;
                tris[t + 4] = v + 4;
                tris[t + 5] = v + 5;
            }
        }
        _soft = new Mesh { hideFlags = HideFlags.HideAndDontSave, name = "3DMap soft quad" };
        _soft.vertices = points;
        _soft.uv = uv;
        _soft.colors32 = colours;
        _soft.triangles = tris;
        _soft.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
        return _soft;
    }

    // The projection with its near plane replaced by the plane through `at` with `normal`
    // (an oblique near clip plane).
    public static Matrix4x4 Cut(Matrix4x4 proj, Matrix4x4 view, Vector3 at, Vector3 normal)
    {
        // The plane is taken into camera space, where the projection operates.
        Vector3 point = view.MultiplyPoint(at);
        Vector3 n = view.MultiplyVector(normal).normalized;
        // Stored as (n, −n·point), so its dot with (p, 1) is the signed distance of p from the
        // plane.
        Vector4 plane = new Vector4(n.x, n.y, n.z, -Vector3.Dot(point, n));
        // Camera-space point of the view-volume corner lying opposite the plane, found by pulling
        // the clip-space corner chosen from the plane's signs back through the inverse projection.
        Vector4 corner = proj.inverse * new Vector4(Mathf.Sign(plane.x), Mathf.Sign(plane.y), 1f, 1f);
        // Scaling the plane by 2 over its dot with that corner keeps the far plane running through
        // the corner while the near plane becomes the given plane.
        Vector4 scaled = plane * (2f / Vector4.Dot(plane, corner));
        // The third row becomes the scaled plane minus the fourth row, so clip z equals −w exactly
        // on the plane.
        proj.m20 = scaled.x - proj.m30;
        proj.m21 = scaled.y - proj.m31;
        proj.m22 = scaled.z - proj.m32;
        proj.m23 = scaled.w - proj.m33;
        return proj;
    }

    // The projection with its depth row measured from the plane through `at` with `normal`,
    // scaled by the distance over the height (at least 0.5).
    public static Matrix4x4 Above(Matrix4x4 proj, Matrix4x4 view, Vector3 at, Vector3 normal, float dist, float high)
    {
        Vector3 point = view.MultiplyPoint(at);
        Vector3 n = view.MultiplyVector(normal).normalized;
        float d = -Vector3.Dot(point, n);
        // For dist 10 and high 2 the scale is 10; a height of 0.2 is raised to 0.5, giving 40.
        float scale = 2f * dist / Mathf.Max(high, 0.5f);
        // The third row becomes the fourth minus the plane times the scale, so clip z = w − scale
        // × signed distance: points on the plane get depth z/w = 1, and depth falls as points rise
        // on the normal's side.
        proj.m20 = proj.m30 - n.x * scale;
        proj.m21 = proj.m31 - n.y * scale;
        proj.m22 = proj.m32 - n.z * scale;
        proj.m23 = proj.m33 - d * scale;
        return proj;
    }
}
