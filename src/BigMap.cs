/*
 * Replaces the game's flat map on the map page with a 3D picture of the level, rendered from above
 * into a texture and shown on a quad, with text labels placed over it. Each frame, either the
 * prefix on the interface render or the postfix after each CouchCoop map part hands a viewer to
 * Step. Step decides whether the picture replaces the flat map, hides the holder and legend, and
 * calls Draw. Draw sizes the quad with Fit, renders the scene through a command buffer, keeps the
 * camera for the local player and lays out the labels. Showing and UnderCursor reuse that kept
 * camera, and Clear resets the shared state when the level ends.
 */
namespace Map3D;

using System.Collections.Generic;
using CellMenu;
using HarmonyLib;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// <para>The map screen's 3D map: in place of the game's flat map, a picture of the level drawn from above with a camera, with texts over it.</para>
/// <para>Out of the level, or switched off, the game's own map comes back.</para>
/// </summary>
static partial class BigMap
{
    /// <summary>The picture's size on the page until it is fitted to what the page's camera shows.</summary>
    const float W = 2640, H = 1100;

    /// <summary>How much closer the picture is than the flat map at the same place.</summary>
    const float Larger = 1.5f;

    static GameObject _root;
    static MeshRenderer _quad;
    static MeshFilter _soft;
    static Transform _back;
    static int _texW, _texH;
    /// <summary>
    /// Counts how many fit messages were logged, so the log stops after four.
    /// </summary>
    static int _fitSaid;
    static Material _show, _backdrop;

    /// <summary>
    /// The texture Draw renders into, released and destroyed in Clear.
    /// </summary>
    static RenderTexture _picture;

    static CommandBuffer _cmd;
    /// <summary>
    /// Fully transparent, so the texture's undrawn parts let what is behind the quad show through.
    /// </summary>
    static readonly Color Nothing = new(0, 0, 0, 0);
    static readonly Color Backdrop = new(0.015f, 0.022f, 0.03f, 0.9f);
    static MaterialPropertyBlock _props;
    static Labels _labels;
    static nint _holder;
    /// <summary>
    /// True while the holder is hidden under the picture; Step sets and clears it, and NoPixels and
    /// Showing read it.
    /// </summary>
    static bool _replacing;
    /// <summary>
    /// One counter shared by every error log in the class, so no more than five errors are written
    /// in all.
    /// </summary>
    static int _errors;
    static int _said;

    /// <summary>CouchCoop's MapPart.IsOwner, when it has one: whether a map part belongs to this machine.</summary>
    static System.Func<int, bool> _isOwner;
    static Cam _cam;

    /// <summary>The agent the last camera was made for.</summary>
    static nint _camFor;
    /// <summary>
    /// The quad's current size in its parent's units, kept by Fit and used to turn label and cursor
    /// positions into picture coordinates.
    /// </summary>
    static float _w = W, _h = H;

    /// <summary>The frame CouchCoop last drew a map part in: the game's own turn stands down then.</summary>
    static int _couchFrame = -10;

    /// <summary>A line on the map page's state.</summary>
    public static string Describe()
    {
        // Any exception from reading stale Unity objects is appended to the line, so the line is
        // always returned.
        var text = $"map page: {(_replacing ? "the 3D picture" : "the game's own map")}; {_last}";
        try
        {
            if (_root != null && !_root.WasCollected)
            {
                var t = _root.transform;
                text += $"; picture {(_root.activeInHierarchy ? "on" : "off")}, layer {_root.layer}, at {t.position} scale {t.lossyScale}, parent '{t.parent?.name}' layer {t.parent?.gameObject.layer}, " +
                    $"sorting {_quad.sortingLayerID}/{_quad.sortingOrder}, texture {(_picture != null && !_picture.WasCollected ? $"{_picture.width}x{_picture.height}" : "none")}, material {(_quad.sharedMaterial != null ? _quad.sharedMaterial.shader.name : "none")}";
            }
        }
        catch (System.Exception e)
        {
            text += $"; {e.Message}";
        }
        return text;
    }
    static readonly List<Tag> Tags = new();
    /// <summary>
    /// The frame the local player's camera was last kept in; Showing treats it as stale after two
    /// frames.
    /// </summary>
    static int _camFrame = -10;
    static string _last = "not drawn yet";

