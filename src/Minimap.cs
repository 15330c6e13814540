using Player;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Map3D;

/// <summary>One player's minimap: a disc drawn beside that player's HUD, with the level photographed from above
/// and behind along the way they look, and the names laid over it on a flat plane.</summary>
internal sealed partial class Minimap
{
    private const float Width = 400f;
    private const float Margin = 2f;
    private const float LabelH = 34f;
    private const float LabelSize = 22f;
    private const float NameSize = 15f;

    private readonly int _n;

    private UnityEngine.Transform? _parent;
    private GameObject? _root;
    private RectTransform? _rt;
    private MeshRenderer? _quad;
    private Material? _show;
    private TextMeshPro? _label;
    private Labels? _names;
    private RenderTexture? _picture;
    private CommandBuffer? _cmd;
    private MaterialPropertyBlock? _props;
    private int _layer = -1;
    private int _version = -1;
    private int _errors;
    private int _shownDetail;
    private string _labelText = null!;
    private float _labelAt;

    /// <summary>The floor the camera sees from. It follows her height a little behind rather than snapped, for
    /// steps and for sloped ground, and is held where it was while she is in the air.</summary>
    private float _floor;
    private float _range;                      // eases toward the chosen size
    private bool _hasFloor;

    // The rest are for Describe's line in the log.
    private string _place = "";
    private readonly List<Tag> _tags = new();
    private string _tagsSaid = "";

    public Minimap(int n) { _n = n; }

    /// <summary>What Step made this frame, in one short line for the log.</summary>
    public string Describe() => $"player {_n}: {(_root != null && !_root.WasCollected && _root.activeSelf ? "shown" : "hidden")} {_place}, {_range:0.#} m across, floor {_floor:0.0}, '{_labelText}', texts {_tagsSaid}";

    public void Hide() { if (_root != null && !_root.WasCollected && _root.activeSelf) _root.SetActive(false); }

    // ── the whole of it, once a frame ────────────────────────────────────

    /// <summary>Once a frame, for the one player it is drawn for. Nothing it does is thrown out of it: a frame
    /// that could not be made is a frame without it, and the next one makes it again.</summary>
    public void Step()
    {
        // Everything below runs inside the catch, so a throw only hides the map for this frame and
        // Step builds it again on the next one.
        try
        {
            var viewer = Who.AgentOf(_n);
            var hud = Who.HudOf(_n);
            if (viewer == null || hud == null
                || viewer.DimensionIndex != eDimensionIndex.Reality || !Ready(hud))
            {
                Hide(); return;
            }
            if (!_root!.activeSelf) _root.SetActive(true);
            // Make sets _version to -1, so a freshly made map is always laid out once, and a menu
            // change lays it out again.
            if (_version != Settings.Version) Place();

            Draw(viewer);

            var now = Time.unscaledTime;
            // Unscaled time keeps the heading refreshing four times a second even while the game's
            // time scale is changed.
            if (now >= _labelAt)
            {
                _labelAt = now + .25f;
                Label(viewer);
            }
        }
        catch (Exception e)
        {
            // Only the first five failures reach the log (_errors counts 0 to 4), so a fault that
            // repeats every frame cannot flood it.
            if (_errors++ < 5) Plugin.L.LogError($"minimap: player {_n}'s: {e}");
            Hide();
        }
    }

    // ── the plane it has been drawn on ───────────────────────────────────

    /// <summary>Made as a child of the player's HUD, on its layer, with the font and sorting of one of its texts.</summary>
    private void Make(UnityEngine.Transform hud)
    {
        // Any earlier one is destroyed first.
        try { if (_root != null && !_root.WasCollected) UnityEngine.Object.Destroy(_root); } catch { }
        _root = null;

        // One of the HUD's texts, for the font and the sorting — so the names draw in the same face. An inactive
        // one is the fallback for a HUD whose texts are all still off.
        TextMeshPro? font = null;
        // Active texts come first, skipping those whose names start with "GTFO" and the map's own
        // "3DMap" ones, so it never copies its own face.
        foreach (var t in hud.GetComponentsInChildren<TextMeshPro>(false))
            if (t != null && t.font != null && t.gameObject.activeInHierarchy
                && !t.name.StartsWith("GTFO") && !t.name.StartsWith("3DMap")) { font = t; break; }
        if (font == null)
            foreach (var t in hud.GetComponentsInChildren<TextMeshPro>(true))
                if (t != null && t.font != null && !t.name.StartsWith("3DMap")) { font = t; break; }
        // _root stays null here, and nothing else is made.
        if (font == null) return;                                       // nothing to put it on

        var fontMesh = font.GetComponent<MeshRenderer>();
        // Sorting layer and order fall back to 0 when the text has no MeshRenderer.
        int sorting = fontMesh != null ? fontMesh.sortingLayerID : 0;
        int order = fontMesh != null ? fontMesh.sortingOrder : 0;

        var layer = hud.gameObject.layer;
        _parent = hud;
        _root = new GameObject("3DMap minimap") { layer = layer };
        _rt = _root.AddComponent<RectTransform>();
        _rt.SetParent(hud, false);
        // The extra 34 units below the 400-unit disc hold the heading strip (LabelH).
        _rt.sizeDelta = new Vector2(Width, Width + LabelH);

        var pictures = new GameObject("picture") { layer = layer };
        pictures.transform.SetParent(_root.transform, false);
        pictures.transform.localScale = new Vector3(Width, Width, 1);
        pictures.AddComponent<MeshFilter>().sharedMesh = Gpu.Round;
        _quad = pictures.AddComponent<MeshRenderer>();
        _quad.sortingLayerID = sorting;
        _quad.sortingOrder = order;
        _quad.shadowCastingMode = ShadowCastingMode.Off;
        _quad.receiveShadows = false;

        var nameRow = new GameObject("names") { layer = layer };
        nameRow.transform.SetParent(_root.transform, false);
        // One order above the picture, so the names always draw over it.
        _names = new Labels(font, nameRow.transform, sorting, order + 1);

        // And the heading, laid under the picture once Place has run.
        _label = Labels.Make(font, _root.transform, layer, sorting, order + 1);
        _label.gameObject.name = "3DMap label";
        _label.alignment = TextAlignmentOptions.Top;
        _label.fontSize = LabelSize;
        _label.rectTransform.sizeDelta = new Vector2(Width, LabelH);
        _labelText = null!;
        _layer = layer;
        _shownDetail = 0;

        _version = -1;                                                  // and laid out properly next frame

        LogMade(hud, font, layer, sorting, order);
    }

