/*
 * Accumulates the triangles of one prop mesh in parallel lists and turns them into a Unity Mesh in
 * ToMesh. Box, Cylinder, Poly and Surface each compute positions, normals, tangents and UVs and
 * pass every vertex through Vert, which applies the current Matrix and samples the optional Dirt
 * and Occlusion callbacks. Beam, Hull and Helix are built on Box, Poly and Cylinder. Box appends
 * its own placement to Matrix and restores it afterwards, so callers can place whole groups by
 * setting Matrix before emitting. Triangle winding is chosen by comparing each face normal with
 * the intended normal, so the caller's corner order does not decide which side is the front.
 * Nothing clears the lists, so everything emitted since construction ends up in the same mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// Builds a single mesh from small boxes, beams, cylinders and convex
    /// polygons – the primitives from which the carpenter's props are made.
    ///
    /// UVs are metric, and the second UV channel carries what the shaders need:
    /// x = layer, y = dirt, z = AO, w = wear.
    /// </summary>
    public sealed class PropMeshBuilder
    {
        /// <summary>
        /// Layer indices, passed as BoxStyle.Layer or as the layer argument; each one also indexes
        /// TileMetres. Boards (0) is the layer that GrainUv maps into plank columns.
        /// </summary>
        public const int Boards = 0;
        public const int Timber = 1;
        public const int Iron = 2;
        public const int Bark = 3;

        // Added to the layer value written into the second UV channel.
        public float LayerOffset;
        // Optional world-space dirt value (0..1) per vertex.
        public Func<Vector3, float> Dirt;
        // Optional contact shading: 1 = open sky, towards 0 = tight corner.
        public Func<Vector3, Vector3, float> Occlusion;

        //  ------------------------------------------------------------------
        //  Vertex buffer (TRIANGLES, mesh local space; caller draws with a
        //  matrix that carries the world transform)
        //  ------------------------------------------------------------------
        private readonly List<Vector3> _pos = new List<Vector3>();
        /// <summary>
        /// Parallel vertex streams: each Vert call appends exactly one entry to _pos and to each of
        /// these lists, so an index into _pos is valid in all of them; _idx stores three indices
        /// per triangle.
        /// </summary>
        private readonly List<Vector3> _nor = new List<Vector3>();
        private readonly List<Vector4> _tan = new List<Vector4>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<Vector4> _data = new List<Vector4>();
        private readonly List<Color> _col = new List<Color>();
        private readonly List<int> _idx = new List<int>();

        /// <summary>
        /// Only grows, because no method removes entries.
        /// </summary>
        public int VertexCount => _pos.Count;

        // The live transform. Every emit method routes through `this.Matrix`.
        // Set it to the identity to build geometry starting from the origin.
        public Matrix4x4 Matrix = Matrix4x4.identity;

        /// <summary>
        /// Appends one vertex after mapping its position, normal and tangent through Matrix. Dirt
        /// and Occlusion see the transformed position and normal; dirt is clamped to 0..1 (0
        /// without a callback) and occlusion to 0.05..1 (1 without a callback). w carries the
        /// bitangent sign computed by the caller.
        /// </summary>
        private void Vert(Vector3 p, Vector3 n, Vector3 t, float w, Vector2 uv, int layer, float wear, Color c)
        {
            p = Matrix.MultiplyPoint3x4(p);
            n = Matrix.MultiplyVector(n).normalized;
            t = Matrix.MultiplyVector(t).normalized;
            _pos.Add(p);
            _nor.Add(n);
            _tan.Add(new Vector4(t.x, t.y, t.z, w));
            _uv.Add(uv);
            float dirt = Dirt != null ? Mathf.Clamp01(Dirt(p)) : 0f;
            float ao = Occlusion != null ? Mathf.Clamp(Occlusion(p, n), 0.05f, 1f) : 1f;
            // Layout read by ToMesh for UV channel 1: layer plus LayerOffset, dirt, occlusion,
            // wear.
            _data.Add(new Vector4(layer + LayerOffset, dirt, ao, wear));
            _col.Add(c);
        }

        private void Tri(int a, int b, int c) { _idx.Add(a); _idx.Add(b); _idx.Add(c); }

        // Triangle fan over a planar face, wound so the winding agrees with the
        // stored normal whichever way the corners are listed.
        private void Face(int start, int count, Vector3 n, Vector3 a, Vector3 b, Vector3 c)
        {
            // flip is decided once from the first three corners and the given normal, both still
            // untransformed, so a face must be planar and convex for the whole fan to share that
            // winding.
            bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0f;
            // A fan from the first corner gives count − 2 triangles; for a quad that is (0,1,2)
            // and (0,2,3), or (0,2,1) and (0,3,2) when flipped.
            for (int i = 1; i + 1 < count; i++)
            {
                if (flip) Tri(start, start + i + 1, start + i);
                else Tri(start, start + i, start + i + 1);
            }
        }

        //  ------------------------------------------------------------------
        //  Boxes
        //  ------------------------------------------------------------------
        public struct BoxStyle
        {
            public int Layer;
            public Color Tint;
            // Edge chamfer, in metres.
            public float Bevel;
            // Column index for planks (0..9), or negative to pick one from Seed.
            public int Board;
            /// <summary>
            /// Seed drives r0 and r1 in Box: the plank column when Board is negative, plus the UV
            /// offsets. Board = -2 also makes GrainUv skip plank mapping even on layer 0.
            /// </summary>
            public float Seed;

            /// <summary>
            /// Board defaults to -1, which picks a column from the seed.
            /// </summary>
            public static BoxStyle Of(int layer, Color tint, float bevel, float seed, int board = -1)
                => new BoxStyle { Layer = layer, Tint = tint, Bevel = bevel, Seed = seed, Board = board };
        }

        // U range (start, end) of each of the ten plank columns.
        private static readonly float[] BoardColumns =
        {
            -0.0464f, 0.0576f, 0.0635f, 0.1646f, 0.1704f, 0.2773f, 0.2832f, 0.3911f,
            0.3970f, 0.5010f, 0.5068f, 0.6133f, 0.6191f, 0.7261f, 0.7319f, 0.8384f,
            0.8442f, 0.9478f, 0.9536f, 1.0576f,
        };

        // Metres per texture tile, per layer.
        private static readonly float[] TileMetres = { 2.1f, 1.6f, 0.6f, 1.4f, 0.8f, 0.8f, 0.8f, 0.8f };

        // Unit vector for a local axis index (0 = x, 1 = y, 2 = z).
        internal static Vector3 AxisVector(int a) { return a == 1 ? Vector3.up : (a == 0 ? Vector3.right : Vector3.forward); }

        // Per-box mapping state shared by Box() and GrainUv().
        //   grain = the box's longest axis.
        //   wa    = the longer of the two remaining axes.
        //   u0/u1 = the plank column's U range.
        private struct BoxMapping
        {
            /// <summary>
            /// wa never equals grain, because Box picks it from the two axes left over after grain.
            /// </summary>
            public int grain, wa;
            /// <summary>
            /// r0 and r1 are seed fractions in [0,1); tile is the layer's metres per tile, with the
            /// layer clamped into the TileMetres range.
            /// </summary>
            public float r0, r1, tile;
            /// <summary>
            /// h is half of size, so box-local coordinates run from -h to +h on each axis.
            /// </summary>
            public Vector3 size, h;
            public float u0, u1;
            public BoxStyle st;
        }

        /// <summary>
        /// Emits a box centred at center and rotated by rot: six inset faces and, when the bevel
        /// survives clamping, twelve chamfer strips at 45° and eight triangular corner caps. Big
        /// faces get wear 0, while strips and caps get wear 1.
        /// </summary>
        public void Box(Vector3 center, Vector3 size, Quaternion rot, BoxStyle st)
        {
            var a = default(BoxMapping);
            a.st = st;
            a.size = size;
            a.h = a.size * 0.5f;
            // The bevel is capped at 45% of the smallest half-extent, so opposite chamfers never
            // meet. Size (2, 0.1, 0.3) gives h.y = 0.05, so any Bevel above 0.0225 becomes 0.0225.
            float bev = Mathf.Min(a.st.Bevel, Mathf.Min(a.h.x, Mathf.Min(a.h.y, a.h.z)) * 0.45f);
            // grain is the longest axis, with ties going to x, then y. For size (2, 0.1, 0.3),
            // grain = 0 and wa = 2 because z is longer than y.
            a.grain = a.size.x >= a.size.y && a.size.x >= a.size.z ? 0
                    : a.size.y >= a.size.z ? 1 : 2;
            a.wa = a.grain == 0 ? (a.size.y >= a.size.z ? 1 : 2)
                 : a.grain == 1 ? (a.size.x >= a.size.z ? 0 : 2)
                 : (a.size.x >= a.size.y ? 0 : 1);
            a.tile = TileMetres[Mathf.Clamp(a.st.Layer, 0, TileMetres.Length - 1)];
            // Two independent seed fractions; Frac keeps them in [0,1) even for negative seeds.
            a.r0 = Frac(a.st.Seed * 7.31f + 0.13f);
            a.r1 = Frac(a.st.Seed * 3.17f + 0.71f);
            // Plank column: fixed by Board, otherwise picked from the seed.
            int col = a.st.Board >= 0 ? a.st.Board % 10 : (int)(a.r0 * 10f) % 10;
            a.u0 = BoardColumns[col * 2];
            a.u1 = BoardColumns[col * 2 + 1];

            // The outer matrix is saved, the box placement is appended to it, and it is restored
            // after the last corner cap, so later calls are not shifted by this box.
            var outer = Matrix;
            Matrix = outer * Matrix4x4.TRS(center, rot, Vector3.one);

            // Six big faces, one per axis and sign. Each is inset by bev along its two in-plane
            // axes, so with a bevel it stops where the chamfer strips begin.
            for (int axis = 0; axis < 3; axis++)
                for (int dir = -1; dir <= 1; dir += 2)
                {
                    // ---- big face -------------------------------------------
                    Vector3 normal = AxisVector(axis) * dir;
                    // wb and wc are the next two axes in cyclic order; for example, axis 2 gives
                    // wb = 0 and wc = 1.
                    int wb = (axis + 1) % 3, wc = (axis + 2) % 3;
                    var ring = new Vector3[4];
                    for (int k = 0; k < 4; k++)
                    {
                        // Corners k = 0..3 take (u, v) = (-1,-1), (1,-1), (1,1), (-1,1), going
                        // round the rectangle so the fan in Face covers it.
                        float u = (k == 0 || k == 3) ? -1f : 1f;
                        float v = k < 2 ? -1f : 1f;
                        Vector3 p = Vector3.zero;
                        p[axis] = a.h[axis] * dir;
                        p[wb] = (a.h[wb] - bev) * u;
                        p[wc] = (a.h[wc] - bev) * v;
                        ring[k] = p;
                    }
                    int f0 = _pos.Count;
                    foreach (var p0 in ring)
                    {
                        Vector2 uv = GrainUv(p0, axis, out Vector3 tU, out Vector3 tV, ref a);
                        // +1 when normal × tU points along tV, otherwise -1; stored in the
                        // tangent's w so tV can be rebuilt from the normal and tangent.
                        float sw = Vector3.Dot(Vector3.Cross(normal, tU), tV) >= 0f ? 1f : -1f;
                        Vert(p0, normal, tU, sw, uv, a.st.Layer, 0f, a.st.Tint);
                    }
                    Face(f0, 4, normal, ring[0], ring[1], ring[2]);
                }

            // Below this threshold the big faces already meet at the box edges and no strips or
            // caps are emitted, leaving 24 vertices. Otherwise 48 strip vertices and 24 cap
            // vertices follow.
            if (bev > 0.0001f)
            {
                // ---- long chamfer, running along each axis -------------------
                for (int axis = 0; axis < 3; axis++)
                {
                    // The four edges parallel to axis sit at the sign pairs (sb, sc) on the other
                    // two axes.
                    int wb = (axis + 1) % 3, wc = (axis + 2) % 3;
                    for (int sb = -1; sb <= 1; sb += 2)
                        for (int sc = -1; sc <= 1; sc += 2)
                        {
                            Vector3 normal = (AxisVector(wb) * sb + AxisVector(wc) * sc).normalized;
                            var quad = new Vector3[4];
                            for (int k = 0; k < 4; k++)
                            {
                                Vector3 p = Vector3.zero;
                                // Corners 0 and 3 lie on the edge of the big face facing wb, and
                                // corners 1 and 2 on the edge of the face facing wc. The strip
                                // spans the axis between the two inset ends, bridging the two
                                // faces.
                                p[axis] = (a.h[axis] - bev) * (k < 2 ? -1f : 1f);
                                bool end = (k == 0 || k == 3);
                                p[wb] = end ? a.h[wb] * sb : (a.h[wb] - bev) * sb;
                                p[wc] = end ? (a.h[wc] - bev) * sc : a.h[wc] * sc;
                                quad[k] = p;
                            }
                            // Map the strip as if it were the face of the longer
                            // of the two side axes.
                            int axA = a.size[wb] <= a.size[wc] ? wc : wb;
                            int c0 = _pos.Count;
                            foreach (var p0 in quad)
                            {
                                Vector2 uv = GrainUv(p0, axA, out Vector3 tU, out Vector3 tV, ref a);
                                // Orthogonalise the projected tangent against
                                // the strip's actual normal.
                                tU = (tU - normal * Vector3.Dot(tU, normal)).normalized;
                                // Fallback keeps a unit tangent if the projection collapses.
                                if (tU.sqrMagnitude < 1e-6f) tU = AxisVector(axis);
                                float sw = Vector3.Dot(Vector3.Cross(normal, tU), tV) >= 0f ? 1f : -1f;
                                Vert(p0, normal, tU, sw, uv, a.st.Layer, 1f, a.st.Tint);
                            }
                            Face(c0, 4, normal, quad[0], quad[1], quad[2]);
                        }
                }
                // ---- corner caps --------------------------------------------
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            // Each cap closes the triangular gap at one box corner between the
                            // ends of three strips; its points are that corner's inset positions
                            // on the x, y and z faces.
                            Vector3 normal = new Vector3(sx, sy, sz).normalized;
                            var p = new[]
                            {
                                new Vector3(a.h.x * sx, (a.h.y - bev) * sy, (a.h.z - bev) * sz),
                                new Vector3((a.h.x - bev) * sx, a.h.y * sy, (a.h.z - bev) * sz),
                                new Vector3((a.h.x - bev) * sx, (a.h.y - bev) * sy, a.h.z * sz),
                            };
                            int c0 = _pos.Count;
                            // Cap tangents are mapped along an axis other than `wa`.
                            int capAxis = (a.wa == 0) ? 1 : 0;
                            foreach (var p0 in p)
                            {
                                Vector2 uv = GrainUv(p0, capAxis, out Vector3 tU, out Vector3 tV, ref a);
                                tU = (tU - normal * Vector3.Dot(tU, normal)).normalized;
                                float sw = Vector3.Dot(Vector3.Cross(normal, tU), tV) >= 0f ? 1f : -1f;
                                Vert(p0, normal, tU, sw, uv, a.st.Layer, 1f, a.st.Tint);
                            }
                            Face(c0, 3, normal, p[0], p[1], p[2]);
                        }
            }

            Matrix = outer;
        }

        // U/V for a box vertex on a face whose normal runs along axis `na`.
        private static Vector2 GrainUv(Vector3 p, int na, out Vector3 tU, out Vector3 tV, ref BoxMapping a)
        {
            int nf = a.grain;
            // V follows the grain on every face whose normal is not the grain axis; on the two end
            // faces it follows wa, and U takes the remaining axis. With grain 2 and wa 0, a face
            // with normal x gets V along z and U along y, while an end face gets V along x and U
            // along y.
            int nb = na != nf ? nf : (na == a.wa ? 3 - na - nf : a.wa);
            int nw = 3 - na - nb;
            tV = AxisVector(nb);
            tU = AxisVector(nw);
            // g is the distance from the box's low side along the V axis, from 0 to size[nb], so V
            // starts at the same place on every face.
            float g = p[nb] + a.h[nb];

            // Boards: U stays inside the plank column, scaled by the column width
            // over the board's length.
            if (a.st.Layer == 0 && a.st.Board != -2)
            {
                // Example: with wa 0.3 m long and a column 0.1 wide, uPerMetre ≈ 0.333. On faces
                // where U runs along wa, p[nw] in ±0.15 then puts U exactly between u0 and u1. V
                // uses 0.9 of that scale along its axis, plus a seed offset.
                float len = Mathf.Max(0.02f, a.size[a.wa]);
                float wid = a.u1 - a.u0;
                float uPerMetre = wid / len;
                return new Vector2((a.u0 + a.u1) * 0.5f + p[nw] * uPerMetre,
                                   g * uPerMetre * 0.9f + a.r1 * 3.7f);
            }

            // Other layers, and boards with Board = -2, tile metrically: 1 m at a 0.8 m tile is
            // 1.25 repeats. Seed offsets make boxes with different seeds start at different
            // texture positions.
            return new Vector2(p[nw] / a.tile + a.r0 * 5.3f,
                               g / a.tile + a.r1 * 4.1f);
        }

        //  ------------------------------------------------------------------
        //  Timbers, ropes and bars that run along a line
        // ------------------------------------------------------------------
        public void Beam(Vector3 from, Vector3 to, float width, float depth,
                         Vector3 up, BoxStyle st)
        {
            Vector3 d = to - from;
            float l = d.magnitude;
            // A near-zero length is dropped before d / l divides by it.
            if (l < 0.0001f) return;
            // LookRotation puts local z along the beam and leans local y toward up, so width lies
            // along local x and depth along local y. Box then takes the length as grain unless
            // width or depth exceeds it.
            Quaternion rot = Quaternion.LookRotation(d / l, up);
            Box((from + to) * 0.5f, new Vector3(width, depth, l), rot, st);
        }

        //  ------------------------------------------------------------------
        //  Cylinders (dowels, tun staves, hoops, hardware, stairs)
        // ------------------------------------------------------------------
        public void Cylinder(Vector3 a, Vector3 b, float r0, float r1, int segments, int rings,
                             int layer, Color tint, float seed, bool caps = true,
                             Func<float, float, Color> colorFn = null, float wobble = 0f)
        {
            // Builds a tube from a (radius r0) to b (radius r1) as (rings + 1) × (segments + 1)
            // vertices, followed by optional flat caps.
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len < 0.00001f) return;
            Vector3 d = axis / len;
            // u is perpendicular to the axis, built from world up unless the axis is within about
            // 18° of vertical, where right keeps the cross product from vanishing. v = d × u is
            // unit because d and u are unit and perpendicular.
            Vector3 u = Vector3.Cross(d, Mathf.Abs(d.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 v = Vector3.Cross(d, u);

            float tile = TileMetres[Mathf.Clamp(layer, 0, TileMetres.Length - 1)];
            // girth is the mean circumference, 2π·(r0 + r1)/2. r0 = r1 = 0.1 on layer 1 gives
            // girth ≈ 0.628, or about 0.39 tiles around.
            float girth = Mathf.PI * (r0 + r1);
            // Seed-based UV offsets in [0,3).
            float du = Frac(seed * 5.13f) * 3f, dv = Frac(seed * 2.71f) * 3f;

            int first = _pos.Count;
            for (int ring = 0; ring <= rings; ring++)
            {
                float s = (float)ring / rings;
                float r = Mathf.Lerp(r0, r1, s);
                // i runs to segments inclusive, so the seam column is duplicated. At i = segments
                // the position equals that of i = 0, but U is one full girth further, so the
                // texture runs on across the seam.
                for (int i = 0; i <= segments; i++)
                {
                    float ang = (float)i / segments * Mathf.PI * 2f;
                    Vector3 n = u * Mathf.Cos(ang) + v * Mathf.Sin(ang);
                    // wobble: 0 = smooth; >0 = a gentle low-frequency bulge that
                    // varies around the circumference and along the height.
                    float rr = wobble > 0f ? 1f + wobble * (Mathf.Sin(ang * 3f + seed * 9f) * 0.6f
                                                          + Mathf.Sin(ang * 5f + s * 7f + seed) * 0.4f) : 1f;
                    Vector3 p = a + d * (len * s) + n * (r * rr);
                    // The tangent points around the circumference, with w fixed at 1.
                    Vector3 t = Vector3.Cross(d, n).normalized;
                    // colorFn receives the height fraction s (0 at a, 1 at b) and the angle in
                    // radians.
                    Color c = colorFn != null ? colorFn(s, ang) : tint;
                    Vert(p, n, t, 1f,
                         new Vector2(i / (float)segments * girth / tile + du,
                                     len * s / tile + dv),
                         layer, 0f, c);
                }
            }
            // Each cell between ring and ring + 1 becomes two triangles. x0 and x1 are neighbours
            // on one ring; y0 and y1 are the matching vertices one ring up, segments + 1 further
            // on.
            for (int ring = 0; ring < rings; ring++)
                for (int i = 0; i < segments; i++)
                {
                    int x0 = first + ring * (segments + 1) + i;
                    int x1 = x0 + 1, y0 = x0 + segments + 1, y1 = y0 + 1;
                    // _pos and _nor already hold transformed values, so the winding test runs
                    // after Matrix. It compares the cell's first triangle with the vertex normal
                    // at x0, and both triangles are flipped together.
                    Vector3 n = _nor[x0];
                    Vector3 p0 = _pos[x0], p1 = _pos[x1], p2 = _pos[y1];
                    if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n) < 0f)
                    { Tri(x0, y1, x1); Tri(x0, y0, y1); }
                    else
                    { Tri(x0, x1, y1); Tri(x0, y1, y0); }
                }

            if (!caps) return;
            for (int end = 0; end < 2; end++)
            {
                Vector3 c = end == 0 ? a : b;
                float r = end == 0 ? r0 : r1;
                // A radius below 0.1 mm closes to a point, so that end gets no cap; r0 = 0 gives a
                // cone with only the cap at b.
                if (r < 0.0001f) continue;
                Vector3 n = end == 0 ? -d : d;
                int cb = _pos.Count;
                // colorFn receives end (0 or 1) as its height argument, matching the side's s at
                // that end, with angle 0.
                Color col = colorFn != null ? colorFn(end, 0f) : tint;
                float sw = end == 0 ? -1f : 1f;
                // Caps always use layer 1, whatever layer was passed, with wear 0 at the centre
                // and 0.4 on the rim. The tangent sign is -1 at a and +1 at b.
                Vert(c, n, u, sw, new Vector2(0.5f + du, 0.5f + dv), 1, 0f, col);
                for (int i = 0; i <= segments; i++)
                {
                    float ang = (float)i / segments * Mathf.PI * 2f;
                    Vector3 e = u * Mathf.Cos(ang) + v * Mathf.Sin(ang);
                    Vector3 p = c + e * r;
                    Vert(p, n, u, sw, new Vector2(0.5f + du + Mathf.Cos(ang) * r / 1.6f,
                         0.5f + dv + Mathf.Sin(ang) * r / 1.6f), 1, 0.4f, col);
                }
                // Fan around the centre vertex cb; rim vertex i is cb + 1 + i, and the duplicated
                // seam vertex closes the disc.
                for (int i = 0; i < segments; i++)
                {
                    Vector3 p0 = _pos[cb], p1 = _pos[cb + 1 + i], p2 = _pos[cb + 2 + i];
                    // Cap positions are already transformed, so the cap normal is transformed too
                    // before the test; only its sign against the face normal matters.
                    Vector3 want = Matrix.MultiplyVector(n);
                    if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), want) < 0f)
                        Tri(cb, cb + 2 + i, cb + 1 + i);
                    else
                        Tri(cb, cb + 1 + i, cb + 2 + i);
                }
            }
        }

        //  ------------------------------------------------------------------
        //  Convex polygon sheet (shingles / cladding / fascia)
        // ------------------------------------------------------------------
        // One side only. The normal is turned to face away from `inside`.
        public void Poly(Vector3[] pts, Vector3 inside, int layer, Color tint,
                         float wear = 0f, Vector3? grain = null, float uvOffset = 0f)
        {
            // Fewer than three points, or collinear first three points, produce nothing. The
            // normal comes only from the first three points, so all points must be coplanar and
            // run in order round a convex outline for the fan in Face.
            if (pts.Length < 3) return;
            Vector3 n = Vector3.Cross(pts[1] - pts[0], pts[2] - pts[0]);
            if (n.sqrMagnitude < 1e-14f) return;
            n.Normalize();
            Vector3 c = Vector3.zero;
            foreach (var p in pts) c += p;
            c /= pts.Length;
            // Example: a square in the y = 0 plane with inside at (0, -1, 0) has its centroid
            // above inside, so the normal ends up +y whatever the corner order.
            if (Vector3.Dot(n, c - inside) < 0f) n = -n;

            // V follows grain (world up by default) projected into the plane. For a horizontal
            // sheet, up projects to zero and n × right is used instead. U is vT × n.
            Vector3 T = grain ?? Vector3.up;
            Vector3 vT = T - n * Vector3.Dot(T, n);
            if (vT.sqrMagnitude < 1e-6f) vT = Vector3.Cross(n, Vector3.right);
            vT.Normalize();
            Vector3 uT = Vector3.Cross(vT, n).normalized;
            float tile = TileMetres[Mathf.Clamp(layer, 0, TileMetres.Length - 1)];
            float sw = Vector3.Dot(Vector3.Cross(n, uT), vT) >= 0f ? 1f : -1f;
            int b = _pos.Count;
            // UVs project the untransformed points onto uT and vT in tiles, so coplanar sheets
            // with the same grain and layer share one continuous mapping. uvOffset shifts U fully
            // and V by 0.7 of it.
            foreach (var p in pts)
                Vert(p, n, uT, sw,
                     new Vector2(Vector3.Dot(p, uT) / tile + uvOffset,
                                 Vector3.Dot(p, vT) / tile + uvOffset * 0.7f),
                     layer, wear, tint);
            Face(b, pts.Length, n, pts[0], pts[1], pts[2]);
        }

        // Closed hull of six quads from eight corners: one ring c[0..3], the
        // other ring c[4..7] in matching order.
        public void Hull(Vector3[] c, Vector3 inside, int layer, Color tint,
                         float wear = 0f, Vector3? grain = null, float uvOffset = 0f)
        {
            // All six faces share one inside point, so it must lie within the hull for every
            // normal to face out. The side quads join corners i and i + 1 of the first ring with
            // the matching corners 4 + i and 5 + i.
            Poly(new[] { c[0], c[1], c[2], c[3] }, inside, layer, tint, wear, grain, uvOffset);
            Poly(new[] { c[4], c[5], c[6], c[7] }, inside, layer, tint, wear, grain, uvOffset);
            Poly(new[] { c[0], c[1], c[5], c[4] }, inside, layer, tint, wear, grain, uvOffset);
            Poly(new[] { c[1], c[2], c[6], c[5] }, inside, layer, tint, wear, grain, uvOffset);
            Poly(new[] { c[2], c[3], c[7], c[6] }, inside, layer, tint, wear, grain, uvOffset);
            Poly(new[] { c[3], c[0], c[4], c[7] }, inside, layer, tint, wear, grain, uvOffset);
        }

        //  ------------------------------------------------------------------
        //  Helix (a rope coiled over a horn) – a chain of short open cylinders
        // ------------------------------------------------------------------
        public void Helix(Vector3 a, Vector3 b, float radius, float cord, float turns,
                          int layer, Color tint, float seed, float phase = 0f)
        {
            // Fourteen segments per turn, at least six in all.
            Vector3 axis = b - a;
            // The coil is made of straight pieces between successive points. Each piece is an
            // uncapped five-sided, single-ring cylinder of radius cord, adding 12 vertices and 10
            // triangles.
            float len = axis.magnitude;
            if (len < 0.00001f) return;
            Vector3 d = axis / len;
            Vector3 u = Vector3.Cross(d, Mathf.Abs(d.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 v = Vector3.Cross(d, u);
            // turns 1.5 gives 21 pieces; turns 0.2 would give 3, which is raised to 6.
            int n = Mathf.Max(6, Mathf.RoundToInt(turns * 14f));
            Vector3 last = Vector3.zero;
            for (int i = 0; i <= n; i++)
            {
                float s = i / (float)n;
                // phase rotates the start angle; the coil uses the same perpendicular frame that
                // Cylinder builds.
                float ang = phase + s * turns * Mathf.PI * 2f;
                Vector3 p = a + d * (len * s)
                            + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * radius;
                if (i > 0)
                {
                    // Slight brightness variation from segment to segment.
                    float t = 0.85f + 0.15f * Mathf.Sin(i * 1.7f + seed);
                    Cylinder(last, p, cord, cord, 5, 1, layer, tint * t, seed + i, false);
                }
                last = p;
            }
        }

        //  ------------------------------------------------------------------
        //  Parametric surface (tubs, sphere halves, doors)
        // ------------------------------------------------------------------
        public void Surface(int cols, int rows, Func<float, float, Vector3> pos,
                            Func<Vector3, Vector3> outward, int layer,
                            Func<float, float, Color> color, float uTiles = 1f, float vTiles = 1f,
                            Func<float, float, bool> skip = null,
                            Func<float, float, float> wear = null)
        {
            // Samples pos on a (rows + 1) × (cols + 1) grid with u and v in [0,1]; row i's
            // vertices start at b + i·(cols + 1).
            int b = _pos.Count;
            for (int i = 0; i <= rows; i++)
            {
                float v = (float)i / rows;
                for (int j = 0; j <= cols; j++)
                {
                    float u = (float)j / cols;
                    Vector3 p = pos(u, v);
                    // Differences of ±0.001 in parameter space are clamped at the borders, so edge
                    // vertices use one-sided differences. pos is called five times per vertex.
                    Vector3 eu = pos(Mathf.Min(1f, u + 0.001f), v) - pos(Mathf.Max(0f, u - 0.001f), v);
                    Vector3 ev = pos(u, Mathf.Min(1f, v + 0.001f)) - pos(u, Mathf.Max(0f, v - 0.001f));
                    Vector3 n = Vector3.Cross(eu, ev);
                    float len = n.magnitude;
                    // Where the derivatives are parallel or zero, as at a pole where a whole row
                    // collapses to one point, the normal comes from outward. Either way it is then
                    // turned to agree with outward.
                    n = len > 1e-12f ? n / len : outward(p).normalized;
                    if (Vector3.Dot(n, outward(p)) < 0f) n = -n;
                    // Tangent follows the U parameter direction, re-orthogonalised
                    // against the normal.
                    Vector3 t = eu.sqrMagnitude > 1e-20f ? eu / eu.magnitude
                                                         : Vector3.Cross(n, Vector3.up);
                    t = t - n * Vector3.Dot(t, n);
                    t = t.sqrMagnitude > 1e-12f ? t / t.magnitude
                                                : Vector3.Cross(n, Vector3.right).normalized;
                    // The bitangent sign is measured against the V derivative, so the stored frame
                    // follows the parameterisation.
                    float sw = Vector3.Dot(Vector3.Cross(n, t), ev) >= 0f ? 1f : -1f;
                    // UVs here are parametric, not metric: uTiles and vTiles repeats over the
                    // whole surface.
                    Vert(p, n, t, sw, new Vector2(u * uTiles, v * vTiles), layer,
                         wear != null ? wear(u, v) : 0f, color(u, v));
                }
            }
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    // skip is asked at the cell centre; a skipped cell keeps its vertices but gets
                    // no triangles.
                    if (skip != null && skip((j + 0.5f) / cols, (i + 0.5f) / rows)) continue;
                    int x0 = b + i * (cols + 1) + j;
                    int x1 = x0 + 1, y0 = x0 + cols + 1, y1 = y0 + 1;
                    // Winding follows the smoothed vertex normals of the quad's
                    // diagonal rather than the sampled face cross product.
                    Vector3 n = _nor[x0] + _nor[y1];
                    Vector3 p0 = _pos[x0], p1 = _pos[x1], p2 = _pos[y1];
                    if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n) < 0f)
                    { Tri(x0, y1, x1); Tri(x0, y0, y1); }
                    else
                    { Tri(x0, x1, y1); Tri(x0, y1, y0); }
                }
        }

        //  ------------------------------------------------------------------
        //  Finish
        // ------------------------------------------------------------------
        private static float Frac(float x) { return x - Mathf.Floor(x); }

        /// <summary>
        /// Copies the accumulated streams into a new Mesh. The builder keeps its lists, so a second
        /// call returns a mesh holding everything emitted so far.
        /// </summary>
        public Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            // 16-bit indices address at most 65535 vertices, so above 65000 the mesh switches to
            // 32-bit indices.
            if (_pos.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(_pos);
            m.SetNormals(_nor);
            m.SetTangents(_tan);
            // Channel 0 holds the metric, plank or parametric UVs computed by each primitive.
            m.SetUVs(0, _uv);
            // UV channel 1 = (layer, dirt, ao, wear) – the weathering shaders read this.
            m.SetUVs(1, _data);
            m.SetColors(_col);
            // Bounds are calculated here and recalculated once more on the next line.
            m.SetTriangles(_idx, 0, true);
            m.RecalculateBounds();
            // Keep the mesh readable.
            m.UploadMeshData(false);
            return m;
        }
    }
}
