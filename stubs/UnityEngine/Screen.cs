// Stands in for Unity's Screen: a fixed 1920x1080 window.
namespace UnityEngine;

public static class Screen
{
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
}