    private void LogMade(UnityEngine.Transform hud, TextMeshPro font, int layer, int sorting, int order) =>
        Plugin.L.LogInfo($"minimap: player {_n}'s made beside its HUD ('{hud.name}', {hud.GetComponent<RectTransform>()?.rect.size.ToString() ?? "?"}, layer {layer}), " +
                         $"texts like '{font.name}' (sorting layer {sorting}, order {order})");

    /// <summary>The picture, Settings.Detail pixels square; made again when that setting changes.</summary>
    private void MakePicture()
    {
        // Release frees the GPU memory before the object goes; both the texture and its material
        // are rebuilt at the new size.
        if (_picture != null && !_picture.WasCollected) { _picture.Release(); UnityEngine.Object.Destroy(_picture); }

        int size = Settings.Detail;
        _picture = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32)
        {
            name = $"3DMap minimap {_n}", antiAliasing = 4, hideFlags = HideFlags.HideAndDontSave   // anti-aliasing: the
        };                                                                                           // disc's edge would step
        _picture.Create();
        _shownDetail = size;

        if (_show != null && !_show.WasCollected) UnityEngine.Object.Destroy(_show);
        _show = Gpu.Show(_picture);
        if (_show != null) _quad!.sharedMaterial = _show;
        // These survive a remake of the picture; only the texture and its material are replaced.
        _cmd ??= new CommandBuffer { name = "3DMap minimap" };          // recorded fresh each draw, so kept
        _props ??= new MaterialPropertyBlock();
    }

    /// <summary>Where on the HUD it is put, and how large — from the menu.</summary>
    private void Place()
    {
        _version = Settings.Version;
        var pivot = Settings.Corner switch
        {
            Corner.TopRight => new Vector2(1, 1),
            Corner.BottomRight => new Vector2(1, 0),
            Corner.BottomLeft => new Vector2(0, 0),
            Corner.MidLeft => new Vector2(0, .5f),      // middle, as on the right
            _ => new Vector2(1, .5f),
        };

        // Anchors and pivot sit on the same corner, so anchoredPosition measures from that corner
        // of the HUD.
        _rt!.anchorMin = _rt.anchorMax = _rt.pivot = pivot;

        // 2 off the screen's own edge.
        float x = pivot.x < .5f ? Margin : -Margin, y = Settings.Corner switch
        {
            Corner.TopRight => -332,
            Corner.BottomRight or Corner.BottomLeft => Margin,
            Corner.MidRight => -150,
            _ => 0,                                     // centred already
        };

        _rt.anchoredPosition = new Vector2(x, y);
        float scale = Settings.Size;
        _rt.localScale = new Vector3(scale, scale, 1);

        // The children are put at the middle of _rt whatever its pivot, and the label near the bottom of the disc.
        float H = _rt.sizeDelta.y, picOffset = .5f - pivot.x;
        // This recentres the children whatever the pivot. Width 400, height 434, pivot (1,1) gives
        // (-200, -200); pivot (1,.5) gives (-200, 17). The 17 is half the heading strip, lifting
        // the disc above it.
        var front = new Vector3(picOffset * _rt.sizeDelta.x, 17 + (.5f - pivot.y) * H, 0);
        for (int i = 0; i < _root!.transform.childCount; i++)
        {
            var c = _root.transform.GetChild(i);
            // The heading is found by its name, so renaming "3DMap label" in Make would move it
            // onto the disc.
            c.localPosition = c.name == "3DMap label"
                ? front + new Vector3(0, -189, 0)
                : front;
        }
        _place = $"at {Settings.Corner} ({_rt.anchoredPosition}), size {scale:0.##}";
    }

    /// <summary>The height the camera looks from — her feet, eased over steps and held while she is in the air.</summary>
    private float Floor(PlayerAgent viewer, float y)
    {
        // In the air: the floor is held where it was.
        var locomotion = viewer.Locomotion;
        var state = locomotion != null ? locomotion.m_currentStateEnum : 0;
        bool airborne = state is PlayerLocomotion.PLOC_State.Jump or PlayerLocomotion.PLOC_State.Fall;

        // Before the first frame, and after a jump of more than 4 m such as a lift or a drop, the
        // floor snaps even in the air.
        if (!_hasFloor || Math.Abs(y - _floor) > 4f)                  // a change of more than 4 m is taken at once
        { _floor = y; _hasFloor = true; }
        else if (!airborne)                                           // a step or a slope is eased; in the air it is held
            _floor = Mathf.MoveTowards(_floor, y,
                5f * Time.unscaledDeltaTime);

        return _floor;
    }

    /// <summary>One picture, Settings.Range metres across, and the names it came with.</summary>
    private void Draw(PlayerAgent viewer)
    {
        if (LevelMesh.Mesh == null || _cmd is null) return;           // no level to look at, or not recordable yet

        var center = viewer.Position;
        float floor = Floor(viewer, center.y);
        var ahead = Settings.Turn ? Scene.Level(viewer.TargetLookDir, viewer.Forward) : Vector3.forward;

        // The range shown eases toward the one set.
        float size = Settings.Range;                                          // metres across, the value as set
        // Exponential easing that does not depend on frame rate. At 60 fps each frame closes about
        // 15% of the gap, and half the gap goes in about 0.07 s. It snaps once within 0.05 m, or
        // when nothing has been shown yet.
        _range = _range <= 0 || Math.Abs(_range - size) < .05f
            ? size : Mathf.Lerp(_range, size, 1 - Mathf.Exp(-10 * Time.unscaledDeltaTime));

        // The point looked at is pushed 6% of the range ahead, so 3 m at 50 m, showing more of
        // what is in front. Aspect is 1 because the picture is square. The mark is 1/24 of the
        // range, about 2.1 m at 50 m.
        var shot = Cam.Make(center with { y = floor } + ahead * (_range * .06f),
            ahead, _range, Settings.Tilt, 1, floor, Settings.Cut, true, 1f / 24);

        // Scene.Draw fills _tags while drawing, so it must be emptied before that call.
        _tags.Clear();                          // filled as it is drawn, below
        _cmd.Clear();
        _cmd.SetRenderTarget(_picture!);
        // Colour clears to fully transparent, and depth is cleared too, so anything not drawn
        // shows as nothing on the disc.
        _cmd.ClearRenderTarget(true, true, Nothing);
        Scene.Draw(_cmd, _props!, shot, viewer,
            new Scene.Options { Doors = Settings.Doors, Containers = Settings.Containers,
                                Terminals = Settings.Terminals, Names = Settings.Names },
            _tags);
        // Runs the recorded commands at once, so the picture is complete before the names are laid
        // out.
        UnityEngine.Graphics.ExecuteCommandBuffer(_cmd);

        // The names, over the picture, on the flat plane beside it.
        _names!.Begin();
        // Tag positions run -1..1, and half the width maps them to -200..200 local units about the
        // disc's middle.
        foreach (var t in _tags) _names.Put(t.Text, t.X * Width * .5f, t.Y * Width * .5f, t.Colour, NameSize);
        _names.End();

        // Once in a while, not every frame, for Describe.
        if (_tags.Count > 0 && Time.frameCount % 30 == 0)
            _tagsSaid = string.Join(" | ", _tags.ConvertAll(t => $"{t.Text} @{t.X:0.00},{t.Y:0.00}"));
        else if (_tags.Count == 0) _tagsSaid = "";
    }

    /// <summary>Made when missing or when its HUD changed, its picture again when Settings.Detail did; false while
    /// the HUD has no text to take a face from.</summary>
    private bool Ready(UnityEngine.Transform hud)
    {
        if (_root == null || _root.WasCollected || _parent != hud || _layer != hud.gameObject.layer) Make(hud);
        if (_root == null) return false;
        if (_shownDetail != Settings.Detail) MakePicture();
        return _picture != null;
    }

    /// <summary>The heading under the disc: the zone and area she is in, and with Terminals on, that area's terminals.</summary>
    private void Label(PlayerAgent viewer)
    {
        var text = Explored.Name(viewer.CourseNode);
        var area = LevelMesh.IndexOf(viewer.CourseNode?.m_area);
        if (Settings.Terminals && area >= 0)
            foreach (var t in Things.All)
                if (t.Kind == Things.Kind.Terminal && t.AreaA == area && t.Name.Length > 0) text += "\n" + t.Name;
        if (text == _labelText) return;
        _labelText = text;
        _label!.text = text;
    }

    private static readonly Color Nothing = new(0, 0, 0, 0);
}