    //////////////////////////////
    // Following CouchCoop's drawing of each player's map part.
    //////////////////////////////

    /// <summary>Follows CouchCoop's drawing of each player's map part: the map page is drawn after it, for that part's agent.</summary>
    public static void Hook(Harmony harmony)
    {
        try
        {
            // A null type means CouchCoop is absent, so both lookups give null and the warning
            // below is logged.
            var part = System.Type.GetType("CouchCoop.MapPart, CouchCoop");
            var method = part?.GetMethod("BeforeDraw", AccessTools.all, null, new[] { typeof(int) }, null);
            var ours = part?.GetMethod("IsOwner", AccessTools.all, null, new[] { typeof(int) }, null);
            if (method == null) { Plugin.L.LogWarning("map page: CouchCoop's MapPart.BeforeDraw not found: its players' map parts show player 1's view of the 3D map"); return; }
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(BigMap).GetMethod(nameof(AfterCouch), AccessTools.all)));
            // The patch is already applied at this point, so if this throws, the catch logs it and
            // AfterCouch runs with _isOwner null, drawing for every part.
            if (ours != null) _isOwner = (System.Func<int, bool>)System.Delegate.CreateDelegate(typeof(System.Func<int, bool>), ours);
            Plugin.L.LogInfo("map page: drawn for each of CouchCoop's map parts");
        }
        catch (System.Exception e) { Plugin.L.LogWarning($"map page: CouchCoop's map parts not followed: {e.Message}"); }
    }

    /// <summary>After each of CouchCoop's map parts: the map page's turn, for that part's agent.</summary>
    static void AfterCouch(int n)
    {
        try
        {
            // Parts that belong to another machine are skipped, and _couchFrame is left unchanged
            // for them.
            if (_isOwner != null && !_isOwner(n)) { return; }

            // Set before Step, so that for this frame and the next one, the interface prefix
            // stands down and Showing returns false.
            _couchFrame = Time.frameCount;
            Step(Who.AgentOf(n));
        }
        catch (System.Exception e)
        {
            if (_errors++ < 5) Plugin.L.LogError($"map page: player {n}'s: {e}");
        }
    }

    /// <summary>The level ended: the map's picture is from it, and the next one's are made afresh.</summary>
    public static void Clear()
    {
        // The next opening of the page counts as a fresh open, and Showing returns false until a
        // new camera is kept.
        Opened.Forget();
        // The game's map hidden under the picture is shown again, as Step does when the picture is dropped.
        try { if (_replacing) GuiManager.MainMenuLayer?.PageMap?.m_mapHolder?.SetActive(true); } catch { }
        _replacing = false;
        _camFrame = -10;
        // The page is not needed when restoring, because the hidden legend was kept in _legend.
        Legend(null, false);
        try { if (_switch != null && !_switch.WasCollected) _switch.gameObject.SetActive(false); } catch { }
        _said = 0;
        try { if (_root != null && !_root.WasCollected && _root.activeSelf) _root.SetActive(false); } catch { }
        if (_picture != null && !_picture.WasCollected)
        {
            _picture.Release();
            Object.Destroy(_picture);
        }
        _picture = null;
    }

    //////////////////////////////
    // Running it.
    //////////////////////////////

    static void Step(PlayerAgent viewer)
    {
        // Returns early while the page or its holder is missing, or while the page is not active.
        var page = GuiManager.MainMenuLayer?.PageMap;
        if (page == null) { return; }
        var holder = page.m_mapHolder;
        if (holder == null || !page.gameObject.activeInHierarchy) { return; }

        // A null viewer counts as in the level, so the holder is shown again when the picture is
        // dropped.
        var inLevel = viewer == null || viewer.DimensionIndex == eDimensionIndex.Reality;
        var run = LevelMesh.Ready && viewer != null && inLevel && GameStateManager.CurrentStateName == eGameStateName.InLevel;
        Switch(page, run);
        // Needs everything that run needs except being in Reality, plus the switch setting and the
        // picture being ready.
        var ready = Settings.ReplaceMap && LevelMesh.Ready && viewer != null && GameStateManager.CurrentStateName == eGameStateName.InLevel && Ready(page, holder);
        if (!ready)
        {
            if (_replacing)
            {
                _replacing = false;
                // A viewer in another dimension keeps the holder hidden: with inLevel false, the
                // flat map does not come back.
                holder.SetActive(inLevel);
                Plugin.L.LogInfo("map page: the game's own map again");
            }
            Legend(page, false);
            if (_root != null && !_root.WasCollected && _root.activeSelf) { _root.SetActive(false); }
            return;
        }
        if (!_replacing)
        {
            _replacing = true;
            Plugin.L.LogInfo("map page: the 3D picture in place of the game's map");
        }
        if (holder.activeSelf) { holder.SetActive(false); }
        Legend(page, true);

        // Shown only while the viewer's map page is open.
        var placed = inLevel && Opened.Placed(viewer);
        if (_root.activeSelf != placed) { _root.SetActive(placed); }
        if (!placed) { return; }

        // Drawn by the canvas camera's pass of the page, whatever its layer.
        var layer = page.gameObject.layer;
        // Only the root's layer is checked, and true includes inactive children, so every child is
        // moved to the page's layer in one pass.
        if (_root.layer != layer) foreach (var t in _root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        Draw(page, holder, viewer);
    }

    /// <summary>The picture made as big as the page's camera shows of its plane, a little over, so its sides are never on the screen.</summary>
    static void Fit()
    {
        float w = W, h = H;
        try
        {
            // Falls back to the cell UI canvas's camera when the page base has none.
            var camera = CM_PageBase.Camera;
            if (camera == null)
            {
                var menu = GuiManager.MainMenuLayer;
                var canvas = menu != null && menu.GuiLayerBase != null ? menu.GuiLayerBase.m_cellUICanvas : null;
                camera = canvas != null ? canvas.m_UICamera : null;
            }
            var t = _root.transform;
            if (camera != null)
            {
                var normal = t.forward;
                var centre = t.position;
                float halfW = 0, halfH = 0;
                var hit = true;
                for (var corner = 0; corner < 4 && hit; corner++)
                {
                    // Corners 0 to 3 map to viewport points (0,0), (1,0), (0,1) and (1,1) through
                    // the low bit and the shift.
                    var ray = camera.ViewportPointToRay(new Vector3(corner & 1, corner >> 1, 0));
                    var origin = ray.origin;
                    var direction = ray.direction;
                    // Ray–plane intersection: the plane runs through the root's position, with the
                    // root's forward as its normal, and along is the distance to it along the ray.
                    var facing = direction.x * normal.x + direction.y * normal.y + direction.z * normal.z;
                    var along = System.MathF.Abs(facing) > 1e-6f
                        ? ((centre.x - origin.x) * normal.x + (centre.y - origin.y) * normal.y + (centre.z - origin.z) * normal.z) / facing
                        : -1f;
                    // A ray parallel to the plane, or hitting behind the camera, leaves the
                    // default size in place.
                    if (along <= 0) { hit = false; break; }
                    // The hit point is taken into the root's local space, so halfW and halfH are
                    // half-extents in the same units as the quad's scale.
                    var p = t.InverseTransformPoint(new Vector3(origin.x + direction.x * along, origin.y + direction.y * along, origin.z + direction.z * along));
                    halfW = System.MathF.Max(halfW, System.MathF.Abs(p.x));
                    halfH = System.MathF.Max(halfH, System.MathF.Abs(p.y));
                }
                // Half-extents outside 200 to 20000 are treated as a bad reading, and the default
                // size is used.
                if (hit && halfW > 200 && halfH > 200 && halfW < 20000 && halfH < 20000)
                {
                    // A 2% margin: for example, halfW 1320 and halfH 550 give 2692.8 by 1122.
                    w = halfW * 2.04f;
                    h = halfH * 2.04f;
                }
            }
        }
        catch (System.Exception e)
        {
            if (_errors++ < 5) Plugin.L.LogError($"map page: the page's size: {e.Message}");
        }
        // Changes under two units are ignored, so the mesh is not rebuilt every frame for jitter.
        if (System.MathF.Abs(w - _w) < 2 && System.MathF.Abs(h - _h) < 2) { return; }
        _w = w;
        _h = h;
        _quad.transform.localScale = new Vector3(w, h, 1);
        // The soft-edged mesh is made for the new aspect ratio, w / h.
        _soft.sharedMesh = Gpu.Soft(0.06f, w / h);
        // The backdrop is 20% larger than the picture each way.
        if (_back != null && !_back.WasCollected) { _back.localScale = new Vector3(w * 1.2f, h * 1.2f, 1); }
        if (_fitSaid++ < 4) Plugin.L.LogInfo($"map page: the picture made {w:0} x {h:0} of the page's measure, as much as its camera shows (screen {Screen.width} x {Screen.height})");
    }

    /// <summary>The picture made in the holder's place when it is missing or the holder is another, and its texture
    /// at the screen's size; false while the page has no text to take a face from.</summary>
    static bool Ready(CM_PageMap page, GameObject holder)
    {
        if (_root == null || _root.WasCollected || _holder != holder.Pointer)
        {
            var font = page.GetComponentInChildren<TMPro.TextMeshPro>(true);
            if (font == null) { return false; }
            var layer = page.gameObject.layer;
            _root = new GameObject("3DMap map") { layer = layer };
            _root.transform.SetParent(holder.transform.parent, false);
            _root.transform.localPosition = holder.transform.localPosition;
            var back = new GameObject("backdrop") { layer = layer };
            back.transform.SetParent(_root.transform, false);
            back.AddComponent<MeshFilter>().sharedMesh = Gpu.Quad;
            _backdrop = Gpu.Tint(Backdrop);
            back.AddComponent<MeshRenderer>().sharedMaterial = _backdrop;
            _back = back.transform;
            var quad = new GameObject("picture") { layer = layer };
            quad.transform.SetParent(_root.transform, false);
            _soft = quad.AddComponent<MeshFilter>();
            _quad = quad.AddComponent<MeshRenderer>();
            _quad.sortingOrder = 1;
            var names = new GameObject("names") { layer = layer };
            names.transform.SetParent(_root.transform, false);
            _labels = new Labels(font, names.transform, 0, 2);
            _cmd ??= new CommandBuffer { name = "3DMap map" };
            _props ??= new MaterialPropertyBlock();
            _holder = holder.Pointer;
            // Fit sizes the new picture.
            _w = _h = 0;
            _texW = 0;
        }
        if (_texW != Screen.width || _texH != Screen.height || _picture == null || _picture.WasCollected)
        {
            if (_picture != null && !_picture.WasCollected) { _picture.Release(); Object.Destroy(_picture); }
            _texW = Screen.width;
            _texH = Screen.height;
            _picture = new RenderTexture(_texW, _texH, 24, RenderTextureFormat.ARGB32) { name = "3DMap map", hideFlags = HideFlags.HideAndDontSave };
            _picture.Create();
            _show = Gpu.Show(_picture);
            _quad.sharedMaterial = _show;
        }
        return true;
    }

    /// <summary>The picture drawn around the place the flat map shows under the page's middle, and its texts put over it.</summary>
    static void Draw(CM_PageMap page, GameObject holder, PlayerAgent viewer)
    {
        var mover = page.m_mapMover;
        var elements = CM_PageMap.m_mapMoverElementsRoot;
        // Prefers the mover elements' root and falls back to the mover itself.
        var map = elements != null ? elements.transform : mover != null ? mover.transform : null;
        if (map == null) { return; }
        var t = _root.transform;
        // The picture's centre in the flat map's coordinates: the flat-map point that lies under
        // it.
        var centre = map.InverseTransformPoint(t.position);
        // The distance from centre to this point is how many flat-map units one picture unit
        // spans.
        var unit = map.InverseTransformPoint(t.TransformPoint(new Vector3(1, 0, 0)));
        var perMetre = CM_PageMap.WorldToUIDisScale;
        if (perMetre <= 0.001f) { perMetre = 5; }
        // Metres per picture unit, divided by Larger. For example, 0.5 map units with 5 units a
        // metre give 0.1 m, and dividing by 1.5 gives 0.0667 m.
        var metres = Vector3.Distance(centre, unit) / perMetre / Larger;
        var north = CM_PageMap.WorldNorth;
        var east = CM_PageMap.WorldEast;
        if (north.sqrMagnitude < 0.5f) { north = Vector3.forward; }
        if (east.sqrMagnitude < 0.5f) { east = Vector3.right; }
        // Flat-map x and y divided by units per metre give metres along east and north; WorldRef
        // then takes that offset into world space.
        var middle = east * (centre.x / perMetre) + north * (centre.y / perMetre);
        var world = CM_PageMap.WorldRef;
        if (world != null)
        {
            middle = world.TransformPoint(middle);
            north = world.TransformDirection(north);
        }
        north = Scene.Level(north, Vector3.forward);
        // Must run before across and the camera are computed, because both read _w and _h.
        Fit();
        var floor = viewer.Position.y;
        // The world height the picture spans: for example, _h 1100 at 0.0667 m gives about 73 m,
        // clamped to the range 10 to 3000.
        var across = System.Math.Clamp(_h * metres, 10f, 3000f);
        var cam = Cam.Make(new Vector3(middle.x, floor, middle.z), north, across, Settings.MapTilt, _w / _h, floor, Settings.Cut, false, 1f / 60);
        Tags.Clear();
        _cmd.Clear();
        // Render target and clear are recorded before the scene, so each frame starts from
        // transparent; ExecuteCommandBuffer runs them at once.
        _cmd.SetRenderTarget(new RenderTargetIdentifier(_picture));
        _cmd.ClearRenderTarget(true, true, Nothing);
        var options = new Scene.Options { Everything = true, Names = true, OwnName = true, Doors = Settings.Doors };
        Scene.Draw(_cmd, _props, in cam, viewer, in options, Tags);
        Graphics.ExecuteCommandBuffer(_cmd);
        // The camera is kept only outside CouchCoop frames and only for the local player, so
        // Showing and UnderCursor match what that player sees.
        if (Time.frameCount - _couchFrame > 1)
        {
            var local = PlayerManager.GetLocalPlayerAgent();
            if (local is not null && viewer.Pointer == local.Pointer)
            {
                _cam = cam;
                _camFor = viewer.Pointer;
                _camFrame = Time.frameCount;
            }
        }
        _labels.Begin();
        foreach (var tag in Tags)
        {
            // Tag X and Y of ±1 land on the picture's edges at ±_w/2 and ±_h/2. Zones get size 20,
            // players 18 and the rest 14.
            _labels.Put(tag.Text, tag.X * _w * 0.5f, tag.Y * _h * 0.5f, tag.Colour, tag.Kind == Tag.What.Zone ? 20f : tag.Kind == Tag.What.Player ? 18f : 14f, tag.Kind != Tag.What.Zone);
        }
        _labels.End();
        _last = $"{across:0} m across its height around {middle.x:0},{middle.z:0} (floor {floor:0.0}), {Tags.Count} texts";
        if (_said++ < 3) Plugin.L.LogInfo($"map page: drawn for {Scene.NameOf(viewer)}: {_last}; the page's map at {centre.x:0},{centre.y:0}, {perMetre:0.##} units a metre, {1f / System.Math.Max(metres * perMetre, 0.0001f):0.###} zoom");
    }

    /// <summary>Whether the picture is on the page now, drawn for this machine's own player.</summary>
    public static bool Showing
    {
        get
        {
            // False when the kept camera is more than two frames old, or when CouchCoop drew this
            // frame or the last, since _cam is not updated then.
            if (!_replacing || Time.frameCount - _camFrame > 2 || Time.frameCount - _couchFrame <= 1) { return false; }
            if (_root == null || _root.WasCollected || !_root.activeInHierarchy) { return false; }
            var local = PlayerManager.GetLocalPlayerAgent();
            return local != null && local.Pointer == _camFor;
        }
    }

    /// <summary>The place in the level under the page's cursor, when the cursor is over the picture.</summary>
    public static bool UnderCursor(CM_PageMap page, out Vector3 world)
    {
        world = default;
        var cursor = page.m_cursor;
        if (cursor == null || !Showing) { return false; }
        var at = _root.transform.InverseTransformPoint(cursor.WorldPos);
        // Cursor position as picture coordinates from -1 to 1: for example, at.x 660 with _w 2640
        // gives 0.5.
        var x = at.x / (_w * 0.5f);
        var y = at.y / (_h * 0.5f);
        if (System.MathF.Abs(x) > 1 || System.MathF.Abs(y) > 1) { return false; }
        // Unprojecting the point at depth -1 and depth 1 gives points on the near and far planes,
        // and the ray runs between them.
        var back = _cam.Flat.inverse;
        var near = back.MultiplyPoint(new Vector3(x, y, -1));
        var far = back.MultiplyPoint(new Vector3(x, y, 1));
        float dx = far.x - near.x, dy = far.y - near.y, dz = far.z - near.z;
        var length = System.MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        if (length < 1e-6f) { return false; }
        var dir = new Vector3(dx / length, dy / length, dz / length);
        // Rays that do not point down cannot meet a floor below.
        if (dir.y > -0.01f) { return false; }
        // The search starts where the ray drops to the camera's cut height, or at the ray's start
        // if already below it. For example, near.y 50, CutY 10 and dir.y -1 give 40.
        var from = System.Math.Max(0f, (near.y - _cam.CutY) / -dir.y);
        var to = (near.y - (LevelMesh.MinY - 1f)) / -dir.y;
        if (Floors.Hit(near, dir, from, to, out world)) { return true; }
        // When no floor is hit, the ray's crossing with the viewer's floor height is returned.
        var onFloor = (near.y - _cam.FloorY) / -dir.y;
        world = new Vector3(near.x + dir.x * onFloor, _cam.FloorY, near.z + dir.z * onFloor);
        return true;
    }

    //////////////////////////////
    // The game's legend of the map's symbols, hid while the picture is shown.
    //////////////////////////////

    /// <summary>The legend the game puts under the map: hidden while the 3D picture is shown, and shown again the moment the flat map is.</summary>
    static GameObject _legend;
    static int _legendSaid;

    static void Legend(CM_PageMap page, bool hide)
    {
        try
        {
            if (hide)
            {
                // Returns when a legend is already held hidden, so the page's legend is not looked
                // up again.
                if (_legend != null && !_legend.WasCollected && !_legend.activeSelf) { return; }
                var l = page.m_mapLegend;
                var go = l != null ? l.gameObject : null;
                // A legend the game itself has hidden is never taken, so it is never shown again
                // by this code.
                if (go == null || !go.activeSelf) { return; }
                go.SetActive(false);
                _legend = go;
                if (_legendSaid++ < 3) Plugin.L.LogInfo("map page: the game's legend (the flat map's symbols, the mouse's keys) hidden while the 3D picture is shown");
            }
            else if (_legend != null)
            {
                var go = _legend;
                // The reference is dropped before reactivating, so a failing SetActive is not
                // retried every frame.
                _legend = null;
                if (!go.WasCollected && go != null && !go.activeSelf) { go.SetActive(true); }
            }
        }
        catch (System.Exception e)
        {
            if (_errors++ < 5) Plugin.L.LogError($"map page: the game's legend: {e.Message}");
        }
    }

    //////////////////////////////
    // Its switch: a button on the map screen.
    //////////////////////////////

    static CM_Item _switch;
    static nint _switchOf;
    static string _switchText;
    static float _rightOfText;
    static int _switchErrors;

    /// <summary>The switch's text: the label, then the part of the game's text from its first bracket on, with the key in the last pair of brackets.</summary>
    static string Text(string like, string label, string key)
    {
        like ??= "";

        // The last pair of brackets is the key's: anything now in front of it is the label's, whether the game's or ours.
        var open = like.LastIndexOf('['); var close = like.LastIndexOf(']');
        var cut = like.IndexOfAny(new[] { '<', '[' });
        // For example, "Map <b>[TAB]</b>" with label "3D map" and key N gives "3D map<b>[N]</b>".
        // Text that starts with '<' or '[', or has no bracket pair after the cut, gives
        // "label[N]".
        return cut is > 0 and var c && open >= c && close > open
            ? $"{label}{like.Substring(c, open + 1 - c)}{key}{like.Substring(close)}" : $"{label}[{key}]";
    }

    /// <summary>The switch on the map page while the 3D map can run: a copy of one of the page's items, its text
    /// naming the other map and the key (N) that flips the setting.</summary>
    static void Switch(CM_PageMap page, bool run)
    {
        try
        {
            if (_switch == null || _switch.WasCollected || _switchOf != page.Pointer)
            {
                var like = page.GetComponentInChildren<CM_Item>(true);
                if (like == null) { return; }
                _switch = Object.Instantiate(like.gameObject, like.transform.parent).GetComponent<CM_Item>();
                _switch.gameObject.name = "3DMap switch";
                _switchOf = page.Pointer;
                _switchText = like.Text;
            }
            if (_switch.gameObject.activeSelf != run) { _switch.gameObject.SetActive(run); }
            if (!run) { return; }
            if (Input.GetKeyDown(KeyCode.N)) { Flip("the N key"); }
            var text = Text(_switchText, Settings.ReplaceMap ? "Flat map" : "3D map", "N");
            if (_switch.Text != text) { _switch.SetText(text); }
        }
        catch (System.Exception e)
        {
            if (_switchErrors++ < 5) Plugin.L.LogError($"map page: its switch: {e.Message}");
        }
    }

    /// <summary>Once a frame at most.</summary>
    static int _flipped = -10;

    /// <summary>Switches between the 3D map and the game's flat map.</summary>
    static void Flip(string how)
    {
        // Two triggers in the same frame toggle the setting only once.
        if (_flipped == Time.frameCount) { return; }
        _flipped = Time.frameCount;
        Settings.ReplaceMap = !Settings.ReplaceMap;
        Plugin.L.LogInfo($"map page: switched to {(Settings.ReplaceMap ? "the 3D map" : "the game's flat map")} by {how}");
    }

    //////////////////////////////
    // Where it goes.
    //////////////////////////////

    /// <summary>The map page's turn before the interface is drawn, unless CouchCoop's parts have just drawn it.</summary>
    [HarmonyPatch(typeof(UI_Core), "RenderUI")]
    static class BeforeUi
    {
        /// <summary>
        /// Runs ahead of other prefixes on RenderUI that have a lower priority.
        /// </summary>
        [HarmonyPriority(900)]
        static void Prefix()
        {
            // Stands down in the frame CouchCoop drew and the next one, so the page is not drawn
            // again for the local player over a part's view.
            if (Time.frameCount - _couchFrame <= 1) { return; }
            try
            {
                Step(PlayerManager.GetLocalPlayerAgent());
            }
            catch (System.Exception e)
            {
                if (_errors++ < 5) Plugin.L.LogError($"map page: {e}");
            }
        }
    }

    /// <summary>Follows the map page's frames for each player: whether it is open, and the moment it opens.</summary>
    [HarmonyPatch(typeof(CM_PageMap), nameof(CM_PageMap.Update))]
    static class Opened
    {
        /// <summary>
        /// Maps an agent's pointer to the last frame its map page updated; entries are keyed by
        /// whatever GetLocalPlayerAgent returns during that update.
        /// </summary>
        static readonly Dictionary<nint, int> Seen = new();

        /// <summary>The level ended: whoever was seen is no longer, and the next one's frames start again.</summary>
        public static void Forget() => Seen.Clear();

        /// <summary>Whether the viewer's map page was updated in the last two frames.</summary>
        public static bool Placed(PlayerAgent viewer) => Seen.TryGetValue(viewer.Pointer, out var at) && Time.frameCount - at <= 2;

        /// <summary>When the page opens with the 3D map on, the flat map is moved so the player's place is under the page's middle.</summary>
        [HarmonyPriority(Priority.Low)]
        static void Prefix(CM_PageMap __instance, bool __runOriginal)
        {
            // An update another prefix cancelled is not counted as the page being open.
            if (!__runOriginal) return;
            try
            {
                var viewer = PlayerManager.GetLocalPlayerAgent();
                if (viewer == null) return;
                var now = Time.frameCount;
                // Opening means the agent was never seen, or was last seen more than two frames
                // ago.
                var opened = !Seen.TryGetValue(viewer.Pointer, out var at) || now - at > 2;
                // Recorded before the checks below, so frames are counted even while the 3D map is
                // off.
                Seen[viewer.Pointer] = now;
                if (!opened || !Settings.ReplaceMap || !LevelMesh.Ready || viewer.DimensionIndex != eDimensionIndex.Reality) return;
                var mover = __instance.m_mapMover;
                var world = CM_PageMap.WorldRef;
                if (mover == null || world == null) return;
                var local = CM_PageMap.GetLocalGUIPos(world, viewer.Position);
                var t = mover.transform;
                var at0 = t.localPosition;
                // Negating the viewer's GUI position moves it to the mover's origin: for example,
                // a local position of (120,-40) puts the mover at (-120,40), keeping its z.
                t.localPosition = new Vector3(-local.x, -local.y, at0.z);
                Plugin.L.LogInfo($"map page: opened by {Scene.NameOf(viewer)}: its place put under the page's middle (the map moved from {at0.x:0},{at0.y:0} to {-local.x:0},{-local.y:0})");
            }
            catch (System.Exception e) { if (_errors++ < 5) Plugin.L.LogError($"map page: at its opening: {e}"); }
        }
    }

    /// <summary>The game's pixel drawing of the flat map is skipped while its holder is hidden under the 3D picture.</summary>
    [HarmonyPatch(typeof(CM_PageMap), "DrawWithPixels")]
    static class NoPixels
    {
        static bool Prefix(CM_PageMap __instance)
        {
            // Returning false skips the game's method; this happens only while replacing and the
            // holder exists but is inactive, and any exception lets it run.
            if (!_replacing) { return true; }
            try
            {
                var holder = __instance.m_mapHolder;
                return holder == null || holder.activeSelf;
            }
            catch { return true; }
        }
    }
}
