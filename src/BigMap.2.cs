/*
 * Replaces the game's map page with a 3D picture of the level while in a level with the setting
 * on. Each frame a prefix on UI_Core.RenderUI, or CouchCoop's per-player draw hook when found,
 * runs Step. Step hides the flat map holder and its legend, and shows the picture only while the
 * page's Update has run for that viewer within the last two frames. Draw turns the picture's place
 * on the scrolled page into a world spot and camera height, renders into a render texture through
 * a command buffer, and lays out labels. All state lives in static fields, and Clear resets it.
 */
using System.Collections.Generic;
using Agents;
using BepInEx.Logging;
using CellMenu;
using GameData;
using HarmonyLib;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace Map3D;

internal static class BigMap
{
    /// <summary>
    /// Fully transparent clear colour, so parts of the texture without geometry stay see-through.
    /// </summary>
    private static readonly Color Nothing = new(0f, 0f, 0f, 0f);

    /// <summary>
    /// Label space size: a tag's X and Y are scaled by half of these, so X 0.5 lands 660 units
    /// right of centre.
    /// </summary>
    private const float W = 2640f, H = 1100f;
    private const float Larger = 1.5f;
    private static GameObject _root;
    private static MeshRenderer _quad;
    private static Material _show;
    private static RenderTexture _picture;
    private static CommandBuffer _cmd;
    private static MaterialPropertyBlock _props;
    private static Labels _labels;
    private static nint _holder = nint.Zero;
    /// <summary>
    /// True while the flat map is hidden in favour of the picture; only Step changes it, logging
    /// each switch once.
    /// </summary>
    private static bool _replacing;
    /// <summary>
    /// _errors caps error logs at five in all; _said caps Draw's info log at three per Clear.
    /// </summary>
    private static int _errors, _said;
    /// <summary>
    /// Optional CouchCoop check; when set, AfterCouch draws only for players it answers true for.
    /// </summary>
    private static System.Func<int, bool> _isOwner;
    private static GameObject _legend;             // the game's map legend, hidden while the picture is shown
    private static int _legendSaid;

    /// <summary>
    /// Filled by Scene.Draw each frame and consumed right after into labels.
    /// </summary>
    private static readonly List<Tag> Tags = new();
    private static string _last = "not drawn yet";

    /// <summary>
    /// Builds a diagnostic line; an exception while reading the picture's objects is appended as
    /// text instead of thrown.
    /// </summary>
    public static string Describe()
    {
        string text = "map page: " + (_replacing ? "the 3D picture" : "the game's own map") + "; " + _last;
        try
        {
            if (_root != null && !_root.WasCollected)
            {
                Transform t = _root.transform;
                text += $"; picture {(_root.activeInHierarchy ? "on" : "off")}, layer {_root.layer}, " +
                        $"at {t.position} scale {t.lossyScale}, parent '{t.parent?.name}' layer {t.parent?.gameObject.layer}, " +
                        $"sorting {_quad.sortingLayerID}/{_quad.sortingOrder}, texture " +
                        $"{(_picture != null && !_picture.WasCollected ? $"{_picture.width}x{_picture.height}" : "none")}, " +
                        $"material {(_quad.sharedMaterial != null ? _quad.sharedMaterial.shader.name : "none")}";
            }
        }
        catch (System.Exception e) { text += "; " + e.Message; }

        return text;
    }

    /// <summary>
    /// Frame of the last CouchCoop-driven Step; starting at -10 lets BeforeUi run from the first
    /// frame.
    /// </summary>
    private static int _couchFrame = -10;

