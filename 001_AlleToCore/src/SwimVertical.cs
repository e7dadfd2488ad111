/*
 * Models water. Height sums six directional sine waves into a surface that is faded by depth and
 * looped in time. Vertical eases a swimmer's vertical velocity toward a target, then clamps height
 * between the ground and a ceiling under the surface.
 */
using System;

namespace AlleTo.Core {
    public struct SwimVerticalState {
        public float Y;
        public float Velocity;
        public SwimVerticalState(float y, float velocity) { Y = y; Velocity = velocity; }
    }

    public static class WaterRules {
        public const int WaveCount = 6;
        static readonly double[] Wavelength = { 37, 23, 14.5, 9.8, 7.1, 5.3 };
        static readonly double[] Offset = { 0, 21, 0, 31, -27, 9 };
        static readonly double[] Steepness = { .021, .025, .030, .032, .030, .026 };
        static readonly double[] Phase = { .3, 2.1, 4.4, 1.2, 5.6, 3.3 };
        public static double WaveLength(int i) => Wavelength[i];
        public static double WaveOffsetDegrees(int i) => Offset[i];
        public static double WaveSteepness(int i) => Steepness[i];
        public static double WavePhase(int i) => Phase[i];
        /// <summary>
        /// Clamped smoothstep: 0 up to a, 1 from b, easing in between.
        /// </summary>
        static double Smooth(double a, double b, double x) {
            double u = Math.Max(0, Math.Min(1, (x - a) / (b - a)));
            return u * u * (3 - 2 * u);
        }
        public static float Height(float x, float z, double nowMs, float sea, float depth) {
            // The double modulo keeps t in [0, loop) even for negative times, so nowMs -500 gives
            // loop - 0.5.
            double t = ((nowMs / 1000.0) % GameConfig.WaterLoopSeconds + GameConfig.WaterLoopSeconds) % GameConfig.WaterLoopSeconds;
            // f fades waves in with depth, from zero at .05 to full strength at 2.5.
            double f = Smooth(.05, 2.5, depth), o = 0, a = .006283185307179587;
            for (int i = 0; i < Wavelength.Length; i++) {
                double k = 2 * Math.PI / Wavelength[i], ideal = Math.Sqrt(GameConfig.WaterGravity * k);
                double w = Math.Max(1, Math.Floor(ideal / a + .5)) * a;
                double base_ = i < 2 ? Math.Atan2(-.975, .22) : Math.Atan2(-.6f, .8f);
                double dir = base_ + Offset[i] * Math.PI / 180, wind = i < 2 ? 1.000000011920929 : 1.0000000298023224;
                // Damps short waves: wavelength 37 gives 2/37≈.054 and keeps 1, while wavelength
                // 5.3 gives ≈.377 and keeps about .125.
                double shortCut = 1 - Smooth(.12, .45, 2 * k / (2 * Math.PI));
                o += Steepness[i] / k * wind * f * shortCut * Math.Sin(k * (Math.Cos(dir) * x - Math.Sin(dir) * z) - w * t + Phase[i]);
            }
            return sea + (float)o;
        }
        public static SwimVerticalState Vertical(float y, float velocity, float dt, float axis, float surface, float ground) {
            // The ceiling sits 1.25 below the surface unless the ground lies higher.
            float top = Math.Max(ground, surface - 1.25f);
            float a = Math.Max(-1, Math.Min(1, axis));
            // Input targets a speed of up to 2; without it the swimmer drifts toward top at three
            // times the gap, capped by the passive rise speed.
            float target = Math.Abs(a) > .01f ? a * 2 : Math.Max(-GameConfig.WaterPassiveRiseSpeed, Math.Min(GameConfig.WaterPassiveRiseSpeed, (top - y) * 3));
            // Exponential easing makes the approach independent of frame length, and a negative dt
            // counts as zero.
            velocity += (target - velocity) * (1 - (float)Math.Exp(-GameConfig.WaterDrag * Math.Max(0, dt)));
            y += velocity * Math.Max(0, dt);
            if (y <= ground) return new SwimVerticalState(ground, Math.Max(0, velocity));
            if (y >= top) return new SwimVerticalState(top, Math.Min(0, velocity));
            return new SwimVerticalState(y, velocity);
        }
    }
}
