/*
 * Asks an optional tracker plugin, found by name at runtime, whether the log behind a terminal's
 * map icon is still needed and in which colour to mark it. Linked does the lookup once. It checks
 * that the plugin is loaded, binds a static OnMap(uint) on its Api type, and also binds a Marked
 * method that returns a colour if one exists. OnMap never does the lookup itself, so it answers
 * false until Linked has been read. Any exception while asking drops both delegates for the rest
 * of the session.
 */
using BepInEx.Unity.IL2CPP;
using System;
using UnityEngine;

namespace Map3D;

/// Which terminals hold a log that still needs reading, as LogTracker knows it.
///
/// LogTracker is looked up and called by name, with no reference to it: without LogTracker
/// the map is the map, and no terminal is marked.
internal static class LogTerminals
{
    /// The colour a needed log is marked with, unless the tracker hands back another one.
    public static readonly Color Yours = new(1f, 0.1f, 0.73f, 1f);

    /// <summary>
    /// Matches Marked's (uint, Color, out Color) signature, so it can be bound once with
    /// Delegate.CreateDelegate and called per terminal without reflection.
    /// </summary>
    private delegate bool MarkedIn(uint mapIcon, Color yours, out Color colour);

    /// <summary>
    /// Set before the lookup is tried, so an absent or failed link is not retried on later reads of
    /// Linked.
    /// </summary>
    private static bool _looked;
    private static Func<uint, bool> _onMap;
    private static MarkedIn _marked;

    public static bool Linked
    {
        get
        {
            Look();
            return _onMap != null;
        }
    }

    /// Is the log this terminal will hand over still needed, and in which colour is it marked?
    public static bool OnMap(uint mapIcon, out Color colour)
    {
        colour = Yours;
        // An icon of 0 is never asked about, and the caller still receives Yours as the colour.
        if (_onMap == null || mapIcon == 0) return false;
        try
        {
            // Marked also hands back the colour; OnMap only says whether the log is needed.
            return _marked != null ? _marked(mapIcon, Yours, out colour) : _onMap(mapIcon);
        }
        catch (Exception e)
        {
            // Clearing _onMap also makes Linked false from now on, since Look will not run again.
            _onMap = null;
            _marked = null;
            Plugin.L.LogWarning($"log terminals: LogTracker can't be asked, none marked: {e}");
            return false;
        }
    }

    private static void Look()
    {
        if (_looked) return;
        _looked = true;
        try
        {
            // If the plugin is not loaded, both delegates stay null and no terminal is ever
            // marked.
            if (!IL2CPPChainloader.Instance.Plugins.TryGetValue("melravel.LogTracker", out var info)) return;

            var api = Type.GetType("LogTracker.Api, LogTracker");
            var asked = api?.GetMethod("OnMap", new[] { typeof(uint) });
            if (asked == null || asked.ReturnType != typeof(bool))
            {
                Plugin.L.LogInfo($"log terminals: LogTracker {info.Metadata.Version} has nothing to ask (0.10.0 has): its log terminals are not on this map");
                return;
            }
            _onMap = (Func<uint, bool>)Delegate.CreateDelegate(typeof(Func<uint, bool>), asked);

            // Optional: without Marked every needed log is marked in Yours.
            var marked = api.GetMethod("Marked", new[] { typeof(uint), typeof(Color), typeof(Color).MakeByRefType() });
            if (marked != null && marked.ReturnType == typeof(bool))
                _marked = (MarkedIn)Delegate.CreateDelegate(typeof(MarkedIn), marked);

            Plugin.L.LogInfo($"log terminals: LogTracker {info.Metadata.Version} asked which terminals hold a log still needed" +
                             (_marked != null ? ", and who needs it (its colour)" : " (0.11.0 also says who needs it: all pink until then)"));
        }
        catch (Exception e)
        {
            _onMap = null;
            // Clearing only _onMap is enough, because OnMap tests it before _marked is used.
            Plugin.L.LogWarning($"log terminals: LogTracker not linked: {e.Message}");
        }
    }
}