    /// <summary>
    /// Finds CouchCoop by reflection; without BeforeDraw nothing is patched and every frame's
    /// drawing comes from BeforeUi for the local player.
    /// </summary>
    public static void Hook(Harmony harmony)
    {
        try
        {
            System.Type couch = System.Type.GetType("CouchCoop.MapPart, CouchCoop");
            System.Reflection.MethodInfo beforeDraw = couch?.GetMethod(
                "BeforeDraw", AccessTools.all, null, new[] { typeof(int) }, null);
            System.Reflection.MethodInfo isOwner = couch?.GetMethod(
                "IsOwner", AccessTools.all, null, new[] { typeof(int) }, null);
            if (beforeDraw == null)
            {
                Plugin.L.LogWarning("map page: CouchCoop's MapPart.BeforeDraw not found: its players' map parts show player 1's view of the 3D map");
                return;
            }

            harmony.Patch(beforeDraw, postfix: new HarmonyMethod(
                typeof(BigMap).GetMethod(nameof(AfterCouch), AccessTools.all)));
            // IsOwner is optional: when absent, every CouchCoop map part is drawn.
            if (isOwner != null) _isOwner = (System.Func<int, bool>)System.Delegate.CreateDelegate(
                typeof(System.Func<int, bool>), isOwner);
            Plugin.L.LogInfo("map page: drawn for each of CouchCoop's map parts");
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning($"map page: CouchCoop's map parts not followed: {e.Message}");
        }
    }

    private static void AfterCouch(int n)
    {
        try
        {
            if (_isOwner != null && !_isOwner(n)) return;

            // Recorded before Step so BeforeUi skips this frame and the next one, keeping the
            // local player's view from overwriting this one.
            _couchFrame = Time.frameCount;
            Step(Who.AgentOf(n));
        }
        catch (System.Exception e)
        {
            if (_errors++ < 5) Plugin.L.LogError($"map page: player {n}'s: {e}");
        }
    }

    /// <summary>
    /// Forgetting Opened's frames makes the next page update count as a fresh open, so it recentres
    /// the map.
    /// </summary>
    public static void Clear()
    {
        Opened.Forget();
        _replacing = false;
        Legend(null, false);
        _said = 0;
        try { if (_root != null && !_root.WasCollected && _root.activeSelf) _root.SetActive(false); }
        catch { }
        if (_picture != null && !_picture.WasCollected) { _picture.Release(); Object.Destroy(_picture); }
        _picture = null;
    }

