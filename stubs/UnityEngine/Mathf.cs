// Stands in for Unity's Mathf (real math).
using System;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI / 180f;
    public const float Rad2Deg = 180f / PI;
    public const float Epsilon = float.Epsilon;
    public const float Infinity = float.PositiveInfinity;
    public const float NegativeInfinity = float.NegativeInfinity;
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Tan(float f) => (float)Math.Tan(f);
    public static float Asin(float f) => (float)Math.Asin(f);
    public static float Acos(float f) => (float)Math.Acos(f);
    public static float Atan(float f) => (float)Math.Atan(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Abs(float f) => Math.Abs(f);
    public static int Abs(int f) => Math.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    /// <summary>
    /// An empty array throws IndexOutOfRangeException in this stub, while Unity's Mathf.Min and
    /// Mathf.Max return 0 for no values.
    /// </summary>
    public static float Min(params float[] v) { var m = v[0]; foreach (var x in v) if (x < m) m = x; return m; }
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Max(params float[] v) { var m = v[0]; foreach (var x in v) if (x > m) m = x; return m; }
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    public static float Exp(float p) => (float)Math.Exp(p);
    public static float Log(float f) => (float)Math.Log(f);
    public static float Log(float f, float b) => (float)Math.Log(f, b);
    public static float Log10(float f) => (float)Math.Log10(f);
    public static float Ceil(float f) => (float)Math.Ceiling(f);
    public static float Floor(float f) => (float)Math.Floor(f);
    public static float Round(float f) => (float)Math.Round(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
    public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
    public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
    public static float PingPong(float t, float length) { t = Repeat(t, length * 2f); return length - Abs(t - length); }
    public static float DeltaAngle(float current, float target) { var d = Repeat(target - current, 360f); return d > 180f ? d - 360f : d; }
    public static float MoveTowards(float current, float target, float maxDelta)
        => Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
    public static float MoveTowardsAngle(float current, float target, float maxDelta)
    {
        var d = DeltaAngle(current, target);
        return -maxDelta < d && d < maxDelta ? target : MoveTowards(current, current + d, maxDelta);
    }
    public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
    public static bool Approximately(float a, float b) => Abs(b - a) < Max(1E-06f * Max(Abs(a), Abs(b)), Epsilon * 8f);
    public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float maxSpeed = Infinity)
        => SmoothDamp(current, target, ref velocity, smoothTime, maxSpeed, Time.deltaTime);
    public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float maxSpeed, float deltaTime)
    {
        // Critically damped spring (the usual closed-form approximation).
        smoothTime = Max(0.0001f, smoothTime);
        var omega = 2f / smoothTime;
        var x = omega * deltaTime;
        var exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
        var change = current - target;
        var maxChange = maxSpeed * smoothTime;
        change = Clamp(change, -maxChange, maxChange);
        var temp = (velocity + omega * change) * deltaTime;
        velocity = (velocity - omega * temp) * exp;
        var output = current - change + (change + temp) * exp;
        if (target - current > 0f == output > target)
        {
            output = target;
            // When deltaTime is zero, velocity becomes 0 in this stub, while Unity divides zero by
            // zero here and gives NaN.
            velocity = deltaTime > 0 ? (output - target) / deltaTime : 0;
        }
        return output;
    }
    public static float PerlinNoise(float x, float y) => Perlin.Noise(x, y);
    /// <summary>
    /// This stub uses a plain power of 2.2, while Unity applies the piecewise sRGB curve below 1,
    /// so dark values differ.
    /// </summary>
    public static float GammaToLinearSpace(float v) => Pow(v, 2.2f);
    public static float LinearToGammaSpace(float v) => Pow(v, 1f / 2.2f);

    // Classic gradient noise in [0,1] (Ken Perlin's reference permutation), for PerlinNoise.
    private static class Perlin
    {
        private static readonly int[] P = Build();
        private static int[] Build()
        {
            var rng = new System.Random(0);
            var p = new int[512];
            var b = new int[256];
            for (var i = 0; i < 256; i++) b[i] = i;
            for (var i = 255; i > 0; i--) { var j = rng.Next(i + 1); (b[i], b[j]) = (b[j], b[i]); }
            for (var i = 0; i < 512; i++) p[i] = b[i & 255];
            return p;
        }
        private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        private static float Grad(int h, float x, float y) => ((h & 1) == 0 ? x : -x) + ((h & 2) == 0 ? y : -y);
        public static float Noise(float x, float y)
        {
            var xi = (int)Math.Floor(x) & 255; var yi = (int)Math.Floor(y) & 255;
            x -= (float)Math.Floor(x); y -= (float)Math.Floor(y);
            float u = Fade(x), v = Fade(y);
            int a = P[xi] + yi, b = P[xi + 1] + yi;
            var n = LerpUnclamped(LerpUnclamped(Grad(P[a], x, y), Grad(P[b], x - 1, y), u),
                LerpUnclamped(Grad(P[a + 1], x, y - 1), Grad(P[b + 1], x - 1, y - 1), u), v);
            // The result is clamped to 0..1 in this stub, while Unity's PerlinNoise can return
            // values slightly below 0 or above 1.
            return Clamp01(n * 0.5f + 0.5f);
        }
    }
}
