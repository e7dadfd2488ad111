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
    // The Player built beside these tests: stubs/Player/bin/<configuration>/<framework>/Player.dll.
    static string PlayerDll()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        DirectoryInfo root = output.Parent.Parent.Parent.Parent.Parent;
        return Path.Combine(root.FullName, "stubs", "Player", "bin", output.Parent.Name, output.Name, "Player.dll");
    }

    [Fact]
    public async Task JoinSendsHelloAndStatesAndShowsWelcomeAndServerChat()
    {
        await using GameServer server = await GameServer.StartAsync();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { PlayerDll(), "-batchmode", "-autoplay", "-name", "Ada", "-chat", "Hello there", "-server", server.Address })
            start.ArgumentList.Add(arg);
        string data = Directory.CreateTempSubdirectory("alleto-session-").FullName;
        start.Environment["ALLETO_DATA"] = data;
        var screen = new List<string>();
        using Process player = Process.Start(start);
        player.OutputDataReceived += (_, e) => { if (e.Data != null) lock (screen) screen.Add(e.Data); };
        player.ErrorDataReceived += (_, e) => { };
        player.BeginOutputReadLine();
        player.BeginErrorReadLine();
        bool Shown(string text) { lock (screen) return screen.Any(l => l.StartsWith("Text AlleToHud/Chat/Log/Line: ") && l.EndsWith(text)); }
        try
        {
            // The chat line is the server's echo of the -chat line; the HUD shows only what the server sends.
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            while (!Shown("Ada</b></color>  Hello there"))
            {
                Assert.True(DateTime.UtcNow < end, "no chat line from the server in the HUD");
                await player.StandardInput.WriteLineAsync("screen");
                await Task.Delay(500);
            }
            Assert.True(Shown("Welcome, Ada. You are on the Calabrian shore, looking at Sicily."));
            await player.StandardInput.WriteLineAsync("quit");
            Assert.True(player.WaitForExit(20000));
        }
        finally
        {
            if (!player.HasExited) player.Kill(true);
            Directory.Delete(data, true);
        }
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
