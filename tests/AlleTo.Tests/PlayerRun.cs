using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlleTo.Stubs;
using Xunit;

namespace AlleTo.Tests;

// The Player (stubs/Player) as a child process, as a user runs it: the game's switches on its command line,
// typed commands on its standard input, and what it prints (the `screen` lines and the client's log).
public sealed class PlayerRun : IAsyncDisposable
{
    readonly Process _process;
    readonly string _data;
    readonly List<string> _lines = new List<string>();

    PlayerRun(IEnumerable<string> args, string data, IDictionary<string, string> env = null)
    {
        _data = data;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(PlayerDll());
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["ALLETO_DATA"] = data;
        // The saved account sessions (AccountSessionStore, under LocalApplicationData) stay in the run's folder too.
        start.Environment["XDG_DATA_HOME"] = data;
        foreach (KeyValuePair<string, string> e in env ?? new Dictionary<string, string>()) start.Environment[e.Key] = e.Value;
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Everything printed so far, standard output and error together.</summary>
    public List<string> Lines { get { lock (_lines) return _lines.ToList(); } }

    public Process Process => _process;

    /// <summary>The folder given as ALLETO_DATA (PlayerPrefs and the other saved files).</summary>
    public string Data => _data;

    public static PlayerRun Start(params string[] args) => new PlayerRun(args, Directory.CreateTempSubdirectory("alleto-run-").FullName);

    /// <summary>Start with more environment variables (e.g. a proxy for the client's fixed hosts).</summary>
    public static PlayerRun Start(IDictionary<string, string> env, params string[] args) => new PlayerRun(args, Directory.CreateTempSubdirectory("alleto-run-").FullName, env);

    /// <summary>-autoplay into the server stand-in as Ada, waiting for the HUD's welcome line.</summary>
    public static async Task<PlayerRun> JoinAsync(GameServer server, params string[] extra)
    {
        PlayerRun run = Start(new[] { "-batchmode", "-autoplay", "-name", "Ada", "-server", server.Address }.Concat(extra).ToArray());
        await run.WaitForAsync(l => l.Contains("Welcome, Ada."));
        return run;
    }

    // The Player built beside these tests: stubs/Player/bin/<configuration>/<framework>/Player.dll.
    static string PlayerDll()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        DirectoryInfo root = output.Parent.Parent.Parent.Parent.Parent;
        return Path.Combine(root.FullName, "stubs", "Player", "bin", output.Parent.Name, output.Name, "Player.dll");
    }

    public async Task SendAsync(params string[] commands)
    {
        foreach (string command in commands) await _process.StandardInput.WriteLineAsync(command);
        await _process.StandardInput.FlushAsync();
    }

    /// <summary>Sends `poll` (by default `screen`) every half second until a printed line matches; returns it.</summary>
    public async Task<string> WaitForAsync(Func<string, bool> match, string poll = "screen", int seconds = 60)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            string found = Lines.FirstOrDefault(match);
            if (found != null) return found;
            Assert.True(DateTime.UtcNow < end && !_process.HasExited, "not printed in time; last lines:\n" + string.Join("\n", Lines.TakeLast(40)));
            if (poll != null) await SendAsync(poll);
            await Task.Delay(500);
        }
    }

    /// <summary>Waits until the server stand-in's log of received messages has a line that matches; returns it.</summary>
    public static async Task<string> WaitForLogAsync(GameServer server, Func<string, bool> match, int seconds = 30)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            string found = server.Log.FirstOrDefault(match);
            if (found != null) return found;
            Assert.True(DateTime.UtcNow < end, "not in the server's log:\n" + string.Join("\n", server.Log.TakeLast(30)));
            await Task.Delay(200);
        }
    }

    /// <summary>Types `quit` and waits for the program to end; returns its exit code.</summary>
    public async Task<int> QuitAsync()
    {
        await SendAsync("quit");
        Assert.True(_process.WaitForExit(20000), "the Player did not end");
        return _process.ExitCode;
    }

    public ValueTask DisposeAsync()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        try { Directory.Delete(_data, true); } catch (IOException) { }
        return ValueTask.CompletedTask;
    }
}
