using System;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Map3D;

// The settings file (config/3DMap.cfg): whether and how the minimap shows the
// level (reveal, terminals, doors, lockers and boxes, player names, turning
// with the view, corner, size, detail, range, tilt, cut above the feet), its
// zoom keys, and whether the opened map is replaced, with its own tilt.
// Read on every use; editing the file while the game runs is taken up within
// a second.
internal static class Settings
{
    private static ConfigFile? _file;
    private static DateTime _written;
    /// <summary>
    /// The unscaled time at which Update next checks the file.
    /// </summary>
    private static float _lookAt;

    private static ConfigEntry<bool> _minimap = null!;
    private static ConfigEntry<bool> _terminals = null!;
    private static ConfigEntry<bool> _turn = null!, _doors = null!, _containers = null!;
    private static ConfigEntry<bool> _names = null!, _replace = null!, _inaccessible = null!;
    private static ConfigEntry<KeyCode> _zoomIn = null!, _zoomOut = null!;
    private static ConfigEntry<Reveal> _reveal = null!;
    private static ConfigEntry<Corner> _corner = null!;
    private static ConfigEntry<int> _size = null!, _detail = null!;
    private static ConfigEntry<float> _range = null!, _tilt = null!, _cut = null!, _mapTilt = null!;

    public static bool Minimap { get => _minimap.Value; set => _minimap.Value = value; }
    public static Reveal Reveal { get => _reveal.Value; set => _reveal.Value = value; }
    public static bool Terminals { get => _terminals.Value; set => _terminals.Value = value; }
    public static bool Doors { get => _doors.Value; set => _doors.Value = value; }
    public static bool Containers { get => _containers.Value; set => _containers.Value = value; }
    public static bool Names { get => _names.Value; set => _names.Value = value; }
    public static bool ReplaceMap { get => _replace.Value; set => _replace.Value = value; }
    public static bool Turn => _turn.Value;
    public static bool Inaccessible => _inaccessible.Value;
    public static KeyCode ZoomInKey => _zoomIn.Value;
    public static KeyCode ZoomOutKey => _zoomOut.Value;
    // How steeply the opened map looks at the level, below the horizontal, in [30, 90].
    public static float MapTilt => Math.Clamp(_mapTilt.Value, 30f, 90f);
    public static Corner Corner => _corner.Value;
    /// <summary>
    /// The setting is a percent and the result a factor: 100 gives 1, 40 gives 0.4, 250 gives 2.5.
    /// </summary>
    public static float Size => Math.Clamp(_size.Value, 40, 250) / 100f;
    public static int Detail => Math.Clamp(_detail.Value, 128, 1024);
    public static float Range => Math.Clamp(_range.Value, 8f, 200f);
    public static float Tilt => Math.Clamp(_tilt.Value, 20f, 90f);
    public static float Cut => Math.Clamp(_cut.Value, 0.5f, 20f);

    // Going up with every change (and with settings read again).
    public static int Version { get; private set; }

    public static void Init(ConfigFile config)
    {
        _file = config;
        _minimap = config.Bind("Minimap", "Show", true,
            "A small 3D map in each player's HUD: the level around you, turned with your view, cut just above your head so the floors above don't hide yours; every player an arrow in its colour; under it the zone and area you are in. In the game's settings: MELRAVEL'S MODS > 3D map > Minimap.");
        _reveal = config.Bind("Minimap", "Reveal", Reveal.Explored,
            "How much of the level the map shows: Explored (the areas a player of the team has stood in), Next (those, and the areas behind their doors and openings, darker), Whole (all of it, the way ahead too). In the game's settings: the two rows Show next areas and Show whole level.");
        _terminals = config.Bind("Minimap", "Terminals", false,
            "The terminals marked on your minimap (green), those of the area you are in named under it. In the game's settings: Show terminals.");
        _doors = config.Bind("Minimap", "Doors", true,
            "Doors on your minimap, as the game's own map knows them: a closed door a bar across its opening, an open one two stubs, a security door amber, a locked one red; bulkhead door controllers orange. In the game's settings: Show Doors.");
        _containers = config.Bind("Minimap", "Lockers and boxes", true,
            "Lockers and boxes on your minimap (lockers tall, boxes low, gold, grey once emptied), generators (violet) and disinfection stations (teal). In the game's settings: Show Lockers and Boxes.");
        // This must come after the Doors and Lockers and boxes binds, since it sets both.
        Migrate(config);
        _names = config.Bind("Minimap", "Player names", true,
            "Each player's name above its arrow on your minimap; a player outside the picture has an arrow at its rim with the name and how far.");
        _inaccessible = config.Bind("Minimap", "Inaccessible places", false,
            "The floors of places no player can reach (vents, pieces of the level apart from the rest) drawn too.");
        _turn = config.Bind("Minimap", "Turn with view", true,
            "The minimap turns with your view, ahead always up. Off: north always up.");
        _corner = config.Bind("Minimap", "Corner", Corner.MidRight,
            "Where the minimap sits on each player's screen: MidRight (the middle of the right side), TopRight (under the inventory), BottomRight, BottomLeft (over the game's event log), MidLeft.");
        _size = config.Bind("Minimap", "Size", 100,
            new ConfigDescription("The minimap's size on the screen in percent (40 to 250).",
                new AcceptableValueRange<int>(40, 250)));
        _detail = config.Bind("Minimap", "Detail", 512,
            new ConfigDescription("The minimap picture's width and height in pixels (128 to 1024).",
                new AcceptableValueRange<int>(128, 1024)));
        _range = config.Bind("Minimap", "Range", 32f,
            new ConfigDescription("How many metres across the minimap shows around you.",
                new AcceptableValueRange<float>(8f, 200f)));
        _tilt = config.Bind("Minimap", "Tilt", 55f,
            new ConfigDescription("How steeply the minimap looks down, in degrees: 90 straight down (flat, like the game's map), less to see the heights.",
                new AcceptableValueRange<float>(20f, 90f)));
        _zoomIn = config.Bind("Minimap", "Zoom in key", KeyCode.Equals, "The key that zooms the minimap in (the number pad's + does too). It changes Range.");
        _zoomOut = config.Bind("Minimap", "Zoom out key", KeyCode.Minus, "The key that zooms the minimap out (the number pad's - does too). It changes Range.");
        _replace = config.Bind("Map", "Replace the game map", true,
            "The map you open shows the level in 3D in place of the game's flat map: the same picture as the minimap's, north up, moved and zoomed as the game's map is. Off: the game's own map.");
        _mapTilt = config.Bind("Map", "Tilt", 60f,
            new ConfigDescription("How steeply the opened map looks down, in degrees: 90 straight down (flat), less to see the heights.",
                new AcceptableValueRange<float>(30f, 90f)));
        _cut = config.Bind("Minimap", "Cut above", 2.3f,
            new ConfigDescription("Everything higher than this many metres above your feet is left out, so floors above don't cover yours.",
                new AcceptableValueRange<float>(0.5f, 20f)));
        // Every set of a value (menu row, zoom) saves the file, so the new write time is taken
        // here; otherwise Update would read the mod's own save back as an edit.
        config.SettingChanged += delegate { Version++; _written = Written(); };
        _written = Written();
    }

