/*
 * Links by reflection to another loaded plugin's static OnMap(uint) method returning bool, and
 * forwards map-icon queries to it. Reading Linked runs the one-time lookup. Until that has stored
 * a delegate, OnMap answers false, so Linked must be read first. Once the delegate is dropped,
 * nothing links it again.
 */
using System;
using System.Reflection;

namespace Map3D
{
    internal static class LogTerminals
    {
        private static bool _looked;
        private static Func<uint, bool> _onMap;

        // Is it asking what is left to collect, or not
        public static bool Linked { get { Look(); return _onMap != null; } }

        // The MapIcon id of a terminal that holds a log still needed
        public static bool OnMap(uint mapIcon)
        {
            // An id of 0 is answered false without calling the other plugin.
            if (_onMap == null || mapIcon == 0) return false;
            try { return _onMap(mapIcon); }
            catch (Exception e)
            {
                // Clearing the delegate makes every later call return false without asking again.
                _onMap = null;
                Plugin.L.LogWarning($"log terminals: LogTracker can't be asked, none marked: {e}");
                return false;
            }
        }

        private static void Look()
        {
            if (_looked) return;
            // Set before the try, so a lookup that fails or finds nothing is never repeated.
            _looked = true;
            try
            {
                if (!BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins
                        .TryGetValue("melravel.LogTracker", out var info)) return;
                var api = Type.GetType("LogTracker.Api, LogTracker")
                    ?.GetMethod("OnMap", new[] { typeof(uint) });
                if (api == null || api.ReturnType != typeof(bool))
                    Plugin.L.LogInfo($"log terminals: LogTracker {info.Metadata.Version} has nothing to ask (0.10.0 has): its log terminals are not on this map");
                else
                {
                    // Binds the static method directly; any bind failure is caught below and
                    // leaves the delegate null.
                    _onMap = (Func<uint, bool>)Delegate.CreateDelegate(typeof(Func<uint, bool>), api);
                    Plugin.L.LogInfo($"log terminals: LogTracker {info.Metadata.Version} asked which terminals hold a log still needed");
                }
            }
            catch (Exception e) { _onMap = null; Plugin.L.LogWarning($"log terminals: LogTracker not linked: {e.Message}"); }
        }
    }
}
