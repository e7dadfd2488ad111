/*
 * Builds procedural creature meshes in Unity and turns them into layered fur geometry. Loft sweeps
 * superellipse cross-sections from a profile callback along Z into a closed tube, with optional
 * end caps, fixed winding and seam-averaged normals. It stores a per-vertex fur factor in uv2.y,
 * which Bake later reads. Bake stacks plain copies of a mesh as shell layers, tagged only by their
 * layer fraction in the UVs. BakeAnimal does the same for a skinned mesh. It also scatters small
 * rigged strand strips, seeded so they land in the same places on every bake.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AlleTo.World.Characters
{
    /// <summary>
    /// Ручная геометрия зверя: лофтинг тела по суперэллиптическим сечениям
    /// и запекание меха — оболочки поверх исходной сетки плюс россыпь
    /// пупырей-шерстинок по поверхности.
    /// </summary>
    static class FurMesh
    {
        /// <summary>
        /// One cross-section of the loft, returned by the profile callback for a given t in 0..1
        /// along the body.
        /// </summary>
        public struct Section
        {
            public float Z, W, H, C, Ridge, Exp; // W/H — полуоси, C — центр, Ridge — гребень, Exp — степень суперэллипса (2 = эллипс)
            public float Belly;   // расширение низа сечения (брюхо)
        }

        // --- ЛОФТИНГ: колечки сечений вдоль оси Z.
        // color(t, angle, pos) — цвет по дуге и обходу кольца.
        // fur(t, angle) — модуляция длины шерстинок по месту.
        // capStart/capEnd — закрывать ли торцы.
        public static Mesh Loft(string name, System.Func<float, Section> profile,
                                int rings, int segs,
                                System.Func<float, float, Vector3, Color> color,
                                System.Func<float, float, float> fur,
                                bool capStart, bool capEnd)
        {
            // Parallel per-vertex lists: position, colour, uv0 (arc length, distance along Z) and
            // uv2 (0, fur factor).
            var v = new List<Vector3>(); var c = new List<Color>();
            var u = new List<Vector2>(); var u2 = new List<Vector2>(); var tris = new List<int>();
            float len = 0f, prevZ = 0f;
            var firstRing = new Vector3();
            var lastRing = new Vector3();
            for (int r = 0; r < rings; r++)
            {
                // Sample position along the body, 0 at the first ring and 1 at the last; rings
                // must be at least 3, so the reference vertex below has a neighbour ring.
                float t = r / (float)(rings - 1);
                var s = profile(t);
                // uv0.y accumulates the absolute Z travel between rings, so texture stretch
                // follows real length even if Z steps are uneven.
                if (r > 0) len += Mathf.Abs(s.Z - prevZ);
                prevZ = s.Z;
                // Rough ellipse perimeter used only to scale uv0.x, so wider rings get
                // proportionally more texture along their arc; W=1, H=0.5 gives about 4.71.
                float perim = Mathf.PI * (s.W + s.H);
                for (int i = 0; i <= segs; i++)
                {
                    // The angle starts at -π/2, so vertex 0 sits at the bottom (0, -H) and segs/4
                    // lands on the +X side; vertex segs repeats vertex 0 to give the seam its own
                    // UV.
                    float a = i / (float)segs * Mathf.PI * 2f - Mathf.PI * 0.5f;
                    float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                    // Superellipse exponent: Exp=2 gives e=1, a plain ellipse, and Exp=4 gives
                    // e=0.5, a boxier ring; the 1.2 clamp caps e at about 1.67.
                    float e = 2f / Mathf.Max(1.2f, s.Exp);
                    float x = Mathf.Sign(cs) * Mathf.Pow(Mathf.Abs(cs), e) * s.W;
                    float y = Mathf.Sign(sn) * Mathf.Pow(Mathf.Abs(sn), e) * s.H;
                    // Only the lower half widens, scaled by depth below centre, so Belly=0.5 makes
                    // the bottom point's neighbours up to 1.5× wider.
                    if (sn < 0f) x *= 1f + s.Belly * (-sn);
                    // The 14th power keeps the ridge to a narrow crest at the top: at sn=0.9 it
                    // adds only about 23% of Ridge.
                    if (sn > 0f) y += s.Ridge * Mathf.Pow(Mathf.Max(0f, sn), 14f);
                    var pos = new Vector3(x, s.C + y, s.Z);
                    v.Add(pos);
                    c.Add(color(t, a, pos));
                    u.Add(new Vector2(i / (float)segs * perim, len));
                    u2.Add(new Vector2(0f, fur(t, a)));
                }
                if (r == 0) firstRing = new Vector3(0f, s.C, s.Z);
                if (r == rings - 1) lastRing = new Vector3(0f, s.C, s.Z);
            }
            // Each ring holds segs+1 vertices, counting the seam duplicate.
            int per = segs + 1;
            for (int r = 0; r + 1 < rings; r++)
            {
                for (int i = 0; i < segs; i++)
                {
                    // a and b lie on ring r, c2 and d on ring r+1; each quad splits into two
                    // triangles.
                    int a = r * per + i, b = a + 1, c2 = a + per, d = c2 + 1;
                    tris.Add(a); tris.Add(c2); tris.Add(b);
                    tris.Add(b); tris.Add(c2); tris.Add(d);
                }
            }
            // Направление обхода проверяем по опорной точке в середине: нормаль должна смотреть от оси.
            int refI = (rings / 2) * per + segs / 4, nIdx = rings / 2;
            // The reference triangle starts at the middle ring on the +X side, using the next ring
            // and the next segment as its edges.
            var p = v[refI];
            var rf1 = v[refI + per];
            var rf2 = v[refI + 1];
            var cross = Vector3.Cross(rf1 - p, rf2 - p);
            // The centre of that ring comes from calling the profile again, because ring centres
            // are not stored.
            var sRef = profile(nIdx / (float)(rings - 1));
            var ctr = new Vector3(0f, sRef.C, sRef.Z);
            // If the face normal points toward the axis, every body triangle is reversed; caps are
            // added afterwards, so they are not touched.
            if (Vector3.Dot(cross, p - ctr) < 0f) Flip(tris, 0);
            // The cap centres sit on the first and last ring axes, pushed slightly outward along
            // -Z or +Z.
            if (capStart) Cap(v, c, u, u2, tris, 0, segs, firstRing, Vector3.back);
            if (capEnd) Cap(v, c, u, u2, tris, (rings - 1) * per, segs, lastRing, Vector3.forward);
            var mesh = new Mesh();
            mesh.name = name;
            // More than about 65k vertices exceed 16-bit indices, so 32-bit indices are switched
            // on.
            if (v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(v); mesh.SetColors(c);
            mesh.SetUVs(0, u); mesh.SetUVs(1, u2);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            // первая и последняя вершины кольца совпадают на шве — усредняем их нормали
            var nrm = mesh.normals;
            for (int r = 0; r < rings; r++)
            {
                // a is the first vertex of ring r and b its seam duplicate; averaging their
                // normals hides the shading crease along the seam.
                int a = r * per, b = r * per + segs;
                var m = (nrm[a] + nrm[b]).normalized;
                nrm[a] = m;
                nrm[b] = m;
            }
            mesh.normals = nrm;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Reverses winding by swapping the last two indices of each triangle from start onward.
        /// </summary>
        static void Flip(List<int> tris, int start)
        {
            for (int t = start; t + 2 < tris.Count; t += 3)
            {
                var tmp = tris[t + 1]; tris[t + 1] = tris[t + 2]; tris[t + 2] = tmp;
            }
        }

        /// <summary>
        /// Closes a ring with a triangle fan around one new centre vertex, which copies colour and
        /// UVs from the ring's first vertex.
        /// </summary>
        static void Cap(List<Vector3> pos, List<Color> col, List<Vector2> uv, List<Vector2> uv2,
                        List<int> tris, int ringStart, int segs, Vector3 centre, Vector3 outward)
        {
            int c = pos.Count;
            // The centre is nudged 0.01 outward so the fan is not flat with the ring plane.
            pos.Add(centre + outward * 0.01f);
            col.Add(col[ringStart]); uv.Add(uv[ringStart]); uv2.Add(uv2[ringStart]);
            for (int i = 0; i < segs; i++)
            {
                int a = ringStart + i, b = ringStart + i + 1;
                // Winding is picked per triangle so its normal faces the outward direction,
                // whatever the ring's order.
                if (Vector3.Dot(Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]), outward) >= 0)
                { tris.Add(a); tris.Add(b); tris.Add(c); }
                else
                { tris.Add(a); tris.Add(c); tris.Add(b); }
            }
        }

        /// <summary>
        /// Produces shells+1 copies of the skinned source plus strand strips; materials and rig are
        /// indexed by submesh and by bone index.
        /// </summary>
        public static Mesh BakeAnimal(Mesh source, int shells, Material[] materials, Transform[] rig, string species)
        {
            var baked = new Mesh();
            baked.name = source.name + "-coat-" + shells;
            baked.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            var v = source.vertices;
            var n = source.normals;
            var uv = source.uv;
            var w = source.boneWeights;
            var c = source.colors;
            var fur = new bool[v.Length];
            // A vertex carries fur unless the mesh has matching colours and its brightest channel
            // is 0.11 or less, so near-black painted areas stay bare.
            for (int i = 0; i < fur.Length; i++)
                fur[i] = c.Length != v.Length || Mathf.Max(c[i].r, Mathf.Max(c[i].g, c[i].b)) > 0.11f;
            var boneLen = new float[v.Length];
            // Fur length multiplier from a bone name: 0.22 for head bones, 0.25 for lower-limb
            // bones (or any leg bone when species is "hare"), otherwise 1.
            float BoneLength(int index)
            {
                var boneName = rig[index].name.ToLowerInvariant();
                if (boneName.Contains("head")) return 0.22f;
                if (boneName.Contains("knee") || boneName.Contains("foot") || boneName.Contains("leg2") ||
                    (boneName.Contains("leg") && boneName.EndsWith(".001")) || (boneName.StartsWith("body") && boneName.EndsWith(".001")) ||
                    (species == "hare" && (boneName.StartsWith("frontleg_") || boneName.StartsWith("backleg_")))) return 0.25f;
                return 1f;
            }
            for (int i = 0; i < boneLen.Length; i++)
            {
                var q = w[i];
                // The bone multipliers are blended by the vertex skin weights; bare vertices get
                // 0.
                boneLen[i] = fur[i] ? q.weight0 * BoneLength(q.boneIndex0) + q.weight1 * BoneLength(q.boneIndex1) +
                             q.weight2 * BoneLength(q.boneIndex2) + q.weight3 * BoneLength(q.boneIndex3) : 0f;
            }
            // All shells share the source's vertex positions; layer s occupies indices s·per to
            // s·per+per-1.
            int per = v.Length, total = per * (shells + 1);
            var ov = new Vector3[total]; var on = new Vector3[total];
            var ou = new Vector2[total]; var oShell = new Vector2[total];
            var oc = new Color[total]; var ob = new BoneWeight[total];
            for (int s = 0; s <= shells; s++)
                for (int i = 0; i < per; i++)
                {
                    int j = s * per + i;
                    ov[j] = v[i]; on[j] = n[i]; ou[j] = uv[i]; ob[j] = w[i];
                    oc[j] = Color.white;
                    // uv1: x — доля оболочки (0 у корня, 1 у кончика), y — длина шерсти по кости
                    oShell[j] = new Vector2((float)s / shells, boneLen[i]);
                }
            var allV = new List<Vector3>(ov); var allN = new List<Vector3>(on);
            var allU = new List<Vector2>(ou); var allShell = new List<Vector2>(oShell);
            var allC = new List<Color>(oc); var allW = new List<BoneWeight>(ob);
            var allUv2 = new List<Vector2>(total);
            // uv2 is zero on shell vertices; strand vertices set it to (column, 1), which tells
            // the two apart.
            for (int i = 0; i < total; i++) allUv2.Add(Vector2.zero);
            var submeshTris = new List<int[]>();
            float area = 0f;
            var tris = source.triangles;
            for (int i = 0; i < tris.Length; i += 3)
                area += Vector3.Cross(v[tris[i + 1]] - v[tris[i]], v[tris[i + 2]] - v[tris[i]]).magnitude * 0.5f;
            // The total strand budget grows with shell count: for example, 2 shells gives 450
            // strands and 8 gives 1800.
            int target = shells <= 3 ? 450 : shells <= 6 ? 1000 : 1800;
            // The fixed seed makes the strand scatter repeat the same way on every bake of the
            // same mesh.
            var rnd = new System.Random(1979);
            float Random01()
            {
                return (float)rnd.NextDouble();
            }
            baked.subMeshCount = source.subMeshCount;
            for (int sub = 0; sub < source.subMeshCount; sub++)
            {
                var tr = source.GetTriangles(sub);
                // Submeshes whose material name contains "-eye" keep only the base layer and get
                // no strands.
                bool eye = materials[sub].name.Contains("-eye");
                int shellCount = eye ? 1 : shells + 1;
                var ti = new List<int>(tr.Length * shellCount);
                for (int s = 0; s < shellCount; s++)
                    for (int i = 0; i < tr.Length; i += 3)
                    {
                        // Upper shells drop triangles only when all three vertices are bare, so
                        // triangles on the fur border are still layered.
                        if (s > 0 && !fur[tr[i]] && !fur[tr[i + 1]] && !fur[tr[i + 2]]) continue;
                        ti.Add(tr[i] + per * s); ti.Add(tr[i + 1] + per * s); ti.Add(tr[i + 2] + per * s);
                    }
                if (!eye && area > 0)
                    for (int i = 0; i < tr.Length; i += 3)
                    {
                        int a = tr[i], b = tr[i + 1], d = tr[i + 2];
                        // Strands need all three corners to be furred.
                        if (!fur[a] || !fur[b] || !fur[d]) continue;
                        float tri = Vector3.Cross(v[b] - v[a], v[d] - v[a]).magnitude * 0.5f;
                        float want = target * tri / area;
                        // Stochastic rounding keeps the expected count equal to want: want=2.3
                        // gives 2 strands, plus a third 30% of the time.
                        int count = Mathf.FloorToInt(want) + (Random01() < (want % 1f) ? 1 : 0);
                        for (int k = 0; k < count; k++)
                        {
                            // The square root of r1 spreads points uniformly over the triangle
                            // instead of bunching them at corner a.
                            float r1 = Mathf.Sqrt(Random01()), r2 = Random01();
                            Vector3 bary = new Vector3(1f - r1, r1 * (1f - r2), r1 * r2);
                            Vector3 point = v[a] * bary.x + v[b] * bary.y + v[d] * bary.z;
                            Vector3 normal = (n[a] * bary.x + n[b] * bary.y + n[d] * bary.z).normalized;
                            // The reference axis is chosen to avoid a near-parallel cross product,
                            // then spun randomly about the normal so strip widths face random
                            // directions.
                            Vector3 tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                            tangent = Quaternion.AngleAxis(Random01() * 180f, normal) * tangent;
                            // Strip width scales with the square root of total surface area,
                            // between 0.2% and 0.4% of it.
                            float h = Mathf.Sqrt(area) * (0.002f + Random01() * 0.002f);
                            // Strand length is the interpolated bone multiplier with ±25% random
                            // variation, stored in uv1.y.
                            float growth = (0.75f + Random01() * 0.5f) * (boneLen[a] * bary.x + boneLen[b] * bary.y + boneLen[d] * bary.z);
                            Vector2 uv1 = uv[a] * bary.x + uv[b] * bary.y + uv[d] * bary.z;
                            // Skinning is blended so the strand follows the same bones as the
                            // surface under it.
                            BoneWeight weights = BlendWeights(w[a], w[b], w[d], bary);
                            int o = allV.Count;
                            // Three rows by two columns, all at the same point along the normal;
                            // rows differ only by uv1.x of 0, 0.5 and 1.
                            for (int row = 0; row < 3; row++)
                                for (int f = 0; f < 2; f++)
                                {
                                    allV.Add(point + tangent * ((f - 0.5f) * h)); allN.Add(normal); allU.Add(uv1);
                                    allShell.Add(new Vector2(row * 0.5f, growth));
                                    allC.Add(Color.white); allW.Add(weights); allUv2.Add(new Vector2(f, 1f));
                                }
                            // Two quads join row 0 to row 1 and row 1 to row 2.
                            for (int row = 0; row < 2; row++)
                            {
                                int q = o + row * 2;
                                ti.Add(q); ti.Add(q + 2); ti.Add(q + 1);
                                ti.Add(q + 1); ti.Add(q + 2); ti.Add(q + 3);
                            }
                        }
                    }
                submeshTris.Add(ti.ToArray());
            }
            baked.SetVertices(allV); baked.SetNormals(allN);
            baked.SetUVs(0, allU); baked.SetUVs(1, allShell); baked.SetUVs(2, allUv2); baked.SetColors(allC);
            baked.boneWeights = allW.ToArray(); baked.bindposes = source.bindposes;
            for (int s = 0; s < submeshTris.Count; s++)
                baked.SetTriangles(submeshTris[s], s, false);
            // Bounds are copied from the source because triangles were set without computing
            // bounds.
            baked.bounds = source.bounds;
            return baked;
        }

        /// <summary>
        /// Merges three skin weights by barycentric factors, keeps the four heaviest bones and
        /// renormalises them to sum to 1.
        /// </summary>
        static BoneWeight BlendWeights(BoneWeight a, BoneWeight b, BoneWeight c, Vector3 bary)
        {
            // Summing by bone index merges the same bone shared by several corners into one entry.
            var sums = new Dictionary<int, float>();
            void Add(int index, float weight)
            {
                float value;
                sums.TryGetValue(index, out value);
                sums[index] = value + weight;
            }
            void Collect(BoneWeight w, float scale)
            {
                Add(w.boneIndex0, w.weight0 * scale);
                Add(w.boneIndex1, w.weight1 * scale);
                Add(w.boneIndex2, w.weight2 * scale);
                Add(w.boneIndex3, w.weight3 * scale);
            }
            Collect(a, bary.x); Collect(b, bary.y); Collect(c, bary.z);
            var items = new List<KeyValuePair<int, float>>(sums);
            // Descending by weight, so with more than four distinct bones the lightest are
            // dropped.
            items.Sort((x, y) => y.Value.CompareTo(x.Value));
            while (items.Count < 4) items.Add(new KeyValuePair<int, float>(0, 0f));
            // Dividing by this total restores a sum of 1 after any weights are dropped.
            float total = items[0].Value + items[1].Value + items[2].Value + items[3].Value;
            var result = new BoneWeight();
            result.boneIndex0 = items[0].Key; result.weight0 = items[0].Value / total;
            result.boneIndex1 = items[1].Key; result.weight1 = items[1].Value / total;
            result.boneIndex2 = items[2].Key; result.weight2 = items[2].Value / total;
            result.boneIndex3 = items[3].Key; result.weight3 = items[3].Value / total;
            return result;
        }

        /// <summary>
        /// Stacks shells+1 plain copies of baseMesh with no skinning or strands; shells must be
        /// above 0, since s/shells divides by it.
        /// </summary>
        public static Mesh Bake(Mesh baseMesh, int shells, float maxFurLength)
        {
            var bv = baseMesh.vertices;
            var bn = baseMesh.normals;
            var bc = baseMesh.colors;
            var buv = new List<Vector2>();
            var buv2 = new List<Vector2>();
            baseMesh.GetUVs(0, buv);
            baseMesh.GetUVs(1, buv2);
            int[] bt = baseMesh.triangles;
            int n = bv.Length, total = n * (shells + 1);

            var verts = new Vector3[total];
            var normals = new Vector3[total];
            var colors = new Color[total];
            var uv = new Vector2[total];
            var uv2 = new Vector2[total];
            // Each shell repeats the base triangle list, offset into its own block of vertices.
            int[] tris = new int[bt.Length * (shells + 1)];

            for (int s = 0; s <= shells; s++)
            {
                float f = s / (float)shells;
                int off = s * n;
                for (int i = 0; i < n; i++)
                {
                    verts[off + i] = bv[i];
                    normals[off + i] = bn[i];
                    // Colours and uv0 are copied only if their counts match the vertex count;
                    // otherwise white and zero are used.
                    colors[off + i] = bc.Length == n ? bc[i] : Color.white;
                    uv[off + i] = buv.Count == n ? buv[i] : Vector2.zero;
                    // uv2.x — доля оболочки (корень 0, кончик 1), uv2.y — из исходной uv2
                    uv2[off + i] = new Vector2(f, buv2.Count == n ? buv2[i].y : 1f);
                }
                // to is where this shell's triangle indices start in the combined array.
                int to = s * bt.Length;
                for (int i = 0; i < bt.Length; i++)
                    tris[to + i] = bt[i] + off;
            }

            var mesh = new Mesh();
            mesh.name = baseMesh.name + "-fur";
            if (verts.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.colors = colors;
            mesh.uv = uv;
            mesh.uv2 = uv2;
            mesh.triangles = tris;
            var bounds = baseMesh.bounds;
            // Bounds.Expand grows the box size by 2.5×maxFurLength on each axis, so fur pushed out
            // past the base surface still falls inside the box.
            bounds.Expand(maxFurLength * 2.5f);
            mesh.bounds = bounds;
            return mesh;
        }
    }
}
