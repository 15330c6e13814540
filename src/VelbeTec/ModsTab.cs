/*
 * Adds a tab to the game's settings page right after the game builds its gamepad mapping submenu,
 * then names it and tints its button. A Harmony postfix on submenu creation calls Make. Make
 * records the page and snapshots the pointer of every menu item. It then asks the game for an
 * empty submenu and takes the last scroll window, and the first new item that is neither a scroll
 * window nor inside it, as the tab's button. Both get the marker as their object name, so Window
 * and Named can find them again later. A second postfix re-applies the tab's name after the game
 * reloads its texts. All handlers share one error counter, so only the first five errors are
 * logged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CellMenu;
using HarmonyLib;
using UnityEngine;

namespace VelbeTec;

internal static class ModsTab {
    public const string Name = "MELRAVEL'S MODS";
    /// <summary>
    /// passed to CreateSubmenu as the new submenu's id.
    /// </summary>
    public const eSettingsSubMenuId Id = (eSettingsSubMenuId)98000;

    private static readonly Color Frame = new(168 / 255f, 21 / 255f, 43 / 255f, 1); // #A8152B
    private static readonly Color Text  = new(210 / 255f, 26 / 255f, 54 / 255f, 1); // #D21A36
    private static readonly ManualLogSource L = BepInEx.Logging.Logger.CreateLogSource(typeof(ModsTab).Assembly.GetName().Name + " settings tab");

    private const string Marker = "VelbeTecTab";
    private const uint   GameText = 68;
    /// <summary>
    /// the page last given to Make; Window and Named read it, so neither finds anything before Make
    /// has run.
    /// </summary>
    private static CM_PageSettings _page;
    private static int _errors;

    // create it after the GAMEPAD MAPPING submenu.
    // found by diffing the menu's objects rather than guessing where the game puts it there.
    [HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.CreateKeyMappingSubMenu))]
    private static class AfterGamepad {
        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CM_PageSettings __instance, eSettingsSubMenuId subMenuId) {
            // the method runs for each key mapping submenu, and only the gamepad one leads to the
            // tab.
            if (subMenuId != eSettingsSubMenuId.GAMEPAD_MAPPING) return;
            try { Make(__instance); }
            catch (Exception e) { if (_errors++ < 5) L.LogError($"{Name}: the tab not made: {e}"); }
        }
    }

    // the tab's name is put by text id, and the texts are put again when a language loads,
    // so the tab is named again right after, once the loaded language is there.
    [HarmonyPatch(typeof(Localization.Text), nameof(Localization.Text.UpdateAllTexts))]
    private static class Texts {
        private static void Postfix() {
            try { Named(); } catch (Exception e) { if (_errors++ < 5) L.LogError($"{Name}: the tab's name: {e.Message}"); }
        }
    }

    private static void Make(CM_PageSettings page) {
        _page = page;

        // a marked window already on this page means the tab exists, so a later call does not add
        // a second one.
        if (Window() != null) return;

        var before = new HashSet<IntPtr>();
        // native pointers identify the game's objects, so the items present before the call can be
        // told apart from the one it adds.
        foreach (var c in page.GetComponentsInChildren<CM_Item>(includeInactive: true)) before.Add(c.Pointer);

        page.CreateSubmenu(GameText, Id, new Il2CppSystem.Collections.Generic.List<iSettingsFieldData>(), true, false);

        // what was added is now the last scroll window, and its button the item among those it did not have.
        var windows = page.m_allSettingsWindows;
        // the new submenu is taken to be the last window in the list, so this must run straight
        // after CreateSubmenu, before anything else adds one.
        var window = windows != null && windows.Count > 0 ? windows[windows.Count - 1] : null;
        CM_Item menu = null;
        foreach (var c in page.GetComponentsInChildren<CM_Item>(includeInactive: true)) {
            if (before.Contains(c.Pointer)) continue;
            // skipping the scroll window itself and everything under it leaves the submenu's
            // button as the first new item.
            if (c.TryCast<CM_ScrollWindow>() != null) continue;
            if (window != null && c.transform.IsChildOf(window.transform)) continue;
            menu = c;
            break;
        }

        // with either missing nothing is marked, so Window returns null and Named does nothing.
        if (window == null || menu == null) {
            L.LogError($"{Name}: the game's new tab not found (window {window != null}, button {menu != null})");
            return;
        }

        window.gameObject.name = Marker;
        menu.gameObject.name = Marker;
        Named();

        // the tint is applied to the button only, not to the scroll window.
        Tint(menu);
        L.LogInfo($"{Name}: the tab made in the settings after GAMEPAD MAPPING");
    }

    // its colours for the settings tabs, and the button with them
    public static void Tint(CM_Item tab) {
        // each text and sprite under the button, and every colour the item keeps for its normal,
        // hover and out states, gets the tab's colour while keeping its own alpha.
        if (tab == null) return;
        try {
            foreach (var text in tab.GetComponentsInChildren<TMPro.TextMeshPro>(true)) text.color = As(Text, text.color);
            foreach (var sprite in tab.GetComponentsInChildren<SpriteRenderer>(true)) sprite.color = As(Frame, sprite.color);
            if (tab.m_hoverSprite != null) tab.m_hoverSprite.color = As(Frame, tab.m_hoverSprite.color);
            tab.m_spriteColorOrg = As(Frame, tab.m_spriteColorOrg);
            tab.m_spriteColorOut = As(Frame, tab.m_spriteColorOut);
            tab.m_spriteColorOver = As(Frame, tab.m_spriteColorOver);
            tab.m_customSpriteDefaultColor = As(Frame, tab.m_customSpriteDefaultColor);
            tab.m_customSpriteHoverColor = As(Frame, tab.m_customSpriteHoverColor);
            Each(tab.m_textColorOrg);
            Each(tab.m_textColorOut);
            Each(tab.m_textColorOver);
        } catch (Exception e) { if (_errors++ < 5) L.LogError($"{Name}: a tab not tinted: {e.Message}"); }
    }

    /// <summary>
    /// for example, As(Frame, a white at alpha 0.5) gives (168/255, 21/255, 43/255, 0.5).
    /// </summary>
    private static Color As(Color tint, Color was) => new(tint.r, tint.g, tint.b, was.a); // keep the alpha the game set
    /// <summary>
    /// replaces each entry of the array in place with the text colour, keeping that entry's alpha;
    /// a null array is left alone.
    /// </summary>
    private static void Each(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color> colours) {
        if (colours == null) return;
        for (int i = 0; i < colours.Length; i++) colours[i] = As(Text, colours[i]);
    }

    private static CM_ScrollWindow Window() {
        // a page collected on the native side gives no windows, so a stale _page makes Window
        // return null instead of reading a dead object.
        var windows = _page != null && !_page.WasCollected ? _page.m_allSettingsWindows : null;
        if (windows == null) return null;
        for (int i = 0; i < windows.Count; i++) if (windows[i] != null && windows[i].gameObject.name == Marker) return windows[i];
        return null;
    }

    // the scroll window and its button both carry the marker; the button is the marked item
    // that is not the scroll window.
    private static void Named() {
        var window = Window();
        if (window == null) return;
        window.SetText(Name);
        // the loop stops at the first marked item that is not a scroll window, so exactly one
        // button is renamed.
        foreach (var item in _page.GetComponentsInChildren<CM_Item>(includeInactive: true))
            if (item.gameObject.name == Marker && item.TryCast<CM_ScrollWindow>() == null) { item.SetText(Name); return; }
    }

    public static class Order {
        public const int CouchCoop    = 800;
        public const int PadAssist    = 700;
        public const int Map3D        = 600;
        public const int LogTracker   = 500;
        public const int Boosters     = 400;
        public const int EasyTerminal = 300;
    }
}
