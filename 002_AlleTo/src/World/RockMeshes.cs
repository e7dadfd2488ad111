/*
 * Generates rock meshes for props: whole boulders, boulders reshaped from a source mesh, pebble
 * clusters, and a small stone chip. Each builder seeds its own WorldNoise.Mulberry32 from its
 * seed, so every call starts its draws from that seed alone. Changing the order of any NextFloat
 * call changes the output for existing seeds. The procedural builders start from Icosphere, whose
 * Mid caches edge midpoints, and displace it with Fbm, which sums octaves of the hashed lattice
 * noise in Value3. The scanned builders copy a readable source mesh, renormalize and reshade it,
 * and tag its vertices through UV1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    // Procedural and source-mesh rock props: boulders (flattened cap, base
    // sunk below y=0), scanned boulders normalized from a source mesh, and
    // pebble clusters. Vertex alpha carries the moss mask.
    public static class RockMeshes
    {
        // Cap plateau level as a fraction of the lifted total height.
        private const float CapLevel = 0.74f;
        /// <summary>
        /// Fraction of each vertex's height above the cap that is kept. For example, a vertex 0.5
        /// above the cap ends up 0.1 above it.
        /// </summary>
        private const float CapRelief = 0.2f;

        /// <summary>
        /// Overload for callers that do not need the standing height; it discards the out value.
        /// </summary>
        public static Mesh Boulder(int seed)
        {
            return Boulder(seed, out _);
        }

        // standTop = height of the boulder's top, halfway up the compressed cap.
        public static Mesh Boulder(int seed, out float standTop)
        {
            // The seed is mixed with a prime and offset by 17. ScannedBoulder offsets by 31, so
            // the same seed starts the two builders from different values.
            var r = new WorldNoise.Mulberry32((uint)(seed * 7919 + 17));
            // Detail 3 gives 642 unit-sphere vertices and 1280 triangles; each vertex is displaced
            // in place below.
            Icosphere(3, out List<Vector3> sphere, out List<int> tris);

            // For draws in [0,1), the width stretch ranges over 1..1.25, the depth stretch over
            // 0.8..1.05 and the vertical scale over 0.62..0.82, giving a wide, low rock.
            float stretchX = 1f + r.NextFloat() * 0.25f;
            float stretchZ = 0.8f + r.NextFloat() * 0.25f;
            float height = 0.62f + r.NextFloat() * 0.2f;
            Vector3 shapeOffset = new Vector3(r.NextFloat() * 50f, r.NextFloat() * 50f, r.NextFloat() * 50f);
            // The extra 100 on x makes moss sample a different region of the noise field from the
            // shape noise.
            Vector3 mossOffset = new Vector3(r.NextFloat() * 50f + 100f, r.NextFloat() * 50f, r.NextFloat() * 50f);

            // A few cutting planes give the boulder flat fractured faces.
            int planeCount = 3 + (int)(r.NextFloat() * 3f);
            var planeNormals = new Vector3[planeCount];
            var planeOffsets = new float[planeCount];
            for (int i = 0; i < planeCount; i++)
            {
                float yaw = r.NextFloat() * Mathf.PI * 2f;
                // Pitch runs from -0.15 to 1.1 radians, so most cutting planes face sideways or
                // upward and trim the top and flanks rather than the underside.
                float pitch = Mathf.Lerp(-0.15f, 1.1f, r.NextFloat());
                planeNormals[i] = new Vector3(Mathf.Cos(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Sin(yaw) * Mathf.Cos(pitch)).normalized;
                // Each plane sits 0.62..0.84 from the origin, inside the stretched sphere's reach,
                // so every plane cuts something off.
                planeOffsets[i] = 0.62f + r.NextFloat() * 0.22f;
            }

            int count = sphere.Count;
            var verts = new Vector3[count];
            var tone = new float[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 v = sphere[i];
                // Fbm returns a weighted average of Value3 samples, so subtracting 0.5 centres
                // both noise layers on zero before they scale the radius.
                float broad = Fbm(v * 1.15f + shapeOffset, 3) - 0.5f;
                float fine = Fbm(v * 3.6f + shapeOffset * 1.7f, 3) - 0.5f;
                // Example: broad 0.1 and fine -0.2 give a radius of 1 + 0.042 - 0.024 = 1.018.
                float radius = 1f + broad * 0.42f + fine * 0.12f;
                // Tone is kept per vertex and used later for colour, so bulges and hollows shade
                // differently.
                tone[i] = broad + fine * 0.4f;
                Vector3 p = new Vector3(v.x * stretchX, v.y * height, v.z * stretchZ) * radius;
                for (int k = 0; k < planeCount; k++)
                {
                    // over is how far the point lies beyond plane k along its normal.
                    float over = Vector3.Dot(p, planeNormals[k]) - planeOffsets[k];
                    if (over > 0f)
                    {
                        // Only 92% of the overshoot is removed, leaving the face slightly bumpy.
                        // For example, over 0.1 leaves the point 0.008 past the plane. Planes
                        // apply in sequence, so a later plane sees the already moved point.
                        p -= planeNormals[k] * (over * 0.92f);
                    }
                }
                verts[i] = p;
            }

            // The vertical extent is measured after the plane cuts, because the cuts lower the
            // top.
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                minY = Mathf.Min(minY, verts[i].y);
                maxY = Mathf.Max(maxY, verts[i].y);
            }
            float span = maxY - minY;
            // The lift places the lowest vertex a quarter of the span below zero. Example: minY
            // -0.6 and maxY 0.7 give span 1.3 and lift 0.275, so the new range is -0.325..0.975
            // and cap = 0.975 × 0.74 ≈ 0.7215.
            float lift = -minY - span * 0.25f;
            float cap = (maxY + lift) * CapLevel;
            float top = cap;
            for (int i = 0; i < count; i++)
            {
                Vector3 p = verts[i];
                p.y += lift;
                if (p.y < -0.2f)
                {
                    p.y = -0.2f - (p.y + 0.2f) * 0.3f;
                }
                // Heights above the cap are compressed toward it, flattening the top into a
                // plateau. In the example, 0.975 becomes 0.7215 + 0.2535 × 0.2 ≈ 0.772. top
                // records the highest compressed height.
                if (p.y > cap)
                {
                    p.y = cap + (p.y - cap) * CapRelief;
                    top = Mathf.Max(top, p.y);
                }
                verts[i] = p;
            }
            // With cap 0.7215 and top 0.772, standTop is about 0.747.
            standTop = cap + (top - cap) * 0.5f;

            var mesh = new Mesh { name = "Boulder" + seed };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0, true);
            // Normals must be computed before they are read back below, because the facing term in
            // the colour uses them.
            mesh.RecalculateNormals();

            var colors = new Color[count];
            // Brightness and warmth are drawn after all geometry draws, so they vary per seed
            // without shifting the shape.
            float brightness = 0.92f + r.NextFloat() * 0.14f;
            float warmth = (r.NextFloat() - 0.5f) * 0.08f;
            Vector3[] normals = mesh.normals;
            for (int i = 0; i < count; i++)
            {
                Vector3 p = verts[i];
                // Tone 0 maps to 0.88. Tone at or above about 0.227 saturates at 1.04, and at or
                // below about -0.227 it bottoms out at 0.72.
                float toneShade = Mathf.Lerp(0.72f, 1.04f, Mathf.Clamp01(0.5f + tone[i] * 2.2f));
                // Upward normals (y ≥ 0.25) get full brightness, horizontal ones 0.94, and
                // straight-down ones 0.7.
                float facing = Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(normals[i].y * 0.8f + 0.8f));
                float ground = WorldNoise.Smooth(-0.05f, 0.3f, p.y);
                float shade = brightness * toneShade * facing;
                Color c = new Color(shade * (1f + warmth), shade, shade * (1f - warmth), 1f);
                // Where the ground weight is low, near the base, the colour blends toward a darker
                // copy that cuts blue most, tinting the foot of the rock brown.
                c = Color.Lerp(new Color(c.r * 0.62f, c.g * 0.55f, c.b * 0.46f), c, ground);
                // Moss is sampled on the undeformed sphere position, so the patch pattern follows
                // the surface direction rather than the displaced shape.
                float moss = WorldNoise.Smooth(0.42f, 0.62f, Fbm(sphere[i] * 1.6f + mossOffset, 3));
                // The moss mask is gated by height, so it fades out toward the ground line and is
                // stored in alpha.
                c.a = Mathf.Clamp01(moss * WorldNoise.Smooth(-0.1f, 0.15f, p.y));
                colors[i] = c;
            }
            mesh.SetColors(colors);
            mesh.RecalculateBounds();
            return mesh;
        }

        // A boulder built from source geometry, normalized to unit half-width
        // with the same cap/base treatment as Boulder(). The layer index is
        // written to UV1.x. Returns null when src is missing, unreadable, empty
        // or has no matching UVs.
        public static Mesh ScannedBoulder(Mesh src, int layer, int seed, out float standTop)
        {
            // The out parameter must be assigned before the early returns; 0.6 is what callers
            // receive when null is returned.
            standTop = 0.6f;
            if (src == null || !src.isReadable)
            {
                return null;
            }
            var r = new WorldNoise.Mulberry32((uint)(seed * 7919 + 31));
            // Unity returns copies of these arrays, so the edits below do not change src.
            Vector3[] verts = src.vertices;
            Vector2[] uv = src.uv;
            int[] tris = src.triangles;
            int count = verts.Length;
            // UVs are copied per vertex later, so a mismatched UV count is rejected.
            if (count == 0 || uv.Length != count)
            {
                return null;
            }

            Bounds bounds = src.bounds;
            // The half-width averages the x and z extents, with a floor of 0.01 so the scale stays
            // finite. Example: extents 2 and 1 give a half-width of 1.5 and a scale of about
            // 0.667.
            float halfWidth = Mathf.Max(0.01f, (bounds.extents.x + bounds.extents.z) * 0.5f);
            float scale = 1f / halfWidth;
            float height = bounds.size.y * scale;
            // The lift sinks 22% of the normalized height below zero. Example: height 1.2 gives
            // lift -0.264, a top at 0.936, and cap = 0.936 × 0.76 ≈ 0.711.
            float lift = -height * 0.22f;
            float cap = (height + lift) * 0.76f;
            float top = cap;
            for (int i = 0; i < count; i++)
            {
                // x and z are centred on the bounds centre and y is measured from the bounds floor
                // before scaling, so the rock stands centred at the origin.
                Vector3 p = new Vector3(verts[i].x - bounds.center.x, verts[i].y - bounds.min.y, verts[i].z - bounds.center.z) * scale;
                p.y += lift;
                if (p.y < -0.2f)
                {
                    p.y = -0.2f - (p.y + 0.2f) * 0.35f;
                }
                if (p.y > cap)
                {
                    // The scanned cap keeps 28% of its relief, gentler than Boulder's 20%, to
                    // preserve more of the source shape's top.
                    p.y = cap + (p.y - cap) * 0.28f;
                    top = Mathf.Max(top, p.y);
                }
                verts[i] = p;
            }
            standTop = cap + (top - cap) * 0.5f;

            // Weld coincident vertices so normals stay smooth across UV seams.
            var welded = new Dictionary<Vector3Int, int>();
            var weldIndex = new int[count];
            int weldCount = 0;
            for (int i = 0; i < count; i++)
            {
                // Positions are snapped to a 1/2000 grid in normalized units. Vertices that round
                // to the same cell share one accumulated normal.
                var key = new Vector3Int(Mathf.RoundToInt(verts[i].x * 2000f), Mathf.RoundToInt(verts[i].y * 2000f), Mathf.RoundToInt(verts[i].z * 2000f));
                if (!welded.TryGetValue(key, out int index))
                {
                    index = weldCount++;
                    welded[key] = index;
                }
                weldIndex[i] = index;
            }
            var weldNormals = new Vector3[weldCount];
            // The t + 2 bound skips any incomplete trailing triple. The unnormalized cross product
            // weights each face's contribution by its area.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int i0 = tris[t];
                int i1 = tris[t + 1];
                int i2 = tris[t + 2];
                Vector3 n = Vector3.Cross(verts[i1] - verts[i0], verts[i2] - verts[i0]);
                weldNormals[weldIndex[i0]] += n;
                weldNormals[weldIndex[i1]] += n;
                weldNormals[weldIndex[i2]] += n;
            }
            var normals = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // A welded group whose face normals cancel, or whose triangles are all degenerate,
                // falls back to straight up instead of a zero normal.
                normals[i] = weldNormals[weldIndex[i]].sqrMagnitude > 1e-12f ? weldNormals[weldIndex[i]].normalized : Vector3.up;
            }

            // All random draws here come after the early returns and the reshaping, so rejected
            // sources consume none.
            Vector3 mossOffset = new Vector3(r.NextFloat() * 50f + 100f, r.NextFloat() * 50f, r.NextFloat() * 50f);
            float brightness = 0.95f + r.NextFloat() * 0.1f;
            var colors = new Color[count];
            var layerUv = new List<Vector2>(count);
            for (int i = 0; i < count; i++)
            {
                Vector3 p = verts[i];
                float ground = WorldNoise.Smooth(-0.08f, 0.32f, p.y);
                float facing = Mathf.Lerp(0.78f, 1f, Mathf.Clamp01(normals[i].y * 0.8f + 0.8f));
                float shade = brightness * facing;
                Color c = new Color(shade, shade, shade, 1f);
                // This is the same base darkening as in Boulder, but with a stronger brown bias
                // and a slightly different height window.
                c = Color.Lerp(new Color(c.r * 0.55f, c.g * 0.47f, c.b * 0.38f), c, ground);
                float moss = WorldNoise.Smooth(0.42f, 0.62f, Fbm(p.normalized * 1.6f + mossOffset, 3));
                c.a = Mathf.Clamp01(moss * WorldNoise.Smooth(-0.1f, 0.15f, p.y));
                colors[i] = c;
                // Every vertex carries the same layer value in UV1.x, which lets a shader tell
                // which source layer the whole rock came from.
                layerUv.Add(new Vector2(layer, 0f));
            }

            var mesh = new Mesh { name = "ScannedBoulder" + layer };
            // Above 65000 vertices the mesh switches to 32-bit indices, since the default 16-bit
            // format cannot address more than 65535. It must be set before the triangles are
            // assigned.
            if (count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            // Vertices are assigned before triangles so every index refers to an existing vertex.
            // Tangents are computed from the normals and UVs just set.
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.SetUVs(1, layerUv);
            mesh.colors = colors;
            mesh.triangles = tris;
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Pebble cluster from source meshes: 5..9 stones, each a randomly
        // chosen source scaled, rotated, squashed and half-buried, placed by
        // dart-throw overlap rejection. The source index is written to UV1.x.
        public static Mesh ScannedPebbleCluster(int seed, Mesh[] sources)
        {
            if (sources == null || sources.Length == 0)
            {
                return null;
            }
            // A single null or unreadable source rejects the whole cluster.
            foreach (Mesh source in sources)
            {
                if (source == null || !source.isReadable)
                {
                    return null;
                }
            }

            var r = new WorldNoise.Mulberry32((uint)(seed * 104729 + 11));
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tangents = new List<Vector4>();
            var uvs = new List<Vector2>();
            var sourceIds = new List<Vector2>();
            var colors = new List<Color>();
            var tris = new List<int>();
            // For draws below 1, the cluster has 5 to 9 stones.
            int stoneCount = 5 + (int)(r.NextFloat() * 5f);
            var placed = new List<Vector4>();
            for (int stone = 0; stone < stoneCount; stone++)
            {
                // The modulo keeps the index in range if a draw ever reaches 1.
                int srcIndex = (int)(r.NextFloat() * sources.Length) % sources.Length;
                Mesh src = sources[srcIndex];
                // The product of two draws skews sizes toward the small end of 0.05..0.18.
                float size = 0.05f + r.NextFloat() * r.NextFloat() * 0.13f;
                Vector3 pos = Vector3.zero;
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    float angle = r.NextFloat() * Mathf.PI * 2f;
                    // The square root spreads candidate points evenly over the area of a disc of
                    // radius 0.36.
                    float dist = Mathf.Sqrt(r.NextFloat()) * 0.36f;
                    pos = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                    bool clear = true;
                    foreach (Vector4 other in placed)
                    {
                        // Stones may overlap up to 15% of their combined sizes before a spot is
                        // rejected.
                        if ((new Vector3(other.x, 0f, other.z) - pos).magnitude < (other.w + size) * 0.85f)
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (clear)
                    {
                        break;
                    }
                }
                // If all 8 attempts collide, the last candidate is kept anyway. Each placed entry
                // stores x and z, with the size in w.
                placed.Add(new Vector4(pos.x, 0f, pos.z, size));

                Quaternion rot = Quaternion.Euler(r.NextFloat() * 360f, r.NextFloat() * 360f, r.NextFloat() * 360f);
                float squash = 0.45f + r.NextFloat() * 0.25f;
                Bounds bounds = src.bounds;
                // The scale maps the source's largest extent to size, so every stone fits the same
                // size range whatever its source dimensions.
                float scale = size / Mathf.Max(0.01f, Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z)));
                // The centre is sunk 35–50% of the squashed size below ground, half-burying the
                // stone.
                pos.y = -size * squash * (0.35f + r.NextFloat() * 0.15f);
                float shade = 0.85f + r.NextFloat() * 0.3f;
                // Alpha is zero, so pebbles carry no moss.
                Color tint = new Color(shade * (0.97f + r.NextFloat() * 0.06f), shade, shade * (0.95f + r.NextFloat() * 0.08f), 0f);

                Vector3[] srcVerts = src.vertices;
                Vector3[] srcNormals = src.normals;
                Vector4[] srcTangents = src.tangents;
                Vector2[] srcUv = src.uv;
                int[] srcTris = src.triangles;
                int baseIndex = verts.Count;
                for (int v = 0; v < srcVerts.Length; v++)
                {
                    // The stone is centred, scaled and rotated, then squashed along world y, so
                    // every stone is flattened vertically whatever its rotation.
                    Vector3 local = rot * ((srcVerts[v] - bounds.center) * scale);
                    local.y *= squash;
                    verts.Add(pos + local);

                    Vector3 n = rot * (v < srcNormals.Length ? srcNormals[v] : Vector3.up);
                    // Normals take the inverse of the squash on y, keeping them perpendicular to
                    // the flattened surface; tangents below take the squash itself, because they
                    // lie along it.
                    n.y /= squash;
                    n.Normalize();
                    normals.Add(n);

                    // Missing source tangents default to +x with handedness 1. The w component is
                    // carried through unchanged.
                    Vector4 tan = v < srcTangents.Length ? srcTangents[v] : new Vector4(1f, 0f, 0f, 1f);
                    Vector3 tanDir = rot * new Vector3(tan.x, tan.y, tan.z);
                    tanDir.y *= squash;
                    tanDir.Normalize();
                    tangents.Add(new Vector4(tanDir.x, tanDir.y, tanDir.z, tan.w));

                    uvs.Add(v < srcUv.Length ? srcUv[v] : Vector2.zero);
                    sourceIds.Add(new Vector2(srcIndex, 0f));
                    float facing = Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(n.y + 0.6f));
                    colors.Add(new Color(tint.r * facing, tint.g * facing, tint.b * facing, 0f));
                }
                foreach (int t in srcTris)
                {
                    // Source indices are shifted by the count of vertices added before this stone.
                    tris.Add(baseIndex + t);
                }
            }

            var mesh = new Mesh { name = "ScannedPebbles" + seed };
            if (verts.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetTangents(tangents);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, sourceIds);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0, true);
            mesh.RecalculateBounds();
            return mesh;
        }

        // Procedural pebble cluster: 5..9 squashed, noise-wobbled icospheres,
        // each tinted from a small stone palette.
        public static Mesh PebbleCluster(int seed)
        {
            var r = new WorldNoise.Mulberry32((uint)(seed * 104729 + 3));
            // Detail 2 gives 162 vertices per stone. At most 9 stones means 1458 vertices, well
            // under the 16-bit index limit.
            Icosphere(2, out List<Vector3> sphere, out List<int> sphereTris);
            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var tris = new List<int>();
            Color[] palette =
            {
                new Color(0.78f, 0.77f, 0.74f),
                new Color(0.62f, 0.6f, 0.58f),
                new Color(0.42f, 0.43f, 0.45f),
                new Color(0.8f, 0.7f, 0.56f),
                new Color(0.64f, 0.46f, 0.36f),
                new Color(0.95f, 0.93f, 0.9f),
                new Color(0.3f, 0.3f, 0.31f),
            };
            int stoneCount = 5 + (int)(r.NextFloat() * 5f);
            var placed = new List<Vector4>();
            for (int stone = 0; stone < stoneCount; stone++)
            {
                float size = 0.05f + r.NextFloat() * r.NextFloat() * 0.13f;
                Vector3 pos = Vector3.zero;
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    float angle = r.NextFloat() * Mathf.PI * 2f;
                    float dist = Mathf.Sqrt(r.NextFloat()) * 0.36f;
                    pos = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                    bool clear = true;
                    foreach (Vector4 other in placed)
                    {
                        if ((new Vector3(other.x, 0f, other.z) - pos).magnitude < (other.w + size) * 0.85f)
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (clear)
                    {
                        break;
                    }
                }
                placed.Add(new Vector4(pos.x, 0f, pos.z, size));

                // Stones are squashed to 0.38..0.63 of their height and stretched 0.75..1.25 along
                // x.
                float squash = 0.38f + r.NextFloat() * 0.25f;
                float stretch = 0.75f + r.NextFloat() * 0.5f;
                // Tilt stays within ±9 degrees on x and z while yaw is free, so stones lie flat
                // with varied headings.
                Quaternion rot = Quaternion.Euler((r.NextFloat() - 0.5f) * 18f, r.NextFloat() * 360f, (r.NextFloat() - 0.5f) * 18f);
                // The centre is raised by a quarter of the squashed radius, so ignoring wobble and
                // tilt, about three eighths of each stone's height sits below y = 0.
                pos.y = size * squash * 0.25f;
                Color baseColor = palette[(int)(r.NextFloat() * palette.Length) % palette.Length];
                float shade = 0.9f + r.NextFloat() * 0.2f;
                Vector3 noiseOffset = new Vector3(r.NextFloat() * 40f, r.NextFloat() * 40f, r.NextFloat() * 40f);
                int baseIndex = verts.Count;
                foreach (Vector3 v in sphere)
                {
                    // The wobble varies the radius within about ±11%, with each stone offset to
                    // its own noise region.
                    float wobble = 1f + (Fbm(v * 1.8f + noiseOffset, 2) - 0.5f) * 0.22f;
                    Vector3 local = new Vector3(v.x * stretch, v.y * squash, v.z) * (size * wobble);
                    verts.Add(pos + rot * local);
                    // Facing uses the unrotated sphere direction, brightening the top half of each
                    // stone.
                    float facing = Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(v.y + 0.6f));
                    colors.Add(new Color(baseColor.r * shade * facing, baseColor.g * shade * facing, baseColor.b * shade * facing, 0f));
                }
                foreach (int t in sphereTris)
                {
                    tris.Add(baseIndex + t);
                }
            }

            var mesh = new Mesh { name = "Pebbles" + seed };
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0, true);
            // Vertices are shared only within each stone, so the recalculated normals stay smooth
            // on each stone without blending across stones.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh StoneChip()
        {
            // Each corner direction u is scaled unevenly per axis and by a per-corner factor from
            // CornerHash, turning the octahedron into an irregular, flattened chip.
            var b = new MeshBuilder();
            b.Polyhedron(MeshBuilder.Solid.Octahedron, 0, u =>
            {
                float size = 0.6f + MeshBuilder.CornerHash(u, 77) * 0.6f;
                return new Vector3(u.x * 0.9f, u.y * 0.5f, u.z * 0.7f) * size;
            }, Vector3.zero, Color.white, null);
            return b.ToMesh("StoneChip", false);
        }

        private static void Icosphere(int detail, out List<Vector3> verts, out List<int> tris)
        {
            // The golden ratio places the twelve icosahedron corners at cyclic permutations of (0,
            // ±1, ±phi).
            float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
            verts = new List<Vector3>
            {
                new Vector3(-1f, phi, 0f),
                new Vector3(1f, phi, 0f),
                new Vector3(-1f, -phi, 0f),
                new Vector3(1f, -phi, 0f),
                new Vector3(0f, -1f, phi),
                new Vector3(0f, 1f, phi),
                new Vector3(0f, -1f, -phi),
                new Vector3(0f, 1f, -phi),
                new Vector3(phi, 0f, -1f),
                new Vector3(phi, 0f, 1f),
                new Vector3(-phi, 0f, -1f),
                new Vector3(-phi, 0f, 1f),
            };
            // Normalizing puts the corners on the unit sphere; Mid keeps each midpoint there as
            // well.
            for (int i = 0; i < verts.Count; i++)
            {
                verts[i] = verts[i].normalized;
            }
            // These are the icosahedron's 20 faces, as triples of corner indices.
            tris = new List<int>
            {
                0, 5, 11, 0, 1, 5, 0, 7, 1, 0, 10, 7, 0, 11, 10,
                1, 9, 5, 5, 4, 11, 11, 2, 10, 10, 6, 7, 7, 8, 1,
                3, 4, 9, 3, 2, 4, 3, 6, 2, 3, 8, 6, 3, 9, 8,
                4, 5, 9, 2, 11, 4, 6, 10, 2, 8, 7, 6, 9, 1, 8,
            };

            // The cache persists across levels. New vertices are only appended, so earlier indices
            // stay valid and each edge is split once per level.
            var midCache = new Dictionary<long, int>();
            for (int level = 0; level < detail; level++)
            {
                var next = new List<int>(tris.Count * 4);
                for (int t = 0; t < tris.Count; t += 3)
                {
                    int a = tris[t];
                    int b = tris[t + 1];
                    int c = tris[t + 2];
                    int ab = Mid(a, b, verts, midCache);
                    int bc = Mid(b, c, verts, midCache);
                    int ca = Mid(c, a, verts, midCache);
                    // Each triangle becomes three corner triangles plus a centre one, so the count
                    // quadruples per level: 20, 80, 320, 1280.
                    next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                tris = next;
            }

            // Make every triangle wind outward.
            for (int t = 0; t < tris.Count; t += 3)
            {
                Vector3 p0 = verts[tris[t]];
                Vector3 p1 = verts[tris[t + 1]];
                Vector3 p2 = verts[tris[t + 2]];
                // The face normal is compared with the centroid direction, the sum of the corners.
                // A negative dot means the triangle faces inward, and swapping two indices flips
                // it.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), p0 + p1 + p2) < 0f)
                {
                    int swap = tris[t + 1];
                    tris[t + 1] = tris[t + 2];
                    tris[t + 2] = swap;
                }
            }
        }

        private static int Mid(int a, int b, List<Vector3> verts, Dictionary<long, int> cache)
        {
            // The key orders the pair so (a, b) and (b, a) match. The uint cast keeps the low half
            // from sign-extending into the high half.
            long key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
            if (cache.TryGetValue(key, out int index))
            {
                return index;
            }
            index = verts.Count;
            // The midpoint is pushed back onto the unit sphere, so subdivision rounds the surface
            // instead of flattening it.
            verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
            cache[key] = index;
            return index;
        }

        private static float Fbm(Vector3 p, int octaves)
        {
            // Octaves are weighted 0.5, 0.25, and so on, and the sum is divided by the total
            // weight. With 3 octaves the total is 0.875, so the result stays within Value3's
            // range.
            float f = 0f, amp = 0.5f, tot = 0f;
            for (int i = 0; i < octaves; i++)
            {
                // Each octave uses its own hash seed (7, 38, 69, …) and a frequency 2.03 times the
                // previous one.
                f += amp * Value3(p, i * 31 + 7);
                tot += amp;
                amp *= 0.5f;
                p *= 2.03f;
            }
            return f / tot;
        }

        private static float Value3(Vector3 p, int seed)
        {
            // The x and z lattice coordinates are folded into one integer with prime multipliers
            // and XOR, then hashed with y and the seed. Dividing by uint.MaxValue scales the hash
            // to a fraction.
            float H(int x, int y, int z) => WorldNoise.Hash2(x * 73856093 ^ z * 83492791, y, seed) / (float)uint.MaxValue;
            int x0 = Mathf.FloorToInt(p.x), y0 = Mathf.FloorToInt(p.y), z0 = Mathf.FloorToInt(p.z);
            float tx = p.x - x0, ty = p.y - y0, tz = p.z - z0;
            // The weights use the smoothstep curve 3t² − 2t³, whose slope is zero at cell edges,
            // hiding the lattice grid.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            tz = tz * tz * (3f - 2f * tz);
            float n00 = Mathf.Lerp(H(x0, y0, z0), H(x0 + 1, y0, z0), tx);
            float n10 = Mathf.Lerp(H(x0, y0 + 1, z0), H(x0 + 1, y0 + 1, z0), tx);
            float n01 = Mathf.Lerp(H(x0, y0, z0 + 1), H(x0 + 1, y0, z0 + 1), tx);
            float n11 = Mathf.Lerp(H(x0, y0 + 1, z0 + 1), H(x0 + 1, y0 + 1, z0 + 1), tx);
            // The eight corner values are blended trilinearly: along x first, then y, then z.
            return Mathf.Lerp(Mathf.Lerp(n00, n10, ty), Mathf.Lerp(n01, n11, ty), tz);
        }
    }
}
