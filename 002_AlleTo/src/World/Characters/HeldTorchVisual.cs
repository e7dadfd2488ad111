/*
 * Builds and drives a carried torch flame under a mount transform. Create makes a hidden child
 * object with a point light and, if the Fire material loads, an additive particle flame. SetLit
 * shows or hides it. While it is active, Update flickers the light. OnDestroy frees the material
 * copy this component owns.
 */
using UnityEngine;

namespace AlleTo.World.Characters
{
    // A carried torch: a flickering warm point light plus a small particle flame, parented to a mount.
    internal sealed class HeldTorchVisual : MonoBehaviour
    {
        // True when the dev override holds a torch and -propslit is on the command line.
        public static readonly bool DevLit = AvatarDevOverrides.Held == "torch"
            && System.Array.Exists(System.Environment.GetCommandLineArgs(), (a) => a.ToLowerInvariant() == "-propslit");

        /// <summary>
        /// Set only in Create. Update reads it without a null check, so instances are expected to
        /// come from Create.
        /// </summary>
        private Light _light;
        /// <summary>
        /// A per-instance copy of the Fire material, owned here. It stays null when the material
        /// fails to load.
        /// </summary>
        private Material _material;
        /// <summary>
        /// Starts false, which matches the inactive state Create leaves the object in.
        /// </summary>
        private bool _lit;

        public static HeldTorchVisual Create(Transform parent, int layer)
        {
            var go = new GameObject("TorchFlame");
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.44f, 0f);

            var visual = go.AddComponent<HeldTorchVisual>();
            visual._light = go.AddComponent<Light>();
            visual._light.type = LightType.Point;
            visual._light.color = new Color(1f, 0.55f, 0.22f);
            visual._light.range = 10f;
            visual._light.intensity = 2.2f;
            visual._light.shadows = LightShadows.None;
            // On the viewmodel layer, the light affects only that layer. Anywhere else, it lights
            // every layer except the viewmodel, so each copy lights only its own view.
            visual._light.cullingMask = layer == FirstPersonViewmodel.Layer
                ? (1 << layer)
                : ~(1 << FirstPersonViewmodel.Layer);

            Material sheet = WorldMaterials.Load("Fire", true);
            // Without the material no flame is built, but the light still works.
            if (sheet != null)
            {
                // A copy, so the blend and color changes below don't touch the shared loaded
                // material.
                visual._material = new Material(sheet);
                visual._material.SetFloat("_Mode", 1f);
                visual._material.SetFloat("_SrcBlend", 1f);
                visual._material.SetFloat("_DstBlend", 1f); // Additive
                visual._material.enableInstancing = false;
                visual._material.SetColor("_Color", new Color(2.4f, 2.2f, 2f, 1f));
                var ps = go.AddComponent<ParticleSystem>();
                // Stops and clears the new system so it is configured while not emitting. Play at
                // the end restarts it.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.playOnAwake = true;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.55f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
                // Particles are simulated in world space, so they stay where they spawned and
                // trail behind a moving torch.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 32;
                var emission = ps.emission;
                emission.rateOverTime = 18f;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.radius = 0.035f;
                shape.angle = 6f;
                shape.rotation = new Vector3(-90f, 0f, 0f);
                var col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.5f, 0.1f), 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(gradient);
                var pr = ps.GetComponent<ParticleSystemRenderer>();
                pr.sharedMaterial = visual._material;
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                ps.Play();
            }

            // Returned hidden. Until SetLit(true) runs, neither the light nor Update is active.
            go.SetActive(false);
            return visual;
        }

        public void SetLit(bool lit)
        {
            // Repeated calls with the same value do nothing.
            if (_lit == lit)
            {
                return;
            }
            _lit = lit;
            gameObject.SetActive(lit);
        }

        private void Update()
        {
            // Two sine waves at 13 and 23 rad/s keep the intensity within 2.2 ± 0.3, that is 1.9
            // to 2.5. For example, it is exactly 2.2 when Time.time is 0.
            _light.intensity = 2.2f + Mathf.Sin(Time.time * 13f) * 0.2f + Mathf.Sin(Time.time * 23f) * 0.1f;
        }

        private void OnDestroy()
        {
            if (_material != null)
            {
                // A material made with new isn't freed along with the GameObject, so it is
                // destroyed here.
                Destroy(_material);
            }
        }
    }
}
