using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlleTo.Stubs;
using Xunit;

namespace AlleTo.Tests;

// A joined session's frame loop and server messages (Game/GameSession.Tick.cs), through the Player as a child
// process against the server stand-in on a free loopback port.
public class SessionTests
{
    [Fact]
    public async Task JoinSendsHelloAndStatesAndShowsWelcomeAndServerChat()
    {
        await using GameServer server = await GameServer.StartAsync();
        await using PlayerRun player = PlayerRun.Start("-batchmode", "-autoplay", "-name", "Ada", "-chat", "Hello there", "-server", server.Address);
        bool Shown(string line, string text) => line.StartsWith("Text AlleToHud/Chat/Log/Line: ") && line.EndsWith(text);
        // The chat line is the server's echo of the -chat line; the HUD shows only what the server sends.
        await player.WaitForAsync(l => Shown(l, "Ada</b></color>  Hello there"));
        Assert.Contains(player.Lines, l => Shown(l, "Welcome, Ada. You are on the Calabrian shore, looking at Sicily."));
        await player.QuitAsync();
        IReadOnlyList<string> log = server.Log;
        Assert.Contains(log, l => l.StartsWith("hello {") && l.Contains("\"protocol\":12") && l.Contains("\"name\":\"Ada\""));
        Assert.Contains(log, l => l.StartsWith("chat {") && l.Contains("\"Hello there\""));
        // Position updates stream in order after the welcome; the stance goes only with the first (and with a change).
        List<string> states = log.Where(l => l.StartsWith("state {")).ToList();
        Assert.True(states.Count >= 3, "state messages: " + states.Count);
        Assert.StartsWith("state {\"seq\":1,", states[0]);
        Assert.Contains("\"stance\":\"stand\"", states[0]);
        Assert.StartsWith("state {\"seq\":2,", states[1]);
        Assert.DoesNotContain("stance", states[1]);
    }
}
