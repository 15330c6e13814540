/*
 * Drives the host's settings page in two ways. The first test checks that the mod's tab comes
 * third, after key mapping and gamepad mapping, and that it keeps its own red tint after the
 * game's texts are applied. The second test presses rows by id, then checks that each setting
 * flips, that the two reveal rows agree with each other, and that the results are saved to the
 * config file.
 */
using System.IO;
using System.Linq;
using Xunit;
using static StartTests;

// SettingsMenu.cs and VelbeTec/ModsTab.cs through the host's settings page.
public class SettingsMenuTests
{

    [Fact]
    public void TheModsTabFollowsGamepadMappingTintedAndNamedAgainAfterTexts()
    {
        // The texts command at frame 2 applies the game's texts again before the rows are printed
        // at frame 3, so the tab's name and tint are checked after that step.
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level(Room + "frames 4\nat 2 texts\nat 3 print rows\n"));
        // Only the first three tab lines are kept, in the order they were printed.
        var tabs = lines.Split('\n').Where(l => l.StartsWith("  tab ")).Take(3).ToArray();

        Assert.StartsWith("  tab 'KEY_MAPPING', its text coloured RGBA(1.000, 1.000, 1.000, 1.000)", tabs[0]);
        Assert.StartsWith("  tab 'GAMEPAD_MAPPING'", tabs[1]);
        Assert.Equal("  tab 'MELRAVEL'S MODS', its text coloured RGBA(0.824, 0.102, 0.212, 1.000), sprites RGBA(0.659, 0.082, 0.169, 1.000)", tabs[2]);
        Assert.DoesNotContain("game text", lines);
    }

    [Fact]
    public void EachRowFlipsItsSettingSavesTheFileAndTheRevealRowsAgree()
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        // Worked example: the rows pressed at frame 3 turn Minimap off, turn next areas on, and
        // flip the terminals, doors, and lockers and boxes rows. Pressing the whole-level row then
        // gives Whole. Pressing next areas while Whole is on drops back to Explored. Pressing
        // whole-level twice gives Whole and then Next.
        var lines = Play(config, Level(Room + """
            frames 14
            at 2 print rows before
            at 3 row 98402
            at 3 row 98403
            at 3 row 98405
            at 3 row 98406
            at 3 row 98407
            at 4 print rows pressed
            at 5 row 98404
            at 6 print rows whole
            at 7 row 98403
            at 8 print rows explored
            at 9 row 98404
            at 10 row 98404
            at 11 print rows next
            """));

        var before = Between(lines, "rows before", "pressed");
        // No row 98400 is printed, and row 98401 is a heading whose line ends right after its
        // label.
        Assert.DoesNotContain("row 98400", before);
        Assert.Contains("row 98401 in 'MELRAVEL'S MODS': '3D map'\n", before);
        Assert.Contains("row 98402 in 'MELRAVEL'S MODS': 'Minimap' = True (drawn 0 times) (On: a small 3D map in your HUD", before);
        Assert.Contains("'Show next areas' = False", before);
        Assert.Contains("'Show terminals' = False", before);

        var pressed = Between(lines, "rows pressed", "rows whole");
        foreach (var row in new[] { "'Minimap' = False", "'Show next areas' = True (drawn 1 times)", "'Show whole level' = False (drawn 1 times)", "'Show terminals' = True", "'Show Doors' = False", "'Show Lockers and Boxes' = False" })
            Assert.Contains(row, pressed);
        // Each press of a reveal row redraws that row again, so the drawn counts go up as the
        // presses repeat.
        Assert.Contains("'Show next areas' = True (drawn 2 times)", Between(lines, "rows whole", "rows explored"));
        Assert.Contains("'Show whole level' = True", Between(lines, "rows whole", "rows explored"));
        Assert.Contains("'Show whole level' = False (drawn 3 times)", Between(lines, "rows explored", "rows next"));
        Assert.Contains("'Show next areas' = False", Between(lines, "rows explored", "rows next"));
        Assert.Contains("'Show next areas' = True", Between(lines, "rows next", "the end"));
        Assert.Contains("'Show whole level' = False", Between(lines, "rows next", "the end"));

        // Every row that was pressed must also reach the config file, and Reveal is saved as Next,
        // which is the state the last presses left it in.
        var file = File.ReadAllText(Path.Combine(config, "3DMap.cfg"));
        foreach (var key in new[] { "Show = false", "Reveal = Next", "Terminals = true", "Doors = false", "Lockers and boxes = false" })
            Assert.Contains(key, file);
    }
}
