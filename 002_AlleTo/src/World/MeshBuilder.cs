/*
 * Collects flat-shaded triangles into parallel lists of positions, normals, colors, UVs and
 * indices, which ToMesh then turns into a Unity Mesh. Box, Cylinder, Polyhedron and the quad
 * methods all break down into triangles. Most of them pass through TriOutwardUv, which transforms
 * the corners by Matrix, drops degenerate triangles, turns the winding away from an inside point
 * and picks UVs; Emit then appends three new vertices. Matrix, UvScale and UvCenters are read on
 * each call, so changing them between calls affects only geometry added afterwards. ToMesh never
 * clears the lists, so a second call also includes everything added before it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// Mesh helper producing flat-shaded (faceted) geometry: every triangle owns its
    /// vertices, so normals are exact per-face. Vertices carry either a fixed color
    /// or one computed per vertex by a callback.
    /// </summary>
    public sealed class MeshBuilder
    {
        /// <summary>
        /// Selects the vertex and face tables used by Polyhedron; any value other than Tetrahedron
        /// or Octahedron falls through to the icosahedron tables.
        /// </summary>
        public enum Solid { Tetrahedron, Octahedron, Icosahedron }

        /// <summary>
        /// Each kept triangle adds three entries to _pos, _nor, _col and _uv, and indices i, i+1,
        /// i+2 to _idx, so the lists stay the same length and the index list just counts upward.
        /// </summary>
        readonly List<Vector3> _pos = new List<Vector3>();
        readonly List<Vector3> _nor = new List<Vector3>();
        readonly List<Color> _col = new List<Color>();
        readonly List<int> _idx = new List<int>();
        readonly List<Vector2> _uv = new List<Vector2>();

        /// <summary>Scale from world units to UV units.</summary>
        public float UvScale = 1f;
        /// <summary>
        /// Every incoming point is transformed with MultiplyPoint3x4. The inside point of
        /// TriOutward is transformed too, so the facing test and the projected UVs both work in
        /// output space.
        /// </summary>
        public Matrix4x4 Matrix = Matrix4x4.identity;

        public int VertexCount => _pos.Count;

        /// <summary>
        /// Called once per emitted vertex with its transformed position and the face normal; when
        /// one is given, its result replaces the fixed colors.
        /// </summary>
        public delegate Color ColorFn(Vector3 position, Vector3 normal);

        /// <summary>Triangle with outward winding (auto-flipped if it faces toward <paramref name="inside"/>).</summary>
        public void TriOutward(Vector3 a, Vector3 b, Vector3 c, Vector3 inside, Color color, ColorFn fn = null)
            => TriOutwardUv(a, b, c, null, default, default, inside, color, fn);

        /// <summary>
        /// A null ua means the UVs are projected from the positions. Example: a=(0,0,0), b=(1,0,0),
        /// c=(0,1,0) and inside=(0,0,1) give n=(0,0,1) and centroid minus inside=(1/3,1/3,-1).
        /// Their dot product is -1, so b and c swap and n becomes (0,0,-1), pointing away from
        /// inside.
        /// </summary>
        void TriOutwardUv(Vector3 a, Vector3 b, Vector3 c, Vector2? ua, Vector2 ub, Vector2 uc, Vector3 inside, Color color, ColorFn fn)
        {
            a = Matrix.MultiplyPoint3x4(a); b = Matrix.MultiplyPoint3x4(b);
            c = Matrix.MultiplyPoint3x4(c); inside = Matrix.MultiplyPoint3x4(inside);
            Vector3 rawN = Vector3.Cross(b - a, c - a);
            float area = rawN.magnitude;
            // The cross product's length is twice the triangle's area; a skipped triangle adds no
            // vertices or UVs, so the lists stay in step.
            if (area < 1e-9f) return; // degenerate - skip
            Vector3 n = rawN / area;
            if (Vector3.Dot(n, (a + b + c) / 3f - inside) < 0f)
            {
                // Swapping b and c reverses the winding, and their UVs swap too so each UV stays
                // on its corner; a keeps its place, so ua is untouched.
                Vector3 t = c; c = b; b = t;
                Vector2 tu = uc; uc = ub; ub = tu;
                n = -n;
            }
            if (ua.HasValue) EmitUv(ua.Value, ub, uc);
            else EmitUv(Project(a, n), Project(b, n), Project(c, n));
            Emit(a, b, c, n, color, color, color, fn);
        }

        /// <summary>World-space UVs: planar projection along the dominant normal axis, so UVs follow geometry.</summary>
        Vector2 Project(Vector3 p, Vector3 n)
        {
            // The axis with the largest normal component wins, and ties go to x, then y. For
            // n=(0,0.9,-0.3), y wins and the UV is (p.x, p.z) times UvScale.
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            return (ax >= ay && ax >= az ? new Vector2(p.z, p.y)
                 : ay >= az ? new Vector2(p.x, p.z)
                 : new Vector2(p.x, p.y)) * UvScale;
        }

        void EmitUv(Vector2 a, Vector2 b, Vector2 c) { _uv.Add(a); _uv.Add(b); _uv.Add(c); }

        /// <summary>
        /// The caller's winding is kept, with no flip. An explicit normal goes through the
        /// direction part of Matrix and is renormalized, but it is not checked against the winding.
        /// Without one, a squared cross length below 1e-18 (length below 1e-9) skips the triangle,
        /// the same limit TriOutwardUv uses.
        /// </summary>
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Color ca, Color cb, Color cc, Vector3? normal = null)
        {
            a = Matrix.MultiplyPoint3x4(a); b = Matrix.MultiplyPoint3x4(b); c = Matrix.MultiplyPoint3x4(c);
            Vector3 n;
            if (normal.HasValue) n = Matrix.MultiplyVector(normal.Value).normalized;
            else
            {
                n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude < 1e-18f) return;
                n.Normalize();
            }
            // The projection only looks at the normal's absolute axes, so both windings
            // of a two-sided triangle get the same UVs.
            EmitUv(Project(a, n), Project(b, n), Project(c, n));
            Emit(a, b, c, n, ca, cb, cc, null);
        }

        /// <summary>
        /// The second call swaps b and c, which reverses the computed normal, so the copies face
        /// opposite ways; six vertices in total.
        /// </summary>
        public void TriTwoSided(Vector3 a, Vector3 b, Vector3 c, Color color)
        {
            Tri(a, b, c, color, color, color);
            Tri(a, c, b, color, color, color);
        }

        /// <summary>
        /// Splits along the diagonal a–c, and each half is oriented on its own against inside, so
        /// the corners may run in either direction around the quad.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside, Color color, ColorFn fn = null)
        {
            TriOutward(a, b, c, inside, color, fn);
            TriOutward(a, c, d, inside, color, fn);
        }

        /// <summary>
        /// The UVs follow their corners through the same a–c split, so ua and uc appear in both
        /// halves.
        /// </summary>
        public void QuadUv(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 inside, Color color, ColorFn fn = null)
        {
            TriOutwardUv(a, b, c, ua, ub, uc, inside, color, fn);
            TriOutwardUv(a, c, d, ua, uc, ud, inside, color, fn);
        }

        /// <summary>
        /// i is the index of the first new vertex. When fn is set, ca, cb and cc are ignored.
        /// </summary>
        void Emit(Vector3 a, Vector3 b, Vector3 c, Vector3 n, Color ca, Color cb, Color cc, ColorFn fn)
        {
            int i = _pos.Count;
            _pos.Add(a); _pos.Add(b); _pos.Add(c);
            _nor.Add(n); _nor.Add(n); _nor.Add(n);
            if (fn != null) { _col.Add(fn(a, n)); _col.Add(fn(b, n)); _col.Add(fn(c, n)); }
            else { _col.Add(ca); _col.Add(cb); _col.Add(cc); }
            _idx.Add(i); _idx.Add(i + 1); _idx.Add(i + 2);
        }

        // ------------------------------------------------------------------
        // Primitives
        // ------------------------------------------------------------------

        /// <summary>Axis-aligned box, winding auto-corrected (robust to the caller's corner order).</summary>
        public void Box(Vector3 center, Vector3 size, Color color, ColorFn fn = null)
        {
            Vector3 h = size * 0.5f;
            // Per-box UV offset hashed from the center; each face lays its UVs out so that
            // its longer side runs along v.
            float rx = WorldNoise.Hash2(Mathf.RoundToInt(center.x * 97f), Mathf.RoundToInt(center.y * 89f + center.z * 83f), 1777) / 4.2949673e+09f;
            float ry = WorldNoise.Hash2(Mathf.RoundToInt(center.z * 71f), Mathf.RoundToInt(center.x * 67f + center.y * 61f), 4111) / 4.2949673e+09f;
            // The offset depends only on the rounded center, so two boxes with the same center get
            // the same UV shift.
            var off = new Vector2(rx * 7.31f, ry * 5.17f);
            Vector3 P(float sx, float sy, float sz) => center + new Vector3(sx * h.x, sy * h.y, sz * h.z);
            Vector2 Uv(Vector3 p, int u, int v)
            {
                // This swap makes v the face's longer axis. For size (4,1,1), the bottom face
                // (u=0, v=2) swaps to u=z and v=x, because size.x is larger.
                if (size[u] > size[v]) { int t = u; u = v; v = t; }
                var o = off;
                // rx picks one entry, clamped to the last so that rx near 1 can't index past the
                // end. o.x becomes that center minus half the face's u extent, which centers the
                // face's u range on it; o.y keeps the hashed value. With four entries and rx=0.6,
                // entry 2 is used.
                if (UvCenters != null && UvCenters.Length > 0)
                    o.x = UvCenters[Mathf.Min(UvCenters.Length - 1, (int)(rx * UvCenters.Length))] - size[u] * UvScale * 0.5f;
                // Each local coordinate runs from 0 to size along its axis before scaling.
                return new Vector2(p[u] - center[u] + size[u] * 0.5f, p[v] - center[v] + size[v] * 0.5f) * UvScale + o;
            }
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int u, int v)
                => QuadUv(a, b, c, d, Uv(a, u, v), Uv(b, u, v), Uv(c, u, v), Uv(d, u, v), center, color, fn);
            // The six faces list their corners in different rotations; QuadUv flips each half
            // outward against center. Each pair of axes maps the face's two in-plane axes to UV.
            Face(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), 0, 1);
            Face(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), 0, 1);
            Face(P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), P(-1, -1, 1), 2, 1);
            Face(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), 2, 1);
            Face(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), 0, 2);
            Face(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), 0, 2);
        }

        /// <summary>Optional u centers for box faces, one picked per box by hash; null = hashed offset only.</summary>
        public float[] UvCenters;

        /// <summary>Frustum wall with rings along the height; <paramref name="warp"/> bends the unit column (e.g. for blob trunks).</summary>
        public void Cylinder(float radiusBottom, float radiusTop, float height, int segments, int rings, Color color,
            ColorFn fn = null, Func<Vector3, Vector3> warp = null, bool caps = true)
        {
            // warp is applied to every ring point and axis point, so the side walls and the caps
            // bend the same way.
            Vector3 W(Vector3 w) => warp == null ? w : warp(w);
            Vector3 Ring(float a, float r, float y) => W(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
            // Fewer than 3 segments or 1 ring would leave no closed wall, so both are clamped.
            segments = Mathf.Max(3, segments);
            rings = Mathf.Max(1, rings);
            float step = Mathf.PI * 2f / segments;
            for (int r = 0; r < rings; r++)
            {
                float y0 = height * r / rings, y1 = height * (r + 1) / rings;
                // Radii at this ring's bottom and top edges. With radiusBottom 2, radiusTop 1 and
                // rings 2, ring 0 tapers from 2 to 1.5 and ring 1 from 1.5 to 1.
                float rb = Mathf.Lerp(radiusBottom, radiusTop, r / (float)rings);
                float rt = Mathf.Lerp(radiusBottom, radiusTop, (r + 1) / (float)rings);
                // The warped axis point halfway up this ring serves as its inside point, so its
                // quads turn outward even when warped.
                Vector3 center = W(new Vector3(0f, (y0 + y1) * 0.5f, 0f));
                // Uses the end radii, not the ring's own, so u spans the same range on every ring;
                // radii 2 and 1 give 3π, about 9.42.
                float arclen = Mathf.PI * (radiusBottom + radiusTop); // mean circumference of the (linearly tapering) barrel
                for (int i = 0; i < segments; i++)
                {
                    float a0 = i * step, a1 = (i + 1) * step;
                    // u grows evenly around the ring; the last segment ends at arclen*UvScale
                    // while the first starts at 0.
                    float u0 = i / (float)segments * arclen * UvScale, u1 = (i + 1) / (float)segments * arclen * UvScale;
                    float v0 = y0 * UvScale, v1 = y1 * UvScale;
                    QuadUv(Ring(a0, rb, y0), Ring(a1, rb, y0), Ring(a1, rt, y1), Ring(a0, rt, y1),
                        new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1), center, color, fn);
                }
            }
            // End caps: triangle fans from the axis, UVs projected like any other face.
            if (!caps) return;
            // The mid-height axis point is the inside point for both caps, so the bottom fan faces
            // down and the top fan faces up.
            Vector3 top = W(new Vector3(0f, height * 0.5f, 0f));
            Vector3 bot = W(Vector3.zero);
            Vector3 apexT = W(new Vector3(0f, height, 0f));
            // Each cap fans from bot or apexT; an end with radius up to 1e-4 is treated as a point
            // and gets no cap.
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * step, a1 = (i + 1) * step;
                if (radiusBottom > 1e-4f)
                    TriOutward(bot, Ring(a0, radiusBottom, 0f), Ring(a1, radiusBottom, 0f), top, color, fn);
                if (radiusTop > 1e-4f)
                    TriOutward(apexT, Ring(a0, radiusTop, height), Ring(a1, radiusTop, height), top, color, fn);
            }
        }

        /// <summary>Faceted polyhedron: tetra / octa / icosa, optionally subdivided once, shaped by <paramref name="shape"/>.</summary>
        public void Polyhedron(Solid solid, int detail, Func<Vector3, Vector3> shape, Vector3 inside, Color color, ColorFn fn = null)
        {
            // shape receives points on the unit sphere, and the result is oriented against inside,
            // so the table winding doesn't matter.
            void Face(Vector3 a, Vector3 b, Vector3 c)
                => TriOutward(shape(a), shape(b), shape(c), inside, color, fn);
            Vector3[] verts; int[] faces;
            switch (solid) { case Solid.Tetrahedron: verts = TetraVerts; faces = TetraFaces; break;
                case Solid.Octahedron: verts = OctaVerts; faces = OctaFaces; break;
                default: verts = IcoVerts; faces = IcoFaces; break; }
            for (int i = 0; i < faces.Length; i += 3)
            {
                // Table vertices are normalized first, so every solid starts on the unit sphere.
                Vector3 a = verts[faces[i]].normalized, b = verts[faces[i + 1]].normalized, c = verts[faces[i + 2]].normalized;
                // Any detail above zero gives exactly one split into four triangles, with the edge
                // midpoints pushed back onto the unit sphere; an icosahedron goes from 20
                // triangles to 80.
                if (detail <= 0) { Face(a, b, c); continue; }
                Vector3 ab = (a + b).normalized, bc = (b + c).normalized, ca = (c + a).normalized;
                Face(a, ab, ca); Face(ab, b, bc); Face(ca, bc, c); Face(ab, bc, ca);
            }
        }

        /// <summary>
        /// The icosahedron has 12 vertices and 20 faces, the octahedron 6 and 8, and the
        /// tetrahedron 4 and 4; each face is three indices into its vertex table.
        /// </summary>
        private static readonly float Phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        private static readonly Vector3[] IcoVerts = {
            new Vector3(-1, Phi, 0), new Vector3(1, Phi, 0), new Vector3(-1, -Phi, 0), new Vector3(1, -Phi, 0),
            new Vector3(0, -1, Phi), new Vector3(0, 1, Phi), new Vector3(0, -1, -Phi), new Vector3(0, 1, -Phi),
            new Vector3(Phi, 0, -1), new Vector3(Phi, 0, 1), new Vector3(-Phi, 0, -1), new Vector3(-Phi, 0, 1) };
        private static readonly int[] IcoFaces = {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
        private static readonly Vector3[] OctaVerts = {
            new Vector3(1,0,0), new Vector3(-1,0,0), new Vector3(0,1,0),
            new Vector3(0,-1,0), new Vector3(0,0,1), new Vector3(0,0,-1) };
        private static readonly int[] OctaFaces = { 0,2,4, 0,4,3, 0,3,5, 0,5,2, 1,2,5, 1,5,3, 1,3,4, 1,4,2 };
        private static readonly Vector3[] TetraVerts = {
            new Vector3(1,1,1), new Vector3(-1,-1,1), new Vector3(-1,1,-1), new Vector3(1,-1,-1) };
        private static readonly int[] TetraFaces = { 2,1,0, 0,3,2, 1,3,0, 2,3,1 };

        /// <summary>Hash in [0,1) from a quantized position and a seed.</summary>
        public static float CornerHash(Vector3 u, int seed)
        {
            // Each coordinate is quantized to steps of 1/4096, so points that round the same hash
            // the same. x and z are folded into the first argument.
            int ix = Mathf.RoundToInt(u.x * 4096f), iy = Mathf.RoundToInt(u.y * 4096f), iz = Mathf.RoundToInt(u.z * 4096f);
            return WorldNoise.Hash2(ix * 73856093 ^ iz, iy, seed) / 4.2949673e+09f;
        }

        /// <summary>
        /// Builds a new Mesh from everything added so far.
        /// </summary>
        public Mesh ToMesh(string name, bool tangents = false)
        {
            var m = new Mesh { name = name };
            // Unity's default 16-bit indices can't address this many vertices, so the format is
            // switched to 32-bit.
            if (_pos.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(_pos);
            m.SetNormals(_nor);
            m.SetColors(_col);
            // UVs and tangents are used only when there is one UV per vertex.
            if (_uv.Count == _pos.Count) m.SetUVs(0, _uv);
            // The final true makes Unity compute the bounds from the new triangles.
            m.SetTriangles(_idx, 0, true);
            if (tangents && _uv.Count == _pos.Count) m.RecalculateTangents();
            return m;
        }
    }
}
