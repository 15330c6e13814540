/*
 * Mirrors map sketches between the game's flat map page and a 3D view of the level. Two Harmony
 * patches feed it. One replaces the cursor send while the big map shows: it ray-casts the cursor
 * into the level, sends its flat position at a throttled rate and records the local stroke. The
 * other follows each teammate cursor the game receives and lifts it from the plane onto a floor in
 * world space. Both append dots to a per-slot pen, which Draw ages out and renders each frame as
 * squares joined by segments, trimmed to the game's draw buffer length once that is known.
 */
using System;
using HarmonyLib;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace Map3D;

internal static class Drawing
{
    /// <summary>
    /// Seconds a dot lives: Draw drops it after this, and its fade reaches zero at exactly this
    /// age.
    /// </summary>
    private const float Lasts = 3f;
    /// <summary>
    /// Seconds between cursor sends, so at most about twenty per second.
    /// </summary>
    private const float Every = 0.05f;
    /// <summary>
    /// Metres the cursor must move before a new dot is written, and the length one unit of Cost
    /// stands for.
    /// </summary>
    private const float Apart = 0.6f;
    private const float Strong = 0.9f;
    private const int Slots = 8;

    /// <summary>
    /// The game's draw buffer size in dots; while it is zero, Add does no trimming.
    /// </summary>
    private static int _limit;

    // Once: the game knows how long a line can be.
    private static void Limit(CellMenu.CM_PageMap? page)
    {
        // Only the first positive size is kept, and later pages are never read again.
        if (_limit > 0 || page == null) return;
        var max = page.m_drawPixelBufferSize;

        if (max <= 0) return;
        _limit = max;
        Plugin.L.LogInfo($"drawing: a line is at most {max} of the game's dots ({max * Apart:0} m), as on its flat map");
    }

    /// <summary>
    /// Empties every pen and resets its stroke state, but keeps the pens and their colours.
    /// </summary>
    public static void Clear()
    {
        foreach (var pen in Pens)
            if (pen is not null)
            {
                pen.Dots.Clear();
                pen.Down = false;
                pen.Cost = 0;
            }
    }

    // One pen per player slot.
    private static readonly Pen?[] Pens = new Pen[Slots];

    /// <summary>
    /// Returns null for a slot outside 0–7; a pen is created on first use, and its colour is
    /// refreshed from the player on every call.
    /// </summary>
    private static Pen? PenOf(SNetwork.SNet_Player player)
    {
        var slot = player.PlayerSlotIndex();
        if (slot is < 0 or >= Slots) return null;

        var pen = Pens[slot] ??= new Pen();
        pen.Colour = player.PlayerColor;
        return pen;
    }

    private static float _sendAt;
    /// <summary>
    /// Shared by both patches, so at most five errors are logged in total.
    /// </summary>
    private static int _errors;
    private static int _said;

    private static void Add(Pen pen, Vector3 at, float now, string who)
    {
        // A dot joins the previous one only while the pen is down; the first dot after a lift
        // starts a new stroke at cost 1.
        var joined = pen.Down && pen.Dots.Count > 0;
        var cost = 1;

        if (joined)
        {
            var last = pen.Dots[^1].At;
            var dx = at.x - last.x;
            var dy = at.y - last.y;
            var dz = at.z - last.z;

            // Still: a dot is only written once the cursor has moved on.
            if (dx * dx + dy * dy + dz * dz < Apart * Apart) return;
            // Cost counts horizontal distance in Apart steps, truncated and at least 1: a 2 m move
            // costs 3 (2 / 0.6 = 3.33). Height counts toward the spacing check above but adds no
            // cost.
            cost = Math.Max(1, (int)(MathF.Sqrt(dx * dx + dz * dz) / Apart));
        }
        else if (_said++ < 20)
            Plugin.L.LogInfo($"drawing: {who} draws on the map, from {at.x:0},{at.y:0.0},{at.z:0}");

        pen.Dots.Add(new Dot { At = at, Time = now, Joined = joined, Cost = cost });
        pen.Cost += cost;
        pen.Down = true;

        // The game holds at most its draw buffer in the pen.
        while (_limit > 0 && pen.Cost > _limit && pen.Dots.Count > 1)
        {
            pen.Cost -= pen.Dots[0].Cost;
            pen.Dots.RemoveAt(0);
        }
    }

    // -- 3D > flat -------------------------------------------------------------

    // Units of the flat plane, per unit of world position; 5 if the map page
    // hasn't been measured yet.
    private static float PerMetre =>
        CellMenu.CM_PageMap.WorldToUIDisScale > 0.001f ? CellMenu.CM_PageMap.WorldToUIDisScale : 5;

