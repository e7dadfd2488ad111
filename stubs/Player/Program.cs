// Stands in for the Unity player: does what the player does with the game's one scene (runs the
// [RuntimeInitializeOnLoadMethod] methods, creates the Bootstrap object, runs frames until
// Application.Quit) and reads typed commands from standard input as the keyboard, mouse and screen.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static class Program
{
    private static readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();

    private static int Main()
    {
        StandInLoop.Start(Environment.GetCommandLineArgs(), AlleTo.Core.ReleaseVersion.Current);
        var game = typeof(AlleTo.Game.Bootstrap).Assembly;
        // Everything before the scene in the player's order, then the scene, then AfterSceneLoad.
        RunInitMethods(game, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
        new GameObject("Bootstrap").AddComponent<AlleTo.Game.Bootstrap>();
        RunInitMethods(game, RuntimeInitializeLoadType.AfterSceneLoad);

        new Thread(ReadCommands) { IsBackground = true, Name = "stdin" }.Start();
        double resumeAt = 0;
        while (!StandInLoop.Ended)
        {
            // One command a frame, so that each key or click is seen by the frame after it.
            if (Time.realtimeSinceStartupAsDouble >= resumeAt && Commands.TryDequeue(out var line))
                resumeAt = Execute(line);
            StandInLoop.RunFrame();
        }
        Console.Out.Flush();
        Environment.Exit(StandInLoop.QuitCode);
        return StandInLoop.QuitCode;
    }

    private static void RunInitMethods(Assembly game, params RuntimeInitializeLoadType[] order)
    {
        // Only the assembly that holds Bootstrap is searched for these methods. Unity runs them
        // from every loaded script assembly, so one placed in another assembly runs in Unity but
        // not here.
        var methods = game.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
            .Where(x => x.a != null)
            .ToList();
        foreach (var type in order)
            foreach (var (m, _) in methods.Where(x => x.a.loadType == type))
            {
                try
                {
                    m.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    UnityEngine.Debug.LogException(e.InnerException ?? e);
                }
            }
    }

    // Standard input ending just leaves the game running.
    private static void ReadCommands()
    {
        string line;
        while ((line = Console.In.ReadLine()) != null)
            if (line.Trim().Length > 0) Commands.Enqueue(line.Trim());
    }

    // Carries out one typed command; returns the time until which no further command is read.
    private static double Execute(string line)
    {
        var space = new[] { ' ', '\t' };
        var words = line.Split(space, StringSplitOptions.RemoveEmptyEntries);
        string Arg(int i) => i < words.Length ? words[i] : throw new FormatException("missing argument");
        float Num(int i) => float.Parse(Arg(i), CultureInfo.InvariantCulture);
        // The text after the first n words, with the spaces inside it kept (a path or typed text).
        string Rest(int n) => line.Split(space, n + 1, StringSplitOptions.RemoveEmptyEntries) is var p && p.Length > n ? p[n] : "";
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "key": StandInInput.Press(Key(Arg(1))); break;
                case "hold": StandInInput.Hold(Key(Arg(1))); break;
                case "release": StandInInput.Release(Key(Arg(1))); break;
                case "mouse":
                    var button = KeyCode.Mouse0 + int.Parse(Arg(1), CultureInfo.InvariantCulture);
                    switch (Arg(2).ToLowerInvariant())
                    {
                        case "down": StandInInput.Hold(button); break;
                        case "up": StandInInput.Release(button); break;
                        case "click": StandInInput.Press(button); break;
                        default: throw new FormatException("mouse N down|up|click");
                    }
                    break;
                case "look": StandInInput.Look(Num(1), Num(2)); break;
                case "scroll":
                    StandInInput.Scroll(Num(1));
                    if (words.Length > 2 && !StandInUi.Scroll(Rest(2), Num(1))) Console.Error.WriteLine("scroll: nothing to scroll at " + Rest(2));
                    break;
                case "point": StandInInput.Point(Num(1), Num(2)); break;
                case "click":
                    var path = Rest(1);
                    if (!StandInUi.Click(path)) Console.Error.WriteLine("click: nothing active at " + path);
                    break;
                case "rightclick":
                case "doubleclick":
                    path = Rest(1);
                    bool right = words[0].ToLowerInvariant() == "rightclick";
                    if (!StandInUi.Click(path, right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left, right ? 1 : 2))
                        Console.Error.WriteLine(words[0] + ": nothing active at " + path);
                    break;
                case "drag":
                    string to = words.Length > 2 ? words[words.Length - 1] : Arg(2);
                    if (!StandInUi.Drag(Arg(1), to, words.Skip(2).Take(words.Length - 3).ToArray()))
                        Console.Error.WriteLine("drag: no slot at one of " + string.Join(" ", words.Skip(1)));
                    break;
                case "pan":
                    if (!StandInUi.Pan(Arg(1), Num(2), Num(3))) Console.Error.WriteLine("pan: nothing to drag at " + Arg(1));
                    break;
                case "slide":
                    if (!StandInUi.Slide(Arg(1), Num(2))) Console.Error.WriteLine("slide: no active slider at " + Arg(1));
                    break;
                case "type":
                    if (!StandInUi.Type(Arg(1), Rest(2))) Console.Error.WriteLine("type: no active input field at " + Arg(1));
                    break;
                case "screen": StandInUi.Screen(Console.Out); break;
                case "wait": return Time.realtimeSinceStartupAsDouble + Num(1);
                case "quit": Application.Quit(); break;
                default: Console.Error.WriteLine("unknown command: " + line); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
        {
            Console.Error.WriteLine("bad command: " + line + " (" + e.Message + ")");
        }
        return 0;
    }

    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
}
