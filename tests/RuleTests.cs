/*
 * Checks the rules that the jobs depend on: how titles are cleaned, how the stored list is read,
 * how the host stores titles and drops them, and how a client takes in the host's list. Malformed
 * network input leads to an empty title or a skipped line, never to an exception the test would
 * see.
 */
using CustomTitles;
using MelonLoader;
using Unity.Netcode;

/// The rules and error paths the jobs rest on.
public class RuleTests
{
    [Theory]
    [InlineData("  A|B\n<b>C</b>  ", "AB bC/b")]
    [InlineData("a\tb\r\nc", "a b c")]
    [InlineData("   |  ", "")]
    [InlineData(" 12345678901234567890123456789012345678901234 ", "1234567890123456789012345678901234567890")]
    public void Clean_StripsSeparatorTagsAndLineBreaksTrimsAndCuts(string title, string cleaned) =>
        Assert.Equal(cleaned, CustomTitlesMod.Clean(title));

    [Fact]
    public void Titles_AreReadTrimmedWithoutBlanksOrRepeats()
    {
        Play.Fresh();
        var stored = MelonPreferences.Categories.Single(c => c.Identifier == "CustomTitles").Entries.Single(e => e.Identifier == "Titles");
        ((MelonPreferences_Entry<string>)stored).Value = " a | b|a||";
        Assert.Equal(["a", "b"], CustomTitlesMod.Titles);
    }

    [Fact]
    public void Host_KeepsTitlesToTheSenderReadsMalformedAsEmptyAndDropsLeavers()
    {
        Play.Fresh();
        Play.Wear("Alpha");
        var peer = Play.Join();
        // A peer that claims seat 0 in its text cannot change that seat. The text is stored under
        // the peer's own seat 1, with its tab cleaned to a space.
        Play.Send(peer, "CustomTitles.Set", Play.Frame("0\tEvil"));
        Play.Until(() => TitleNet.TitleOf(1) == "0 Evil", peer);
        Assert.Equal("Alpha", TitleNet.TitleOf(0));

        // too short, zero, negative, longer than what came, over 64 KiB
        byte[][] malformed = [[1, 0, 0], [0, 0, 0, 0, 65], [1, 0, 0, 0x80, 65], [9, 0, 0, 0, 65], [.. BitConverter.GetBytes(65537), .. new byte[65537]]];
        foreach (var payload in malformed)
        {
            // Each round first sets "Beta", so that the clearing caused by the malformed payload
            // can be observed.
            Play.Send(peer, "CustomTitles.Set", Play.Frame("Beta"));
            Play.Until(() => TitleNet.TitleOf(1) == "Beta", peer);
            Play.Send(peer, "CustomTitles.Set", payload);
            Play.Until(() => TitleNet.TitleOf(1) == "", peer);
        }

        Play.Send(peer, "CustomTitles.Set", Play.Frame("Beta"));
        Play.Until(() => TitleNet.TitleOf(1) == "Beta", peer);
        peer.Shutdown();
        // When the peer leaves, its title and its seat panel are both removed.
        Play.Until(() => TitleNet.TitleOf(1) == "" && !Play.Screen.Contains("seat 1"));
    }

    [Fact]
    public void Client_ReplacesItsListAndSkipsMalformedLines()
    {
        Play.Fresh();
        // Here the test itself is the host, and the game joins it as a client.
        var port = Play.FreePort();
        var host = new NetworkManager();
        host.StartHost(port);
        Play.Run($"join {port}");
        Play.Until(() => Play.Screen.Contains("seat 0"), host);

        // The lines "x" (not a number), the empty seat and "7" (no tab) are all skipped, and
        // "<Five>" is cleaned to "Five".
        Play.Send(host, "CustomTitles.All", Play.Frame("0\tZed\nx\tBad\n\tNone\n7\n5\t<Five>\n"), to: 1);
        Play.Until(() => TitleNet.TitleOf(0) == "Zed", host);
        Assert.Equal(["Five", ""], new[] { TitleNet.TitleOf(5), TitleNet.TitleOf(7) });
        Assert.Contains("seat 0: Zed", Play.Screen);

        // Each list replaces the previous one completely, so seat 0 loses "Zed".
        Play.Send(host, "CustomTitles.All", Play.Frame("5\tFive\n"), to: 1);
        Play.Until(() => TitleNet.TitleOf(0) == "", host);
        Assert.Contains("seat 0: (no title)", Play.Screen);
        host.Shutdown();
    }
}
