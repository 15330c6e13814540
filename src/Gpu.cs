/*
 * Builds, on first use, the materials, stripe texture and small meshes the map is drawn with. It
 * keeps each one in a static field and rebuilds it whenever Unity has destroyed it or the managed
 * wrapper was collected. The materials come from Ready, which uses Unity's coloured shader when it
 * exists and the sprite shader otherwise, and records which one in Depth. The meshes are
 * unit-sized shapes that the caller scales and places, with vertex colours carrying shade or fade.
 * Two matrix helpers rewrite a projection's depth row, so the map can be cut at a plane or layered
 * by height above it.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Map3D;

// Shared drawing plumbing: materials, textures and the small meshes everything else is built from.
internal static class Gpu
{
	private static Material _solid, _shade, _mark, _ghost, _xray, _show, _hatch; // two-sided, their own depth test
	private static Mesh _arrow, _square, _quad, _box, _round, _soft;
	/// <summary>
	/// _depth records whether the coloured shader was found; _said keeps the shader choice from
	/// being logged more than once a run, even when the materials are rebuilt.
	/// </summary>
	private static bool _depth, _said;

	public const float HatchPeriod = 1.4f;
	/// <summary>
	/// The stripe texture is 32 texels across and 4 high; in each row the first 13 texels are
	/// opaque and the other 19 have alpha 114.
	/// </summary>
	private const int HatchSize = 32, HatchStripe = 13;
	private const float HatchGround = 0.45f;

	// Destroyed on the Unity side or collected on the managed side.
	private static bool Gone(UnityEngine.Object o) => o == null || o.WasCollected;

	private static Texture2D _stripes;
	private static float _softEdge;
	private static float _softAspect;

	// Where the round quad's full weight ends, as a fraction of its half-width.
	public const float RoundEdge = 0.76f;

	// True when the shader kept and honoured the depth test. False is the sprite-shader fallback.
	public static bool Depth => _depth;

	/// <summary>
	/// The blend, depth and cull properties are set only on the coloured shader; on any other
	/// shader they are skipped, so the material keeps that shader's own fixed state.
	/// </summary>
	private static Material Make(Shader s, int src, int dst, bool zwrite, int ztest)
	{
		Material m = new(s) { hideFlags = HideFlags.HideAndDontSave };
		if (s.name == "Hidden/Internal-Colored")
		{
			m.SetInt("_SrcBlend", src);
			m.SetInt("_DstBlend", dst);
			m.SetInt("_ZWrite", zwrite ? 1 : 0);
			m.SetInt("_ZTest", ztest);
			m.SetInt("_Cull", (int)CullMode.Off);
		}
		// A white _Color leaves the vertex colours, which carry shade and fade, as they are.
		m.SetColor("_Color", Color.white);
		return m;
	}

	private static void Ready()
	{
		// Everything is keyed on _solid alone, so a destroyed _solid remakes every material at
		// once.
		if (!Gone(_solid)) return;

		// Internal-Colored keeps its vertex colours but unlike Sprites/Default it really has the test.
		Shader coloured = Shader.Find("Hidden/Internal-Colored");
		Shader fallback = Shader.Find("Sprites/Default");
		Shader use = coloured != null ? coloured : fallback;
		_depth = coloured != null;
		if (!_said)
		{
			_said = true;
			Plugin.L.LogInfo(
				$"draw: {(coloured != null ? "Unity's coloured shader (with depth)" : fallback != null ? "Unity's sprite shader (no depth: floors over each other drawn in order)" : "no shader found")}");
		}
		// With neither shader found, every material stays null, every property returns null, and
		// the next call tries again.
		if (use == null) return;

		_solid  = Make(use, 1, 0,  true,  4); // One Zero, LEqual
		_shade  = Make(use, 2, 0,  false, 4); // DstColor Zero, LEqual: tints what is behind
		_mark   = Make(use, 5, 10, false, 8); // SrcAlpha OneMinusSrcAlpha, Always
		_ghost  = Make(use, 1, 10, false, 8); // One OneMinusSrcAlpha, Always
		// Greater draws only where something nearer is already in the depth buffer, so it shows
		// hidden parts; that needs a real depth test, so it is null on the fallback.
		_xray   = _depth ? Make(use, 5, 10, false, 5) : null; // SrcAlpha OneMinusSrcAlpha, Greater

		// The sprite-shader materials are made whenever that shader exists, even when the coloured
		// one serves the rest.
		if (fallback != null)
		{
			_show = new Material(fallback) { hideFlags = HideFlags.HideAndDontSave };
			_hatch = new Material(fallback) { hideFlags = HideFlags.HideAndDontSave, mainTexture = Stripes };
		}
	}


	// A repeating stripe texture: opaque white stripes over a partly transparent ground.
	public static Texture Stripes
	{
		get
		{
			if (!Gone(_stripes)) return _stripes;

			Texture2D t = new(HatchSize, 4, TextureFormat.RGBA32, true) { name = "3DMap stripes", hideFlags = HideFlags.HideAndDontSave };
			Color32[] px = new Color32[HatchSize * 4];
			// A texel's column is i % 32, because the rows are 32 wide; columns 0 to 12 get full
			// alpha and columns 13 to 31 get 114.
			for (int i = 0; i < px.Length; i++)
				px[i] = new Color32(255, 255, 255, (byte)(i % HatchSize < HatchStripe ? 255 : 114));
			t.SetPixels32(px);
			// Repeat wrap lets UVs past 1 tile the stripes, and the mip chain with trilinear and
			// anisotropic filtering keeps them steady when they are drawn small or at a slant.
			t.wrapMode = TextureWrapMode.Repeat;
			t.filterMode = FilterMode.Trilinear;
			t.anisoLevel = 4;
			t.Apply(updateMipmaps: true, makeNoLongerReadable: false);
			return _stripes = t;
		}
	}

	public static Material Hatch { get { Ready(); return _hatch; } }
	public static Material Solid { get { Ready(); return _solid; } }
	public static Material Shade { get { Ready(); return _shade; } }
	public static Material Mark { get { Ready(); return _mark; } }
	public static Material Ghost { get { Ready(); return _ghost; } }
	public static Material XRay { get { Ready(); return _xray; } }

	/// <summary>
	/// Each call makes a new HideAndDontSave material that nothing here destroys, so it belongs to
	/// the caller; the result is null when the sprite shader is missing.
	/// </summary>
	public static Material Show(Texture t)
	{
		Ready();
		return _show == null ? null : new Material(_show) { hideFlags = HideFlags.HideAndDontSave, mainTexture = t };
	}

	// A tinted copy of the sprite material, its colour held as a material property.
	public static Material Tint(Color colour)
	{
		Ready();
		return _show == null ? null : new Material(_show) { hideFlags = HideFlags.HideAndDontSave, mainTexture = Texture2D.whiteTexture, color = colour };
	}

	// ---------------------------------------------------------------- meshes

	private static Mesh Flat(string name, Vector3[] v, int[] t)
	{
		// All-white vertex colours let the material colour show unchanged, and the fixed 4-unit
		// bounds cover every unit-sized shape built here.
		Mesh m = new Mesh { hideFlags = HideFlags.HideAndDontSave, name = name };
		m.vertices = v;
		Color32[] c = new Color32[v.Length];
		for (int i = 0; i < c.Length; i++) c[i] = White;
		m.colors32 = c;
		m.triangles = t;
		m.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
		return m;
	}

	private static readonly Color32 White = new Color32(255, 255, 255, 255);

	/// <summary>
	/// Lies flat in the XZ plane, pointing along +Z: the tip is at z 0.6, the back corners are at x
	/// ±0.42, z -0.4, and a notch at z -0.18 splits the shape into two triangles.
	/// </summary>
	public static Mesh Arrow  => !Gone(_arrow)  ? _arrow  : _arrow  = Flat("3DMap arrow",
		new[] { new Vector3(0f, 0f, .6f), new Vector3(.42f, 0f, -.4f), new Vector3(0f, 0f, -.18f), new Vector3(-.42f, 0f, -.4f) },
		new[] { 0, 1, 2, 0, 2, 3 });

	/// <summary>
	/// A unit square in the XZ plane, centred on the origin.
	/// </summary>
	public static Mesh Square => !Gone(_square) ? _square : _square = Flat("3DMap square",
		new[] { new Vector3(-.5f, 0f, -.5f), new Vector3(.5f, 0f, -.5f), new Vector3(.5f, 0f, .5f), new Vector3(-.5f, 0f, .5f) },
		new[] { 0, 2, 1, 0, 3, 2 });

	public static Mesh Box
	{
		get
		{
			if (!Gone(_box)) return _box;
			// Each face gets its own corners so it can take its own shade, and the sides get
			// different shades so the shape reads as shape instead of a silhouette.
			Vector3[] v = new Vector3[24];
			// The box spans x and z from -0.5 to 0.5 and y from 0 to 1, so it stands on its origin
			// and a y scale sets its height.
			Color32[] c = new Color32[24];
			int[] t = new int[36];
			(Vector3 a, Vector3 b, Vector3 d, Vector3 e, byte shade)[] faces =
			{
				(new Vector3(-.5f,1,-.5f), new Vector3(.5f,1,-.5f), new Vector3(.5f,1,.5f), new Vector3(-.5f,1,.5f), 255), // top
				(new Vector3(-.5f,0,-.5f), new Vector3(.5f,0,-.5f), new Vector3(.5f,1,-.5f), new Vector3(-.5f,1,-.5f), 150),
				(new Vector3(-.5f,0, .5f), new Vector3(.5f,0, .5f), new Vector3(.5f,1, .5f), new Vector3(-.5f,1, .5f), 150),
				(new Vector3(-.5f,0,-.5f), new Vector3(-.5f,0,.5f), new Vector3(-.5f,1,.5f), new Vector3(-.5f,1,-.5f),190),
				(new Vector3(.5f,0,-.5f),  new Vector3(.5f,0,.5f),  new Vector3(.5f,1,.5f),  new Vector3(.5f,1,-.5f), 190),
				(new Vector3(-.5f,0,-.5f), new Vector3(.5f,0,-.5f), new Vector3(.5f,0,.5f),  new Vector3(-.5f,0,.5f), 120), // bottom
			};
			// Face f owns vertices 4f to 4f+3 and indices 6f to 6f+5, and is split into two
			// triangles along its first-to-third-corner diagonal.
			for (int f = 0; f < 6; f++)
			{
				int i = f * 4;
				v[i] = faces[f].a; v[i+1] = faces[f].b; v[i+2] = faces[f].d; v[i+3] = faces[f].e;
				for (int k = 0; k < 4; k++) c[i+k] = new Color32(faces[f].shade, faces[f].shade, faces[f].shade, 255);
				int j = f * 6;
				t[j] = i; t[j+1] = i+1; t[j+2] = i+2; t[j+3] = i; t[j+4] = i+2; t[j+5] = i+3;
			}
			_box = new Mesh { hideFlags = HideFlags.HideAndDontSave, name = "3DMap box" };
			_box.vertices = v; _box.colors32 = c; _box.triangles = t;
			_box.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
			return _box;
		}
	}

	// ---------------------------------------------------------------- map-space aids

	// Moves the projection's near plane onto the given plane (oblique near-plane clipping), so
	// everything on the plane's near side is cut away.
	public static Matrix4x4 Cut(Matrix4x4 proj, Matrix4x4 view, Vector3 at, Vector3 normal)
	{
		// The plane is taken into view space as (n, -o·n), so a view-space point p lies on it when
		// n·p plus that w is zero.
		Vector3 o = view.MultiplyPoint(at);
		Vector3 n = view.MultiplyVector(normal).normalized;
		Vector4 plane = new Vector4(n.x, n.y, n.z, -Vector3.Dot(o, n));

		// q is the clip-space corner opposite the plane, brought back into view space. Scaling the
		// plane so that plane·q is 2, and writing it into the third row minus the fourth, puts
		// that corner on the far plane while the near plane becomes the given one.
		Vector4 q = proj.inverse * new Vector4(Mathf.Sign(plane.x), Mathf.Sign(plane.y), 1f, 1f);
		Vector4 w = plane * (2f / Vector4.Dot(plane, q));
		// Matrix4x4 is a struct, so only the returned copy is changed.
		proj.m20 = w.x - proj.m30;
		proj.m21 = w.y - proj.m31;
		proj.m22 = w.z - proj.m32;
		proj.m23 = w.w - proj.m33;
		return proj;
	}

	// Rewrites the depth row so that depth runs along the given plane's normal, scaled by `dist`
	// over `high` (at least half a unit).
	public static Matrix4x4 Above(Matrix4x4 proj, Matrix4x4 view, Vector3 at, Vector3 normal, float dist, float high)
	{
		Vector3 o = view.MultiplyPoint(at);
		Vector3 n = view.MultiplyVector(normal).normalized;
		float k = -Vector3.Dot(o, n);
		// The new depth row is the w row minus s times the plane, so clip z is w - s·d, where d is
		// the point's signed distance from the plane. With w 1, dist 1 and high 10, s is 0.2: a
		// point on the plane gets depth 1 and one 10 above it gets -1, so in the -1 to 1 range
		// higher points come nearer. A high below 0.5 is raised to 0.5.
		float s = 2f * dist / Mathf.Max(high, 0.5f);
		proj.m20 = proj.m30 - n.x * s;
		proj.m21 = proj.m31 - n.y * s;
		proj.m22 = proj.m32 - n.z * s;
		proj.m23 = proj.m33 - k * s;
		return proj;
	}

	public static Mesh Quad
	{
		get
		{
			if (!Gone(_quad)) return _quad;
			// Faces along Z in the XY plane with UVs from 0 to 1, so it can carry a texture; label
			// plates use it.
			_quad = Flat("3DMap quad",
				new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0) },
				new[] { 0, 2, 1, 0, 3, 2 });
			_quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
			return _quad;
		}
	}

	// A flat square with full weight out to RoundEdge of its half-width, then a smooth falloff to
	// nothing at the edge of the inscribed circle.
	public static Mesh Round
	{
		get
		{
			if (!Gone(_round)) return _round;

			// A 29 by 29 vertex grid; the fade lives in vertex alpha, so it is only as smooth as
			// the grid allows.
			const int segments = 28;
			int n = segments + 1;
			Vector3[] v = new Vector3[n * n];
			Vector2[] uv = new Vector2[v.Length];
			Color32[] c = new Color32[v.Length];
			int[] ix = new int[segments * segments * 6];
			for (int y = 0; y <= segments; y++)
				for (int x = 0; x <= segments; x++)
				{
					int i = y * n + x;
					float u = x / (float)segments, w = y / (float)segments;
					v[i] = new Vector3(u - 0.5f, w - 0.5f, 0f);
					uv[i] = new Vector2(u, w);

					// d is the distance from the centre, scaled so the inscribed circle sits at 1;
					// t runs from 0 at d 1 to 1 at d 0.76 and is then smoothstepped. At d 0.88, t
					// is 0.5 and the alpha is 128; the corners, at d 1.41, get 0.
					float d = MathF.Sqrt((u - 0.5f) * (u - 0.5f) + (w - 0.5f) * (w - 0.5f)) * 2f;
					float t = Math.Clamp((1f - d) / (1f - RoundEdge), 0f, 1f);
					c[i] = new Color32(255, 255, 255, (byte)(t * t * (3f - 2f * t) * 255f + 0.5f));
				}

			for (int y = 0; y < segments; y++)
				for (int x = 0; x < segments; x++)
				{
					int a = y * n + x;
					int j = (y * segments + x) * 6;
					// Each cell makes two triangles from its corner a, its right neighbour a+1,
					// and the two vertices above them, a+n and a+n+1.
					ix[j] = a; ix[j + 1] = a + n + 1; ix[j + 2] = a + 1;
					ix[j + 3] = a; ix[j + 4] = a + n; ix[j + 5] = a + n + 1;
				}

			_round = new Mesh { hideFlags = HideFlags.HideAndDontSave, name = "3DMap round quad" };
			_round.vertices = v; _round.uv = uv; _round.colors32 = c; _round.triangles = ix;
			_round.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
			return _round;
		}
	}

	// A flat square with an opaque middle, faded to nothing across `edge` of its width toward the
	// sides and across `edge * aspect` (at most 0.4) toward the top and bottom.
	public static Mesh Soft(float edge, float aspect)
	{
		// One soft mesh is cached. Asking with a different edge, or an aspect more than 0.005 off,
		// destroys the old mesh, so a mesh from an earlier call must not be kept once the
		// arguments change.
		if (!Gone(_soft) && _softEdge == edge && Mathf.Abs(_softAspect - aspect) < 0.005f) return _soft;
		if (!Gone(_soft)) UnityEngine.Object.Destroy(_soft);
		_softEdge = edge; _softAspect = aspect;

		// Example: edge 0.1 and aspect 2 give bands 0.1 wide at the sides and 0.2 at the top and
		// bottom; aspect 5 would give 0.5 and is held to 0.4.
		float h = edge, v = Math.Min(edge * aspect, 0.4f);
		float[] axis = { 0f, h, 1f - h, 1f };
		float[] across = { 0f, v, 1f - v, 1f };

		Vector3[] p = new Vector3[16];
		Vector2[] uv = new Vector2[16];
		Color32[] c = new Color32[16];
		int[] t = new int[54];
		for (int r = 0; r < 4; r++)
			for (int k = 0; k < 4; k++)
			{
				int i = r * 4 + k;
				p[i] = new Vector3(axis[k] - 0.5f, across[r] - 0.5f, 0f);
				uv[i] = new Vector2(axis[k], across[r]);
				// Only the four inner vertices are opaque and the outer ring has alpha 0, so each
				// border band fades linearly across its width.
				c[i] = new Color32(255, 255, 255, k == 0 || k == 3 || r == 0 || r == 3 ? (byte)0 : (byte)255);
			}
		// The 4 by 4 grid makes 3 by 3 cells of two triangles each, which is 54 indices.
		for (int r = 0; r < 3; r++)
			for (int k = 0; k < 3; k++)
			{
				int i = r * 4 + k, j = (r * 3 + k) * 6;
				t[j] = i; t[j + 1] = i + 5; t[j + 2] = i + 1;
				t[j + 3] = i; t[j + 4] = i + 4; t[j + 5] = i + 5;
			}

		_soft = new Mesh { hideFlags = HideFlags.HideAndDontSave, name = "3DMap soft quad" };
		_soft.vertices = p; _soft.uv = uv; _soft.colors32 = c; _soft.triangles = t;
		_soft.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
		return _soft;
	}
}
