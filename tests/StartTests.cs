/*
 * Holds the helpers every test class imports statically. Play runs the built host as a child
 * process with a config directory and an optional level, and returns everything it printed. Level
 * writes a one-off level file, Between cuts the printout between two markers, and Room is the
 * smallest level a minimap needs. Two tests of its own check the config file written on first
 * start and a full run of the bundled sample level.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test runs the example host in its own process, as the README's start command does.
public class StartTests
{
    /// <summary>
    /// The directory four levels above the test output is taken as the repository root, where the
    /// example levels live under examples/Host.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>
    /// Standard output and standard error are joined into one string, so assertions match text from
    /// either stream. A non-zero exit code fails the calling test and shows that whole printout.
    /// </summary>
    public static string Play(string config, string level = null)
    {
        var run = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        run.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        run.ArgumentList.Add(config);
        // A rooted path such as the one Level returns survives the Combine unchanged, because
        // Path.Combine drops earlier parts when a later one is rooted. A bare name such as
        // sample.level resolves under examples/Host.
        if (level != null) run.ArgumentList.Add(Path.Combine(Root, "examples/Host", level));
        using var host = Process.Start(run);
        var output = host.StandardOutput.ReadToEnd() + host.StandardError.ReadToEnd();
        host.WaitForExit();
        Assert.True(host.ExitCode == 0, output);
        return output;
    }

    /// <summary>The printout from the first line holding one text to the first holding the other.</summary>
    public static string Between(string lines, string from, string to) => lines[lines.IndexOf(from)..lines.IndexOf(to)];

    /// <summary>A level file of the host's format, written for one test.</summary>
    public static string Level(string text)
    {
        // Each call gets a new temp directory, so a test can write a second level file beside its
        // first one without touching any other test's files.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.level");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>One area of 12 m by 12 m and its local player: enough for a minimap.</summary>
    public const string Room = "zone 1\narea 1 A 0 0 0 12 12\nplayer Ann local 1 0.3 0.3 2 0 2\n";

    [Fact]
    public void FirstStartWritesEveryKeyAndSaysSo()
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        // No level is passed, so the host only starts with an empty config directory and exits.
        var lines = Play(config);

        var file = File.ReadAllText(Path.Combine(config, "3DMap.cfg"));
        // The freshly written file must hold every section and default, including the range note
        // that appears beside Size.
        foreach (var key in new[] { "[Minimap]", "[Map]", "Show = true", "Reveal = Explored", "Corner = MidRight", "Size = 100", "Range = 32", "Replace the game map = true", "# Acceptable value range: From 40 to 250" })
            Assert.Contains(key, file);
        Assert.Contains("3DMap 0.5.4 loaded: minimap on, reveal Explored, ", lines);
        Assert.DoesNotContain("failed", lines);
        Assert.DoesNotContain("[Error", lines);
    }

    [Fact]
    public void TheSampleLevelIsPlayedThroughTheGamesCalls()
    {
        // The bare file name makes the host read the bundled sample from examples/Host.
        var lines = Play(Directory.CreateTempSubdirectory().FullName, "sample.level");

        Assert.Contains("level mesh: the game's navmesh taken: 266 vertices, 408 triangles", lines);
        Assert.Contains("things: 10 things (2 Door, 1 Locker, 1 Box, 2 Terminal, 1 Ladder, 1 Disinfection, 1 Generator, 1 BulkheadDc)", lines);
        Assert.Contains("explored: ZONE 49   AREA B (Ann)", lines);
        Assert.Contains("text 'ZONE 49   AREA B'", lines);
        Assert.Contains("map page: opened by Ann", lines);
        Assert.Contains("buffer '3DMap map'", lines);
        Assert.Contains("map interactions sent", lines);
        // The cleanup and the zone 60 label both appear in one run, so the sample goes on into a
        // second level after the first.
        Assert.Contains("level mesh: dropped (the level was cleaned up)", lines);
        Assert.Contains("text 'ZONE 60   AREA A'", lines);
        Assert.DoesNotContain("[Error", lines);
    }
}
