// Stands in for Unity's Application and Cursor: values are kept; Quit ends the frame loop after the
// current frame; persistentDataPath is $HOME/.config/AlleTo unless ALLETO_DATA names another folder.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine;

public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

public static class Application
{
    public static bool isBatchMode { get; private set; }
    public static int targetFrameRate { get; set; } = -1;
    public static bool runInBackground { get; set; }
    /// <summary>
    /// Always true here; Unity reports whether the player window actually has focus.
    /// </summary>
    public static bool isFocused => true;
    public static bool isPlaying => true;
    public static string version { get; private set; } = "";
    public static string persistentDataPath { get; private set; } = DefaultDataPath();
    public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "AlleTo");
    public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    public static RuntimePlatform platform =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
        : RuntimePlatform.LinuxPlayer;
    public static event Action quitting;

    internal static void Init(string[] commandLine, string gameVersion)
    {
        version = gameVersion;
        isBatchMode = Array.IndexOf(commandLine, "-batchmode") >= 0;
        persistentDataPath = DefaultDataPath();
        Directory.CreateDirectory(persistentDataPath);
    }

    private static string DefaultDataPath()
    {
        var env = Environment.GetEnvironmentVariable("ALLETO_DATA");
        if (!string.IsNullOrEmpty(env)) return env;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "AlleTo");
    }

    public static void Quit() => Quit(0);
    public static void Quit(int exitCode)
    {
        StandInLoop.QuitCode = exitCode;
        StandInLoop.QuitRequested = true;
    }

    internal static void RaiseQuitting() => quitting?.Invoke();

    /// <summary>
    /// Only writes a line to standard output; Unity opens the link in the system's browser or
    /// handler.
    /// </summary>
    public static void OpenURL(string url) => Console.Out.WriteLine("OpenURL " + url);
}

public enum CursorLockMode { None, Locked, Confined }

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}
