/*
 * Plays a level with two local players, a bot and a remote player, and checks that each local
 * player gets a minimap on its own layer. Each minimap shows the other players as arrows and
 * labels, and the minimaps stay until the Show key is set to false in the file. The draws of both
 * minimaps appear in one printout slice, so they are split by buffer header to tell them apart.
 */
using System.IO;
using System.Linq;
using Xunit;
using static StartTests;

// Minimaps.cs, Minimap.cs, Scene.cs and Labels.cs through the host, with PadAssist's players.
public class MinimapTests
{
    [Fact]
    public void EachLocalPlayerHasAMinimapWithTheOthersOnItUntilShowIsOff()
    {
        var lines = Play(Directory.CreateTempSubdirectory().FullName, Level("""
            zone 1
            zone 2
            area 1 A 0 0 0 20 12
            area 2 A 0 20 0 36 12
            player Ann local 1 0.3 0.3 4 0 6
            player Bea local 0.3 1 0.3 8 0 6
            player Bot bot 1 1 0.3 10 0 9
            player Cid remote 0.3 0.3 1 30 0 6
            frames 200
            at 60 down Bea
            at 100 print draws two minimaps
            at 110 edit Show = false
            at 190 print none
            """));

        Assert.Contains("players from PadAssist", lines);
        // The slice stops at the first settings reload, which the edit at frame 110 causes, so it
        // holds only draws made while Show was still on.
        var two = lines[lines.IndexOf("two minimaps")..lines.IndexOf("settings read again")];
        Assert.Contains("minimap on 'PlayerLayer': corner (1.00, 0.50), at (-2.00, -150.00), (400.00, 434.00) scaled 1", two);
        Assert.Contains("minimap on 'PadAssist HUD 2': corner (1.00, 0.50)", two);
        // Both minimaps put their zone label at the same local offset, each one under its own
        // layer.
        Assert.Contains("text 'ZONE 1   AREA A' at (-200.00, -172.00, 0.00) under 'PlayerLayer'", two);
        Assert.Contains("text 'ZONE 1   AREA A' at (-200.00, -172.00, 0.00) under 'PadAssist HUD 2'", two);
        Assert.Contains("text 'Bea DOWN'", two);       // on Ann's, downed
        Assert.Contains("text 'Ann' ", two);           // on Bea's
        Assert.Contains("text 'Cid 26m'", two);        // outside the picture: at its rim
        Assert.DoesNotContain("'Bot", two);            // a bot no player of this machine has
        // Splitting on the buffer header and skipping the text before the first one leaves one
        // chunk per minimap buffer. The first chunk belongs to the first local player and the
        // second to the other, as the arrows asserted below show.
        var buffers = two.Split("  buffer '3DMap minimap'").Skip(1).ToArray();
        Assert.Equal(2, buffers.Length);
        Assert.Contains("arrow at (8, 0.4, 6) RGBA(0.420, 0.700, 0.420, 1.000)", buffers[0]);   // Bea greyed on Ann's
        Assert.Contains("arrow at (4, 0.4, 6) RGBA(1.000, 0.300, 0.300, 1.000)", buffers[1]);   // Ann on Bea's
        Assert.Contains("arrow at (10, 0.4, 9) RGBA(1.000, 1.000, 0.300, 1.000)", buffers[0]);  // the bot's arrow

        // Once the off edit has been read, neither player has a minimap or a buffer for the rest
        // of the run.
        var none = lines[lines.IndexOf("none\n")..];
        Assert.DoesNotContain("minimap on", none);
        Assert.DoesNotContain("buffer", none);
    }
}