    // The retired key "Doors and containers" (one switch for both once): carried
    // over once onto Doors and Lockers and boxes, then removed from the file.
    private static void Migrate(ConfigFile config)
    {
        const string Section = "Minimap", Key = "Doors and containers";
        try
        {
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config)
                          as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            // OrphanedEntries holds keys found in the file but not bound. It is reached by
            // reflection; if the property is absent, nothing is carried over.
            if (orphans == null || !orphans.TryGetValue(new ConfigDefinition(Section, Key), out var was)) return;
            // Removed before the save, so the key leaves the file and this runs only once.
            orphans.Remove(new ConfigDefinition(Section, Key));
            // Only an explicit false is carried over. True or an unreadable value leaves both at
            // their default, on.
            if (bool.TryParse(was.Trim(), out var on) && !on) { _doors.Value = false; _containers.Value = false; }
            config.Save();
            Plugin.L.LogInfo($"settings: \"{Key}\" ({was.Trim()}) carried over to Doors and Lockers and boxes");
        }
        catch (Exception e) { Plugin.L.LogWarning($"settings: \"{Key}\" not carried over: {e.Message}"); }
    }

    // Changes the Range by a step (zoom on the minimap); nothing when it is at
    // one end already.
    public static void Zoom(bool closer)
    {
        // One step is 0.8 in or 1.25 out, rounded to whole metres: 32 becomes 26 in, or 40 out. At
        // 12, zooming in stays 12; at 120, zooming out stays 120; a Range set past either end stays
        // there rather than jumping back the other way.
        var range = MathF.Round(Math.Clamp(Range * (closer ? 0.8f : 1.25f), MathF.Min(12f, Range), MathF.Max(120f, Range)));
        // An unchanged step writes nothing, so the file is not saved and Version does not go up at
        // either end.
        if (range == _range.Value) return;
        _range.Value = range;
        Plugin.L.LogInfo($"minimap: zoomed {(closer ? "in" : "out")}: {range:0} m across");
    }

    /// <summary>
    /// On failure the default time is returned, and any later readable time differs from it, so the
    /// file is read again then.
    /// </summary>
    private static DateTime Written() { try { return File.GetLastWriteTimeUtc(_file!.ConfigFilePath); } catch { return default; } }

    // Once a second: the file is read again when it was written since the
    // last look.
    public static void Update()
    {
        // Unscaled, so the file is still checked while the game is paused.
        var now = Time.unscaledTime;
        if (_file == null || now < _lookAt) return;
        _lookAt = now + 1f;
        var written = Written();
        if (written == _written) return;
        // Reload sets every entry. With save-on-set on, each would write the file again and change
        // its write time, so it is turned off for the reload and restored after it.
        var save = _file.SaveOnConfigSet;
        _file.SaveOnConfigSet = false;
        try
        {
            _file.Reload();
            // The time is taken only after a good read. If the file is still being written
            // (IOException), it is tried again a second later.
            _written = written;
            Version++;
            Plugin.L.LogInfo($"settings read again: {Describe()}");
        }
        catch (IOException) { }
        finally { _file.SaveOnConfigSet = save; }
    }

    public static string Describe() =>
        $"minimap {(Minimap ? "on" : "off")}, reveal {Reveal}, terminals {(Terminals ? "marked" : "not marked")}, doors {(Doors ? "on" : "off")}, containers {(Containers ? "on" : "off")}, " +
        $"names {(Names ? "on" : "off")}, zoom keys {ZoomInKey}/{ZoomOutKey}, the game's map {(ReplaceMap ? "replaced" : "kept")} (tilt {MapTilt:0}), {(Turn ? "turned with the view" : "north up")}, " +
        $"{Corner}, size {Size:0.##}, {Detail} px, {Range:0.#} m across, tilt {Tilt:0} degrees, cut {Cut:0.#} m above the feet";
}

// How much of the level the map shows: None only the floor explored, Explored the areas a player
// of the team has stood in, Next those and the areas behind their doors, Whole all of it.
internal enum Reveal { Explored, Next, Whole, None }

// Where the minimap sits on each player's screen.
internal enum Corner { MidRight, TopRight, BottomRight, BottomLeft, MidLeft }
