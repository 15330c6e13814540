// Stand-in for UnityEngine's rendering side: Mesh keeps what it is given, materials and property
// blocks keep their values, a CommandBuffer keeps its commands and Graphics draws nothing but
// records which buffers were run. Renderers, textures and shaders are plain holders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * .5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public sealed class Mesh : Object
    {
        private readonly List<int[]> _subs = new() { Array.Empty<int>() };
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color32[] colors32 { get; set; } = Array.Empty<Color32>();
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(Array.Empty<int>()); if (_subs.Count > value) _subs.RemoveRange(value, _subs.Count - value); }
        }
        /// <summary>every sub-mesh's indices together; setting it makes one sub-mesh.</summary>
        public int[] triangles
        {
            get => _subs.SelectMany(s => s).ToArray();
            set { subMeshCount = 1; _subs[0] = value; RecalculateBounds(); }
        }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= _subs.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            foreach (var i in indices) if (i < 0 || i >= vertices.Length) throw new ArgumentException($"index {i} outside {vertices.Length} vertices");
            _subs[submesh] = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetIndices(int submesh) => (int[])_subs[submesh].Clone();
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * .5f, hi - lo);
        }
        /// <summary>
        /// Does nothing here, so the mesh stays readable even when markNoLongerReadable is true,
        /// unlike Unity, which frees its CPU-side copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void MarkDynamic() { }
    }

    public sealed class Shader : Object
    {
        /// <summary>the game's built-in shaders by name; any other name is not found.</summary>
        private static readonly string[] BuiltIn = { "Hidden/Internal-Colored", "Sprites/Default", "TextMeshPro/Distance Field", "Unlit/Texture" };
        public static Shader Find(string name) => Array.IndexOf(BuiltIn, name) >= 0 ? new Shader { name = name } : null;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; _pixels = new Color32[width * height]; }
        public static Texture2D whiteTexture { get; } = White();
        private static Texture2D White() { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" }; Array.Fill(t._pixels, new Color32(255, 255, 255, 255)); return t; }
        public void SetPixels32(Color32[] pixels) => _pixels = (Color32[])pixels.Clone();
        /// <summary>
        /// Coordinates outside the texture index the flat array directly here, landing in another
        /// row or throwing, where Unity clamps or repeats them by wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool IsCreated() => Created;
        private bool Created;
        public bool Create() => Created = true;
        public void Release() => Created = false;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; foreach (var kv in source._values) _values[kv.Key] = kv.Value; renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => _values.TryGetValue("_MainTex_ST", out var v) ? (Vector2)v : Vector2.one; set => _values["_MainTex_ST"] = value; }
        public void SetInt(string name, int value) => _values[name] = value;
        public int GetInt(string name) => _values.TryGetValue(name, out var v) ? (int)v : 0;
        public void SetFloat(string name, float value) => _values[name] = value;
        public float GetFloat(string name) => _values.TryGetValue(name, out var v) ? (float)v : 0f;
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) ? (Color)v : Color.white;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? (Texture)v : null;
        /// <summary>
        /// Keywords are not kept here, while Unity records them on the material.
        /// </summary>
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new();
        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetFloat(string name, float value) => Values[name] = value;
        public void SetTexture(string name, Texture value) => Values[name] = value;
        public void Clear() => Values.Clear();
        public Color GetColor(string name) => Values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public Texture GetTexture(string name) => Values.TryGetValue(name, out var v) ? v as Texture : null;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Hands back the shared material itself, where Unity's material getter makes a copy for
        /// this renderer on first use.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }
    public sealed class MeshRenderer : Renderer { }
    /// <summary>
    /// mesh returns the shared mesh here, where Unity's getter duplicates it for this filter on
    /// first use.
    /// </summary>
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public sealed class SpriteRenderer : Renderer { public Color color { get; set; } = Color.white; }

    public static class Graphics
    {
        /// <summary>the buffers run since the host last cleared it; nothing is drawn.</summary>
        public static readonly List<CommandBuffer> Executed = new();
        /// <summary>
        /// Only the buffer object is kept and nothing runs, so commands added or cleared later
        /// change what Executed shows; Unity runs the commands at the call.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => Executed.Add(buffer);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum ShadowCastingMode { Off, On }

    public struct RenderTargetIdentifier
    {
        public readonly Texture Texture;
        public RenderTargetIdentifier(Texture t) => Texture = t;
        public static implicit operator RenderTargetIdentifier(RenderTexture t) => new(t);
    }

    /// <summary>what a command buffer was told, in order.</summary>
    public sealed record Command(string Kind, Mesh Mesh = null, Matrix4x4 Matrix = default, Material Material = null, int SubMesh = 0, Color Colour = default, Texture Target = null);

    public sealed class CommandBuffer
    {
        public string name { get; set; } = "";
        public readonly List<Command> Commands = new();
        public void Clear() => Commands.Clear();
        public void SetRenderTarget(RenderTargetIdentifier target) => Commands.Add(new("target", Target: target.Texture));
        public void ClearRenderTarget(bool depth, bool colour, Color background) => Commands.Add(new("clear", Colour: background));
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 projection) => Commands.Add(new("camera", Matrix: projection * view));
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = 0, MaterialPropertyBlock properties = null)
        {
            // A null mesh is skipped silently here, unlike Unity, which throws
            // ArgumentNullException.
            if (mesh == null || material == null) return;
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
            Commands.Add(new("draw", mesh, matrix, material, submeshIndex, properties?.GetColor("_Color") ?? material.color));
        }
    }
}
