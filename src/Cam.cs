using System;
using UnityEngine;

namespace Map3D;

/// <summary>One way of photographing this map: a camera behind and above the point looked at, tilted down by the
/// given angle, with the level's own body cut at a height above the floor.</summary>
internal struct Cam
{
    public Matrix4x4 View, Proj, Above, Whole, Flat;
    public Vector3 Look;               // where it points
    public float FloorY;               // the floor it is taken from, in metres
    public float CutY;                 // the height above which the level is cut away
    public float Range;                // metres across
    public float Aspect;
    public float MarkPart;             // the mark's size as a part of Range
    public bool Round;                 // cut to the disc this is, rather than left square

    public const float Fov = 34f;      // degrees, vertically

    public static Cam Make(Vector3 look, Vector3 ahead, float range, float tilt, float aspect, float floorY, float cut,
                           bool round, float markPart)
    {
        float pitch = tilt * Mathf.Deg2Rad;
        // Distance at which the range fills the 34° vertical view. Range 50 gives 25 / tan 17°,
        // about 81.8 m.
        float distance = range * .5f / Mathf.Tan(Fov * .5f * Mathf.Deg2Rad);   // so the range fits the picture's height
        // The eye goes back along ahead by cos(pitch) and up by sin(pitch), so a tilt of 90 puts
        // it straight above.
        var eye = look - ahead * (Mathf.Cos(pitch) * distance) + Vector3.up * (Mathf.Sin(pitch) * distance);
        // Above 1.5 rad (about 86°) the view nearly runs along Vector3.up, which would leave
        // LookRotation without a usable up. Ahead is used instead.
        var turn = Quaternion.LookRotation(look - eye, pitch > 1.5f ? ahead : Vector3.up);   // near straight down, up is ahead
        // Flipping z gives the camera convention of looking down -z, which Matrix4x4.Perspective
        // expects.
        var view = Matrix4x4.TRS(eye, turn, new Vector3(1, 1, -1)).inverse;
        var proj = Matrix4x4.Perspective(Fov, aspect, .5f, distance * 4 + 50);
        // The cut is held at least half a metre below the eye so the eye is never inside the
        // cut-away part.
        var cutAt = new Vector3(look.x, Math.Min(floorY + cut, eye.y - .5f), look.z);   // never above the eye
        // 30% of the distance, clamped to 6..12 m for a disc and 6..40 m otherwise. 81.8 m gives
        // 24.5, which becomes 12 for a disc.
        float fade = Math.Clamp(distance * .3f, 6f, round ? 12f : 40f);
        return new Cam
        {
            View = view, Whole = proj, Flat = proj * view, Look = look, FloorY = floorY, CutY = cutAt.y, Range = range,
            Aspect = aspect, Round = round, MarkPart = markPart,
            Proj = Gpu.Cut(proj, view, cutAt, Vector3.down),
            Above = Gpu.Above(proj, view, cutAt, Vector3.up, distance, fade),
        };
    }

    public float Mark => Range * MarkPart;

    /// <summary>Where a point of the level lands on this picture, -1..1 about the middle either way, or false when
    /// it is behind the eye.</summary>
    public bool Project(Vector3 p, out float x, out float y)
    {
        float w = Flat.m30 * p.x + Flat.m31 * p.y + Flat.m32 * p.z + Flat.m33;
        // In perspective w grows with depth in front of the eye, so w near zero or negative means
        // at or behind it. Division is skipped there.
        if (w <= .0001f) { x = y = 0; return false; }               // behind the eye
        x = (Flat.m00 * p.x + Flat.m01 * p.y + Flat.m02 * p.z + Flat.m03) / w;
        y = (Flat.m10 * p.x + Flat.m11 * p.y + Flat.m12 * p.z + Flat.m13) / w;
        return true;
    }

    /// <summary>
    /// A disc accepts points within radius .76 less the margin; a square accepts points within 1
    /// less the margin on each axis.
    /// </summary>
    public bool Shows(float x, float y, float margin) =>
        Round ? x * x + y * y < (Gpu.RoundEdge - margin) * (Gpu.RoundEdge - margin)
              : MathF.Abs(x) < 1 - margin && MathF.Abs(y) < 1 - margin;
}
