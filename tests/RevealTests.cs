/*
 * Steps the Reveal key through Next, Whole and None, and turns on Inaccessible places partway
 * through. After each edit it checks which numbered parts of the level mesh are drawn. Each edit
 * is followed about 70 frames later by a print marker, and each assertion reads the draw list
 * between two consecutive markers.
 */
using System.IO;
using Xunit;
using static StartTests;

// Explored.cs and Settings.Reveal and Inaccessible through the host: the parts of the level mesh each draws.
public class RevealTests
{

    [Fact]
    public void EachRevealAndInaccessibleDrawTheirOwnParts()
    {
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level("""
            zone 49 ZONE
            zone 50 ZONE
            area 49 A 0   0  0  20 12
            area 49 B 0   20 0  36 12
            area 50 A 0   36 0  52 12
            area 50 B 0   70 0  72 2
            door weak open 20 0 6 1 0
            door security closed 36 0 6 1 0
            player Ann local 1 0.3 0.3 2 0 6
            frames 390
            at 60 print explored
            at 70 edit Reveal = Next
            at 140 print next
            at 150 edit Reveal = Whole
            at 220 print whole
            at 230 edit Inaccessible places = true
            at 300 print inaccessible
            at 310 edit Reveal = None
            at 380 print none
            """));

        // At the start only the player's own area counts as explored, and exactly one area lies
        // next to it.
        Assert.Contains("explored: ZONE 49   AREA A (Ann); 1 areas explored, 1 next to them", lines);
        // Parts 0 to 3 are the floors explored, next, the rest and in no area; 4 to 7 their walls.
        Assert.Contains("3DMap level#0 x3, 3DMap level#4 x2, 3DMap square", Between(lines, "explored\n", "next\n"));
        // Next adds part 1's floors and part 5's walls to the explored parts 0 and 4.
        Assert.Contains("3DMap level#0 x3, 3DMap level#1 x3, 3DMap level#4 x2, 3DMap level#5 x2, 3DMap square", Between(lines, "next\n", "whole\n"));
        Assert.Contains("3DMap level#0 x3, 3DMap level#1 x3, 3DMap level#2 x3, 3DMap level#4 x2, 3DMap level#5 x2, 3DMap level#6 x2, 3DMap square", Between(lines, "whole\n", "inaccessible\n"));
        // Inaccessible places adds parts 3 and 7, which hold floor and wall in no area, on top of
        // the whole level.
        Assert.Contains("3DMap level#0 x3, 3DMap level#1 x3, 3DMap level#2 x3, 3DMap level#3 x3, 3DMap level#4 x2, 3DMap level#5 x2, 3DMap level#6 x2, 3DMap level#7 x2, 3DMap square", Between(lines, "inaccessible\n", "none\n"));
        // Under None the explored parts 0 and 4 are still drawn. Parts 3 and 7 also stay, because
        // Inaccessible places is still true.
        Assert.Contains("3DMap level#0 x3, 3DMap level#3 x3, 3DMap level#4 x2, 3DMap level#7 x2, 3DMap square", lines[lines.IndexOf("none\n")..]);
    }
}
