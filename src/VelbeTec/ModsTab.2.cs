using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CellMenu;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelbeTec
{
    // The settings screen's own tab, "MELRAVEL'S MODS", made right after the game's
    // GAMEPAD MAPPING tab and tinted red.
    internal static class ModsTab
    {
        public const string Name = "MELRAVEL'S MODS";
        /// <summary>
        /// An id of the mod's own, cast from a number; the submenu is created under it, and later
        /// calls see its window by the Marker name, not by this id.
        /// </summary>
        public const eSettingsSubMenuId Id = (eSettingsSubMenuId)98_000;

        // The name given to the tab's window and button, by which they are found again.
        private const string Marker = "VelbeTecTab";

        // The game's text the submenu is made with.
        private const uint GameText = 68u;

        /// <summary>
        /// The log source is named after the mod's assembly with " settings tab" added.
        /// </summary>
        private static readonly BepInEx.Logging.ManualLogSource L = BepInEx.Logging.Logger.CreateLogSource(typeof(ModsTab).Assembly.GetName().Name + " settings tab");

        // The tab's colours.
        private static readonly Color Frame = new Color(0.658823538f, 0.08235294f, 0.168627456f, 1);
        private static readonly Color Text = new Color(0.8235294f, 0.101960786f, 0.21176471f, 1);

        // The page being built, whose settings windows the tab is added to.
        private static CM_PageSettings _page;
        /// <summary>
        /// Shared by every catch in this class, so at most five errors are logged in all; the count
        /// keeps rising after that.
        /// </summary>
        private static int _errors;

        // Makes the tab in the page just built, unless it is already there: the new
        // window is the last of the page's settings windows, and the new button is
        // the first new CM_Item that is neither a scroll window nor inside that window.
        private static void Make(CM_PageSettings page)
        {
            // Window() reads _page, so it is set first.
            _page = page;
            // A page that already has a window named Marker gets no second tab.
            if (Window() != null) return;

            // The items that exist before the submenu is made, by native pointer, so the new ones
            // can be told from them.
            HashSet<IntPtr> before = new HashSet<IntPtr>();
            foreach (CM_Item item in page.GetComponentsInChildren<CM_Item>(true)) before.Add(item.Pointer);
            // An empty field list, so the tab starts with no settings.
            page.CreateSubmenu(GameText, Id, new Il2CppSystem.Collections.Generic.List<iSettingsFieldData>(), true, false);
            Il2CppSystem.Collections.Generic.List<CM_ScrollWindow> windows = page.m_allSettingsWindows;
            // A null or empty list gives no window, which is logged below.
            CM_ScrollWindow window = windows != null && windows.Count > 0 ? windows[windows.Count - 1] : null;
            CM_Item button = null;
            foreach (CM_Item item in page.GetComponentsInChildren<CM_Item>(true))
            {
                if (before.Contains(item.Pointer) || item.TryCast<CM_ScrollWindow>() != null) continue;
                // Items inside the new window are its contents, not the tab's button.
                if (window != null && item.transform.IsChildOf(window.transform)) continue;
                button = item;
                break;
            }
            if (window == null || button == null)
            {
                L.LogError($"{Name}: the game's new tab not found (window {window != null}, button {button != null})");
                return;
            }
            // Both names must be set before Named(), which finds the window and button by them.
            window.gameObject.name = Marker;
            button.gameObject.name = Marker;
            Named();
            Tint(button);
            L.LogInfo($"{Name}: the tab made in the settings after GAMEPAD MAPPING");
        }

        // Tints one tab: its texts and sprites, and the colours it takes on hover
        // and selection.
        public static void Tint(CM_Item tab)
        {
            if (tab == null) return;
            try
            {
                foreach (TextMeshPro text in tab.GetComponentsInChildren<TextMeshPro>(true)) text.color = As(Text, text.color);
                foreach (SpriteRenderer sprite in tab.GetComponentsInChildren<SpriteRenderer>(true)) sprite.color = As(Frame, sprite.color);
                if (tab.m_hoverSprite != null) tab.m_hoverSprite.color = As(Frame, tab.m_hoverSprite.color);
                // The stored colours are tinted as well, so hover and selection change back to red
                // rather than to the game's colours.
                tab.m_spriteColorOrg = As(Frame, tab.m_spriteColorOrg);
                tab.m_spriteColorOut = As(Frame, tab.m_spriteColorOut);
                tab.m_spriteColorOver = As(Frame, tab.m_spriteColorOver);
                tab.m_customSpriteDefaultColor = As(Frame, tab.m_customSpriteDefaultColor);
                tab.m_customSpriteHoverColor = As(Frame, tab.m_customSpriteHoverColor);
                Each(tab.m_textColorOrg);
                Each(tab.m_textColorOut);
                Each(tab.m_textColorOver);
            }
            catch (Exception e)
            {
                if (_errors++ < 5) L.LogError($"{Name}: a tab not tinted: {e.Message}");
            }
        }

        /// <summary>
        /// Keeps the old alpha: a tint over a colour with alpha 0.5 stays at 0.5.
        /// </summary>
        private static Color As(Color tint, Color was) => new Color(tint.r, tint.g, tint.b, was.a);

        private static void Each(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color> colours)
        {
            if (colours == null) return;
            // Text colour arrays take the text red, not the frame red.
            for (int i = 0; i < colours.Length; i++) colours[i] = As(Text, colours[i]);
        }

        // The tab's own window, or nothing when the page is gone or the tab was
        // not made in it.
        private static CM_ScrollWindow Window()
        {
            // WasCollected means the page's native object is gone.
            Il2CppSystem.Collections.Generic.List<CM_ScrollWindow> windows = _page != null && !_page.WasCollected ? _page.m_allSettingsWindows : null;
            if (windows == null) return null;
            for (int i = 0; i < windows.Count; i++) if (windows[i] != null && windows[i].gameObject.name == Marker) return windows[i];
            return null;
        }

        // Gives the tab's window and its button the tab's name.
        private static void Named()
        {
            CM_ScrollWindow window = Window();
            if (window == null) return;

            window.SetText(Name);
            // The window carries the Marker name too, so the button is the named item that is not
            // a scroll window.
            foreach (CM_Item item in _page.GetComponentsInChildren<CM_Item>(true))
            {
                if (item.gameObject.name == Marker && item.TryCast<CM_ScrollWindow>() == null)
                {
                    item.SetText(Name);
                    return;
                }
            }
        }

        // Once the game has made its GAMEPAD MAPPING tab, ours is made after it.
        [HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.CreateKeyMappingSubMenu))]
        private static class AfterGamepad
        {
            /// <summary>
            /// Runs after other postfixes on this method.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CM_PageSettings __instance, eSettingsSubMenuId subMenuId)
            {
                // The method is also called for other key mapping submenus; only the gamepad one
                // adds the tab.
                if (subMenuId != eSettingsSubMenuId.ED_GamepadMapping) return;
                // No exception reaches the game's method.
                try { Make(__instance); } catch (Exception e) { if (_errors++ < 5) L.LogError($"{Name}: the tab not made: {e}"); }
            }
        }

        // The game sets its texts again; the tab's name is put back after it.
        [HarmonyPatch(typeof(Localization.Text), nameof(Localization.Text.UpdateAllTexts))]
        private static class Texts
        {
            private static void Postfix()
            {
                // Does nothing while no tab window exists.
                try { Named(); } catch (Exception e) { if (_errors++ < 5) L.LogError($"{Name}: the tab's name: {e.Message}"); }
            }
        }

        public static class Order
        {
            public const int CouchCoop = 800, PadAssist = 700, Map3D = 600, LogTracker = 500, Boosters = 400;
        }
    }
}
