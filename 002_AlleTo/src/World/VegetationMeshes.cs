/*
 * Builds two small meshes: a grass tuft and a wood chip. The tuft uses a fixed-seed generator, so
 * every call yields the same six-blade geometry. Blade 0 stands at the center and the others are
 * scattered around it. Each blade is a ribbon of vertex pairs at four height fractions that curves
 * to one side. The wood chip is a single box made through MeshBuilder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// Small shared mesh library for dense instanced plants. The grass mesh is authored in
    /// metres around a local origin, with its bounds set manually so instanced drawing
    /// uses a stable cluster volume.
    /// </summary>
    public static class VegetationMeshes
    {
        const float Rad = 57.29578f;

        public static Mesh GrassTuft()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>();
            var c = new List<Color>();
            var tris = new List<int>();
            var rnd = new WorldNoise.Mulberry32(777u);
            // These are height fractions along a blade. Four of them give eight vertices and three
            // quads per blade.
            float[] kink = { 0f, 0.38f, 0.72f, 1f };
            for (int blade = 0; blade < 6; blade++)
            {
                float a = ((blade + rnd.NextFloat() * 0.8f) / 6f) * Mathf.PI * 2f;
                // Taking the square root of the random value spreads roots evenly over the ring
                // area, with radius between 0.12 and 0.38.
                float r = blade == 0 ? 0f : 0.12f + 0.26f * Mathf.Sqrt(rnd.NextFloat());
                Vector3 root = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                float yaw = rnd.NextFloat() * Mathf.PI;
                Vector3 face = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
                Vector3 bendDir = new Vector3(-face.z, 0f, face.x) * (rnd.NextFloat() < 0.5f ? 1f : -1f);
                float bendMax = 0.12f + rnd.NextFloat() * 0.30f, sway = 0.75f + rnd.NextFloat() * 0.30f;
                float height = 0.38f + rnd.NextFloat() * 0.14f;
                // Picks one of four horizontal quarters of the texture; the & 3 keeps the index
                // between 0 and 3.
                float crop = (int)(rnd.NextFloat() * 4f) & 3;
                float u0 = crop * 0.25f, u1 = u0 + 0.25f, variance = rnd.NextFloat();
                Vector3 normal = (bendDir * 0.35f + Vector3.up).normalized;
                int start = v.Count;
                for (int j = 0; j < kink.Length; j++)
                {
                    float t = kink[j];
                    float bend = bendMax * (0.35f + 0.65f * t);
                    // The blade center follows an arc whose bend angle grows with t from 0.35 to
                    // 1.0 times bendMax.
                    Vector3 center = root + bendDir * (Mathf.Sin(bend) * sway * t) + Vector3.up * (Mathf.Cos(bend) * sway * t);
                    float half = height * Mathf.Lerp(0.85f, 1.08f, t) * 0.5f;
                    v.Add(center - face * half); v.Add(center + face * half);
                    uv.Add(new Vector2(u0, t * 0.5f)); uv.Add(new Vector2(u1, t * 0.5f));
                    // Red stores the height fraction t and green a per-blade random value, both
                    // constant across the blade's width.
                    c.Add(new Color(t, variance, 0f, 1f)); c.Add(new Color(t, variance, 0f, 1f));
                    n.Add(normal); n.Add(normal);
                }
                for (int j = 0; j < kink.Length - 1; j++)
                {
                    int p = start + j * 2;
                    // Each segment between two vertex pairs is split into two triangles.
                    tris.Add(p); tris.Add(p + 2); tris.Add(p + 1);
                    tris.Add(p + 1); tris.Add(p + 2); tris.Add(p + 3);
                }
            }
            var m = new Mesh { name = "GrassPatch" };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetColors(c); m.SetTriangles(tris, 0, true);
            m.bounds = new Bounds(new Vector3(0f, 0.55f, 0f), new Vector3(1.8f, 1.2f, 1.8f));
            return m;
        }

        public static Mesh WoodChip()
        {
            var b = new MeshBuilder();
            b.Box(Vector3.zero, new Vector3(1.0f, 0.35f, 0.6f), Color.white, null);
            return b.ToMesh("WoodChip", false);
        }
    }
}
