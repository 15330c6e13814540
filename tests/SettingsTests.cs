/*
 * Runs the host against config files that are written by hand or by the host itself, and checks
 * what it makes of each key. It covers a retired key being split into two new keys, values outside
 * their range being clamped, edits to the file being read again while running while the host's own
 * saves are not, and zoom keys stepping the range.
 */
using System.IO;
using System.Linq;
using Xunit;
using static StartTests;

// Settings.cs through the host: the file as a player edits it, and the keys the game hands on.
public class SettingsTests
{
    /// <summary>
    /// Each test gets a fresh directory holding only the given file, so no two tests share a
    /// config.
    /// </summary>
    static string Config(string file)
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(config, "3DMap.cfg"), file);
        return config;
    }

    [Fact]
    public void RetiredKeyIsCarriedOverOnceAndOnlyWhenFalse()
    {
        // A retired key set to false becomes two new keys, both false, and disappears from the
        // file. The second run therefore finds nothing left to carry over.
        var config = Config("[Minimap]\nDoors and containers = false\n");
        Assert.Contains("\"Doors and containers\" (false) carried over", Play(config));
        var file = File.ReadAllText(Path.Combine(config, "3DMap.cfg"));
        Assert.Contains("Doors = false", file);
        Assert.Contains("Lockers and boxes = false", file);
        Assert.DoesNotContain("Doors and containers", file);
        Assert.DoesNotContain("carried over", Play(config));

        // Any other value, including one that is not a boolean, leaves both doors and containers
        // on.
        foreach (var kept in new[] { "true", "maybe" })
        {
            config = Config($"[Minimap]\nDoors and containers = {kept}\n");
            Assert.Contains("doors on, containers on", Play(config));
        }
    }

    [Fact]
    public void ValuesOutsideTheirRangeAreClamped()
    {
        // Every value here is outside its range. Minimap size 1000 is clamped to the 250 maximum
        // and printed as 2.5, range 1 comes out as 8 m, tilt 100 as 90, cut above 99 as 20 m,
        // detail 5 as 128 px, and map tilt 0 as 30.
        var lines = Play(Config("[Map]\nTilt = 0\n[Minimap]\nSize = 1000\nDetail = 5\nRange = 1\nTilt = 100\nCut above = 99\n"));
        Assert.Contains("(tilt 30), turned with the view, MidRight, size 2.5, 128 px, 8 m across, tilt 90 degrees, cut 20 m above the feet", lines);
    }

    [Fact]
    public void EditsAreReadAgainWhileRunningAndOwnSavesAreNot()
    {
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level(Room + """
            frames 230
            at 60 print before
            at 70 edit Corner = BottomLeft
            at 140 print moved
            at 150 edit Show = false
            at 220 print hidden
            at 221 row 98402
            """));

        Assert.Contains("text 'ZONE 1   AREA A' at (-200.00, -172.00, 0.00)", lines[lines.IndexOf("before")..]);
        // This slice runs from the reload caused by the edit up to the marker, so it holds the
        // corner that was read back.
        var moved = lines[lines.IndexOf("settings read again")..lines.IndexOf("moved")];
        Assert.Contains("BottomLeft, size 1", moved);
        // Moving the corner to bottom left moves the zone label from (-200, -172) to (200, 45).
        Assert.Contains("text 'ZONE 1   AREA A' at (200.00, 45.00, 0.00)", lines[lines.IndexOf("moved")..]);
        var hidden = lines[lines.IndexOf("moved")..lines.IndexOf("hidden")];
        Assert.Contains("settings read again: minimap off", hidden);
        // From the hidden marker until the row press turns the minimap back on, nothing of the
        // minimap is drawn.
        Assert.DoesNotContain("buffer '3DMap minimap'", lines[lines.IndexOf("hidden")..lines.IndexOf("settings: Minimap on")]);
        Assert.DoesNotContain("ZONE 1", lines[lines.IndexOf("hidden")..lines.IndexOf("settings: Minimap on")]);
        // There are exactly two reloads, one for each file edit. The save made by the row press at
        // frame 221 is not read back as a third.
        Assert.Equal(2, lines.Split("settings read again").Length - 1);
        Assert.Contains("Show = true", lines[lines.IndexOf("settings: Minimap on")..]);
    }

    [Fact]
    public void ZoomKeysStepTheRangeOnceAFrameWithinItsEnds()
    {
        // Worked example: the range starts at 32 and zooms in to 26, out to 32 and out to 40.
        // Equals while chat is open and Equals while the map is open give no step. When two keys
        // come in the same frame only one step is taken, here inward to 32, and KeypadPlus then
        // gives 26.
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level(Room + """
            frames 200
            at 60 key Equals
            at 61 key KeypadMinus
            at 62 key KeypadMinus
            at 63 chat on
            at 64 key Equals
            at 65 chat off
            at 66 key Equals
            at 66 key Minus
            at 67 key KeypadPlus
            at 68 map open
            at 69 key Equals
            at 70 map close
            at 70 edit Range = 12
            at 150 key Equals
            """));

        var zooms = lines.Split('\n').Where(l => l.Contains("minimap: zoomed")).Select(l => l[(l.IndexOf("zoomed") + 7)..]);
        Assert.Equal(new[] { "in: 26 m across", "out: 32 m across", "out: 40 m across", "in: 32 m across", "in: 26 m across" }, zooms);
        // The only reload is the one caused by the Range edit, and the file keeps Range = 12.
        Assert.Equal(1, lines.Split("settings read again").Length - 1);
        Assert.Contains("Range = 12", lines);
    }
}
