/*
 * Records the whole overlay into a Unity command buffer, reusing one property block whose _Color
 * is set again before every mesh draw. Draw runs a fixed sequence, switching view and projection
 * matrices between steps. It draws hatched floor slabs, then solid floors and walls, then shading
 * squares under the floor. Next come ghosted floors and walls, the things on the map in up to four
 * passes, other players, the viewer's own arrow, and last the edge arrows for players off screen.
 * Screen labels are not drawn here but appended to the caller's tag list. Edge arrows are
 * collected in a static list that is cleared on each Draw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace Map3D;

/// <summary>
/// Draws the map into a command buffer: the floor slabs, the level's floors and walls, the things on it,
/// the player arrows and their labels.
/// </summary>
internal static class Scene
{
    /// <summary>
    /// Tints for the explored, next and rest sub-meshes, in that order; vent floors use the rest
    /// shade.
    /// </summary>
    private static readonly Color Full = new(1, 1, 1, 1);
    private static readonly Color NextShade = new(0.55f, 0.55f, 0.55f, 0.8f);
    private static readonly Color RestShade = new(0.42f, 0.42f, 0.42f, 0.65f);

    /// <summary>
    /// Each entry puts one large square Level metres under the camera's floor, drawn with the Shade
    /// material in its colour.
    /// </summary>
    private static readonly (float Level, Color Shade)[] Below =
    [
        (1.2f, new Color(0.80f, 0.80f, 0.80f, 1.0f)),
        (4.5f, new Color(0.85f, 0.85f, 0.85f, 1.0f)),
        (8f, new Color(0.9f, 0.9f, 0.9f, 1.0f)),
    ];

    private static readonly Color Over = new(0.8f, 0.8f, 0.8f, 0.6f);

    private static readonly Color OverFloor = new(0.15f, 0.15f, 0.15f, 0.20f);
    private static readonly Color OverWall = new(0.75f, 0.75f, 0.75f, 0.7f);
    /// <summary>
    /// Component-wise products worked out once, e.g. NextFloorOver = (0.55×0.15, 0.55×0.15,
    /// 0.55×0.15, 0.8×0.20) = (0.0825, 0.0825, 0.0825, 0.16).
    /// </summary>
    private static readonly Color FullFloorOver = Times(Full, OverFloor);
    private static readonly Color NextFloorOver = Times(NextShade, OverFloor);
    private static readonly Color RestFloorOver = Times(RestShade, OverFloor);
    private static readonly Color FullWallOver = Times(Full, OverWall);
    private static readonly Color NextWallOver = Times(NextShade, OverWall);
    private static readonly Color RestWallOver = Times(RestShade, OverWall);

    /// <summary>
    /// Stripe tints go above 1 and are used only when a hatch material exists; otherwise the Slab
    /// colours below are used.
    /// </summary>
    private static readonly Color StripesFull = new(1.6f, 1.6f, 1.6f, 1);
    private static readonly Color StripesNext = new(0.95f, 0.95f, 0.95f, 1);
    private static readonly Color StripesRest = new(0.70f, 0.70f, 0.70f, 1);
    /// <summary>
    /// Slabbed(0.8) gives (0.24, 0.264, 0.296, 0.8), a blue-grey whose alpha equals its scale.
    /// </summary>
    private static readonly Color SlabFull = Slabbed(0.8f);
    private static readonly Color SlabNext = Slabbed(0.7f);
    private static readonly Color SlabRest = Slabbed(0.6f);

    private static readonly Color DoorWeak = new(0.9f, 0.95f, 1, 1);
    private static readonly Color DoorBig = new(1, 0.72f, 0.25f, 1);
    private static readonly Color DoorLocked = new(1, 0.38f, 0.30f, 1);
    private static readonly Color Container = new(1, 0.86f, 0.45f, 1);
    private static readonly Color Emptied = new(0.42f, 0.44f, 0.47f, 0.9f);
    private static readonly Color Terminal = new(0.40f, 0.95f, 0.55f, 1);
    private static readonly Color Ping = new(0.30f, 0.9f, 1.0f, 1);
    private static readonly Color ZoneText = new(0.75f, 0.85f, 0.92f, 0.9f);
    private static readonly Color Me = new(0.30f, 0.8f, 0.95f, 1);
    private static readonly Color Generator = new(0.78f, 0.56f, 1.0f, 1);
    private static readonly Color Disinfection = new(0.30f, 0.85f, 0.75f, 1);
    private static readonly Color Bulkhead = new(1.0f, 0.5f, 0.05f, 1);
    private static readonly Color Health = new(1.0f, 0.4f, 0.45f, 1);
    private static readonly Color Ammo = new(1.0f, 0.82f, 0.35f, 1);
    private static readonly Color Tool = new(0.45f, 0.68f, 1.0f, 1);
    private static readonly Color Loot = new(0.9f, 0.93f, 0.97f, 1);
    private static readonly Color Enemy = new(1.0f, 0.25f, 0.2f, 1);

    /// <summary>
    /// About (0.707, 0, 0.707), so squares placed with At come out turned 45° about the vertical
    /// axis.
    /// </summary>
    private static readonly Vector3 Diagonal = new Vector3(1f, 0f, 1f).normalized;

    /// <summary>
    /// Alpha for things below the camera's floor stays full down to XRaySure metres and reaches
    /// zero at XRayGone; XRayAlpha is the full strength.
    /// </summary>
    private const float XRaySure = 8f;
    private const float XRayGone = 20f;
    private const float XRayAlpha = 0.6f;

    private static Color Slabbed(float a) => new(0.30f * a, 0.33f * a, 0.37f * a, a);

    /// <summary>
    /// Multiplies channel by channel, alpha included.
    /// </summary>
    private static Color Times(Color a, Color b) => new(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);

    /// <summary>
    /// X and Y are the arrow's place in view units, with X still scaled by the camera aspect until
    /// it is drawn; Dx, Dy is the unit bearing towards the player.
    /// </summary>
    private struct Edge
    {
        public float X, Y, Dx, Dy;
        public Color Colour;
    }

    /// <summary>
    /// Static and reused, so it carries nothing between calls once Draw clears it.
    /// </summary>
    private static readonly List<Edge> Edges = [];

    public struct Options
    {
        public bool Doors, Containers, Terminals, Everything, Names, OwnName;
    }

    /// <summary>
    /// Marks takes pings, items, spots and terminals with logs. The other three passes take
    /// everything else, and terminals with logs are drawn in them as well.
    /// </summary>
    private enum Pass
    {
        Under,
        Over,
        XRay,
        Marks,
    }

    /// <summary>
    /// viewer must not be null. tags must not be null whenever names are on, Everything is on, or a
    /// thing qualifies for a label, because entries are added to it without a check.
    /// </summary>
    public static void Draw(CommandBuffer cmd, MaterialPropertyBlock props, in Cam cam, PlayerAgent viewer, in Options o, List<Tag> tags)
    {
        var mesh = LevelMesh.Mesh;
        var reveal = Settings.Reveal;
        var showVents = Settings.Inaccessible;

        cmd.SetViewProjectionMatrices(cam.View, cam.Above);
        var strips = Gpu.Hatch;
        // Set on the shared block, so the texture stays bound for every later draw recorded in
        // this call.
        if (strips != null)
        {
            props.SetTexture("_MainTex", Gpu.Stripes);
        }

        // Slab falls back to the Ghost material when there is no hatch material, so the flat slab
        // colour is used then.
        Slab(cmd, props, mesh, LevelMesh.Sub.FloorExplored, strips != null ? StripesFull : SlabFull, strips);
        // Explored (and None) show only explored floor, Next adds the next areas, and Whole also
        // adds the rest.
        if (reveal is Reveal.Next or Reveal.Whole)
        {
            Slab(cmd, props, mesh, LevelMesh.Sub.FloorNext, strips != null ? StripesNext : SlabNext, strips);
        }

        if (reveal == Reveal.Whole)
        {
            Slab(cmd, props, mesh, LevelMesh.Sub.FloorRest, strips != null ? StripesRest : SlabRest, strips);
        }

        if (showVents)
        {
            Slab(cmd, props, mesh, LevelMesh.Sub.FloorNone, strips != null ? StripesRest : SlabRest, strips);
        }

        // The solid floors and walls use cam.Proj, while the slabs and ghost passes use cam.Above.
        cmd.SetViewProjectionMatrices(cam.View, cam.Proj);
        Ground(cmd, props, mesh, LevelMesh.Sub.FloorExplored, LevelMesh.Sub.WallExplored, Full, Gpu.Solid);
        if (reveal is Reveal.Next or Reveal.Whole)
        {
            Ground(cmd, props, mesh, LevelMesh.Sub.FloorNext, LevelMesh.Sub.WallNext, NextShade, Gpu.Solid);
        }

        if (reveal == Reveal.Whole)
        {
            Ground(cmd, props, mesh, LevelMesh.Sub.FloorRest, LevelMesh.Sub.WallRest, RestShade, Gpu.Solid);
        }

        if (showVents)
        {
            Ground(cmd, props, mesh, LevelMesh.Sub.FloorNone, LevelMesh.Sub.WallNone, RestShade, Gpu.Solid);
        }

        // Each square is cam.Range × 8 on a side, centred under the look point. For Range 50 that
        // gives 400 m squares at FloorY − 1.2, − 4.5 and − 8.
        foreach (var (level, dim) in Below)
        {
            var at = cam.FloorY - level;
            Put(cmd, props, Gpu.Square, At(cam.Look.x, at, cam.Look.z, Vector3.forward, cam.Range * 8f, 1f, cam.Range * 8f), dim, Gpu.Shade);
        }

        var mark = cam.Mark;
        // The same sub-meshes again under cam.Above, with the darker products and the Ghost
        // material, followed by the Over pass of things.
        cmd.SetViewProjectionMatrices(cam.View, cam.Above);
        Ground(cmd, props, mesh, LevelMesh.Sub.FloorExplored, LevelMesh.Sub.WallExplored, FullFloorOver, FullWallOver, Gpu.Ghost);
        if (reveal is Reveal.Next or Reveal.Whole)
        {
            Ground(cmd, props, mesh, LevelMesh.Sub.FloorNext, LevelMesh.Sub.WallNext, NextFloorOver, NextWallOver, Gpu.Ghost);
        }

        if (reveal == Reveal.Whole)
        {
            Ground(cmd, props, mesh, LevelMesh.Sub.FloorRest, LevelMesh.Sub.WallRest, RestFloorOver, RestWallOver, Gpu.Ghost);
        }
        if (showVents)
        {
            Ground(cmd, props, mesh, LevelMesh.Sub.FloorNone, LevelMesh.Sub.WallNone, RestFloorOver, RestWallOver, Gpu.Ghost);
        }

        // Over and XRay get a null tag list, so labels come only from the Under and Marks passes.
        DrawThings(cmd, props, in cam, in o, null, mark, Pass.Over);

        cmd.SetViewProjectionMatrices(cam.View, cam.Proj);
        // The X-ray pass is skipped entirely when no X-ray material exists.
        if (Gpu.XRay != null)
        {
            DrawThings(cmd, props, in cam, in o, null, mark, Pass.XRay);
        }

        DrawThings(cmd, props, in cam, in o, tags, mark, Pass.Under);

        cmd.SetViewProjectionMatrices(cam.View, cam.Whole);
        // Marks are drawn under cam.Whole, after all passes that use the level's matrices.
        DrawThings(cmd, props, in cam, in o, tags, mark, Pass.Marks);
        Drawing.Draw(cmd, props, in cam);

        if (o.Everything)
        {
            ZoneNames(in cam, tags);
        }

        Edges.Clear();
        var all = PlayerManager.PlayerAgentsInLevel;
        var dimension = viewer.DimensionIndex;
        for (var i = 0; all != null && i < all.Count; i++)
        {
            var a = all[i];
            // Skips the viewer, matched by native pointer, as well as agents with no owner and
            // anyone on another dimension.
            if (a == null || a.Pointer == viewer.Pointer || a.Owner == null || a.DimensionIndex != dimension)
            {
                continue;
            }

            var at = a.Position;
            var colour = a.Owner.PlayerColor;

            // A downed player is drawn greyed out.

            var alive = a.Alive;
            if (!alive)
            {
                // Moves 60% of the way to grey (0.5, 0.5, 0.5, 1): pure red (1, 0, 0) becomes
                // (0.7, 0.3, 0.3).
                colour = Color.Lerp(colour, Color.gray, 0.6f);
            }

            // Bots are named only when Who.IsLocal accepts them; human players are always named
            // while names are on.
            var who = o.Names && (!a.Owner.IsBot || Who.IsLocal(a)) ? NameOf(a) : null;
            var tint = Color.Lerp(colour, Color.white, 0.45f);
            // The projected point is 0.4 m above the feet; a player counts as on screen when it
            // projects and lies inside the view with a 0.06 margin.
            var seen = cam.Project(new Vector3(at.x, at.y + 0.4f, at.z), out var x, out var y);
            if (seen && cam.Shows(x, y, 0.06f))
            {
                Put(cmd, props, Gpu.Arrow, At(at.x, at.y + 0.4f, at.z, Level(a.TargetLookDir, a.Forward), mark * 1.5f, 1f, mark * 1.5f), colour, Gpu.Mark);
                if (who != null)
                {
                    tags.Add(new Tag
                    {
                        Kind = Tag.What.Player,
                        Text = alive ? who : who + " DOWN",
                        Colour = tint,
                        X = x,
                        Y = y + NameUp(in cam),
                    });
                }

                continue;
            }

            // Off screen: an arrow at the edge of the view, pointing towards the player.

            var vx = x * cam.Aspect;
            var vy = y;
            if (!seen)
            {
                var r = at - cam.Look;
                vx = (cam.View.m00 * r.x) + (cam.View.m01 * r.y) + (cam.View.m02 * r.z);
                vy = (cam.View.m10 * r.x) + (cam.View.m11 * r.y) + (cam.View.m12 * r.z);
            }

            var length = MathF.Sqrt((vx * vx) + (vy * vy));
            // A player straight along the view axis gives no bearing and gets no arrow.
            if (length < 0.0001f)
            {
                continue;
            }

            var nx = vx / length;
            var ny = vy / length;

            // Out to the edge along its own bearing: a round view stops at a fixed radius, a flat one where the ray meets the side or the top.

            float reach;
            // A flat view takes the nearer of the side at Aspect − 0.08 and the top at 0.9. For
            // example, with Aspect 1.78 and bearing (0.6, 0.8), the side gives 1.70/0.6 = 2.83 and
            // the top gives 0.9/0.8 = 1.125, so reach is 1.125 and the arrow sits at (0.675, 0.9).
            if (cam.Round)
            {
                reach = 0.66f;
            }
            else
            {
                var across = cam.Aspect - 0.08f;
                reach = Math.Min(
                    across / Math.Max(MathF.Abs(nx), 0.0001f),
                    0.9f / Math.Max(MathF.Abs(ny), 0.0001f));
            }

            Edges.Add(new Edge { X = nx * reach, Y = ny * reach, Dx = nx, Dy = ny, Colour = colour });

            if (who != null)
            {
                // The label sits inside the edge, along the direction of the player; a round view keeps it further in.

                var gap = Vector3.Distance(at, viewer.Position);
                // A round view pulls the label 0.2 inwards and a flat one 0.09. X is divided by
                // the aspect to return to screen units, and Y is dropped by 0.07.
                var label = reach - (cam.Round ? 0.2f : 0.09f);
                tags.Add(new Tag
                {
                    Kind = Tag.What.Player,
                    Text = $"{who} {gap:0}m{(alive ? string.Empty : " DOWN")}",
                    Colour = tint,
                    X = nx * label / cam.Aspect,
                    Y = (ny * label) - 0.07f,
                });
            }
        }

        // You: an outlined arrow on your own floor, in your own colour.

        var me = viewer.Position;
        // Facing comes from the look direction flattened, or from the body's forward when looking
        // straight up or down.
        var direction = Level(viewer.TargetLookDir, viewer.Forward);
        var shade = viewer.Owner != null ? viewer.Owner.PlayerColor : Me;

        // The white arrow is larger (2.2) and the coloured one (1.7) sits 0.02 higher, which
        // leaves a white rim. Both sit at the camera's floor height rather than the viewer's own
        // y.
        Put(cmd, props, Gpu.Arrow, At(me.x, cam.FloorY + 0.4f, me.z, direction, mark * 2.2f, 1f, mark * 2.2f), Full, Gpu.Mark);
        Put(cmd, props, Gpu.Arrow, At(me.x, cam.FloorY + 0.42f, me.z, direction, mark * 1.7f, 1f, mark * 1.7f), shade, Gpu.Mark);
        if (o.Names && o.OwnName && cam.Project(new Vector3(me.x, cam.FloorY + 0.4f, me.z), out var mx, out var my))
        {
            tags.Add(new Tag { Kind = Tag.What.Player, Text = NameOf(viewer), Colour = shade, X = mx, Y = my + NameUp(in cam) });
        }

        // With no one off screen, the clip-space matrices are never set.
        if (Edges.Count == 0)
        {
            return;
        }

        // Identity matrices: the edge arrows are placed straight in clip space.

        cmd.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
        // A round view draws edge arrows almost twice as large.
        var size = cam.Round ? 0.14f : 0.075f;
        foreach (var e in Edges)
        {
            // The arrow's z axis points along the direction of the player.

            var turn = new Matrix4x4
            {
                m00 = e.Dy * size / cam.Aspect,
                m02 = e.Dx * size / cam.Aspect,
                m10 = -e.Dx * size,
                m12 = e.Dy * size,
                m03 = e.X / cam.Aspect,
                m13 = e.Y,
                m33 = 1f,
            };

            Put(cmd, props, Gpu.Arrow, turn, e.Colour, Gpu.Mark);
        }
    }

    /// <summary>
    /// Draws the things for a single pass; tags is null in the passes that must not add labels.
    /// </summary>
    private static void DrawThings(CommandBuffer cmd, MaterialPropertyBlock props, in Cam cam, in Options o, List<Tag> tags, float mark, Pass pass)
    {
        // For example, Range 100 gives 75 in a round view; in a flat one with Aspect 1.78 it gives
        // 100 × 1.2 × 1.78 = 213.6.
        var range = cam.Range * (cam.Round ? 0.75f : 1.2f * Math.Max(cam.Aspect, 1f));
        // grow never drops below 1 and tall caps it at 1.25. With mark 2, grow is 1.6 and tall is
        // 1.25.
        var grow = Math.Max(1f, mark * 0.8f);

        var tall = Math.Min(grow, 1.25f);

        // Labels for everything are dropped when the camera is zoomed out to 140 or more.
        var everything = o.Everything && cam.Range < 140f;

        var marks = pass == Pass.Marks;
        var over = pass == Pass.Over;
        var above = over ? Gpu.Ghost : Gpu.Solid;
        foreach (var t in Things.All)
        {
            if (!t.Shown || t.Fake)
            {
                continue;
            }

            var xray = t.Kind is Things.Kind.Ping or Things.Kind.Item or Things.Kind.Spot;
            var letter = t.Log && t.Kind == Things.Kind.Terminal;
            // A log terminal passes this check in every pass; other marks pass only in Marks, and
            // everything else passes in every pass but Marks.
            if (xray != marks && !(letter && marks))
            {
                continue;
            }

            // Doors, ladders and vents never get an X-ray box.
            if (pass == Pass.XRay && t.Kind is Things.Kind.Door or Things.Kind.Ladder or Things.Kind.Vent)
            {
                continue;
            }

            // Everything shows every kind, and a found thing shows even when its toggle is off.
            // Any kind not listed shows only under Everything.
            var wanted = o.Everything || letter ||
                         t.Kind switch
                         {
                             Things.Kind.Door or Things.Kind.BulkheadDc => o.Doors || t.Found,
                             Things.Kind.Locker or Things.Kind.Box or Things.Kind.Disinfection or Things.Kind.Generator => o.Containers || t.Found,
                             Things.Kind.Terminal => o.Terminals || t.Found,
                             Things.Kind.Ping or Things.Kind.Item or Things.Kind.Spot => true,
                             _ => false,
                         };
            if (!wanted)
            {
                continue;
            }

            // Only horizontal distance counts, so things far above or below are still kept.
            var reach = t.Pos - cam.Look;
            reach.y = 0f;
            if (reach.sqrMagnitude > range * range)
            {
                continue;
            }

            // Bodies stand on t.Floor, while items and spots below use their own t.Pos.y.
            var y = t.Floor;
            if (pass == Pass.XRay)
            {
                XRay(cmd, props, in cam, t, y, grow, tall, letter);
                continue;
            }

            Color colour;
            if (letter && marks)
            {
                // A terminal with a log: a flat mark above it in the log's colour, with the terminal's name.

                colour = t.LogColour;
                // Drawn 2.1 m above the floor: a white square with a smaller log-coloured one 0.02
                // above it, so a white rim shows.
                var lift = y + 2.1f;
                Put(cmd, props, Gpu.Square, At(t.Pos.x, lift, t.Pos.z, Diagonal, mark, 1f, mark), Full, Gpu.Mark);
                Put(cmd, props, Gpu.Square, At(t.Pos.x, lift + 0.02f, t.Pos.z, Diagonal, mark * 0.7f, 1f, mark * 0.7f), colour, Gpu.Mark);
                if (tags != null && t.Name.Length > 0 && cam.Project(new Vector3(t.Pos.x, lift + 0.6f, t.Pos.z), out var tx, out var ty) && cam.Shows(tx, ty, cam.Round ? 0.08f : 0.02f))
                {
                    tags.Add(new Tag { Kind = Tag.What.Thing, Text = t.Name, X = tx, Y = ty + (cam.Round ? 0.07f : 0.03f), Colour = colour });
                }

                continue;
            }

            switch (t.Kind)
            {
                case Things.Kind.Door:
                    // Checked in order: emptied, then key colour, then locked, then big, then
                    // plain.
                    colour = t.Dim ? Emptied : t.KeyName != null ? KeyColour(t.KeyName) : t.Locked ? DoorLocked : t.Big ? DoorBig : DoorWeak;
                    var thickness = t.Big ? 4.2f : 2.3f;
                    // The door's depth grows with the mark size but never goes below 0.45.
                    var doorDepth = Math.Max(0.45f, mark * 0.4f);
                    const float doorHeight = 1.3f;
                    // (Fwd.z, −Fwd.x) is the door's width axis, the same axis At uses for sx, so
                    // open doors split into posts along it.
                    var along = t.Fwd.z;
                    var across = -t.Fwd.x;
                    if (!t.Open)
                    {
                        Body(cmd, props, At(t.Pos.x, y, t.Pos.z, t.Fwd, thickness, doorHeight, doorDepth), colour, above, over);
                    }
                    else
                    {
                        // An open door is two thin posts. For a big door of 4.2, each post is
                        // 0.756 wide and centred 1.722 to either side.
                        for (var side = -1; side <= 1; side += 2)
                        {
                            var roll = side * thickness * 0.41f;
                            Body(cmd, props, At(t.Pos.x + (along * roll), y, t.Pos.z + (across * roll), t.Fwd, thickness * 0.18f, doorHeight, doorDepth), colour, above, over);
                        }
                    }

                    break;
                case Things.Kind.Locker:
                case Things.Kind.Box:
                case Things.Kind.Terminal:
                case Things.Kind.Disinfection:
                case Things.Kind.Generator:
                case Things.Kind.BulkheadDc:
                    var (wide, under, deep) = SizeOf(t.Kind, grow, tall);
                    // colour is assigned inside the call so the label further down can reuse it.
                    Body(cmd, props, At(t.Pos.x, y, t.Pos.z, t.Fwd, wide, under, deep), colour = ColourOf(t, letter), above, over);
                    break;
                case Things.Kind.Ping:
                    // A ping floats 0.5 m above its floor.
                    colour = t.Dim ? Emptied : Ping;
                    Put(cmd, props, Gpu.Square, At(t.Pos.x, y + 0.5f, t.Pos.z, Diagonal, mark * 0.9f, 1f, mark * 0.9f), colour, Gpu.Mark);
                    break;
                case Things.Kind.Item:

                    colour =
                        t.Style == eNavMarkerStyle.Resource_health ? Health :
                        t.Style == eNavMarkerStyle.Resource_ammo ? Ammo :
                        t.Style == eNavMarkerStyle.KeyItem_Plant ? Tool :
                        Loot;
                    // White square under a 0.7 coloured square, the same rim pattern used for log
                    // terminals.
                    Put(cmd, props, Gpu.Square, At(t.Pos.x, t.Pos.y, t.Pos.z, Diagonal, mark, 1f, mark), Full, Gpu.Mark);
                    Put(cmd, props, Gpu.Square, At(t.Pos.x, t.Pos.y + 0.02f, t.Pos.z, Diagonal, mark * 0.7f, 1f, mark * 0.7f), colour, Gpu.Mark);

                    break;
                case Things.Kind.Spot:
                    colour = t.Style == eNavMarkerStyle.Enemy_Marker_Ping ? Enemy : Full;
                    Put(cmd, props, Gpu.Square, At(t.Pos.x, t.Pos.y, t.Pos.z, Diagonal, mark * 0.9f, 1f, mark * 0.9f), colour, Gpu.Mark);
                    break;
                // Kinds with no shape here, such as ladders and vents under Everything, get
                // neither a body nor a label.
                default:
                    continue;
            }

            // Log terminals are labelled in the Marks branch above, so they are skipped here.
            if (tags == null || t.Name.Length == 0 || letter)
            {
                continue;
            }

            // Generators and items are always labelled, and doors with requirements when doors are
            // shown. Under Everything, all other kinds are labelled except doors, lockers, boxes
            // and ladders.
            var alwaysLabelled = t.Kind is Things.Kind.Generator or Things.Kind.Item;
            var sealed_ = t.Kind == Things.Kind.Door && t.Needs != null && (o.Doors || t.Found);
            if (!(alwaysLabelled || sealed_) && !(everything && t.Kind is not (Things.Kind.Door or Things.Kind.Locker or Things.Kind.Box or Things.Kind.Ladder)))
            {
                continue;
            }

            // Marks are labelled 0.6 above their own height and bodies 1.6 above the floor;
            // off-screen points get no label.
            var raise = xray ? 0.6f : 1.6f;
            if (!cam.Project(new Vector3(t.Pos.x, (xray ? t.Pos.y : y) + raise, t.Pos.z), out var cx, out var cy) || !cam.Shows(cx, cy, cam.Round ? 0.08f : 0.02f))
            {
                continue;
            }

            // A door's requirements take the label over its name.

            tags.Add(new Tag { Kind = Tag.What.Thing, Text = sealed_ ? t.Needs : t.Name, X = cx, Y = cy + (cam.Round ? 0.07f : 0.03f), Colour = sealed_ ? Full : colour });
        }
    }

    /// <summary>The card's colour by the first colour word its name contains; white when none matches.</summary>
    public static Color KeyColour(string name)
    {
        // The first match in table order wins, and the match is case-sensitive. A name containing
        // both "BLUE" and "RED" returns red, because RED comes first.
        foreach (var (word, shade) in Cards)
        {
            if (name.Contains(word, StringComparison.Ordinal))
            {
                return shade;
            }
        }

        // Index 10 is the WHITE entry.
        return Cards[10].Shade;
    }

    /// <summary>
    /// What a door needs, each part in its own colour, as one rich-text line; null when it needs nothing.
    /// </summary>
    public static string NeedsLine(Things.Thing t)
    {
        // Each part is wrapped in a colour tag with its RGB as hex, dropping alpha, and parts are
        // separated by two spaces.
        StringBuilder sb = new();
        void Part(string text, Color c)
        {
            if (sb.Length > 0)
            {
                sb.Append("  ");
            }

            sb.Append("<color=#")
                .Append(ColorUtility.ToHtmlStringRGB(c))
                .Append('>')
                .Append(text)
                .Append("</color>");
        }

        if (t.KeyName != null)
        {
            Part(t.KeyName, KeyColour(t.KeyName));
        }

        if (t.PowerName != null)
        {
            Part(t.PowerName, Generator);
        }

        if (t.DcName != null)
        {
            Part(t.DcName, Bulkhead);
        }

        // A door flagged NoKey gets a grey LOCKED part.
        if (t.NoKey)
        {
            Part("LOCKED", LockedText);
        }


        if (t.AlarmName != null)
        {
            // A loud alarm is shown in the locked red, any other alarm in the big-door orange.
            Part(t.AlarmName, t.AlarmLoud ? DoorLocked : DoorBig);
        }


        // Returns null instead of an empty string, so callers can test for no requirements.
        return sb.Length > 0 ? sb.ToString() : null;
    }
    private static readonly Color LockedText = new(0.72f, 0.74f, 0.78f, 1);

    /// <summary>
    /// Order decides which name wins in KeyColour, and WHITE must stay at index 10 as the fallback.
    /// Both spellings of grey map to the same colour.
    /// </summary>
    private static readonly (string Name, Color Shade)[] Cards =
    [
        ("RED", new Color(1.0f, 0.27f, 0.25f, 1)),
        ("ORANGE", new Color(1.0f, 0.56f, 0.12f, 1)),
        ("YELLOW", new Color(1.0f, 0.93f, 0.25f, 1)),
        ("GREEN", new Color(0.30f, 0.9f, 0.35f, 1)),
        ("BLUE", new Color(0.30f, 0.55f, 1.0f, 1)),
        ("PURPLE", new Color(0.72f, 0.38f, 1.0f, 1)),
        ("BROWN", new Color(0.72f, 0.48f, 0.26f, 1)),
        ("GOLD", new Color(1.0f, 0.80f, 0.30f, 1)),
        ("GREY", new Color(0.62f, 0.63f, 0.66f, 1)),
        ("GRAY", new Color(0.62f, 0.63f, 0.66f, 1)),
        ("WHITE", new Color(0.96f, 0.96f, 0.96f, 1)),
        ("BLACK", new Color(0.42f, 0.42f, 0.46f, 1)),
        ("BULKHEAD", new Color(1.0f, 0.50f, 0.05f, 1)),
    ];

    /// <summary>
    /// Widths and depths scale by grow and heights by tall. The default case keeps a fixed height
    /// of 1.1. For example, a locker with grow 1.6 and tall 1.25 is 1.12 × 2.125 × 0.8.
    /// </summary>
    private static (float Wide, float Under, float Deep) SizeOf(Things.Kind kind, float grow, float tall) =>
        kind switch
        {
            Things.Kind.Locker => (0.7f * grow, 1.7f * tall, 0.5f * grow),
            Things.Kind.Box => (0.95f * grow, 0.5f * tall, 0.6f * grow),
            Things.Kind.Terminal => (0.8f * grow, 1.4f * tall, 0.6f * grow),
            Things.Kind.Generator => (1.3f * grow, 1.5f * tall, 1.3f * grow),
            Things.Kind.Disinfection => (0.9f * grow, 1.4f * tall, 0.6f * grow),
            _ => (0.9f * grow, 1.1f, 0.9f * grow),
        };


    /// <summary>
    /// The default covers BulkheadDc and any other kind.
    /// </summary>
    private static Color ColourOf(Things.Thing t, bool log) =>
        t.Kind switch
        {
            Things.Kind.Locker or Things.Kind.Box => t.Dim ? Emptied : Container,
            Things.Kind.Terminal => log ? t.LogColour : Terminal,
            Things.Kind.Generator => Generator,
            Things.Kind.Disinfection => Disinfection,
            _ => Bulkhead,
        };

    /// <summary>
    /// Builds a matrix whose x axis is (fwd.z, 0, −fwd.x) × sx, y axis is up × sy, z axis is
    /// (fwd.x, 0, fwd.z) × sz, and translation is (x, y, z). fwd's y is ignored, so it should be
    /// flat and unit length; fwd = (0, 0, 1) gives a plain scale.
    /// </summary>
    internal static Matrix4x4 At(float x, float y, float z, Vector3 fwd, float sx, float sy, float sz) => new()
    {
        m00 = fwd.z * sx,
        m20 = -fwd.x * sx,
        m11 = sy,
        m02 = fwd.x * sz,
        m22 = fwd.z * sz,
        m03 = x,
        m13 = y,
        m23 = z,
        m33 = 1f,
    };

    /// <summary>Draws a thing as a see-through box, fading out the further its floor lies below the camera's.</summary>
    private static void XRay(CommandBuffer cmd, MaterialPropertyBlock props, in Cam cam, Things.Thing t, float y, float grow, float tall, bool log)
    {
        // Positive when the thing's floor lies below the camera's floor.
        var below = cam.FloorY - y;

        // Full strength up to eight metres below, gone at twenty.

        var alpha = XRayAlpha * Math.Clamp(1f - ((below - XRaySure) / (XRayGone - XRaySure)), 0f, 1f);
        // For example, 14 m below gives 0.6 × (1 − 6/12) = 0.3. Anything above roughly 19.7 m
        // below falls under the cutoff and is not drawn.
        if (alpha <= 0.01f)
        {
            return;
        }

        var (wide, under, deep) = SizeOf(t.Kind, grow, tall);
        var colour = ColourOf(t, log);

        // Turns alpha 0.3 into about 0.163; two layers of that alpha stacked give 1 − (1 − 0.163)²
        // ≈ 0.3.
        colour.a = 1f - MathF.Sqrt(1f - alpha);
        Put(cmd, props, Gpu.Box, At(t.Pos.x, y, t.Pos.z, t.Fwd, wide, under, deep), colour, Gpu.XRay);
    }

    /// <summary>
    /// In the Over pass the colour is multiplied by Over, giving 80% brightness and 60% alpha.
    /// </summary>
    private static void Body(CommandBuffer cmd, MaterialPropertyBlock props, Matrix4x4 at, Color colour, Material material, bool over) =>
        Put(cmd, props, Gpu.Box, at, over ? Times(colour, Over) : colour, material);

    /// <summary>
    /// A round view lifts names further above the point.
    /// </summary>
    private static float NameUp(in Cam cam) => cam.Round ? 0.11f : 0.04f;

    private static void ZoneNames(in Cam cam, List<Tag> tags)
    {
        // With Whole, every area is named; otherwise only explored ones are. Areas with no middle,
        // no name, or off screen are skipped.
        var all = Settings.Reveal == Reveal.Whole;
        for (var i = 0; i < LevelMesh.Areas.Count; i++)
        {
            if (!all && Explored.StateOf(i) != Explored.State.Explored)
            {
                continue;
            }

            if (!LevelMesh.Middle(i, out var pin, out var name) || name.Length == 0 || !cam.Project(pin, out var x, out var y) || !cam.Shows(x, y, 0.02f))
            {
                continue;
            }

            tags.Add(
                new Tag
                {
                    Kind = Tag.What.Zone,
                    Text = name,
                    Colour = ZoneText,
                    X = x,
                    Y = y,
                });
        }
    }

    /// <summary>
    /// Uses the owner's nickname when present, falls back to the agent's player name, and passes
    /// the result through Things.Clean.
    /// </summary>
    public static string NameOf(PlayerAgent a)
    {
        var owner = a.Owner;
        var name = owner != null ? owner.NickName : null;
        if (string.IsNullOrEmpty(name))
        {
            name = a.PlayerName;
        }

        return Things.Clean(name);
    }

    private static void Ground(CommandBuffer cmd, MaterialPropertyBlock props, Mesh mesh, LevelMesh.Sub floors, LevelMesh.Sub walls, Color shade, Material material) =>
        Ground(cmd, props, mesh, floors, walls, shade, shade, material);

    /// <summary>
    /// The colour is set on the shared block right before each DrawMesh, so floors and walls can
    /// differ.
    /// </summary>
    private static void Ground(CommandBuffer cmd, MaterialPropertyBlock props, Mesh mesh, LevelMesh.Sub floors, LevelMesh.Sub walls, Color floorShade, Color wallShade, Material material)
    {
        props.SetColor("_Color", floorShade);
        cmd.DrawMesh(mesh, Matrix4x4.identity, material, (int)floors, 0, props);
        props.SetColor("_Color", wallShade);
        cmd.DrawMesh(mesh, Matrix4x4.identity, material, (int)walls, 0, props);
    }

    private static void Slab(CommandBuffer cmd, MaterialPropertyBlock props, Mesh mesh, LevelMesh.Sub floors, Color colour, Material hatch)
    {
        props.SetColor("_Color", colour);
        // Draws with the Ghost material when no hatch material was given.
        cmd.DrawMesh(mesh, Matrix4x4.identity, hatch ?? Gpu.Ghost, (int)floors, 0, props);
    }

    /// <summary>
    /// Always draws sub-mesh 0 with shader pass 0.
    /// </summary>
    internal static void Put(CommandBuffer cmd, MaterialPropertyBlock props, Mesh m, Matrix4x4 at, Color colour, Material material)
    {
        props.SetColor("_Color", colour);
        cmd.DrawMesh(m, at, material, 0, 0, props);
    }

    /// <summary>The direction flattened onto the ground; the fallback when it points straight up or down, forward when both do.</summary>
    public static Vector3 Level(Vector3 dir, Vector3 fallback)
    {
        // For example, (0, 1, 0) flattens to zero, so the fallback is used; if the fallback also
        // points straight up, the result is forward.
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = fallback;
            dir.y = 0f;
        }


        return dir.sqrMagnitude >= 0.0001f ? dir.normalized : Vector3.forward;
    }
}
