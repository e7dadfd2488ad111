using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// One particle system shared by trees, stones, structures and projectiles: each hit flings
    /// a burst of small chips of the chip mesh, tinted per burst, that tumble and fall.
    /// </summary>
    public sealed class WoodChips
    {
        private readonly ParticleSystem _ps;

        internal WoodChips(Transform root, Material material, Mesh mesh)
        {
            var go = new GameObject("WoodChips");
            go.transform.SetParent(root, false);
            _ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first so the settings apply before it plays; it then plays
            // forever with emission off and is fed by Emit.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = 512;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = _ps.emission; emission.enabled = false;
            var shape = _ps.shape; shape.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = mesh;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off; r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _ps.Play();
        }

        /// <summary>
        /// Throws count chips from a point: up and outward at about speed, each about size big,
        /// living about life seconds, pulled down by gravity (1 = normal).
        /// </summary>
        public void Burst(Vector3 at, Color color, int count, float speed, float size, float life, float gravity)
        {
            if (_ps == null || count <= 0) return;
            // Gravity belongs to the system, so the last burst sets it for the chips still
            // flying; the callers' values lie close together.
            var main = _ps.main;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            var p = default(ParticleSystem.EmitParams);
            for (int i = 0; i < count; i++)
            {
                // Outward in any direction, biased upward so the chips arc before they fall.
                Vector3 dir = (Random.insideUnitSphere + Vector3.up * 0.9f).normalized;
                p.position = at;
                p.velocity = dir * (speed * (0.5f + Random.value * 0.6f));
                p.startSize = size * (0.6f + Random.value * 0.7f);
                p.startLifetime = life * (0.7f + Random.value * 0.5f);
                // Each chip a little lighter or darker than the burst colour.
                float shade = 0.85f + Random.value * 0.3f;
                p.startColor = new Color(color.r * shade, color.g * shade, color.b * shade, 1f);
                p.rotation3D = new Vector3(Random.value, Random.value, Random.value) * 360f;
                p.angularVelocity3D = Random.insideUnitSphere * 720f;
                _ps.Emit(p, 1);
            }
        }
    }
}
