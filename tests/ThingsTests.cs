/*
 * Plays a three-zone level full of doors in every state, along with terminals, lockers, boxes and
 * other objects, both with and without a plugin line. Each object must be drawn as a box at its
 * position and in its colour on the minimap, then on the opened map page, and finally after the
 * settings hide doors, containers and terminals. A third test pings a locker, an item and a bare
 * spot, and checks how long each mark lasts.
 */
using System.IO;
using Xunit;
using static StartTests;

// Things.cs, Scene.cs and LogTerminals.cs through the host's level: the game's map data drawn by the rules
// at the top of Things.cs, in the colours Scene gives, with LogTracker's log terminals.
public class ThingsTests
{
    /// <summary>
    /// Worked count: 8 doors, 1 locker, 2 boxes, 3 terminals, 1 generator, 1 disinfection station
    /// and 1 bulkhead controller add up to the 17 things the load line reports. Terminals are
    /// switched on at frame 60, and the map is open between frames 150 and 200.
    /// </summary>
    const string Level3 = """
        zone 1
        zone 2
        zone 3
        area 1 A 0 0 0 20 12
        area 2 A 0 20 0 36 12
        area 3 A 0 36 0 52 12
        door weak open 20 0 3 1 0
        door weak closed 20 0 9 1 0
        door weak locked 20 0 6 1 0 nokey
        door security locked 36 0 2 1 0 key KEY_BLUE_245
        door security locked 36 0 4 1 0 generator GENERATOR_1
        door security locked 36 0 6 1 0 alarm ALARM_3 loud
        door security locked 36 0 8 1 0 nokey
        door security closed 36 0 10 1 0
        terminal TERMINAL_241 4 0 2 log Ann
        terminal TERMINAL_243 8 0 2
        terminal TERMINAL_242 44 0 9 log Cid
        locker 10 0 1
        box 12 0 1
        box 14 0 1 Inactive
        generator GENERATOR_1 16 0 2
        disinfection DISINFECT_STATION_1 16 0 10
        bulkhead BULKHEAD_DC_1 12 0 10
        player Ann local 1 0.3 0.3 6 0 6
        player Cid remote 0.3 0.3 1 30 0 6
        frames 300
        at 60 edit Terminals = true
        at 140 print draws on the minimap
        at 150 map open
        at 190 print draws on the map
        at 200 map close
        at 200 edit Doors = false
        at 201 edit Lockers and boxes = false
        at 202 edit Terminals = false
        at 290 print draws hidden

        """;


    [Fact]
    public void EachThingShowsInItsColourAndStateAndItsSettingHidesIt()
    {
        // The plugin line comes before the level text shared with the next test, and it alone
        // separates the two runs.
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level("plugin LogTracker\n" + Level3));

        Assert.Contains("things: 17 things (8 Door, 1 Locker, 2 Box, 3 Terminal, 1 Disinfection, 1 Generator, 1 BulkheadDc), 0 shown", lines);
        // The minimap slice runs from its marker up to the map page opening at frame 150.
        var mini = Between(lines, "draws on the minimap", "map page: opened");
        // With terminals on, the zone label also lists the two terminals that stand in the
        // player's area, at x 4 and x 8.
        Assert.Contains("text 'ZONE 1   AREA A / TERMINAL_241 / TERMINAL_243'", mini);
        foreach (var (at, colour) in new[]
                 {
                     ("20, -0.1, 4.7", "1.000, 0.720, 0.250"),   // an open door: two stubs
                     ("20, -0.1, 9", "0.900, 0.950, 1.000"),     // a closed weak door
                     ("20, -0.1, 6", "1.000, 0.380, 0.300"),     // a locked one, red
                     ("10, -0.1, 1", "1.000, 0.860, 0.450"),     // a locker, gold
                     ("14, -0.1, 1", "0.420, 0.440, 0.470"),     // a box emptied, grey
                     ("8, -0.1, 2", "0.400, 0.950, 0.550"),      // a terminal, green
                     ("4, -0.1, 2", "1.000, 0.100, 0.730"),      // Ann's own log's terminal, pink
                     ("16, -0.1, 2", "0.780, 0.560, 1.000"),     // a generator, violet
                     ("16, -0.1, 10", "0.300, 0.850, 0.750"),    // a disinfection station, teal
                     ("12, -0.1, 10", "1.000, 0.500, 0.050"),    // a bulkhead door controller, orange
                 })
            Assert.Contains($"box at ({at}) RGBA({colour}, ", mini);
        // With the default 32 m range around a player at x 6, the security doors at x 36 lie
        // beyond the minimap.
        Assert.DoesNotContain("(36, -0.1", mini);