    // Which way on the plane is right, and which is up - measured rather than
    // trusted.
    private static Vector3 East =>
        CellMenu.CM_PageMap.WorldEast.sqrMagnitude > 0.5f ? CellMenu.CM_PageMap.WorldEast : Vector3.right;

    private static Vector3 North =>
        CellMenu.CM_PageMap.WorldNorth.sqrMagnitude > 0.5f ? CellMenu.CM_PageMap.WorldNorth : Vector3.forward;

    /// <summary>
    /// Moves the point into WorldRef's local space when there is one, projects it onto East and
    /// North, then scales it: with default axes and scale 5, local (10, 3, -4) gives (50, -20), and
    /// the height is dropped.
    /// </summary>
    public static Vector2 FlatOf(Vector3 world)
    {
        var anchor = CellMenu.CM_PageMap.WorldRef;
        var at = anchor != null ? anchor.InverseTransformPoint(world) : world;
        var east = East;
        var north = North;

        return new Vector2
        {
            x = (at.x * east.x + at.y * east.y + at.z * east.z) * PerMetre,
            y = (at.x * north.x + at.y * north.y + at.z * north.z) * PerMetre
        };
    }

    /// <summary>
    /// Reverses FlatOf for perpendicular unit axes: (50, -20) comes back as local (10, 0, -4), so
    /// height returns as zero, and Received sets it from a floor.
    /// </summary>
    public static Vector3 WorldOf(Vector2 flat)
    {
        var east = East;
        var north = North;
        var unit = PerMetre;
        var at = new Vector3
        {
            x = (east.x * flat.x + north.x * flat.y) / unit,
            y = (east.y * flat.x + north.y * flat.y) / unit,
            z = (east.z * flat.x + north.z * flat.y) / unit
        };

        var anchor = CellMenu.CM_PageMap.WorldRef;
        return anchor != null ? anchor.TransformPoint(at) : at;
    }

    // -- flat > drawing --------------------------------------------------------

    public static void Draw(CommandBuffer cmd, MaterialPropertyBlock props, in Cam cam)
    {
        // Unscaled time, like the stamps Add gets, so dots keep fading while game time is paused
        // or slowed.
        var now      = Time.unscaledTime;
        var weight   = cam.Mark * 0.4f;

        foreach (var pen in Pens)
        {
            if (pen is null || pen.Dots.Count == 0) continue;

            var dots = pen.Dots;
            int gone = 0;

            while (gone < dots.Count && now - dots[gone].Time > Lasts) pen.Cost -= dots[gone++].Cost;
            if (gone > 0) dots.RemoveRange(0, gone);

            for (var i = 0; i < dots.Count; i++)
            {
                var dot  = dots[i];

                // The fade: 1 - 2^(10*(age - 1)) over the dot's life.
                var age = (now - dot.Time) / Lasts;
                // Alpha at age 0 is 0.9 × (1 − 2^-10) ≈ 0.9, at age 0.9 it is 0.9 × 0.5 = 0.45,
                // and at age 1 it is 0, so most of the fade falls in the last tenth.
                var mult = MathF.Pow(2, 10 * (age - 1));
                var color = pen.Colour;
                color.a = Strong * Math.Clamp(1 - mult, 0, 1);
                Scene.Put(cmd, props, Gpu.Square,
                    Scene.At(dot.At.x, dot.At.y + 0.1f, dot.At.z, Vector3.forward, weight, 1, weight), color, Gpu.Mark);

                // The first remaining dot never draws a segment, even when Joined, because its
                // predecessor has already been dropped.
                if (i == 0 || !dot.Joined) continue;
                Scene.Put(cmd, props, Gpu.Square, Line(dots[i - 1].At, dot.At, weight), color, Gpu.Mark);
            }
        }
    }

    // One step between two dots, laid along its own bearing.
    private static Matrix4x4 Line(Vector3 a, Vector3 b, float width)
    {
        var dx = b.x - a.x;
        var dy = b.y - a.y;
        var dz = b.z - a.z;
        var len = MathF.Sqrt(dx * dx + dz * dz);
        var m = new Matrix4x4();
        
        // A step with almost no horizontal length gets the all-zero matrix, which scales the shape
        // to nothing.
        if (len < 1e-4f) return m;

        // Column 0 is the horizontal perpendicular to the step scaled to width, column 1 keeps
        // height, column 2 is the whole step, and the translation is the midpoint lifted 0.1 like
        // the dots; a shape spanning one unit along local z thus reaches from a to b.
        m.m00 = dz / len * width;
        m.m20 = -dx / len * width;
        m.m11 = 1;
        m.m02 = dx;
        m.m12 = dy;
        m.m22 = dz;
        m.m03 = (a.x + b.x) * 0.5f;
        m.m13 = (a.y + b.y) * 0.5f + 0.1f;
        m.m23 = (a.z + b.z) * 0.5f;
        m.m33 = 1;
        return m;
    }

