// Stands in for Unity's Time; the frame loop (StandInLoop) advances it once a frame.
namespace UnityEngine;

public static class Time
{
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    /// <summary>
    /// Never reset on a scene load, unlike Unity's, so it always equals time.
    /// </summary>
    public static float timeSinceLevelLoad => time;
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;
    public static float maximumDeltaTime { get; set; } = 0.3333333f;
    public static float realtimeSinceStartup => (float)StandInLoop.Realtime;
    public static double realtimeSinceStartupAsDouble => StandInLoop.Realtime;

    internal static void Advance(float realDelta)
    {
        frameCount++;
        unscaledDeltaTime = realDelta;
        unscaledTime += unscaledDeltaTime;
        deltaTime = System.Math.Min(unscaledDeltaTime, maximumDeltaTime) * timeScale;
        time += deltaTime;
    }
}
