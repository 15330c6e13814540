/*
 * Plays a two-room level in which the local player sketches with the cursor while a remote
 * teammate's strokes arrive. The test then reads the log for the points sent, the squares drawn on
 * the 3D map in each player's colour, and their fading. A second test caps a line at the game's
 * dot count and checks which dots it keeps.
 */
using System.IO;
using System.Linq;
using Xunit;
using static StartTests;

// Drawing.cs through the host's opened map: the local player's sketch sent and drawn, a teammate's lifted
// onto the floor under it, both fading.
public class DrawingTests
{
    /// <summary>
    /// Cid stands at height 4 inside area B, so his squares land on that upper floor while Ann's
    /// stay at 0.1.
    /// </summary>
    const string Rooms = """
        zone 1
        area 1 A 0 0 0 20 12
        area 1 B 4 20 0 36 12
        player Ann local 1 0.3 0.3 4 0 6
        player Cid remote 0.3 0.3 1 30 4 6

        """;


    [Fact]
    public void ASketchIsSentAsPointsOnTheFloorDrawnAndFades()
    {
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level(Rooms + """
            frames 340
            at 60 map open
            at 80 cursor 0 0 draw
            at 85 cursor 20 0 draw
            at 90 cursor 40 0 draw
            at 95 cursor 40 20 draw
            at 100 cursor 40 20
            at 103 cursor 900 900 draw
            at 100 teammate Cid 50 30 draw
            at 104 teammate Cid 60 30 draw
            at 106 teammate Cid 125 30 draw
            at 108 teammate Cid 60 30
            at 110 print draws sketched
            at 250 print draws fading
            at 330 print draws faded
            """));

        Assert.Contains("drawing: Ann draws on the map, from 4,0.0,6", lines);
        // Teammate points are in map units: (50, 30) divided by 5 a metre is the (10, 6) logged
        // here.
        Assert.Contains("drawing: Cid draws on the map, from 10,0.0,6", lines);
        var sketched = Between(lines, "sketched", "fading");
        // The points sent are the level's, on the game's flat map (5 a metre): (4, 6) is (20, 30).
        Assert.Contains("; drawing at (20.00, 30.00), (33.33, 30.00), (46.67, 30.00), (46.83, 45.49)\n", sketched);
        var sent = int.Parse(sketched.Split("map interactions sent: ")[1].Split(',')[0]);
        Assert.InRange(sent, 14, 18);   // no more than one each 0.05 s over the 50 frames the page was open
        var map = sketched[sketched.IndexOf("buffer '3DMap map'")..];
        // The colours are the ones given in the player lines: Ann's 1, 0.3, 0.3 and Cid's 0.3,
        // 0.3, 1.
        Assert.Contains("square at (4, 0.1, 6) RGBA(1.000, 0.300, 0.300, 0.89", map);
        Assert.Contains("square at (9.3, 0.1, 7.5) RGBA(1.000, 0.300, 0.300, 0.89", map);
        Assert.Contains("square at (10, 0.1, 6) RGBA(0.300, 0.300, 1.000, 0.89", map);
        Assert.Contains("square at (25, 4.1, 6) RGBA(0.300, 0.300, 1.000, 0.89", map);   // on the floor above, under the cursor

        var fading = Between(lines, "fading", "faded");
        // By frame 250 Ann's first square has dropped from 0.89 to 0.3 alpha, and no new points
        // are sent once the pen is up.
        Assert.Contains("square at (4, 0.1, 6) RGBA(1.000, 0.300, 0.300, 0.3", fading);
        Assert.DoesNotContain("drawing at", fading);
        // Only the text before the first arrow is searched, and by then Cid's blue squares are
        // gone.
        Assert.DoesNotContain("0.300, 0.300, 1.000, 0.", lines[lines.IndexOf("faded")..].Split("arrow").First());
        Assert.DoesNotContain("square at (4, 0.1, 6)", lines[lines.IndexOf("faded")..]);
    }

    [Fact]
    public void ALineKeepsNoMoreDotsThanTheGamesMapHolds()
    {
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level(Rooms + """
            dots 3
            frames 112
            at 60 map open
            at 80 cursor 0 0 draw
            at 85 cursor 20 0 draw
            at 90 cursor 40 0 draw
            at 95 cursor 40 20 draw
            at 110 print draws sketched
            """));

        Assert.Contains("drawing: a line is at most 3 of the game's dots (2 m)", lines);
        var map = lines[lines.IndexOf("buffer '3DMap map'")..];
        // With room for 3 dots, the line drops its oldest point, (4, 6), and keeps the later ones.
        Assert.DoesNotContain("square at (4, 0.1, 6)", map);
        Assert.Contains("square at (9.4, 0.1, 9.1) RGBA(1.000, 0.300, 0.300", map);
    }
}
