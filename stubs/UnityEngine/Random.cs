// Stands in for Unity's Random (real pseudo-random numbers).
namespace UnityEngine;

public static class Random
{
    private static System.Random _rng = new System.Random();
    public static float value => (float)_rng.NextDouble();
    /// <summary>
    /// Unlike Unity's, this never returns maxInclusive.
    /// </summary>
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
    public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
    public static Vector3 insideUnitSphere
    {
        get
        {
            while (true)
            {
                var v = new Vector3(value * 2 - 1, value * 2 - 1, value * 2 - 1);
                if (v.sqrMagnitude <= 1f) return v;
            }
        }
    }
}
