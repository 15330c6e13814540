/*
 * Called once per update, this creates, steps or hides one minimap per player number, and handles
 * the zoom keys.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map3D;

// One minimap per player number (1-4) present in the level; '-' and '=' (or the keypad's
// minus and plus) zoom them while the map is open.
internal static class Minimaps
{
    /// <summary>
    /// Slot 0 is unused so that player numbers 1 to 4 index directly.
    /// </summary>
    static readonly Minimap[] Of = new Minimap[5]; // 1-4
    static readonly bool[] Here = new bool[5];

    public static void Update()
    {
        // Cleared on each call so a number absent this time has its minimap hidden below.
        System.Array.Clear(Here, 0, Here.Length);

        if (Settings.Minimap && GameStateManager.CurrentStateName == eGameStateName.InLevel && LevelMesh.Ready)
        {
            Keys();
            foreach (int n in Who.Numbers)
            {
                if (n < 1 || n > 4) continue;
                Here[n] = true;
                (Of[n] ??= new Minimap(n)).Step();
            }
        }

        // Hides the minimaps not stepped this call, which means all of them when the setting is
        // off, the game is outside a level or the level mesh is not ready.
        for (int n = 1; n <= 4; n++)
        {
            if (!Here[n] && Of[n] != null) Of[n].Hide();
        }
    }

    static void Keys()
    {
        if (FocusStateManager.CurrentState != eFocusState.Map || PlayerChatManager.InChatMode) return;
        // Zoom-in is checked first, so pressing both keys in one frame only zooms in.
        if (Input.GetKeyDown(Settings.ZoomInKey) || Input.GetKeyDown(KeyCode.KeypadPlus)) Settings.Zoom(true);
        else if (Input.GetKeyDown(Settings.ZoomOutKey) || Input.GetKeyDown(KeyCode.KeypadMinus)) Settings.Zoom(false);
    }

    public static string Describe()
    {
        var d = new List<string>();
        for (int n = 1; n <= 4; n++) if (Of[n] != null) d.Add(Of[n].Describe());
        return d.Count == 0 ? "no minimap made" : string.Join("; ", d);
    }
}
