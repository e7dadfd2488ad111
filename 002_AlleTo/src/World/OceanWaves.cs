using AlleTo.Core;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// CPU mirror of the water's Gerstner waves: two swell octaves on a fixed heading plus
    /// wind octaves that follow the wind, used for height queries.
    /// </summary>
    internal sealed class OceanWaves
    {
        public const int Count = WaterRules.WaveCount;
        const float Gravity = GameConfig.WaterGravity;
        /// <summary>Slowest angular frequency; every octave's omega is a whole multiple of it.</summary>
        public static readonly float Omega0 = 0.0062831854f;
        public const double LoopSeconds = GameConfig.WaterLoopSeconds;
        const float Choppiness = 0.42f;
        public readonly Vector4[] A = new Vector4[Count]; // dir.xy, k, A
        public readonly Vector4[] B = new Vector4[Count]; // omega, phase, choppy factor
        readonly float[] _k = new float[Count], _omega = new float[Count];
        float _windAngle = float.NaN;

        public OceanWaves()
        {
            for (int i = 0; i < Count; i++)
            {
                // Deep-water dispersion, w = sqrt(g k).
                _k[i] = 2 * Mathf.PI / (float)WaterRules.WaveLength(i);
                float w = Mathf.Sqrt(Gravity * _k[i]);
                // Each omega is rounded to a whole multiple of Omega0, at least 1, so every octave
                // repeats within 2π/Omega0 ≈ 1000 s and the wave field loops at LoopSeconds
                // without a seam.
                _omega[i] = Mathf.Max(1f, Mathf.Round(w / Omega0)) * Omega0;
            }
            // Starts with a fixed strength of 0.3 and dt 0, so the wind angle snaps straight to
            // the current wind.
            Update(EnvironmentState.WindDirection, 0.3f, 0f, 0f);
        }

        static readonly Vector2 SwellDirection = new Vector2(0.22f, -0.975f).normalized;
        static readonly bool[] IsSwell = { true, true, false, false, false, false };

        /// <summary>
        /// Re-aims the wind octaves at the wind (turned at 3 deg/s so a shift reads as a turn,
        /// not a snap) and sets every octave's amplitude from wind strength and gust.
        /// </summary>
        public void Update(Vector2 windDir, float strength, float gust, float dt)
        {
            float target = Mathf.Atan2(windDir.y, windDir.x);
            // The first call, or a dt of zero or less, snaps to the wind; otherwise the angle
            // turns at most 3° × dt toward it, along the shortest way around.
            _windAngle = (float.IsNaN(_windAngle) || dt <= 0f) ? target : Mathf.MoveTowardsAngle(
                _windAngle * Mathf.Rad2Deg, target * Mathf.Rad2Deg, 3f * dt) * Mathf.Deg2Rad;
            strength = Mathf.Clamp01(strength);
            // Wind octaves range from 0.25 times steepness/k at calm to 2.75 at full strength, and
            // gusts add up to 12% more.
            float windScale = (0.25f + 2.5f * strength) * (1f + 0.12f * Mathf.Clamp01(gust));
            float swellScale = 0.7f + strength;
            float swellAngle = Mathf.Atan2(SwellDirection.y, SwellDirection.x);
            float amplitudeStacked = 0;
            for (int i = 0; i < Count; i++)
            {
                // Amplitude is steepness divided by k, so longer waves have larger amplitude at
                // the same steepness.
                float amp = (float)WaterRules.WaveSteepness(i) / _k[i] * (IsSwell[i] ? swellScale : windScale);
                float angle = (IsSwell[i] ? swellAngle : _windAngle) + (float)WaterRules.WaveOffsetDegrees(i) * Mathf.Deg2Rad;
                A[i] = new Vector4(Mathf.Cos(angle), Mathf.Sin(angle), _k[i], amp);
                amplitudeStacked += _k[i] * amp;
            }
            for (int i = 0; i < Count; i++)
            {
                // Choppiness is shared out so that the sum of k·A·choppy equals 0.42, which keeps
                // the combined horizontal pinch below folding; when the sea is flat the factor is
                // 0.
                float choppy = amplitudeStacked > 1e-5f ? Choppiness / amplitudeStacked : 0f;
                B[i] = new Vector4(_omega[i], (float)WaterRules.WavePhase(i), choppy, 0);
            }
        }

        /// <summary>Sum of peak amplitudes A (displacement bound).</summary>
        public float MaxAmplitude
        {
            get { float m = 0; for (int i = 0; i < Count; i++) m += A[i].w; return m; }
        }

        /// <summary>
        /// Fades an octave out as the sample footprint grows relative to its wavelength.
        /// Clamped to [0,1]: the fade never amplifies an octave.
        /// </summary>
        static float OctaveFade(float k, float footprint)
        {
            // The fade starts when the footprint reaches 12% of a wavelength and the octave is
            // gone by 45%; with the default 2 m footprint, a 10 m wave is fully faded.
            float x = Mathf.Clamp01((footprint * k * (1f / (2f * Mathf.PI)) - 0.12f) / 0.33f);
            return 1f - x * x * (3f - 2f * x);
        }

        static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Wave amplitude factor: fades waves out in shallow water and, while the camera is
        /// close to the sea, calms them near the camera.
        /// </summary>
        public static float AmpFactor(float x, float z, float depthM, Vector3 cam, float camAboveSea)
        {
            float shallow = Smooth(0.05f, 2.5f, depthM);
            // Settle is 1 when the camera is 0.6 m or less above the sea and 0 at 1.6 m or more.
            float settle = 1f - Smooth(0.6f, 1.6f, camAboveSea);
            float dx = x - cam.x, dz = z - cam.z;
            float lateral = Mathf.Sqrt(dx * dx + dz * dz);
            // Near the camera, waves drop to 12% within 1 m laterally and return to full strength
            // at 8 m.
            float runway = Mathf.Lerp(0.12f, 1f, Smooth(1f, 8f, lateral));
            return shallow * Mathf.Lerp(1f, runway, settle);
        }

        /// <summary>Gerstner height sum, each octave faded by the sample footprint.</summary>
        public float Height(float x, float z, float t, float ampMul, float footprint = 2f)
        {
            float h = 0;
            for (int i = 0; i < Count; i++)
            {
                var a = A[i]; var b = B[i];
                // Only the vertical component is summed; the horizontal Gerstner offset is left
                // out, so height is read at the undisplaced point.
                float ph = a.z * (a.x * x + a.y * z) - b.x * t + b.y;
                h += a.w * ampMul * OctaveFade(a.z, footprint) * Mathf.Sin(ph);
            }
            return h;
        }
    }
}
