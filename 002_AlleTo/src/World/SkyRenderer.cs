/*
 * Renders and publishes the GPU side of the sky. The constructor copies a LUT material from
 * Resources and creates three small lookup textures bound as shader globals. UpdateLuts redraws
 * those textures only when the sun or moon elevation has changed enough, and Push writes the
 * per-frame sky, cloud and fog globals from a Frame while advancing cloud drift. If the material
 * is missing, the instance stays invalid and UpdateLuts does nothing. Dispose frees what the
 * constructor created.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    public sealed class SkyRenderer
    {
        public const string LutMaterialPath = "AlleToGraphics/SkyLut";
        const int LutWidth = 96;
        const int LutHeight = 96;
        static readonly int RayleighId = Shader.PropertyToID("_AlleToSkyRayleigh");
        static readonly int MieId = Shader.PropertyToID("_AlleToSkyMie");
        static readonly int MoonLutId = Shader.PropertyToID("_AlleToSkyMoon");
        static readonly int SkyParamsId = Shader.PropertyToID("_AlleToSkyParams");
        static readonly int MoonDirId = Shader.PropertyToID("_AlleToMoonDir");
        static readonly int SunTransId = Shader.PropertyToID("_AlleToSunTransmittance");
        static readonly int FogParamsId = Shader.PropertyToID("_AlleToFogParams");
        static readonly int NightSkyId = Shader.PropertyToID("_AlleToNightSky");
        static readonly int SkyMiscId = Shader.PropertyToID("_AlleToSkyMisc");
        static readonly int CloudNoiseId = Shader.PropertyToID("_AlleToCloudNoise");
        static readonly int CloudLightId = Shader.PropertyToID("_AlleToCloudLight");
        static readonly int CloudLightDirId = Shader.PropertyToID("_AlleToCloudLightDir");
        static readonly int CloudAmbientId = Shader.PropertyToID("_AlleToCloudAmbient");
        static readonly int CloudOffsetId = Shader.PropertyToID("_AlleToCloudOffset");
        static readonly int LightSinElevId = Shader.PropertyToID("_LightSinElev");
        static readonly int MieTintId = Shader.PropertyToID("_AlleToMieTint");
        static readonly int WorldScaleId = Shader.PropertyToID("_AlleToWorldScale");

        readonly Material _lutMaterial;
        readonly RenderTexture _rayleigh;
        readonly RenderTexture _mie;
        readonly RenderTexture _moon;
        readonly RenderTargetIdentifier[] _mrt;
        readonly CommandBuffer _cmd;
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        Vector2 _cumulusDrift;
        Vector2 _cirrusDrift;

        public bool Valid => _lutMaterial != null;
        /// <summary>
        /// These hold the elevation sines the LUTs were last drawn for. For any y in -1..1, the -9
        /// start differs by more than both thresholds, so the first UpdateLuts draws both.
        /// </summary>
        float _lutSunSin = -9f;
        float _lutMoonSin = -9f;
        /// <summary>
        /// Records whether built-in fog was last switched on; starting true means a first Push with
        /// the screen-space path active turns fog off.
        /// </summary>
        bool _fogFallback = true;

        /// <summary>True when the screen-space atmosphere composite is active; while it is off the
        /// built-in fog is used instead.</summary>
        public static bool ScreenSpaceAtmosphere;

        public static float ShaftStrength = 0.2f;
        public static float ShaftMaskReference = 1.5f;

        public SkyRenderer()
        {
            var source = UnityEngine.Resources.Load<Material>(LutMaterialPath);
            // Without the material the constructor stops here: every texture, the target array and
            // the command buffer stay null, and Valid reports false.
            if (source == null)
            {
                Debug.LogWarning("[AlleTo.World] Missing Resources/AlleToGraphics/SkyLut (run AlleTo > Graphics > Setup); the sky falls back to black LUTs.");
                return;
            }

            _lutMaterial = new Material(source) { hideFlags = HideFlags.DontSave };
            _rayleigh = NewLut("AlleToSkyRayleigh");
            _mie = NewLut("AlleToSkyMie");
            _moon = NewLut("AlleToSkyMoon");
            // Pass 0 writes the Rayleigh and Mie textures at once through these two targets.
            _mrt = new RenderTargetIdentifier[] { _rayleigh, _mie };
            _cmd = new CommandBuffer { name = "AlleTo Sky LUT" };

            Shader.SetGlobalTexture(RayleighId, _rayleigh);
            Shader.SetGlobalTexture(MieId, _mie);
            Shader.SetGlobalTexture(MoonLutId, _moon);
        }

        static RenderTexture NewLut(string name)
        {
            // Uses half-float linear storage with clamp sampling and no mips; no depth buffer is
            // requested.
            var rt = new RenderTexture(LutWidth, LutHeight, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                useMipMap = false,
                hideFlags = HideFlags.DontSave
            };
            rt.Create();
            return rt;
        }

        public void UpdateLuts(Vector3 sun, Vector3 moon)
        {
            if (_lutMaterial == null) return;
            // Both thresholds apply to the sine of elevation: the sun LUTs redraw after a change
            // above 0.0015, the moon's after one above 0.004. A texture whose contents were lost
            // (IsCreated false) also forces a redraw and is recreated below.
            bool sunMoved = Mathf.Abs(sun.y - _lutSunSin) > 0.0015f || !_rayleigh.IsCreated();
            bool moonMoved = Mathf.Abs(moon.y - _lutMoonSin) > 0.004f || !_moon.IsCreated();
            if (!sunMoved && !moonMoved) return;

            _cmd.Clear();
            if (sunMoved)
            {
                if (!_rayleigh.IsCreated()) _rayleigh.Create();
                if (!_mie.IsCreated()) _mie.Create();
                // The shared property block is cleared before each pass so the moon draw cannot
                // inherit the sun's value, or the reverse.
                _block.Clear();
                _block.SetFloat(LightSinElevId, sun.y);
                _cmd.SetRenderTarget(_mrt, _rayleigh.depthBuffer);
                // Draws three procedural vertices with no mesh bound; where they land is decided
                // by the material's pass.
                _cmd.DrawProcedural(Matrix4x4.identity, _lutMaterial, 0, MeshTopology.Triangles, 3, 1, _block);
                _lutSunSin = sun.y;
            }
            if (moonMoved)
            {
                if (!_moon.IsCreated()) _moon.Create();
                _block.Clear();
                _block.SetFloat(LightSinElevId, moon.y);
                _cmd.SetRenderTarget(_moon);
                _cmd.DrawProcedural(Matrix4x4.identity, _lutMaterial, 1, MeshTopology.Triangles, 3, 1, _block);
                _lutMoonSin = moon.y;
            }
            // The buffer is executed right away rather than attached to a camera, so later
            // rendering sees the new LUTs.
            Graphics.ExecuteCommandBuffer(_cmd);
        }

        /// <summary>
        /// Holds the per-frame inputs for Push; each field is packed into a shader global, often
        /// sharing a vector with others.
        /// </summary>
        public struct Frame
        {
            public Vector3 Sun;
            public Vector3 Moon;
            public float SunSky;
            public float MoonSky;
            public float SkyScale;
            public float Night;
            public float MoonVisibility;

            public Color SunTransmittance;
            public float SunDiskScale;
            public Color NightFloor;
            public float StarIntensity;
            public float StarRotation;

            public float CloudCoverage;
            public Color CloudLight;
            public Vector3 CloudLightDir;
            public Color CloudAmbient;

            public float HazeDensity;
            public float HazeFalloff;
            public float SeaLevel;

            public Color MieTint;

            // Built-in fog used while the screen-space atmosphere is off
            public Color FallbackFogColor;
            public float FallbackFogDensity;
        }

        /// <summary>Pushes the per-frame sky, cloud and fog shader globals.</summary>
        public void Push(in Frame f, float dt)
        {
            // Cloud offsets move against the wind direction, faster in stronger wind: with
            // WindStrength 0.5 the drift is 0.01 per second, and cirrus moves 2.2 times as fast.
            // Wrapping at 896 and 2560 keeps the offsets bounded however long play runs.
            Vector2 wind = EnvironmentState.WindDirection;
            float drift = 0.004f + 0.012f * EnvironmentState.WindStrength;
            _cumulusDrift -= wind * (drift * dt);
            _cirrusDrift -= wind * (drift * 2.2f * dt);
            _cumulusDrift = new Vector2(Mathf.Repeat(_cumulusDrift.x, 896f),
                Mathf.Repeat(_cumulusDrift.y, 896f));
            _cirrusDrift = new Vector2(Mathf.Repeat(_cirrusDrift.x, 2560f), Mathf.Repeat(_cirrusDrift.y, 2560f));

            Shader.SetGlobalVector(WorldScaleId, new Vector4(20f, 0f, 0f, 0f));
            Shader.SetGlobalVector(MieTintId, new Vector4(f.MieTint.r, f.MieTint.g, f.MieTint.b, 1f));
            Shader.SetGlobalVector(SkyParamsId, new Vector4(f.SunSky, f.MoonSky, f.SkyScale, f.Night));
            Shader.SetGlobalVector(MoonDirId, new Vector4(f.Moon.x, f.Moon.y, f.Moon.z, f.MoonVisibility));
            Shader.SetGlobalVector(SunTransId, new Vector4(f.SunTransmittance.r, f.SunTransmittance.g, f.SunTransmittance.b, 1f));
            Shader.SetGlobalVector(NightSkyId, new Vector4(f.NightFloor.r, f.NightFloor.g, f.NightFloor.b, f.StarIntensity));

            // A missing noise texture forces a quality of 0 into SkyMisc.z; the w slot of that
            // vector carries time since level load.
            float cloudQuality = GraphicsQuality.Pick(1f, 2f, 3f, 3f);
            var noise = CloudNoise.Texture;
            if (noise != null) Shader.SetGlobalTexture(CloudNoiseId, noise);
            else cloudQuality = 0f;
            Shader.SetGlobalVector(SkyMiscId, new Vector4(f.StarRotation, f.CloudCoverage, cloudQuality, Time.timeSinceLevelLoad));
            // The sun disk scale rides in the w slot of the cloud light vector.
            Shader.SetGlobalVector(CloudLightId, new Vector4(f.CloudLight.r, f.CloudLight.g, f.CloudLight.b, f.SunDiskScale));
            Shader.SetGlobalVector(CloudLightDirId, f.CloudLightDir);
            Shader.SetGlobalVector(CloudAmbientId, new Vector4(f.CloudAmbient.r, f.CloudAmbient.g, f.CloudAmbient.b, 1f));
            Shader.SetGlobalVector(CloudOffsetId, new Vector4(_cumulusDrift.x, _cumulusDrift.y, _cirrusDrift.x, _cirrusDrift.y));

            // The static flag is read once so that FogParams.w and the fog switch below agree.
            bool screenSpace = ScreenSpaceAtmosphere;
            Shader.SetGlobalVector(FogParamsId, new Vector4(f.HazeDensity, f.HazeFalloff, f.SeaLevel, screenSpace ? 1f : 0f));

            bool fallback = !screenSpace;
            // This is true every frame while fallback fog is on, which keeps its density and
            // colour current, and once more on the frame it turns off. While the screen-space path
            // stays active, RenderSettings are left alone.
            if (fallback != _fogFallback || fallback)
            {
                _fogFallback = fallback;
                RenderSettings.fog = fallback;
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogDensity = f.FallbackFogDensity;
                RenderSettings.fogColor = f.FallbackFogColor;
            }
        }

        public void Dispose()
        {
            // The null checks matter because an instance whose material failed to load never
            // created these objects.
            if (_rayleigh != null) { _rayleigh.Release(); Object.Destroy(_rayleigh); }
            if (_mie != null) { _mie.Release(); Object.Destroy(_mie); }
            if (_moon != null) { _moon.Release(); Object.Destroy(_moon); }
            if (_lutMaterial != null) Object.Destroy(_lutMaterial);
            _cmd?.Release();
        }
    }
}
