using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.World
{
    internal class AnimalAvatar : AvatarBase
    {
        private struct Joint
        {
            public Transform Bone;
            public Quaternion Rest;
            public Vector3 Axis;
            public int Leg;
            public bool Knee;
        }

        private readonly Transform _model;
        private readonly string _species;
        private readonly List<(SkinnedMeshRenderer Renderer, Mesh Source, Material[] Mats)> _surfaces = new List<(SkinnedMeshRenderer, Mesh, Material[])>();
        private readonly List<Joint> _joints = new List<Joint>();
        private readonly float _deathLift;
        private float _phase;
        private float _idle;
        private float _gait;
        private float _death;

        public AnimalAvatar(AvatarKit kit, string species) : base(kit, species)
        {
            _species = species;
            var prefab = Resources.Load<GameObject>("AlleToAnimals/" + species);
            if (prefab == null) throw new InvalidOperationException("Missing wildlife model: " + species);
            _model = UnityEngine.Object.Instantiate(prefab, Go.transform, false).transform;
            foreach (var renderer in _model.GetComponentsInChildren<Renderer>())
            {
                var mats = renderer.sharedMaterials;
                bool eye = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    eye |= mats[i].name.Contains("-eye");
                    mats[i] = kit.Characters.AnimalMaterial(mats[i].name);
                }
                renderer.sharedMaterials = mats;
                AddRenderer(renderer, eye ? new Color(0.025f, 0.018f, 0.012f) : Color.white);
                if (!(renderer is SkinnedMeshRenderer skinned)) continue;
                _surfaces.Add((skinned, skinned.sharedMesh, mats));
                skinned.updateWhenOffscreen = false;
                var bounds = skinned.localBounds;
                bounds.Expand(bounds.size * 0.4f);
                skinned.localBounds = bounds;
            }
            _deathLift = kit.Characters.AnimalDeathLift(_model, species);
            foreach (var transform in _model.GetComponentsInChildren<Transform>())
            {
                int leg = LegIndex(species, transform.name, out bool knee);
                bool head = transform.name == "Head" || (species == "boar" && transform.name == "head");
                if (leg >= 0 || head) _joints.Add(new Joint { Bone = transform, Rest = transform.localRotation, Axis = transform.InverseTransformDirection(Go.transform.right).normalized, Leg = leg, Knee = knee });
            }
            if (_joints.Count < 5) throw new InvalidOperationException("Wildlife rig incomplete: " + species);
            ApplyQuality(GraphicsQuality.Tier);
            GraphicsQuality.Changed += ApplyQuality;
            _phase = UnityEngine.Random.value * TwoPi; _idle = UnityEngine.Random.value * TwoPi;
        }

        private void ApplyQuality(GraphicsTier tier)
        {
            int variation = GraphicsQuality.Pick(0, 3, 6, 12);
            foreach (var surface in _surfaces)
            {
                surface.Renderer.sharedMesh = Kit.Characters.AnimalCoat(surface.Source, variation, surface.Mats, surface.Renderer.bones, _species);
                var mats = new Material[surface.Mats.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = variation == 0 ? surface.Mats[i] : Kit.Characters.AnimalFur(surface.Mats[i], _species);
                surface.Renderer.sharedMaterials = mats;
                var bounds = surface.Source.bounds;
                bounds.Expand(bounds.size * 0.4f);
                var scale = surface.Renderer.transform.lossyScale;
                float minimum = Mathf.Max(0.0001f, Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z))));
                if (variation > 0) bounds.Expand(0.3f / minimum);
                surface.Renderer.localBounds = bounds;
            }
        }

        protected override void OnDispose() => GraphicsQuality.Changed -= ApplyQuality;

        private static int LegIndex(string species, string name, out bool knee)
        {
            knee = false;
            string[] upper, lower;
            switch (species)
            {
                case "wolf": upper = new[] { "FrontLeg1_L", "FrontLeg1_R", "BackLeg1_L", "BackLeg1_R" }; lower = new[] { "FrontLeg2_L", "FrontLeg2_R", "BackLeg2_L", "BackLeg2_R" }; break;
                case "deer": upper = new[] { "Frontleg_L", "Frontleg_R", "Backleg_L", "Backleg_R" }; lower = new[] { "Frontleg_L.001", "Frontleg_R.001", "Backleg_L.001", "Backleg_R.001" }; break;
                case "hare": upper = new[] { "FrontUpLeg_L", "FrontUpLeg_R", "BackUpLeg_L", "BackUpLeg_R" }; lower = new[] { "FrontLeg_L", "FrontLeg_R", "BackLeg_L", "BackLeg_R" }; break;
                case "boar": upper = new[] { "body.001_L", "body.001_R", "body_L", "body_R" }; lower = new[] { "body.001_L.001", "body.001_R.001", "body_L.001", "body_R.001" }; break;
                default: upper = new[] { "FrontLeg_L", "FrontLeg_R", "BackLeg_L", "BackLeg_R" }; lower = new[] { "FrontKnee_L", "FrontKnee_R", "BackKnee_L", "BackKnee_R" }; break;
            }
            int index = Array.IndexOf(upper, name);
            if (index >= 0) return index;
            index = Array.IndexOf(lower, name);
            knee = index >= 0;
            return index;
        }

        protected override void OnAnimate(string anim, float dt)
        {
            bool dead = anim == "dead";
            bool moving = !dead && (anim == "walk" || anim == "run" || anim == "flee");
            _gait = Damp(_gait, moving ? 1f : 0f, 9f, dt);
            _phase += dt * (anim == "flee" || anim == "run" ? 11f : 6f);
            _idle += dt;
            _death = Damp(_death, dead ? 1f : 0f, 5f, dt);
            _model.localRotation = Quaternion.Euler(0f, 0f, _death * 85f);
            _model.localPosition = Vector3.up * (_deathLift * _death);
            foreach (var j in _joints)
            {
                float angle;
                if (j.Leg < 0)
                {
                    angle = Mathf.Sin(_idle * 0.8f) * 2f + (anim == "attack" ? Mathf.Sin(_idle * 12f) * 18f : 0f);
                }
                else
                {
                    float lead = j.Leg == 0 || j.Leg == 3 ? 0f : Mathf.PI;
                    if (_species == "hare") lead = j.Leg < 2 ? 0f : Mathf.PI;
                    float swing = Mathf.Sin(_phase + lead);
                    angle = (j.Knee ? Mathf.Max(0f, -swing) * 25f : swing * 22f) * _gait;
                }
                j.Bone.localRotation = j.Rest * Quaternion.AngleAxis(angle * (1f - _death), j.Axis);
            }
        }
    }

    /// <summary>Shared day/night world visual setup.</summary>
    internal static class Atmosphere
    {
        public const float FogDensity = 0.00075f;
        public const string PostFxDay = "AlleToGraphics/PostFX_Day";
        public const string PostFxNight = "AlleToGraphics/PostFX_Night";
        public static readonly Vector3 SunDirection = new Vector3(-0.82f, 0.42f, -0.3f).normalized;

        public static Light CreateSun(Transform parent)
        {
            var sun = new GameObject("Sun");
            sun.transform.SetParent(parent, false);
            sun.transform.rotation = Quaternion.LookRotation(-SunDirection, Vector3.up);
            var directional = sun.AddComponent<Light>();
            directional.type = LightType.Directional;
            directional.color = WorldPalette.Srgb(WorldPalette.Sun);
            directional.intensity = 1.55f;
            directional.shadows = LightShadows.Soft;
            directional.shadowStrength = 0.8f;
            directional.renderMode = LightRenderMode.ForcePixel;
            return directional;
        }

        public static void DisableOtherSuns(Light ours, List<Light> disabled)
        {
            foreach (var light in FindAll<Light>())
                if (light != ours && light.type == LightType.Directional && light.enabled) { light.enabled = false; disabled.Add(light); }
        }

        public static Component CreatePostFx(Transform parent)
        {
            var dayPrefab = Resources.Load<GameObject>(PostFxDay);
            var nightPrefab = Resources.Load<GameObject>(PostFxNight);
            if (dayPrefab == null) Debug.LogWarning("[AlleTo.World] No post-processing volume (Resources/AlleToGraphics/PostFX_Day). Run AlleTo > Graphics > Setup Post Processing.");
            else UnityEngine.Object.Instantiate(dayPrefab, parent, false).name = "PostFX_Day";
            if (nightPrefab == null) return null;
            var nightGo = UnityEngine.Object.Instantiate(nightPrefab, parent, false);
            nightGo.name = "PostFX_Night";
            var volumeType = Type.GetType("UnityEngine.Rendering.Volume, Unity.RenderPipelines.Core.Runtime", false);
            return volumeType == null ? null : nightGo.GetComponent(volumeType);
        }

        // URP reads per-camera settings from a UniversalAdditionalCameraData component.
        // Referenced by type name so this file still compiles before the package exists.
        private static void ConfigureUrpCamera(Camera cam)
        {
            var type = Type.GetType("UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, Unity.RenderPipelines.Universal.Runtime", false);
            if (type == null) return;
            var data = cam.GetComponent(type);
            if (data == null) data = cam.gameObject.AddComponent(type);
            SetProperty(data, type, "renderPostProcessing", true);
            SetProperty(data, type, "renderShadows", true);
            SetEnum(data, type, "antialiasing", "SubpixelMorphologicalAntiAliasing");
            SetEnum(data, type, "antialiasingQuality", "High");
            SetProperty(data, type, "stopNaN", true);
            SetProperty(data, type, "dithering", true);
        }

        private static void SetProperty(object target, Type t, string name, object value)
        {
            var property = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property == null || !property.CanWrite) return;
            try { property.SetValue(target, value); } catch (Exception e) { Debug.LogWarning("[AlleTo.World] camera " + name + ": " + (e.InnerException ?? e).Message); }
        }

        private static void SetEnum(object target, Type t, string name, string value)
        {
            var property = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property == null || !property.CanWrite || !property.PropertyType.IsEnum) return;
            try { property.SetValue(target, Enum.Parse(property.PropertyType, value)); } catch (Exception e) { Debug.LogWarning("[AlleTo.World] camera " + name + ": " + (e.InnerException ?? e).Message); }
        }

        public static void ConfigureSky(Material sky)
        {
            if (sky == null) return;
            if (sky.HasProperty("_ZenithColor"))
            {
                sky.SetColor("_ZenithColor", WorldPalette.Srgb(WorldPalette.SkyZenith));
                sky.SetColor("_HorizonColor", WorldPalette.Srgb(WorldPalette.SkyHorizon));
                sky.SetColor("_GlowColor", WorldPalette.Srgb(WorldPalette.SunGlow));
                sky.SetVector("_SunDirection", SunDirection);
            }
        }

        public static void ApplyRenderSettings(Material sky, Light sun)
        {
            RenderSettings.sun = sun;
            if (sky != null) RenderSettings.skybox = sky;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = WorldPalette.Srgb(WorldPalette.AmbientSky);
            RenderSettings.ambientEquatorColor = WorldPalette.Srgb(WorldPalette.AmbientEquator);
            RenderSettings.ambientGroundColor = WorldPalette.Srgb(WorldPalette.AmbientGround);
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = FogDensity;
            RenderSettings.fogColor = WorldPalette.Srgb(WorldPalette.Fog);
            DynamicGI.UpdateEnvironment();
        }

        public static void ResetRenderSettings(Light sun, Material sky)
        {
            if (sun != null && RenderSettings.sun == sun) RenderSettings.sun = null;
            if (sky != null && RenderSettings.skybox == sky) RenderSettings.skybox = null;
            RenderSettings.fog = false;
        }

        public static Camera CreateCamera(Transform parent, out AudioListener listener)
        {
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.transform.SetParent(parent, false);
            cam.transform.position = new Vector3(0f, 30f, -6f);
            var camera = cam.AddComponent<Camera>();
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 6000f;
            camera.fieldOfView = 70f;
            camera.depth = 0f;
            camera.clearFlags = CameraClearFlags.Skybox;
            camera.backgroundColor = WorldPalette.Srgb(WorldPalette.Fog);
            camera.allowHDR = true;
            camera.allowMSAA = false;
            ConfigureUrpCamera(camera);
            listener = cam.AddComponent<AudioListener>();
            listener.enabled = !OtherListenerActive(listener);
            return camera;
        }

        private static T[] FindAll<T>() where T : UnityEngine.Object
        {
#if UNITY_2023_1_OR_NEWER
            return UnityEngine.Object.FindObjectsByType<T>();
#else
            return UnityEngine.Object.FindObjectsOfType<T>();
#endif
        }

        public static bool OtherListenerActive(AudioListener ours)
        {
            foreach (var listener in FindAll<AudioListener>()) if (listener != ours && listener.isActiveAndEnabled) return true;
            return false;
        }
    }
}