    // -- the lines under your cursor -------------------------------------------

    // `SendSyncedCursorPosition` reads them off the screen; from the big map
    // they're ray-cast onto the 3D level's own floor instead.
    [HarmonyPatch(typeof(CellMenu.CM_PageMap), nameof(CellMenu.CM_PageMap.SendSyncedCursorPosition))]
    private static class Sent
    {
        /// <summary>
        /// Returning true lets the game's own send run (big map hidden, or an exception); returning
        /// false replaces it.
        /// </summary>
        private static bool Prefix(CellMenu.CM_PageMap __instance)
        {
            try
            {
                if (!BigMap.Showing) return true;
                Limit(__instance);
                var me = SNetwork.SNet.LocalPlayer;
                // With no slotted local player that has an agent, nothing is sent, yet the game's
                // send is still skipped.
                if (me == null || !me.IsInSlot || !me.HasPlayerAgent) return false;

                var pen  = PenOf(me);
                var down = __instance.m_interactionState == CellMenu.CM_PageMap.InteractionState.DrawPixels;

                if (!BigMap.UnderCursor(__instance, out var world))
                {
                    if (pen is not null) pen.Down = false; // its fade outlives it
                    
                    return false;
                }

                var now = Time.unscaledTime;

                // The game's own `p_canSendCursorPos` gate.
                if (now >= _sendAt)
                {
                    _sendAt = now + Every;

                    var agent = me.PlayerAgent?.TryCast<PlayerAgent>();
                    var sync = agent != null ? agent.Sync : null;
                    if (sync != null) sync.SendMapInteraction(FlatOf(world), down);
                }

                if (pen is not null)
                {
                    // Local dots are added on every call while drawing, not only when a send goes
                    // out.
                    if (down) Add(pen, world, now, Things.Clean(me.NickName));
                    else pen.Down = false; // a new stroke is a new line
                }

                // The buttons `DoMapUpdate` holds open while `playerIsDrawing`
                // is set on them.
                var buttons = __instance.m_playerIsDrawing;
                var slot = me.PlayerSlotIndex();
                // Clears only the local slot's flag, and only once the button is released.
                if (!down && buttons is not null && slot >= 0 && slot < buttons.Length) buttons[slot] = false;
                
                return false;
            }
            catch (Exception ex)
            {
                if (_errors++ < 5) Plugin.L.LogError($"drawing: the cursor sent: {ex}");
                return true;
            }
        }
    }

    // A teammate's, received - the same `UpdateSyncedCursor` the game has been
    // running.
    [HarmonyPatch(typeof(CellMenu.CM_PageMap), nameof(CellMenu.CM_PageMap.UpdateSyncedCursor))]
    private static class Received
    {
        /// <summary>
        /// Runs after the game's handler, adding the 3D copy of the cursor.
        /// </summary>
        private static void Postfix(CellMenu.CM_PageMap __instance, SNetwork.SNet_Player player, Vector2 pos,
            bool interact)
        {
            try
            {
                // The local player is skipped because Sent already records that stroke.
                if (player == null || player.IsLocal || !player.IsInSlot || !LevelMesh.Ready) return;

                Limit(__instance);
                var pen = PenOf(player);
                if (pen is null) return;

                if (!interact)
                {
                    pen.Down = false;
                    return;
                }

                var world = WorldOf(pos);

                // The cursor is a point on the plane; put it on whichever floor
                // the stroke was drawn on (the last dot's, or theirs), not on
                // whatever floor is nearby.
                var agent = player.PlayerAgent?.TryCast<PlayerAgent>();
                var level = pen.Down && pen.Dots.Count > 0 ? pen.Dots[^1].At.y
                    : agent != null ? agent.Position.y : world.y;

                // When Floors.Under reports no floor, the reference height itself is used.
                world.y = Floors.Under(world.x, world.z, level, out var floor) ? floor : level;
                Add(pen, world, Time.unscaledTime, Things.Clean(player.NickName));
            }
            catch (Exception ex)
            {
                if (_errors++ < 5) Plugin.L.LogError($"drawing: a teammate's cursor: {ex}");
            }
        }
    }

    /// <summary>
    /// Cost is the sum of the dots' Cost, kept in step by Add, Draw's expiry and Clear.
    /// </summary>
    private sealed class Pen
    {
        public Color Colour;
        public bool Down;
        public int Cost;
        public readonly System.Collections.Generic.List<Dot> Dots = new();
    }

    private struct Dot
    {
        public Vector3 At;
        public float Time;
        /// <summary>
        /// Set when the dot is drawn connected to the dot before it.
        /// </summary>
        public bool Joined;
        public int Cost;
    }
}
