/*
 * Turns a day fraction into the scene's lighting on each Apply call: it derives sun and moon
 * directions, points the single directional light at whichever source is up, and fills a
 * SkyRenderer.Frame with sky, star, cloud, haze and fog inputs. Heavier work is throttled on
 * unscaled time: the ambient SH probe and its trilight colours are recomputed at most every half
 * second unless the sun's height moves, and global GI plus the script-driven reflection probe
 * refresh every four seconds. Results are also published to EnvironmentState, the water material,
 * the camera background and an optional night volume.
 */
using System.Reflection;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// Lighting driven from <see cref="DayNight.SunDirection"/>: sky LUTs, an SH probe for the ambient, stars,
    /// clouds, height haze and the light-shaft mask.
    /// </summary>
    internal sealed class DayNightCycle
    {
        /// <summary>
        /// Peak sun brightness; it scales the atmospheric transmittance for the light colour,
        /// EnvironmentState.SunColor and the sun disk tint.
        /// </summary>
        private const float SunIlluminance = 3.0f;
        private const float SkyBoost = 2.6f;
        private const float MoonIlluminance = 0.22f;
        /// <summary>
        /// Sun height (y of the unit direction) below which the directional light follows the moon
        /// instead of the sun.
        /// </summary>
        private const float SwitchElevation = -0.04f;
        /// <summary>
        /// Scales the whole ambient SH probe and also limits how far the warm Mie tint blends in at
        /// low sun.
        /// </summary>
        private const float AmbientBoost = 0.75f;
        private const float GroundAlbedo = 0.2f;

        private const float HazeDensity = 4.5f;
        private const float HazeFalloff = 1.0f / 22f;
        private static readonly Color MoonTint = new Color(0.62f, 0.74f, 1.0f);
        private static readonly Color GroundTint = new Color(1.0f, 0.86f, 0.68f);
        private readonly Light _light;
        private readonly Material _sky;
        private readonly Material _water;
        private readonly Camera _camera;
        /// <summary>
        /// Any component with a public instance field named weight; Apply writes a night blend into
        /// it through _volumeWeight.
        /// </summary>
        private readonly Component _nightVolume;
        /// <summary>
        /// Stays null when there is no night volume or its type has no such field, which turns that
        /// write off.
        /// </summary>
        private readonly FieldInfo _volumeWeight;
        private readonly SkyRenderer _skyRenderer;

        /// <summary>Static sky reflection probe, refreshed by script together with the slow environment update.</summary>
        private readonly ReflectionProbe _skyProbe;

        /// <summary>
        /// Unscaled-time deadline for the next DynamicGI and reflection probe refresh, pushed 4 s
        /// ahead each time.
        /// </summary>
        private float _nextEnvUpdate;
        /// <summary>
        /// Unscaled-time deadline for recomputing the SH probe, pushed 0.5 s ahead each time.
        /// </summary>
        private float _nextProbeUpdate;
        private SphericalHarmonicsL2 _probe;
        /// <summary>
        /// False until the first probe exists; ambient RenderSettings are not written before then.
        /// </summary>
        private bool _hasProbe;
        private Color _skyAverage;
        /// <summary>
        /// Horizon average from AmbientProbe; it feeds the fallback fog, camera background, water
        /// horizon and shaft mask reference.
        /// </summary>
        private Color _horizonAverage;
        private Color _zenith;
        /// <summary>
        /// EvaluateTrilight relies on this order: index 0 is up, 1 is down, 2 to 5 are the
        /// horizontal axes.
        /// </summary>
        private static readonly Vector3[] TriDirs =
        {
            Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back,
        };
        /// <summary>
        /// Static output buffer reused by each evaluation, so a probe refresh allocates no array.
        /// </summary>
        private static readonly Color[] TriResults = new Color[6];

        /// <summary>Assigned, not added: <see cref="RenderSettings.ambientMode"/> stays Trilight.</summary>
        private Color _ambUp, _ambSide, _ambDown;

        /// <summary>Night blend 0..1 from the shared astronomy (what gated gameplay and sleeping read).</summary>
        public float Night { get { return 1.0f - Daylight; } }

        /// <summary>Daylight 0..1 from the shared astronomy.</summary>
        public float Daylight { get; private set; } = 1.0f;

        /// <summary>
        /// Set when new trilight colours exist; Apply copies them to RenderSettings once and clears
        /// it.
        /// </summary>
        private bool _probeDirty;
        /// <summary>
        /// Negative until the first Apply, which makes that call refresh the probe and the
        /// environment at once.
        /// </summary>
        private float _lastFraction = -1f;
        /// <summary>
        /// A y of -2 lies outside any unit direction, so the first sun-height comparison always
        /// exceeds 0.01.
        /// </summary>
        private Vector3 _probeSun = new Vector3(0f, -2f, 0f);
        private float _windTime;
        /// <summary>
        /// Negative means no previous frame, so the first dt is 0.
        /// </summary>
        private float _lastFrameTime = -1f;

        public DayNightCycle(Light light, Material sky, Material water, Camera camera, Component nightVolume)
        {
            _light = light;
            _sky = sky;
            _water = water;
            _camera = camera;
            _nightVolume = nightVolume;
            // Looked up by reflection so any component type with a public weight field can be
            // driven.
            if (nightVolume != null) _volumeWeight = nightVolume.GetType().GetField("weight",
                BindingFlags.Public | BindingFlags.Instance);
            _skyRenderer = new SkyRenderer();
            // The probe is parented under the light's parent when there is one.
            _skyProbe = CreateSkyProbe(light != null ? light.transform.parent : null);
            if (_sky != null) RenderSettings.skybox = _sky;
            if (_light != null) _light.shadows = LightShadows.Soft;
        }

        /// <summary>Releases the sky renderer's resources and destroys the reflection probe.</summary>
        public void Dispose()
        {
            _skyRenderer.Dispose();
            if (_skyProbe != null) Object.Destroy(_skyProbe.gameObject);
        }

        /// <summary>Realtime probe refreshed by script and time-sliced one cubemap face at a time; the box covers the
        /// whole world.</summary>
        private static ReflectionProbe CreateSkyProbe(Transform parent)
        {
            var go = new GameObject("SkyReflectionProbe");
            if (parent != null) go.transform.SetParent(parent, false);
            var probe = go.AddComponent<ReflectionProbe>();
            probe.mode = ReflectionProbeMode.Realtime;
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
            probe.size = new Vector3(40000f, 8000f, 40000f);
            probe.center = Vector3.zero;
            probe.boxProjection = false;
            probe.importance = 0;
            probe.cullingMask = 0;
            probe.clearFlags = ReflectionProbeClearFlags.Skybox;
            probe.resolution = 128;
            probe.hdr = true;
            probe.shadowDistance = 0f;
            probe.nearClipPlane = 0.5f;
            probe.farClipPlane = 50f;
            probe.intensity = 1f;
            return probe;
        }

        /// <summary>
        /// Smoothstep between edges a and b, e.g. Smooth(-0.02, 0.03, 0.005) gives t = 0.5 and
        /// returns 0.5; with a &gt; b the ramp runs downward.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3 - 2 * t);
        }

        private static Vector3 SunDirectionGame(float f)
        {
            // Converts DayNight's vector type to a Vector3 that is still in game axes.
            var v = DayNight.SunDirection(f);
            return new Vector3(v.X, v.Y, v.Z);
        }

        private static Vector3 ToUnityDir(Vector3 game)
        {
            return GameSpace.ToUnity(game.x, game.y, game.z).normalized;
        }

        private static Color ToColor(Vector3 v) { return new Color(v.x, v.y, v.z, 1f); }

        /// <summary>
        /// Splits a linear colour into a normalized colour and an intensity, e.g. (3, 1.5, 0.6)
        /// gives colour (1, 0.5, 0.2) in gamma space and intensity 3.
        /// </summary>
        private static void SetLight(Light l, Color linear)
        {
            float peak = Mathf.Max(linear.r, Mathf.Max(linear.g, linear.b));
            // A near-black input sets intensity 0, keeps the previous colour and avoids dividing
            // by zero.
            if (peak <= 1e-5f) { l.intensity = 0f; return; }
            l.color = new Color(linear.r / peak, linear.g / peak, linear.b / peak).gamma;
            l.intensity = peak;
        }

        public void Apply(float fraction)
        {
            // Wraps into [0, 1): 1.25 becomes 0.25 and -0.25 becomes 0.75.
            fraction -= Mathf.Floor(fraction);
            bool first = _lastFraction < 0f;
            _lastFraction = fraction;
            float now = Time.unscaledTime;
            // dt is capped at 0.25 s, so a 2 s stall advances wind and the sky renderer by only
            // 0.25 s.
            float dt = _lastFrameTime < 0f ? 0f : Mathf.Min(now - _lastFrameTime, 0.25f);
            _lastFrameTime = now;

            Vector3 sun = ToUnityDir(SunDirectionGame(fraction));
            // The moon sits opposite the sun with a fixed offset, so it is up roughly while the
            // sun is down.
            Vector3 moon = (-sun + new Vector3(0.15f, 0.25f, 0.2f)).normalized;
            Daylight = DayNight.Daylight(fraction);
            float night = 1f - Daylight;
            float elevation = sun.y;
            // Transmittance is skipped (zero) once the sun is more than 0.12 below the horizon.
            Vector3 sunT = elevation > -0.12f ? SkyModel.Transmittance(sun) : Vector3.zero;
            Color sunTint = ToColor(sunT * SunIlluminance);
            float sunUp = Smooth(-0.02f, 0.03f, elevation);
            sunTint *= sunUp;

            // Below twilight the moon takes over as the light source.
            float moonUp = Smooth(-0.05f, 0.25f, moon.y);
            // Reversed edges: the moon fades in as the sun sinks, e.g. at elevation -0.04 t is
            // 0.167 and visibility about 0.07, reaching 1 at -0.14.
            float moonVisibility = Smooth(-0.02f, -0.14f, elevation);
            Color moonTint = MoonTint * (MoonIlluminance * moonUp * moonVisibility);

            if (_light != null)
            {
                // Near the switch both sources are dim: the sun term reaches zero at -0.04, which
                // keeps the swap from popping.
                bool useSun = elevation > SwitchElevation;
                Vector3 lightDir = useSun ? sun : moon;
                if (lightDir.y < 0.07f) // keep shadow projections finite near the horizon
                {
                    lightDir = new Vector3(lightDir.x, 0.07f, lightDir.z).normalized;
                }

                _light.transform.rotation = Quaternion.LookRotation(-lightDir, Vector3.up);
                if (useSun)
                {
                    // Smooth(-0.04, 0.04) fades the sun light to zero exactly at SwitchElevation.
                    SetLight(_light, sunTint * Smooth(SwitchElevation, 0.04f, elevation));
                    _light.shadowStrength = 1f;
                }
                else
                {
                    SetLight(_light, moonTint);
                    _light.shadowStrength = 0.85f; // moon shadows read softer
                }
                // A light too dim to matter is switched off, which also skips its shadow pass.
                _light.enabled = _light.intensity > 0.002f;
            }

            float sunSky = 24.504421f;
            float moonSky = 0.9883451f * moonUp;
            // The night floor is 40 % strength by day and rises to 100 % at full night.
            Color nightFloor = new Color(0.0016f, 0.0024f, 0.0048f) * (0.4f + 0.6f * night);
            // Sky LUTs are updated every call; only the ambient probe below is throttled.
            _skyRenderer.UpdateLuts(sun, moon);

            // Recomputes on the first call, every 0.5 s, or as soon as the sun's height changes by
            // more than 0.01.
            if (first || now >= _nextProbeUpdate || Mathf.Abs(sun.y - _probeSun.y) > 0.01f)
            {
                _nextProbeUpdate = now + 0.5f;
                _probeSun = sun;
                _probe = SkyModel.AmbientProbe(sun, sunSky, moon, moonSky, nightFloor, sunTint, moonTint,
                    GroundAlbedo, GroundTint, out _skyAverage, out _horizonAverage);
                _probe *= AmbientBoost;
                EvaluateTrilight();
                _hasProbe = true;

                // Zenith radiance plus the night floor, used only for the water's sky colour.
                var zenith = SkyModel.Radiance(Vector3.up, sun, 0.78f, 8, 4) * sunSky
                             + new Vector3(nightFloor.r, nightFloor.g, nightFloor.b);
                _zenith = ToColor(zenith);
            }

            // Disk presence from the refracted direction.
            Vector3 lifted = sun + Vector3.up * 0.024f;
            Vector3 refracted = lifted.normalized;
            Color sunDiskTint = ToColor((refracted.y > -0.12f ? SkyModel.Transmittance(refracted) : Vector3.zero) * SunIlluminance)
                * Smooth(-0.045f, 0f, elevation);
            // Clouds take sun light down to -0.07 and moon light below, a different threshold from
            // the directional light's switch.
            bool useSunShad = elevation > -0.07f;
            Color shadowLight = useSunShad ? sunDiskTint : moonTint;

            // Cloud coverage drifts slowly between 0.32 and 0.52.
            float coverage = 0.42f + 0.10f * Mathf.Sin(Time.timeSinceLevelLoad * 0.0011f + 1.3f);
            // Stars make one full turn per day fraction.
            float starRotation = fraction * Mathf.PI * 2f;

            var frame = new SkyRenderer.Frame
            {
                Sun = sun,
                Moon = moon,
                SunSky = sunSky,
                MoonSky = moonSky,
                SkyScale = 1f,
                Night = night,
                MoonVisibility = Smooth(-0.05f, 0.05f, moon.y) * Smooth(0.2f, 0.7f, night),
                SunTransmittance = ToColor(sunT) * sunUp,
                SunDiskScale = 54f,
                NightFloor = nightFloor,
                StarIntensity = Smooth(0.45f, 0.95f, night) * 0.70f,
                StarRotation = starRotation,
                CloudCoverage = coverage,
                CloudLight = shadowLight,
                CloudLightDir = useSunShad ? sun : moon,
                CloudAmbient = _skyAverage * 1.25f + nightFloor * 2.0f,
                HazeDensity = HazeDensity,
                HazeFalloff = HazeFalloff,
                SeaLevel = EnvironmentState.SeaLevel,
                MieTint = Color.Lerp(Color.white, new Color(1.0f, 0.76f, 0.50f), (1f - Smooth(0.05f, 0.5f, elevation)) * AmbientBoost),
                FallbackFogColor = Clamp01(_horizonAverage).gamma,
                FallbackFogDensity = 0.0045f,
            };
            // dt here is the capped frame delta from above.
            _skyRenderer.Push(in frame, dt);

            // Ambient colours are written only after a new probe; they are converted to gamma for
            // RenderSettings.
            if (_hasProbe && _probeDirty)
            {
                _probeDirty = false;
                RenderSettings.ambientMode = AmbientMode.Trilight;
                RenderSettings.ambientIntensity = 1f;
                RenderSettings.ambientSkyColor = _ambUp.gamma;
                RenderSettings.ambientEquatorColor = _ambSide.gamma;
                RenderSettings.ambientGroundColor = _ambDown.gamma;
            }
            RenderSettings.reflectionIntensity = 1f;
            if (_camera != null) _camera.backgroundColor = Clamp01(_horizonAverage).gamma;

            EnvironmentState.SunDirection = sun;
            EnvironmentState.SunColor = sunTint;
            EnvironmentState.NightBlend = night;
            UpdateWind(dt);

            // Shafts run at 0.9 for a low sun, drop to 0.25 once elevation passes 0.6, and vanish
            // as sunUp reaches 0.
            SkyRenderer.ShaftStrength = Mathf.Lerp(0.9f, 0.25f, Smooth(0.15f, 0.6f, elevation)) * sunUp;
            // Reference is 0.7 times the horizon sum with a floor of 0.2, e.g. a horizon of (0.1,
            // 0.1, 0.1) gives 0.21.
            SkyRenderer.ShaftMaskReference = Mathf.Max(0.2f, (_horizonAverage.r + _horizonAverage.g + _horizonAverage.b) * 0.7f);

            // Water colours are set only when its shader exposes _SkyZenith.
            if (_water != null && _water.HasProperty("_SkyZenith"))
            {
                _water.SetColor("_SkyZenith", Clamp01(_zenith).gamma);
                _water.SetColor("_SkyHorizon", Clamp01(_horizonAverage * 0.8f).gamma);
                // Follows the smoothed daylight curve, not the raw sun elevation
                if (_water.HasProperty("_Daylight")) _water.SetFloat("_Daylight", Mathf.Max(Daylight, 0.05f));
            }
            if (_volumeWeight != null && _nightVolume != null)
            {
                // Weight runs from 0 at night 0.15 to 1 at night 0.85.
                _volumeWeight.SetValue(_nightVolume, Smooth(0.15f, 0.85f, night));
            }

            if (first || now >= _nextEnvUpdate)
            {
                _nextEnvUpdate = now + 4f;
                DynamicGI.UpdateEnvironment();
                // Rendered only while the probe is active; the probe uses time slicing, so a
                // refresh can span frames.
                if (_skyProbe != null && _skyProbe.isActiveAndEnabled) _skyProbe.RenderProbe();
            }
        }

        private void EvaluateTrilight()
        {
            // Samples the scaled SH probe at the six axes into the shared buffer.
            _probe.Evaluate(TriDirs, TriResults);
            _ambUp = Clamp0(TriResults[0]);
            _ambDown = Clamp0(TriResults[1]);
            // The side colour is the mean of the four horizontal axes, matching Trilight's single
            // equator colour.
            _ambSide = Clamp0((TriResults[2] + TriResults[3] + TriResults[4] + TriResults[5]) * 0.25f);
            // Picked up by the next Apply, which writes RenderSettings.
            _probeDirty = true;
        }

        /// <summary>
        /// Drops negative SH ringing per channel and forces alpha to 1.
        /// </summary>
        private static Color Clamp0(Color c) { return new Color(Mathf.Max(c.r, 0f), Mathf.Max(c.g, 0f), Mathf.Max(c.b, 0f), 1f); }

        private static Color Clamp01(Color c) { return new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f); }

        /// <summary>
        /// Wind is driven by accumulated capped dt, so it pauses with long stalls instead of
        /// jumping.
        /// </summary>
        private void UpdateWind(float dt)
        {
            _windTime += dt;
            float t = _windTime;
            // Steady prevailing wind with slow meandering
            float meander = (Mathf.Sin(t * 0.021f) * 0.6f + Mathf.Sin(t * 0.053f + 1.7f) * 0.4f) * 15f * Mathf.Deg2Rad;
            // Base heading is about -46 degrees; meander swings it up to 15 degrees either way.
            float baseAngle = Mathf.Atan2(-0.72f, 0.69f);
            float angle = baseAngle + meander;
            EnvironmentState.WindDirection = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // Strength stays between 0.21 and 0.39.
            float strength = 0.30f + 0.06f * Mathf.Sin(t * 0.013f + 0.4f) + 0.03f * Mathf.Sin(t * 0.071f);
            EnvironmentState.WindStrength = strength;
            // Overlapping gust cycles
            float gust = 0.5f * Mathf.Sin(t * 0.37f) + 0.3f * Mathf.Sin(t * 0.83f + 2.1f) + 0.2f * Mathf.Sin(t * 1.71f + 4.2f);
            // Three sines summed into [-1, 1] are remapped to [0, 1], then smoothstepped between
            // 0.05 and 0.85.
            EnvironmentState.WindGust = Mathf.Clamp01(Smooth(0.05f, 0.85f, gust * 0.5f + 0.5f));
        }
    }
}
