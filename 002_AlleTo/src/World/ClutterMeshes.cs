/*
 * Builds the procedural meshes that ground clutter is instanced from: seeded stones, seeded twigs
 * and one fixed pine cone. Stone splits an icosahedron once, with one shared midpoint per edge,
 * then pushes every vertex out along seeded sine waves, squashes it vertically and bakes a vertex
 * tint. Twig sweeps rings of vertices along a randomly drifting centreline, and a second, thinner
 * tube can be appended into the same lists. PineCone lathes rings around the y axis with no
 * randomness. Each call returns a new Mesh whose CPU copy is released by UploadMeshData(true), so
 * its vertices cannot be read back from script afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// The meshes the ground clutter is instanced from: a lumpy subdivided
    /// icosahedron for stones, tapering tubes for twigs and a lathed body
    /// for pine cones.
    /// </summary>
    internal static class ClutterMeshes
    {
        /// <summary>A lumpy stone: icosahedron, one 4-way midpoint subdivision,
        /// per-vertex radial noise and a gentle flatten so everything rests.</summary>
        public static Mesh Stone(int seed)
        {
            // t is the golden ratio; the twelve cyclic permutations of (±1, ±t, 0) are the
            // icosahedron's corners, all at one radius, and every vertex is normalised later.
            float t = (1f + Mathf.Sqrt(5f)) * 0.5f;
            var verts = new List<Vector3>
            {
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1),
            };
            // Twenty faces, three indices each into verts.
            var F = new int[]
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
            };
            // Maps an edge to its midpoint vertex, so the two faces sharing an edge reuse one
            // vertex and the surface stays closed once vertices are displaced.
            var mid = new Dictionary<long, int>();
            int Mid(int a, int b)
            {
                // Orders the pair smaller index first, so (5, 2) and (2, 5) both give the key (2
                // << 32) | 5.
                long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (mid.TryGetValue(k, out int m)) { return m; }
                // The midpoint is left unnormalised here; the displacement loop normalises every
                // vertex. The 30 edges add 30 vertices, giving 42.
                verts.Add((verts[a] + verts[b]) * 0.5f);
                mid[k] = verts.Count - 1;
                return verts.Count - 1;
            }
            var tris = new List<int>();
            for (int i = 0; i < F.Length; i += 3)
            {
                int a = F[i], b = F[i + 1], c = F[i + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                // Splits each face into three corner triangles plus a centre triangle in the
                // parent's winding, giving 80 triangles.
                tris.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            // Lumps come from a seeded generator, so each seed always gives
            // the same stone.
            var rnd = new WorldNoise.Mulberry32((uint)unchecked(seed * -1640531535));
            // Three random unit axes and two phases in [0, 6) shape the lumps.
            var a1 = Random3(rnd); var a2 = Random3(rnd); var a3 = Random3(rnd);
            float p1 = rnd.NextFloat() * 6f, p2 = rnd.NextFloat() * 6f;
            var colors = new Color[verts.Count];
            for (int i = 0; i < verts.Count; i++)
            {
                // Only the direction from the centre is kept; the radius is rebuilt from the noise
                // below.
                var d = verts[i].normalized;
                // Three sine waves along the random axes scale the radius by at most 1 ± 0.30.
                float n = 1f
                    + 0.16f * Mathf.Sin(Vector3.Dot(d, a1) * 3.1f + p1)
                    + 0.09f * Mathf.Sin(Vector3.Dot(d, a2) * 5.3f + p2)
                    + 0.05f * Mathf.Sin(Vector3.Dot(d, a3) * 9f);
                // Base radius 0.5 makes the stone about one unit across before instance scaling.
                var v = d * n * 0.5f;
                v.y *= 0.62f;                    // lumps rest, not balls
                // Depth below -0.12 is squashed to 35%: v.y = -0.30 becomes -0.12 + (-0.18 × 0.35)
                // = -0.183, flattening the underside.
                if (v.y < -0.12f) { v.y = -0.12f + (v.y + 0.12f) * 0.35f; }
                verts[i] = v;
                // Baked tint: darker underneath, lighter on top, with a
                // per-vertex variation in a slightly warm grey.
                float shade = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(d.y * 0.7f + 0.6f));
                // jitter ranges over 0.7 to 1.0. shade uses the undisplaced direction: the top
                // pole (d.y = 1) clamps to 1, the bottom pole (d.y = -1) gives 0.5.
                float jitter = 0.85f + 0.15f * Mathf.Sin(Vector3.Dot(d, a3) * 2f + p1);
                colors[i] = new Color(shade * jitter, shade * jitter * 0.98f, shade * jitter * 0.95f, 1f);
            }
            var mesh = new Mesh { name = "ClutterStone" + seed };
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            // Normals are computed after displacement from shared vertices, so shading runs
            // smoothly over the lumps; no UVs or tangents are set.
            mesh.RecalculateNormals();
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Advances r by three draws, each component uniform in [-1, 1], then normalises.
        /// </summary>
        static Vector3 Random3(WorldNoise.Mulberry32 r)
        {
            return new Vector3(r.NextFloat() * 2f - 1f, r.NextFloat() * 2f - 1f, r.NextFloat() * 2f - 1f).normalized;
        }

        /// <summary>A dropped twig: a slightly wandering tapering tube,
        /// optionally with a side branch.</summary>
        public static Mesh Twig(int seed, bool branch)
        {
            // Tube appends into these shared lists, so the stem and branch become one mesh with
            // one submesh.
            var pos = new List<Vector3>(); var nrm = new List<Vector3>();
            var uv = new List<Vector2>(); var col = new List<Color>(); var tris = new List<int>();
            // Every Tube call consumes draws from rnd in order, so the branch's bends depend on
            // how many draws the stem used.
            var rnd = new WorldNoise.Mulberry32((uint)unchecked(seed * 747796405 + 1));
            // Ring sides per cross-section; each ring stores Ring + 1 vertices, the last at the
            // first one's position, so U can run from 0 to 0.35 without wrapping.
            const int Ring = 5;
            void Tube(Vector3 start, Vector3 dir, float length, float r0, float r1, int segs)
            {
                var c = new Vector3[segs + 1];
                var d = dir.normalized;
                var ctr = start;
                for (int i = 0; i <= segs; i++)
                {
                    c[i] = ctr;
                    // Each step nudges the direction slightly in y and more in z, so the twig
                    // wanders mostly sideways; c[i] is stored before the step, so c[0] is start.
                    d = (d + new Vector3(0f, (rnd.NextFloat() - 0.5f) * 0.12f,
                        (rnd.NextFloat() - 0.5f) * 0.5f)).normalized;
                    // Steps of length / segs make the path length equal length; the end lies
                    // closer to the start than that.
                    ctr += d * (length / segs);
                }
                // Index of this tube's first vertex; triangle indices are offset from it so the
                // branch does not overlap the stem's indices.
                int basev = pos.Count;
                for (int i = 0; i <= segs; i++)
                {
                    // Forward difference along the centreline, backward on the last ring.
                    var tangent = i < segs ? (c[i + 1] - c[i]).normalized : (c[i] - c[i - 1]).normalized;
                    // Frame perpendicular to the tangent; if the tangent is near vertical the
                    // cross product nearly vanishes and forward is used instead.
                    var u = Vector3.Cross(tangent, Vector3.up).normalized;
                    if (u.sqrMagnitude < 1e-4f) { u = Vector3.forward; }
                    var v = Vector3.Cross(u, tangent).normalized;
                    // Radius tapers linearly from r0 at the root to r1 at the tip.
                    float radius = Mathf.Lerp(r0, r1, i / (float)segs);
                    for (int k = 0; k <= Ring; k++)
                    {
                        float a = (k / (float)Ring) * Mathf.PI * 2f;
                        var n = u * Mathf.Cos(a) + v * Mathf.Sin(a);
                        var p = c[i] + n * radius;
                        p.y += r0;               // root rests on the terrain
                        pos.Add(p);
                        // Normals are the ring directions, set explicitly rather than
                        // recalculated, so the tube shades round.
                        nrm.Add(n);
                        // U around the cross-section, V along the length.
                        uv.Add(new Vector2((k / (float)Ring) * 0.35f, (i / (float)segs) * length * 3f));
                        // Lighter on top, darker underneath, warm-tinted.
                        float shade = Mathf.Lerp(0.55f, 1.0f, Mathf.Clamp01(n.y * 0.6f + 0.6f));
                        // Channels can exceed 1: a vertex facing straight up gives (1.45, 1.36,
                        // 1.22).
                        col.Add(new Color(shade * 1.45f, shade * 1.36f, shade * 1.22f, 1f));
                    }
                }
                // Six vertices per ring with Ring = 5.
                int stride = Ring + 1;
                for (int i = 0; i < segs; i++)
                {
                    for (int k = 0; k < Ring; k++)
                    {
                        // Two triangles join side k to k + 1 between ring i and i + 1; the stem's
                        // 6 segments give 60 triangles.
                        int a = basev + i * stride + k, b = a + 1;
                        int a2 = a + stride, b2 = b + stride;
                        tris.Add(a); tris.Add(a2); tris.Add(b);
                        tris.Add(b); tris.Add(a2); tris.Add(b2);
                    }
                }
            }
            // The stem runs along +x from -0.5 with 7 rings, 42 vertices.
            Tube(new Vector3(-0.5f, 0f, 0f), Vector3.right, 1f, 0.022f, 0.008f, 6);
            // The branch starts near the stem's middle; its own r0 of 0.011 sets its lift, and its
            // draws follow the stem's.
            if (branch)
            {
                // A forked end so twigs read as branches, not pipe cleaners.
                Tube(new Vector3(-0.08f, 0f, 0.01f), new Vector3(0.8f, 0.02f, 0.6f), 0.32f, 0.011f,
                    0.004f, 3);
            }
            var mesh = new Mesh { name = "ClutterTwig" + seed };
            mesh.SetVertices(pos);
            mesh.SetNormals(nrm);
            mesh.SetUVs(0, uv);
            mesh.SetColors(col);
            mesh.SetTriangles(tris, 0);
            // Tangents are derived from the normals and UV0 set above, so this must come after
            // them.
            mesh.RecalculateTangents();
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>A pine cone: a lathed, tapering body with lumpy rings
        /// and a baked brown shade.</summary>
        public static Mesh PineCone()
        {
            var pos = new List<Vector3>(); var uv = new List<Vector2>();
            var col = new List<Color>(); var tris = new List<int>();
            // Rows + 2 = 8 rings of Cols + 1 = 9 vertices each.
            const int Cols = 8, Rows = 6;
            for (int j = 0; j <= Rows + 1; j++)
            {
                float v = j / (float)(Rows + 1);             // 0..1 pole to pole
                // Heights span -0.5 to 0.5, centring the cone on the origin.
                float t = v - 0.5f;
                // sin over 0.15..π: about 0.15 at the bottom ring and 0 at the top, closing the
                // tip to a point.
                float taper = Mathf.Sin(Mathf.Lerp(0.15f, Mathf.PI, v));
                // At v = 0.5 the lerp gives 0.31 and the taper about 0.997, radius about 0.309.
                float radius = Mathf.Lerp(0.36f, 0.26f, v) * taper;
                for (int i = 0; i <= Cols; i++)
                {
                    float a = (i / (float)Cols) * Mathf.PI * 2f;
                    // lump stays in 1..1.16; the j × 1.3 shift moves the bumps on each ring, so
                    // they spiral.
                    float lump = 1f + 0.16f * Mathf.Abs(Mathf.Sin(a * 2.5f + j * 1.3f));
                    float r = radius * lump;
                    pos.Add(new Vector3(Mathf.Cos(a) * r, t, Mathf.Sin(a) * r));
                    uv.Add(new Vector2(i / (float)Cols, v * 0.5f));
                    // Darker toward the tip (v = 1 gives 0.6), and bumps pushed outward are
                    // lighter.
                    float shade = Mathf.Lerp(1.0f, 0.6f, v * v) * (0.85f + 0.15f * lump);
                    // Warm brown.
                    col.Add(new Color(1.15f * shade, 0.86f * shade, 0.6f * shade, 1f));
                }
            }
            int stride = Cols + 1;
            // Joins ring j to j + 1: 7 bands × 8 quads × 2 = 112 triangles.
            for (int j = 0; j <= Rows; j++)
            {
                for (int i = 0; i < Cols; i++)
                {
                    int a = j * stride + i, b = a + 1, c = a + stride, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            }
            var mesh = new Mesh { name = "ClutterPineCone" };
            mesh.SetVertices(pos);
            mesh.SetUVs(0, uv);
            mesh.SetColors(col);
            mesh.SetTriangles(tris, 0);
            // Normals first, since RecalculateTangents reads them.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
