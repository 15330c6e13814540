/*
 * Each frame, when the setting is on, the game is in a level and the level mesh is ready, handles
 * the zoom keys and steps a minimap for each player number 1 to 4 listed in Who.Numbers, creating
 * it the first time that number appears. Any slot not stepped in the frame is hidden.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Map3D;

// One minimap per player slot, 1 to 4.
internal static class Minimaps
{
	/// <summary>
	/// Indexed by player number, so slot 0 is never used.
	/// </summary>
	private static readonly Minimap[] Of = new Minimap[5];
	private static readonly bool[] Here = new bool[5];   // which players this peer holds this frame

	public static void Update()
	{
		Array.Clear(Here, 0, Here.Length);
		bool drawn = Settings.Minimap && GameStateManager.CurrentStateName == eGameStateName.InLevel && LevelMesh.Ready;
		if (drawn)
		{
			Keys();
			foreach (int n in Who.Numbers)
			{
				if (n < 1 || n > 4) continue;   // no slot to carry it
				Here[n] = true;
				(Of[n] ??= new Minimap(n)).Step();
			}
		}
		// Not picked up this frame, or the level left: the stale one is hidden.
		for (int n = 1; n <= 4; n++)
			if (!Here[n] && Of[n] != null) Of[n].Hide();
	}

	// Zoom keys, only while playing and not typing in chat.
	private static void Keys()
	{
		if (FocusStateManager.CurrentState != eFocusState.FPS) return;
		if (PlayerChatManager.InChatMode) return;
		// The return limits a frame to a single zoom step, even when both keys are pressed.
		if (Input.GetKeyDown(Settings.ZoomInKey) || Input.GetKeyDown(KeyCode.KeypadPlus))
		{
			Settings.Zoom(true);
			return;
		}
		if (Input.GetKeyDown(Settings.ZoomOutKey) || Input.GetKeyDown(KeyCode.KeypadMinus)) Settings.Zoom(false);
	}

	public static string Describe()
	{
		List<string> parts = new List<string>();
		for (int n = 1; n <= 4; n++) if (Of[n] != null) parts.Add(Of[n].Describe());
		return parts.Count > 0 ? string.Join("; ", parts) : "no minimap made";
	}
}
