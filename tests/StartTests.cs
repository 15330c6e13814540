using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Xunit;

public class StartTests
{
    [Fact]
    public void FirstStartWritesEveryKeyAndSaysSo()
    {
        var lines = new List<string>();
        BepInEx.Logging.Logger.Sink = lines.Add;
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        Host.Program.Load();
        Host.Program.Frame();

        var file = File.ReadAllText(Path.Combine(Paths.ConfigPath, "3DMap.cfg"));
        foreach (var key in new[] { "[Minimap]", "[Map]", "Show = true", "Reveal = Explored", "Corner = MidRight", "Size = 100", "Range = 32", "Replace the game map = true", "# Acceptable value range: From 40 to 250" })
            Assert.Contains(key, file);
        Assert.Contains(lines, l => l.Contains("3DMap 0.5.4 loaded: minimap on, reveal Explored, "));
        Assert.DoesNotContain(lines, l => l.Contains("failed") || l.StartsWith("[Error"));
    }
}
