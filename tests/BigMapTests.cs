/*
 * Plays short scripted levels through the host and searches the log text for the map page's
 * reports. The first test checks the 3D map standing in for the game's own map, giving way to it
 * when the setting is turned off, and coming back with the N key. It also checks that each opening
 * centres the map on the opener. The second test checks that the game's map shows in the next
 * level once the setting is off. The third checks that CouchCoop gets one drawing per local
 * player.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static StartTests;

// BigMap.cs through the host's map page, with and without CouchCoop.
public class BigMapTests
{
    /// <summary>
    /// Takes the first "pixels drawn" count in the text; with no match the captured value is empty
    /// and int.Parse throws, failing the test.
    /// </summary>
    static int Pixels(string print) => int.Parse(Regex.Match(print, @"the game's pixels drawn (\d+) times").Groups[1].Value);

    [Fact]
    public void TheOpenedMapIsTheLevelIn3DUntilTurnedOffAndCentredOnEachOpening()
    {
        // Each print marker appears in the log as "frame N label", one frame below its at-number
        // (print at 100 gives "frame 99 open"), and the Between slices below are cut on these
        // markers.
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level("""
            zone 1
            zone 2
            area 1 A 0 0 0 20 12
            area 2 A 0 20 0 36 12
            generator GENERATOR_1 16 0 2
            player Ann local 1 0.3 0.3 4 0 6
            player Cid remote 0.3 0.3 1 30 0 6
            frames 300
            at 60 map open
            at 100 print open
            at 110 edit Replace the game map = false
            at 180 print flat
            at 190 key N
            at 200 print 3D again
            at 210 map close
            at 220 print closed
            at 230 walk Ann 10 0 6
            at 260 map open
            at 290 print opened again
            """));

        var open = Between(lines, "frame 99 open", "settings read again");
        // Ann stands at (4, 6), which is (20, 30) on the map at 5 units a metre, so the map moves
        // by the opposite amount to put her under the middle.
        Assert.Contains("map page: opened by Ann: its place put under the page's middle (the map moved from 0,0 to -20,-30)", lines);
        Assert.Contains("map page open: holder off, legend off, mover at (-20.00, -30.00, 0.00), the game's pixels drawn 0 times", open);
        Assert.Contains("buffer '3DMap map'", open);
        foreach (var label in new[] { "'GENERATOR_1'", "'ZONE 1A'", "'ZONE 2A'", "'Cid'", "'Ann' at (0.00, 25.06, 0.00)" })
            Assert.Contains($"text {label}", open);

        var flat = Between(lines, "settings read again", "frame 179 flat");
        Assert.Contains("map page: the game's own map again", flat);
        var flatPrint = Between(lines, "frame 179 flat", "switched to the 3D map by the N key");
        Assert.Contains("holder on, legend on", flatPrint);
        Assert.DoesNotContain("'3DMap map'", flatPrint);
        // While the game's own map is shown, the page still offers the 3D map on the N key.
        Assert.Contains("text '3D map<b>[N]</b>'", flatPrint);
        Assert.True(Pixels(flatPrint) > 0);

        var again = Between(lines, "3D again", "frame 219 closed");
        Assert.Contains("holder off, legend off", again);
        Assert.Contains("buffer '3DMap map'", again);
        var closed = Between(lines, "frame 219 closed", "opened again");
        Assert.DoesNotContain("under '3DMap map'", closed);
        Assert.Contains("map page: opened by Ann: its place put under the page's middle (the map moved from -20,-30 to -35,-30)", closed);
        // An equal count at both prints means the game's map drew nothing while the 3D map was
        // back.
        var reopened = lines[lines.IndexOf("opened again")..lines.IndexOf("frame 300")];
        Assert.Equal(Pixels(again), Pixels(reopened));
        Assert.Contains("text 'Ann' at (21.78, 25.06, 0.00) under '3DMap map'", reopened);
    }

    [Fact]
    public void TheGamesMapIsShownAgainInTheNextLevelAfterAReplacedOne()
    {
        // The setting goes off after the first level ends and before next.level loads, so the
        // print at 195 sees the page in the second level.
        var first = Level("zone 1\narea 1 A 0 0 0 20 12\nplayer Ann local 1 0.3 0.3 4 0 6\nframes 200\nat 60 map open\nat 90 map close\nat 100 end\n" +
                          "at 101 edit Replace the game map = false\nat 110 load next.level\nat 180 map open\nat 195 print flat\n");
        // Written beside the first level's file, where the load line finds it by file name alone.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(first)!, "next.level"), "zone 60\narea 60 A 0 0 0 12 12\nplayer Ann local 1 0.3 0.3 2 0 2\n");
        var lines = Play(Directory.CreateTempSubdirectory().FullName, first);

        Assert.Contains("map page open: holder on, legend on", lines[lines.IndexOf("frame 194 flat")..]);
    }

    [Fact]
    public void WithCouchCoopEachMapPartIsDrawnForItsOwnPlayer()
    {
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level("""
            plugin CouchCoop
            zone 1
            area 1 A 0 0 0 20 12
            player Ann local 1 0.3 0.3 4 0 6
            player Bea local 0.3 1 0.3 14 0 6
            frames 120
            at 60 map open
            at 100 print open
            """));

        Assert.Contains("map page: drawn for each of CouchCoop's map parts", lines);
        Assert.Contains("map page: drawn for Ann: 157 m across its height around 4,6", lines);
        Assert.Contains("map page: drawn for Bea: 157 m across its height around 14,6", lines);
        // Each part centres on its own player, so that player's label sits at 0 across.
        Assert.Matches(@"map part 1 \(Ann\): [^\n]*'Ann' at \(0\.00, 25\.06", lines);
        Assert.Matches(@"map part 2 \(Bea\): [^\n]*'Bea' at \(0\.00, 25\.06", lines);
    }
}