        // On the map page the far doors at x 36 and the terminal at x 44 are drawn.
        var map = Between(lines, "draws on the map", "draws hidden");
        Assert.Contains("box at (36, -0.1, 2) RGBA(0.300, 0.550, 1.000, 1.000)", map);  // a door with a blue key
        Assert.Contains("box at (36, -0.1, 10) RGBA(1.000, 0.720, 0.250, 1.000)", map); // a closed security door, amber
        Assert.Contains("box at (44, -0.1, 9) RGBA(0.300, 0.300, 1.000, 1.000)", map);  // Cid's log, in Cid's colour
        // Each label tag matches a box colour. For example, #C78FFF is 199, 143 and 255 out of
        // 255, which is the generator's 0.780, 0.560, 1.000. Likewise #4C8CFF matches the blue
        // key's box and #FF614C the red of a locked door.
        foreach (var needs in new[] { "<color=#4C8CFF>KEY_BLUE_245</color>", "<color=#C78FFF>GENERATOR_1</color>", "<color=#FF614C>ALARM_3</color>", "<color=#B8BDC7>LOCKED</color>", "TERMINAL_242" })
            Assert.Contains($"text '{needs}'", map);

        // After the three hide edits, the weak doors, the locker and the plain terminal are gone,
        // but the player's own log terminal is still drawn in pink.
        var hidden = lines[lines.IndexOf("draws hidden")..];
        Assert.DoesNotContain("(20, -0.1", hidden);
        Assert.DoesNotContain("(10, -0.1, 1)", hidden);
        Assert.DoesNotContain("(8, -0.1, 2)", hidden);
        Assert.Contains("box at (4, -0.1, 2) RGBA(1.000, 0.100, 0.730, 1.000)", hidden);
    }

    [Fact]
    public void WithoutLogTrackerNoTerminalIsMarked()
    {
        // Without the plugin line, the terminal at (4, 0, 2) turns into a plain green terminal,
        // and the remote player's log terminal at x 44 never appears anywhere in the printout.
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level(Level3));

        Assert.DoesNotContain("log terminals:", lines);
        Assert.DoesNotContain("holds a log", lines);
        Assert.Contains("box at (4, -0.1, 2) RGBA(0.400, 0.950, 0.550, 1.000)", lines);
        Assert.DoesNotContain("(44, -0.1, 9)", lines);
    }

    [Fact]
    public void PingsMarkWhatTheyPointAtUntilItIsPickedUpOrTheirTimeIsOver()
    {
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level("""
            zone 1
            zone 2
            area 1 A 0 0 0 20 12
            area 2 A 0 20 0 36 12
            locker 30 0 1
            item MEDIPACK 8 0 8
            player Ann local 1 0.3 0.3 2 0 2
            pings 2
            frames 300
            at 60 print before pinging
            at 70 ping 0 Resource_locker 30 0 1.5
            at 80 ping 1 Resource_health 8 0 8.2
            at 90 ping 2 Scan 5 0 5
            at 130 print while pinged
            at 140 pickup MEDIPACK
            at 290 print after the pickup
            """));

        // Until it is pinged, the locker at x 30 is not drawn.
        Assert.DoesNotContain("(30, -0.1, 1)", Between(lines, "before pinging", "while pinged"));
        // The three pings show three lifetimes: the locker stays shown from then on, the item is
        // marked until it is picked up, and the bare scan gives a mark only while the ping shows.
        Assert.Contains("slot 0's ping (Resource_locker) at 30,0.0,2: Locker '' shown from now on", lines);
        Assert.Contains("slot 1's ping (Resource_health) at 8,0.0,8: 'MEDIPACK' marked until it is picked up", lines);
        Assert.Contains("slot 2's ping (Scan) at 5,0.0,5: a mark while it shows", lines);
        var pinged = Between(lines, "while pinged", "after the pickup");
        Assert.Contains("text 'MEDIPACK'", pinged);
        // Two marks are taken off before the last marker, one for each mark that does not last.
        // The pinged locker stays.
        Assert.Equal(2, pinged.Split("pinged mark(s) taken off").Length - 1);
        var after = lines[lines.IndexOf("after the pickup")..];
        Assert.DoesNotContain("MEDIPACK", after);
        Assert.Contains("square#0 x3", after);
        Assert.DoesNotContain("square#0 x3", Between(lines, "while pinged", "pinged mark(s)"));
    }
}
