/*
 * Estimates sky light on the CPU by single-scatter ray marching through a shell of air between
 * radii Re and Ra, in the kilometre units of the altitude comments. Extinction supplies
 * per-altitude coefficients, the sphere helpers bound each march, LightTransmittance dims light on
 * its way to each sample, and Radiance sums the samples with both phase functions. AmbientProbe
 * evaluates Radiance over the upper half of a fixed direction set and fills the lower half with
 * one ground colour to build a spherical-harmonics ambient probe.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// Spectral single-scatter model: air density exponential in altitude, a Henyey-Greenstein Mie
    /// phase, ray marching through that density profile, and ozone extinction shaped in altitude.
    /// </summary>
    internal static class SkyModel
    {
        const float Re = 6360f;
        const float Ra = 6420f;
        const float Hr = 8f;      // Rayleigh air thins over ~8 km
        const float Hm = 1.2f;    // Mie aerosol thins over ~1.2 km
        const float CamH = 0.06f; // observer 60 m above sea level
        static readonly Vector3 BetaR = new Vector3(0.005802f, 0.013558f, 0.0331f); // per-unit volume
        /// <summary>
        /// BetaM scales Mie scattering in Radiance, while the slightly larger BetaMExt is Mie's
        /// share of extinction.
        /// </summary>
        const float BetaM = 0.0100f;
        const float BetaMExt = 0.0111f;
        const float MieG = 0.78f;
        static readonly Vector3 BetaO = new Vector3(0.000650f, 0.001881f, 0.000085f);

        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static Vector3 Exp(Vector3 a) => new Vector3(Mathf.Exp(-a.x), Mathf.Exp(-a.y), Mathf.Exp(-a.z));

        /// <summary>
        /// Rayleigh and Mie terms decay exponentially with altitude h; ozone is a tent peaking at h
        /// = 25 and reaching zero 15 away on either side, so h = 32.5 gives 0.5. The Mie term is
        /// the same on every channel.
        /// </summary>
        static Vector3 Extinction(float h)
        {
            float rayleigh = Mathf.Exp(-h / Hr);
            float mie = Mathf.Exp(-h / Hm);
            float ozone = Mathf.Max(0f, 1f - Mathf.Abs(h - 25f) / 15f);
            return BetaR * rayleigh + Vector3.one * (BetaMExt * mie) + BetaO * ozone;
        }

        /// <summary>
        /// Solves s² + 2bs + c = 0 for a unit-length d and returns the far root, or -1 when the
        /// line misses; from inside the sphere that root is the exit distance.
        /// </summary>
        static float RaySphereFar(Vector3 r0, Vector3 d, float R)
        {
            float b = Vector3.Dot(r0, d);
            float c = r0.sqrMagnitude - R * R;
            float disc = b * b - c;
            return disc < 0f ? -1f : -b + Mathf.Sqrt(disc);
        }

        /// <summary>
        /// Keeps the near root only if it lies ahead of r0, otherwise returns -1; this is how rays
        /// that strike the ground are detected.
        /// </summary>
        static float RaySphereNear(Vector3 r0, Vector3 d, float R)
        {
            float b = Vector3.Dot(r0, d);
            float c = r0.sqrMagnitude - R * R;
            float disc = b * b - c;
            if (disc < 0f) return -1f;
            float s = -b - Mathf.Sqrt(disc);
            return s > 0f ? s : -1f;
        }

        // Transmittance from a point to the atmosphere edge along the light direction. Zero once the
        // light path dips below the surface.
        static Vector3 LightTransmittance(Vector3 p, Vector3 l, int steps)
        {
            if (RaySphereNear(p, l, Re) > 0f) return Vector3.zero;
            float ls = RaySphereFar(p, l, Ra) / steps;
            var optical = Vector3.zero;
            for (int j = 0; j < steps; j++)
            {
                Vector3 s = p + l * (ls * (j + 0.5f));
                optical += Extinction(s.magnitude - Re) * ls;
            }
            return Exp(optical);
        }

        /// <summary>Light surviving the path from the atmosphere edge to the observer.</summary>
        public static Vector3 Transmittance(Vector3 towardsLight)
            => LightTransmittance(new Vector3(0f, Re + CamH, 0f), towardsLight.normalized, 24);

        public static float PhaseRayleigh(float mu) => 3f / (16f * Mathf.PI) * (1f + mu * mu);

        /// <summary>
        /// Cornette-Shanks form of Henyey-Greenstein. With g = 0.78 and mu = 1 it gives about 3.4,
        /// a sharp forward lobe; the 1e-4 floor keeps the power finite when g and mu are both 1.
        /// </summary>
        public static float PhaseMie(float mu, float g)
        {
            float gg = g * g;
            float num = (1f - gg) * (1f + mu * mu);
            float denom = (2f + gg) * Mathf.Pow(Mathf.Max(1f + gg - 2f * g * mu, 1e-4f), 1.5f);
            return 3f / (8f * Mathf.PI) * num / denom;
        }

        // Each segment gets its own light transmittance.
        public static Vector3 Radiance(Vector3 d, Vector3 l, float mieG, int n = 12, int nl = 6)
        {
            Vector3 o = new Vector3(0f, Re + CamH, 0f);
            // d must be unit length; the march ends where the ray leaves the atmosphere, or at the
            // ground if the ray points into it first.
            float ld = RaySphereFar(o, d, Ra);
            float surf = RaySphereNear(o, d, Re);
            if (surf > 0f) ld = surf;

            var optical = Vector3.zero;
            var airlight = Vector3.zero;
            var hazelight = Vector3.zero;
            float t = 0f;
            for (int i = 0; i < n; i++)
            {
                // With n = 12 the first segment ends at ld/144 and the last spans the final 23/144
                // of the path.
                float f = (i + 1f) / n;
                float t1 = ld * f * f; // quadratic spacing, denser samples near the observer
                float dt = t1 - t;
                Vector3 p = o + d * (t + dt * 0.5f);
                t = t1;

                float h = p.magnitude - Re;
                Vector3 ext = Extinction(h);
                // Half of the segment's optical depth is added before the sample and half after,
                // so each sample is dimmed only up to its own midpoint.
                optical += ext * (dt * 0.5f);

                // The result is weighted separately by Rayleigh and Mie density because the two
                // thin out over different heights.
                Vector3 scat = Mul(Exp(optical), LightTransmittance(p, l, nl)) * dt;
                airlight += scat * Mathf.Exp(-h / Hr);
                hazelight += scat * Mathf.Exp(-h / Hm);

                optical += ext * (dt * 0.5f);
            }

            float mu = Vector3.Dot(d, l);
            return (Mul(airlight, BetaR) * PhaseRayleigh(mu) + hazelight * (BetaM * PhaseMie(mu, mieG))) * 1.12f;
        }

        static Vector3[] FibonacciSphere(int n)
        {
            var dirs = new Vector3[n];
            float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int i = 0; i < n; i++)
            {
                float y = 1f - ((i + 0.5f) / n) * 2f;
                float r = Mathf.Sqrt(1f - y * y);
                float th = golden * i;
                dirs[i] = new Vector3(Mathf.Cos(th) * r, y, Mathf.Sin(th) * r);
            }
            return dirs;
        }

        /// <summary>
        /// Of the 96 points, indices 0 to 47 have y &gt; 0 and 48 to 95 have y &lt; 0; none lies
        /// exactly on the horizon.
        /// </summary>
        static readonly Vector3[] Dirs = FibonacciSphere(96);

        /// <summary>L2 probe for ambient. The upper hemisphere comes from sun and moon scattering
        /// plus the night floor, brighter towards the horizon; the lower hemisphere is light bounced
        /// off the ground, scaled by the ground albedo and tint.</summary>
        public static SphericalHarmonicsL2 AmbientProbe(Vector3 sun, float sunSky, Vector3 moon,
            float moonSky, Color nightFloor, Color sunLight, Color moonLight,
            float groundAlbedo, Color groundTint, out Color skyAverage, out Color horizonAverage)
        {
            var probe = new SphericalHarmonicsL2();
            int n = Dirs.Length;
            float weight = 4f / n;

            var avg = Vector3.zero;
            var horizon = Vector3.zero;
            int aboveN = 0;
            int nearN = 0;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = Dirs[i];
                if (d.y < 0f) continue;

                // Radiance is traced along a copy lifted to y of at least 0.02, while the probe
                // receives the true direction.
                Vector3 w = new Vector3(d.x, Mathf.Max(d.y, 0.02f), d.z).normalized;
                var radiance = Vector3.zero;
                // Scatter from a light is skipped when its sky factor is zero or it is far enough
                // below the horizon; the moon uses a Mie g of 0.6.
                if (sunSky > 0f && sun.y > -0.3f) radiance += Radiance(w, sun, MieG, 8, 4) * sunSky;
                if (moonSky > 0f && moon.y > -0.2f) radiance += Radiance(w, moon, 0.6f, 8, 4) * moonSky;
                // The factor is 1.8 at d.y = 0 and falls linearly to 1 at d.y = 1/3 and above.
                float zenith = 1f + 0.8f * (1f - Mathf.Clamp01(d.y * 3f));
                radiance += new Vector3(nightFloor.r, nightFloor.g, nightFloor.b) * zenith;

                avg += radiance;
                aboveN++;
                if (d.y < 0.25f) { horizon += radiance; nearN++; }
                probe.AddDirectionalLight(d, new Color(radiance.x, radiance.y, radiance.z), weight);
            }

            avg /= Mathf.Max(1, aboveN);
            horizon /= Mathf.Max(1, nearN);
            skyAverage = new Color(avg.x, avg.y, avg.z);
            horizonAverage = new Color(horizon.x, horizon.y, horizon.z);

            // Ground colour is sun and moon light scaled by their elevation sine (zero below the
            // horizon) plus the sky average, times albedo and tint. It reads avg, so it must
            // follow the first loop.
            var lo = Mul((new Vector3(sunLight.r, sunLight.g, sunLight.b) * Mathf.Max(sun.y, 0f)
                        + new Vector3(moonLight.r, moonLight.g, moonLight.b) * Mathf.Max(moon.y, 0f)
                        + avg) * groundAlbedo,
                new Vector3(groundTint.r, groundTint.g, groundTint.b));
            for (int i = 0; i < n; i++)
            {
                Vector3 d = Dirs[i];
                if (d.y < 0f) probe.AddDirectionalLight(d, new Color(lo.x, lo.y, lo.z), weight);
            }
            return probe;
        }
    }
}