    /// <summary>
    /// Step only draws when the setting, the level mesh, the in-level state and Ready all agree;
    /// otherwise it restores the flat map.
    /// </summary>
    private static void Step(PlayerAgent viewer)
    {
        MainMenuGuiLayer layer = GuiManager.MainMenuLayer;
        CM_PageMap map = layer?.PageMap;
        if (map == null) return;
        GameObject holder = map.m_mapHolder;
        if (holder == null || !map.gameObject.activeInHierarchy) return;

        // A null viewer counts as being in Reality.
        bool up = viewer == null || viewer.DimensionIndex == eDimensionIndex.Reality;
        if (Settings.ReplaceMap && LevelMesh.Ready && viewer != null &&
            GameStateManager.CurrentStateName == eGameStateName.InLevel && Ready(map, holder))
        {
            if (!_replacing)
            {
                _replacing = true;
                Plugin.L.LogInfo("map page: the 3D picture in place of the game's map");
            }
            // the flat map is hidden while the 3D one's there
            if (holder.activeSelf) holder.SetActive(false);
            Legend(map, true);
            // The picture shows only in Reality and only while the page's Update ran recently for
            // this viewer.
            bool place = up && Opened.Placed(viewer);
            if (_root.activeSelf != place) _root.SetActive(place);
            if (!place) return;

            // The picture and all its children take the page's layer so the camera that draws the
            // page also draws them.
            int drawn = map.gameObject.layer;
            if (_root.layer != drawn)
                foreach (Transform t in _root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = drawn;
            Draw(map, holder, viewer);
        }
        else
        {
            if (_replacing)
            {
                _replacing = false;
                // The flat map comes back only in Reality; in other dimensions it stays hidden.
                holder.SetActive(up);
                Plugin.L.LogInfo("map page: the game's own map again");
            }
            Legend(map, false);
            if (_root != null && !_root.WasCollected && _root.activeSelf) _root.SetActive(false);
        }
    }

    /// <summary>
    /// Hides the page's legend and remembers it, or shows the remembered one again.
    /// </summary>
    private static void Legend(CM_PageMap page, bool hide)
    {
        try
        {
            if (hide)
            {
                // `is not null` tests the managed reference and `!= null` Unity's destroyed check;
                // an already hidden remembered legend means nothing to do.
                if (_legend is not null && !_legend.WasCollected && _legend != null && !_legend.activeSelf) return;

                PUI_MapLegend legend = page.m_mapLegend;
                GameObject shown = legend != null ? legend.gameObject : null;
                if (shown == null || !shown.activeSelf) return;
                shown.SetActive(false);
                _legend = shown;
                if (_legendSaid++ < 3)
                    Plugin.L.LogInfo("map page: the game's legend (the flat map's symbols, the mouse's keys) hidden while the 3D picture is shown");
            }
            else if (_legend is not null)
            {
                // Forgotten before reactivating, so a failure here never leaves it remembered.
                GameObject hidden = _legend;
                _legend = null;
                if (!hidden.WasCollected && hidden != null && !hidden.activeSelf) hidden.SetActive(true);
            }
        }
        catch (System.Exception e)
        {
            if (_errors++ < 5) Plugin.L.LogError($"map page: the game's legend: {e.Message}");
        }
    }

    /// <summary>
    /// Tracks, per player, the last frame the map page updated, and recentres the map when the page
    /// is newly opened.
    /// </summary>
    [HarmonyPatch(typeof(CM_PageMap), nameof(CM_PageMap.Update))]
    private static class Opened
    {
        private static readonly Dictionary<nint, int> Seen = new();

        public static void Forget() => Seen.Clear();

        /// <summary>
        /// True if the page updated this frame or within the two before.
        /// </summary>
        public static bool Placed(PlayerAgent viewer) => Seen.TryGetValue(viewer.Pointer, out int frame)
                                                         && Time.frameCount - frame <= 2;

        /// <summary>
        /// Low priority runs after other prefixes, so a prefix that cancels the original is seen
        /// through __runOriginal.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(CM_PageMap __instance, bool __runOriginal)
        {
            if (!__runOriginal) return;

            try
            {
                PlayerAgent viewer = PlayerManager.GetLocalPlayerAgent();
                if (viewer == null) return;
                int frame = Time.frameCount;
                // A gap of more than two frames counts as a new open; the frame is stored either
                // way.
                bool newOpen = !Seen.TryGetValue(viewer.Pointer, out int last) || frame - last > 2;
                Seen[viewer.Pointer] = frame;
                if (!newOpen || !Settings.ReplaceMap || !LevelMesh.Ready || viewer.DimensionIndex != eDimensionIndex.Reality)
                    return;

                GameObject mover = __instance.m_mapMover;
                Transform world = CM_PageMap.WorldRef;
                if (mover == null || world == null) return;
                // Example: a viewer at GUI position 300,-120 moves the mover to -300,120, keeping
                // its z.
                Vector3 gui = CM_PageMap.GetLocalGUIPos(world, viewer.Position);
                Transform t = mover.transform;
                Vector3 was = t.localPosition;
                t.localPosition = new Vector3(-gui.x, -gui.y, was.z);     // the viewer's place under the page's middle
                Plugin.L.LogInfo($"map page: opened by {Scene.NameOf(viewer)}: " +
                                 $"its place put under the page's middle (the map moved from {was.x:0},{was.y:0} to {-gui.x:0},{-gui.y:0})");
            }
            catch (System.Exception e)
            {
                if (_errors++ < 5) Plugin.L.LogError($"map page: at its opening: {e}");
            }
        }
    }

    /// <summary>
    /// Priority 900 runs this before most other prefixes on RenderUI.
    /// </summary>
    [HarmonyPatch(typeof(UI_Core), nameof(UI_Core.RenderUI))]
    private static class BeforeUi
    {
        [HarmonyPriority(900)]
        private static void Prefix()
        {
            if (Time.frameCount - _couchFrame <= 1) return;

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

    /// <summary>
    /// Reads the picture's position in page space to find which world spot the scrolled page is
    /// centred on.
    /// </summary>
    private static void Draw(CM_PageMap page, GameObject holder, PlayerAgent viewer)
    {
        GameObject canvas = page.m_mapMover;
        GameObject names = CM_PageMap.m_mapMoverElementsRoot;
        Transform pageSpace = names != null ? names.transform : canvas != null ? canvas.transform : null;
        if (pageSpace == null) return;

        Transform t = _root.transform;
        // The distance between here and east is how many page units one local unit of the picture
        // spans.
        Vector3 here = pageSpace.InverseTransformPoint(t.position);
        Vector3 east = pageSpace.InverseTransformPoint(t.TransformPoint(new Vector3(1f, 0f, 0f)));
        float wide = CM_PageMap.WorldToUIDisScale;
        if (wide <= 0.001f) wide = 5f;
        // Example: that distance 10 at 5 page units a metre gives 2, divided by 1.5 gives zoom
        // 1.333.
        float zoom = Vector3.Distance(here, east) / wide / Larger;

        Vector3 page2DDir = CM_PageMap.WorldNorth;
        Vector3 eastDir = CM_PageMap.WorldEast;
        if (page2DDir.sqrMagnitude < 0.5f) page2DDir = Vector3.forward;
        if (eastDir.sqrMagnitude < 0.5f) eastDir = Vector3.right;

        // Example: here 50,-25 at 5 units a metre gives 10 along east and -5 along north, before
        // WorldRef turns it into world space.
        Vector3 worldPosition = eastDir * (here.x / wide) + page2DDir * (here.y / wide);
        Transform reference = CM_PageMap.WorldRef;
        if (reference != null)
        {
            worldPosition = reference.TransformPoint(worldPosition);
            page2DDir = reference.TransformDirection(page2DDir);
        }
        page2DDir = Scene.Level(page2DDir, Vector3.forward);

        float floor = viewer.Position.y;
        // Zoom 1.333 gives 1100 × 1.333 ≈ 1467, kept within 10 to 3000.
        float height = System.Math.Clamp(H * zoom, 10f, 3000f);
        Cam cam = Cam.Make(new Vector3 { x = worldPosition.x, y = floor, z = worldPosition.z },
            page2DDir, height, Settings.MapTilt, 2.4f, floor, Settings.Cut);

        Tags.Clear();
        _cmd.Clear();
        _cmd.SetRenderTarget(_picture);
        _cmd.ClearRenderTarget(true, true, Nothing);

        Scene.Draw(_cmd, _props, cam, viewer,
            new Scene.Options { Everything = true, Names = true, OwnName = true }, Tags);
        Graphics.ExecuteCommandBuffer(_cmd);

        _labels.Begin();
        // Zones get size 20, people 18, and every other tag 14.
        foreach (Tag tag in Tags)
            _labels.Put(tag.Text,
                tag.X * W * 0.5f, tag.Y * H * 0.5f, tag.Colour, tag.Kind == Tag.What.Zone ? 20f : tag.Kind == Tag.What.Person ? 18f : 14f);
        _labels.End();

        _last = $"{height:0} m across its height around {worldPosition.x:0},{worldPosition.z:0} (floor {floor:0.0}), {Tags.Count} texts";
        if (_said++ < 3)
            Plugin.L.LogInfo($"map page: drawn for {Scene.NameOf(viewer)}: {_last}; the page's map at {here.x:0},{here.y:0}, {wide:0.##} units a metre, " +
                             $"{1f / System.Math.Max(zoom * wide, 0.0001f):0.###} zoom");
    }
}
