/*
 * Adds rows to the mods tab of the game's settings menu and answers the game's lookups for them
 * through Harmony prefixes. Each prefix asks Title whether the id is one of these rows; a null
 * title hands the call back to the game's own method. Toggling writes straight into Settings, so
 * the values live in the settings file. Reading a value always asks Settings again, so the values
 * shown follow edits made in the file too.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;

namespace Map3D;

// Some of the settings as rows in the game's own settings menu: a gap, a
// heading and six toggles added to the mod tab; their titles, tooltips and
// values are answered here, the values kept in the settings file.
internal static class SettingsMenu
{
    /// <summary>
    /// These ids are cast from plain numbers, and each one must also appear in Title. Every prefix
    /// below treats an id whose title is null as the game's own.
    /// </summary>
    private const eCellSettingID Gap = (eCellSettingID)98400;
    private const eCellSettingID Heading = (eCellSettingID)98401;
    private const eCellSettingID Mini = (eCellSettingID)98402;
    private const eCellSettingID Next = (eCellSettingID)98403;
    private const eCellSettingID Whole = (eCellSettingID)98404;
    private const eCellSettingID Terms = (eCellSettingID)98405;
    private const eCellSettingID Doors = (eCellSettingID)98406;
    private const eCellSettingID Containers = (eCellSettingID)98407;

    /// <summary>
    /// Fields and Redraw share this count, so only the first five errors between them are logged.
    /// </summary>
    private static int _errors;

    /// <summary>
    /// Gap answers an empty string rather than null, so it still counts as one of these rows.
    /// </summary>
    private static string? Title(eCellSettingID id) => id switch
    {
        Gap => "",
        Heading => "3D map",
        Mini => "Minimap",
        Next => "Show next areas",
        Whole => "Show whole level",
        Terms => "Show terminals",
        Doors => "Show Doors",
        Containers => "Show Lockers and Boxes",
        _ => null,
    };

    /// <summary>
    /// Gap and Heading are left null here; Explained relies on that to give them no tooltip.
    /// </summary>
    private static string? Tip(eCellSettingID id) => id switch
    {
        Mini => "On: a small 3D map in your HUD (right side): the level around you, turned with your view, every player an arrow in its colour, the zone and area you are in under it. Zoom: = and - (or the number pad's + and -).",
        Next => "On: the map also shows, darker, the areas behind the doors and openings of those the team has been in. Off: only the areas a player of the team has stood in.",
        Whole => "On: the map shows the whole level from the start, the way ahead too (Show next areas comes on with it). Off: as Show next areas says.",
        Terms => "On: terminals are marked on your minimap (green), and those of the area you are in named under it.",
        Doors => "On: doors on your minimap. A closed door is a bar, an open one two stubs; security doors amber, locked ones red; bulkhead door controllers orange.",
        Containers => "On: lockers and boxes on your minimap (gold, grey once emptied), generators (violet) and disinfection stations (teal).",
        _ => null,
    };

    /// <summary>
    /// Next reads on for every Reveal but Explored. For example, Whole shows both rows on, and None
    /// shows Next on and Whole off.
    /// </summary>
    private static bool Value(eCellSettingID id) => id switch
    {
        Mini => Settings.Minimap,
        Next => Settings.Reveal != Reveal.Explored,
        Whole => Settings.Reveal == Reveal.Whole,
        Terms => Settings.Terminals,
        Doors => Settings.Doors,
        Containers => Settings.Containers,
        _ => false,
    };

    // The reveal setting is two rows: Show next areas switches between Explored
    // and Next, Show whole level between Whole and Next.
    private static void Flip(eCellSettingID id)
    {
        // From Whole, pressing Next gives Explored, so Whole goes off too. From Explored, pressing
        // Whole gives Whole, so Next comes on with it. From None, pressing Next gives Explored.
        switch (id)
        {
            case Mini: Settings.Minimap = !Settings.Minimap; break;
            case Next: Settings.Reveal = Settings.Reveal != Reveal.Explored ? Reveal.Explored : Reveal.Next; break;
            case Whole: Settings.Reveal = Settings.Reveal == Reveal.Whole ? Reveal.Next : Reveal.Whole; break;
            case Terms: Settings.Terminals = !Settings.Terminals; break;
            case Doors: Settings.Doors = !Settings.Doors; break;
            case Containers: Settings.Containers = !Settings.Containers; break;
        }
    }

    [HarmonyPatch(typeof(CellSettingGlobals), nameof(CellSettingGlobals.GetLocalizedSettingTitle))]
    private static class Named
    {
        /// <summary>
        /// Returning false skips the game's lookup and keeps the title set here.
        /// </summary>
        private static bool Prefix(eCellSettingID id, ref string __result)
        {
            var title = Title(id);
            if (title == null) return true;
            __result = title;
            return false;
        }
    }

    // The gap and the heading carry no tooltip.
    [HarmonyPatch(typeof(CellSettingGlobals), nameof(CellSettingGlobals.TryGetLocalizedSettingsTooltip))]
    private static class Explained
    {
        private static bool Prefix(eCellSettingID id, ref string tooltip, ref bool __result)
        {
            var tip = Tip(id);
            // A row with a title but no tip returns false, so the game's lookup is skipped for it.
            // An id unknown to Title goes on to the game.
            if (tip == null) return Title(id) == null;
            tooltip = tip;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(CellMenu.CM_PageSettings), nameof(CellMenu.CM_PageSettings.CreateSubmenu))]
    private static class Fields
    {
        /// <summary>
        /// High priority puts this prefix ahead of other prefixes of lower priority on
        /// CreateSubmenu.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(CellMenu.eSettingsSubMenuId subMenuId, Il2CppSystem.Collections.Generic.List<CellMenu.iSettingsFieldData>? settingsData)
        {
            // Every other submenu, and a null list, is left as the game builds it.
            if (subMenuId != VelbeTec.ModsTab.Id || settingsData == null) return;
            try
            {
                // If the list already holds the Minimap row, it is left alone, so a second call on
                // the same list adds no second set of rows.
                for (var i = 0; i < settingsData.Count; i++)
                    if (settingsData[i] is CellMenu.iSettingsFieldData f && f.Id == Mini) return; // already added
                // The gap is added only when other rows come before it, to set this block apart.
                // On an empty list the heading comes first.
                if (settingsData.Count > 0) Add(settingsData, Gap, eSettingInputType.TextInput, "");
                Add(settingsData, Heading, eSettingInputType.HeadlineTextAndCheckbox, Title(Heading)!);
                Add(settingsData, Mini, eSettingInputType.ToggleWithNoEvent, Title(Mini)!);
                Add(settingsData, Next, eSettingInputType.ToggleWithNoEvent, Title(Next)!);
                Add(settingsData, Whole, eSettingInputType.ToggleWithNoEvent, Title(Whole)!);
                Add(settingsData, Terms, eSettingInputType.ToggleWithNoEvent, Title(Terms)!);
                Add(settingsData, Doors, eSettingInputType.ToggleWithNoEvent, Title(Doors)!);
                Add(settingsData, Containers, eSettingInputType.ToggleWithNoEvent, Title(Containers)!);
                Plugin.L.LogInfo("settings: the mod's options added to the settings tab MELRAVEL'S MODS (3D map)");
            }
            catch (Exception e) { if (_errors++ < 5) Plugin.L.LogError($"settings: the mod's options not added: {e}"); }
        }

        /// <summary>
        /// Each row is built as a SettingsFieldData and cast to the interface type the list holds.
        /// </summary>
        private static void Add(Il2CppSystem.Collections.Generic.List<CellMenu.iSettingsFieldData> list, eCellSettingID id, eSettingInputType type, string title) =>
            list.Add(new CellMenu.SettingsFieldData { Id = id, Type = type, Title = title }.Cast<CellMenu.iSettingsFieldData>());
    }

    [HarmonyPatch(typeof(CellMenu.CM_PageSettings), nameof(CellMenu.CM_PageSettings.GetToggleValue))]
    private static class Get
    {
        /// <summary>
        /// The shown value is answered from Settings each time, never from anything the game
        /// stored.
        /// </summary>
        private static bool Prefix(eCellSettingID setting, ref bool __result)
        {
            if (Title(setting) == null) return true;
            __result = Value(setting);
            return false;
        }
    }

    // Pressing one of the two reveal rows redraws the other one too.
    [HarmonyPatch(typeof(CellMenu.CM_PageSettings), nameof(CellMenu.CM_PageSettings.ToggleValue))]
    private static class Toggle
    {
        private static bool Prefix(eCellSettingID setting, ref bool __result)
        {
            // Ids that are not these rows fall through to the game's ToggleValue unchanged.
            if (Title(setting) == null) return true;
            Flip(setting);
            // This is the pressed row's value after Flip. For example, pressing Show whole level
            // from Explored sets Reveal to Whole and answers true.
            __result = Value(setting);
            Plugin.L.LogInfo($"settings: {Title(setting)} {(__result ? "on" : "off")} ({Settings.Describe()})");
            if (setting == Next || setting == Whole) Redraw(setting);
            return false;
        }

        // The other of the two rows: the one pressed is redrawn by the game itself.
        private static void Redraw(eCellSettingID pressed)
        {
            try
            {
                // Every toggle button found is checked, and the pressed one is skipped because the
                // game redraws it.
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CellMenu.CM_SettingsToggleButton>()))
                {
                    var b = o != null ? o.TryCast<CellMenu.CM_SettingsToggleButton>() : null;
                    if (b == null || b.m_settingId == pressed) continue;
                    // The other reveal row gets its value from Settings again and is redrawn. For
                    // example, turning Next off from Whole sets Explored, so the Whole button now
                    // shows off.
                    if (b.m_settingId == Next || b.m_settingId == Whole)
                    { b.m_value = Value(b.m_settingId); b.OnValueUpdate(); }
                }
            }
            catch (Exception e) { if (_errors++ < 5) Plugin.L.LogError($"settings: the other reveal row not drawn again: {e.Message}"); }
        }
    }
}
