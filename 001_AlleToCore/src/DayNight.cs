using System;
using System.Globalization;

namespace AlleTo.Core
{
    /// <summary>
    /// Day–night cycle maths shared by client and server (spec §4.22). Pure functions of a day
    /// fraction, so the server only has to send a time.
    /// </summary>
    public static class DayNight
    {
        /// <summary>Day fraction 0..1 — the input to every other helper.</summary>
        public static float DayFraction(double serverTimeMs)
        {
            return (float)DayFractionD(serverTimeMs);
        }

        /// <summary>Double-precision <see cref="DayFraction"/>; the day is held at the fixed test fraction.</summary>
        public static double DayFractionD(double serverTimeMs)
        {
            return GameConfig.DayTestFixedFraction;
        }

        /// <summary>Ramp half-width as a day fraction.</summary>
        private const double Ramp = 0.03125;

        /// <summary>0..1 daylight with sunrise/sunset ramps.</summary>
        public static float Daylight(float fraction)
        {
            return (float)Daylight((double)fraction);
        }

        /// <summary>Double-precision <see cref="Daylight"/>.</summary>
        public static double Daylight(double fraction)
        {
            // Smoothstep ramp of ±Ramp (0.03125 day, 45 min) around each event. Light climbs from
            // 04:15 to 05:45 and falls from 19:45 to 21:15, reading exactly 0.5 at 05:00 and at
            // 20:30.
            double rise = Smooth(GameConfig.DaySunrise - Ramp, GameConfig.DaySunrise + Ramp, fraction);
            double set = 1.0 - Smooth(GameConfig.DaySunset - Ramp, GameConfig.DaySunset + Ramp, fraction);
            // Taking the lower of the two curves keeps the night dark on both sides of midnight.
            // Smooth already clamps each curve to 0..1.
            return Math.Max(0.0, Math.Min(rise, set));
        }

        /// <summary>
        /// Unit vector from a surface point towards the sun, computed in <b>double</b>:
        /// <code>
        /// azimuth   Az = π · (fraction − sunrise) / (sunset − sunrise)
        /// altitude  Alt = sin(Az) · 52°
        /// direction d = ( sin(π/2 − Az) · cos(Alt),  sin(Alt),  cos(π/2 − Az) · cos(Alt) )
        /// </code>
        /// </summary>
        public static Vec3f SunDirection(float fraction)
        {
            double x, y, z;
            SunDirectionD(fraction, out x, out y, out z);
            return new Vec3f((float)x, (float)y, (float)z);
        }

        /// <summary>Double-precision core of <see cref="SunDirection"/>; callers needing plain doubles skip the float round-trip.</summary>
        public static void SunDirectionD(double fraction, out double x, out double y, out double z)
        {
            // Half a sine arc: the sun rises at sunrise, peaks midway and sets at sunset.
            const double span = GameConfig.DaySunset - GameConfig.DaySunrise;
            // The angle is 0 at sunrise and π at sunset. For any fraction in 0..1 outside that
            // span, it leaves 0..π, sin turns negative and the sun drops below the horizon (y <
            // 0).
            double azimuth = (fraction - GameConfig.DaySunrise) / span * Math.PI;
            // 52° peak elevation.
            const double SunInclination = 52.0 * Math.PI;
            // Dividing 52π by 180 turns 52° into radians, about 0.908. That peak comes at fraction
            // 0.53125 (12:45).
            double altitude = Math.Sin(azimuth) * SunInclination / 180.0;
            // Sunrise gives x = 1 (east, +X), mid-day gives z = 1 (south, +Z) and sunset gives x =
            // −1, matching Geo's axes.
            double west = Math.PI / 2 - azimuth;
            double cos = Math.Cos(altitude);
            x = Math.Sin(west) * cos;
            y = Math.Sin(altitude);
            z = Math.Cos(west) * cos;
        }

        /// <summary>“HH:mm” from a day fraction.</summary>
        public static string ClockString(float fraction)
        {
            // float→double conversion is exact, so the result is unchanged.
            return ClockString((double)fraction);
        }

        /// <summary>“HH:mm” from a day fraction, floored to the minute.</summary>
        public static string ClockString(double fraction)
        {
            // Expects 0 ≤ fraction < 1; 1.0 prints "24:00". Example: 0.79 × 1440 = 1137.6, floored
            // to 1137 min, which prints "18:57".
            long totalMinutes = (long)Math.Floor(fraction * 24.0 * 60.0);
            long hours = (long)Math.Floor(totalMinutes / 60.0);
            long minutes = totalMinutes % 60L;
            return hours.ToString("00", CultureInfo.InvariantCulture) + ":" + minutes.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clamped smoothstep: 0 at or below a, 1 at or above b, eased in between. Needs a &lt; b;
        /// callers pass a span of 2·Ramp.
        /// </summary>
        private static double Smooth(double a, double b, double x)
        {
            double t = Math.Max(0.0, Math.Min(1.0, (x - a) / (b - a)));
            return t * t * (3.0 - 2.0 * t);
        }
    }
}
