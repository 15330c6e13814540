/*
 * Runs the host on a two-zone level that has an upper floor reached by a ladder, a small
 * unreachable island and a bot standing on that island, then checks the printed summary of the
 * level mesh build. It also checks how triangles move between the mesh's numbered parts once the
 * player walks into a new area. A second test ends the level and loads another one, then checks
 * that the mesh is dropped at cleanup and built again for the new level. Both tests assert only on
 * exact text from the host's combined printout.
 */
using System.IO;
using Xunit;
using static StartTests;

// LevelMesh.cs, AreaGrid.cs and Floors.cs through the host's levels: the game's navmesh made into the map's mesh.
public class LevelMeshTests
{
    /// <summary>
    /// Area 50 B spans 70 to 72 by 0 to 2, which is the 2 m by 2 m island reported as 4 m², and the
    /// bot stands inside it at 71,0,1. Area 49 B's second rectangle sits at height 4, which gives
    /// the "heights 0 to 4".
    /// </summary>
    const string Level49 = """
        zone 49 ZONE
        zone 50 ZONE
        area 49 A 0   0  0  20 12
        area 49 B 0   20 0  36 12
        area 49 B 4   20 12 36 24
        area 50 A 0   36 0  52 12
        area 50 B 0   70 0  72 2
        door weak open 20 0 6 1 0
        door security open 36 0 6 1 0
        ladder 34 0 11 4
        player Ann local 1 0.3 0.3 2 0 6
        player Bot bot 0.3 1 0.3 71 0 1

        """;


    [Fact]
    public void TheNavmeshBecomesTheMapsPartsRegroupedAsAreasAreExplored()
    {
        // The print markers at frames 100 and 390 fall on either side of the walk at frame 110, so
        // Between and the slice from "walked" can compare the part counts before and after it.
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level(Level49 + """
            frames 400
            at 100 print first
            at 110 walk Ann 28 0 6
            at 390 print walked
            """));

        Assert.Contains("level mesh: the game's navmesh taken: 270 vertices, 410 triangles, heights 0 to 4", lines);
        // The island of 4 m² left out, the floor above joined by its ladder, the doors' sides found.
        Assert.Contains("1 islands left out (4 m², the largest 4 m²), 0 pieces nothing leads to left out (the largest  m²; 4 door sides, 1 ladders, 0 links: 1 joined, " +
                        "4 door sides found, 4 areas' main pieces), 1 pieces of floor kept (the smallest 816 m², the largest 816 m²), 4 areas, heights 0 to 4", lines);
        Assert.Contains("level mesh: Bot stands on floor the map leaves out as nobody's to reach, at 71.0,0.0,1.0: a piece of 4 m² (too small)", lines);
        // Floors explored, next, the rest, in no area; then the walls the same way.
        Assert.Contains("mesh '3DMap level': 5688 vertices in 6 colours; triangles by part: 0 720, 1 1152, 2 576, 3 12, 4 104, 5 176, 6 88, 7 16", Between(lines, "first", "walked"));
        Assert.Contains("explored: ZONE 49   AREA B (Ann)", lines);
        // Worked example: explored floor part 0 goes from 720 to 1872, which is 720 plus the 1152
        // that part 1 held. The old part 2's 576 becomes part 1. Walls follow the same pattern:
        // 104 plus 176 gives 280, and 88 moves from part 6 to part 5. Parts 3 and 7 are in no area
        // and keep 12 and 16.
        Assert.Contains("triangles by part: 0 1872, 1 576, 2 0, 3 12, 4 280, 5 88, 6 0, 7 16", lines[lines.IndexOf("walked")..]);
    }

    [Fact]
    public void TheCleanupDropsTheMeshAndASecondLevelGetsItsOwn()
    {
        // The level is ended at frame 110 and the next file is loaded at frame 130, with markers
        // printed around both steps.
        var first = Level(Level49 + "frames 300\nat 100 print first\nat 110 end\nat 120 print ended\nat 130 load next.level\nat 290 print second\n");
        // The second level goes into the same directory as the first, because the load command
        // names it by file name alone.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(first)!, "next.level"), "zone 60\narea 60 A 0 0 0 12 12\nplayer Ann local 1 0.3 0.3 2 0 2\n");
        var lines = Play(Directory.CreateTempSubdirectory().FullName, first);

        Assert.Contains("level mesh: dropped (the level was cleaned up)", Between(lines, "first", "ended"));
        // From the cleanup until the second navmesh is taken, no mesh at all may be printed.
        Assert.DoesNotContain("mesh '", Between(lines, "ended", "navmesh taken: 49"));
        // Everything from the level-end marker onward belongs to the second level.
        var second = lines[lines.IndexOf("--- level ended")..];
        Assert.Contains("level mesh: the game's navmesh taken: 49 vertices, 72 triangles, heights 0 to 0", second);
        Assert.Contains("1 areas, heights 0 to 0", second);
        Assert.Contains("mesh '3DMap level': 1056 vertices in 2 colours; triangles by part: 0 432, 1 0, 2 0, 3 0, 4 96, 5 0, 6 0, 7 0", second);
        Assert.Contains("text 'ZONE 60   AREA A'", second);
        // None of the first level's zone labels carry over into the second level.
        Assert.DoesNotContain("ZONE 49", second);
    }
}
