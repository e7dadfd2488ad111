// Stands in for Unity's Input and KeyCode. Nothing is read from a device: the Player feeds keys,
// mouse buttons, mouse movement, wheel and position through StandInInput (its typed commands).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
}

public static class Input
{
    internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
    internal static Vector2 Look, Scroll;
    internal static Vector3 Position;

    public static Vector3 mousePosition => Position;
    public static Vector2 mouseScrollDelta => Scroll;
    public static bool GetKey(KeyCode key) => Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

    public static float GetAxisRaw(string axisName)
    {
        switch (axisName)
        {
            case "Mouse X": return Look.x;
            case "Mouse Y": return Look.y;
            case "Mouse ScrollWheel": return Scroll.y;
            case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1 : 0) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1 : 0);
            case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1 : 0) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1 : 0);
            default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }
    }

    internal static void BeginFrame() => StandInInput.Apply();

    internal static void EndFrame()
    {
        Down.Clear();
        Up.Clear();
        Look = Scroll = Vector2.zero;
    }
}

/// <summary>
/// Stand-in hook for the Player's typed commands, not Unity API. Calls may come from any thread;
/// they take effect at the start of the next frame.
/// </summary>
public static class StandInInput
{
    private static readonly List<Action> Pending = new List<Action>();
    private static readonly HashSet<KeyCode> ReleaseNext = new HashSet<KeyCode>();

    private static void Queue(Action a) { lock (Pending) Pending.Add(a); }

    /// <summary>Key down this frame, up on the next one.</summary>
    public static void Press(KeyCode key) => Queue(() => { KeyDown(key); ReleaseNext.Add(key); });
    public static void Hold(KeyCode key) => Queue(() => KeyDown(key));
    public static void Release(KeyCode key) => Queue(() => KeyUp(key));
    /// <summary>Mouse movement for one frame (the "Mouse X"/"Mouse Y" axes).</summary>
    public static void Look(float dx, float dy) => Queue(() => Input.Look += new Vector2(dx, dy));
    /// <summary>Mouse wheel for one frame.</summary>
    public static void Scroll(float delta) => Queue(() => Input.Scroll += new Vector2(0, delta));
    /// <summary>Moves the mouse to a screen position.</summary>
    public static void Point(float x, float y) => Queue(() => Input.Position = new Vector3(x, y, 0));

    private static void KeyDown(KeyCode key)
    {
        if (Input.Held.Add(key)) Input.Down.Add(key);
    }

    private static void KeyUp(KeyCode key)
    {
        if (Input.Held.Remove(key)) Input.Up.Add(key);
    }

    internal static void Apply()
    {
        foreach (var k in ReleaseNext) KeyUp(k);
        ReleaseNext.Clear();
        Action[] actions;
        lock (Pending)
        {
            actions = Pending.ToArray();
            Pending.Clear();
        }
        foreach (var a in actions) a();
    }
}
