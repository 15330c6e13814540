using System;
using UnityEngine;

namespace Map3D;

// Runs the mod's parts every frame; an error in one is logged (the first ten)
// and does not stop the others.
public class Driver : MonoBehaviour
{
    /// <summary>
    /// One count shared by every part, so at most ten errors are logged in all, not ten per part.
    /// </summary>
    private static int _errors;

    public Driver(nint ptr) : base(ptr) { }

    /// <summary>
    /// Settings come first, so the other parts of this frame see a file edited since the last
    /// frame.
    /// </summary>
    private void Update() { Safe("settings", Settings.Update); Safe("level mesh", LevelMesh.Update); Safe("explored", Explored.Update); Safe("things", Things.Update); }
    // minimap last: after every Update of the frame
    private void LateUpdate() => Safe("minimap", Minimaps.Update);

    private static void Safe(string what, Action run)
    {
        try { run(); }
        catch (Exception e) { if (_errors++ < 10) Plugin.L.LogError($"{what}: {e}"); }
    }
}
