/*
 * Scatters stones, pebbles, twigs and pine cones over the terrain and draws them each frame with
 * instanced rendering instead of GameObjects. Create adds the component and runs Build once: one
 * jittered candidate per 1×1 cell, seeded from the cell hash, chooses a kind from forest, dirt and
 * slope, and its matrix is stored with a random fade key. AddKind groups each kind's instances
 * into 16-unit chunks sorted by fade and cut into arrays of at most MaxBatch. Update measures
 * horizontal distance from the WorldView camera, keeps a fade- and density-scaled prefix of each
 * batch, and packs these into reusable gather arrays drawn by Flush. ApplyTier reads
 * GraphicsQuality on build and on every Changed event until OnDestroy unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// Clutter field of stones, twigs and sparse pine cones strewn across the
    /// ground, densest on the forest floor.
    ///
    /// Each kind is drawn with RenderMeshInstanced per visible chunk batch,
    /// never as GameObjects. Density follows the same forest/dirt control the
    /// ground shader paints with.
    ///
    /// No colliders: clutter is background only. Placement is deterministic
    /// (fixed hash seed).
    /// </summary>
    internal sealed class GroundClutter : MonoBehaviour
    {
        /// <summary>Number of instances placed.</summary>
        public int Count { get; private set; }

        /// <summary>
        /// Set by ApplyTier; Update skips frustum culling while it is true.
        /// </summary>
        bool _shadowsOn;

        /// <summary>
        /// Horizontal size of the buckets instances are grouped into; each batch holds one bucket's
        /// instances.
        /// </summary>
        const float ChunkSize = 16f;
        /// <summary>
        /// Length of every batch and gather array, and so the most instances one draw call receives
        /// here.
        /// </summary>
        const int MaxBatch = 1023;

        /// <summary>
        /// Instances of one chunk in ascending fade order, with padded bounds and the centre used
        /// for the distance test.
        /// </summary>
        sealed class Batch
        {
            public Matrix4x4[] Matrices;
            public Bounds Bounds;
            public Vector3 Center;
        }

        /// <summary>
        /// One mesh-and-material draw list; Batches is built once, Gather grows on demand and is
        /// reused every frame.
        /// </summary>
        sealed class Kind
        {
            public Mesh Mesh;
            public RenderParams Params;
            public bool CastShadows;
            public float DistanceScale;
            public readonly List<Matrix4x4[]> Gather = new List<Matrix4x4[]>();
            public readonly List<Batch> Batches = new List<Batch>();
        }

        readonly List<Kind> _kinds = new List<Kind>();
        readonly Plane[] _frustum = new Plane[6];
        WorldView _view;
        /// <summary>
        /// Both zero until ApplyTier runs, and a zero stops Update before drawing.
        /// </summary>
        float _drawDistance;
        float _density;

        /// <summary>Creates the field under the given parent and builds it
        /// from the terrain sampler and the ground control.</summary>
        public static GroundClutter Create(Transform parent, Core.TerrainSampler s, TerrainTextures.GroundControl ctrl,
            Material stone, Material bark, List<Object> owned)
        {
            var go = new GameObject("GroundClutter");
            go.transform.SetParent(parent, false);
            var g = go.AddComponent<GroundClutter>();
            g.Build(s, ctrl, stone, bark, owned);
            return g;
        }

        void Build(Core.TerrainSampler s, TerrainTextures.GroundControl ctrl, Material stone, Material bark,
            List<Object> owned)
        {
            Mesh Keep(Mesh m) { owned.Add(m); return m; }
            var stones = new[] { Keep(ClutterMeshes.Stone(11)), Keep(ClutterMeshes.Stone(37)) };
            var twigs = new[] { Keep(ClutterMeshes.Twig(5, true)) };
            var cone = Keep(ClutterMeshes.PineCone());
            // Lists for two stone meshes and one twig: 0 and 1 large stones, 2 and 3 small pebbles
            // of the same meshes, 4 twigs, 5 cone.
            var items = new List<(float fade, Matrix4x4 m)>[stones.Length * 2 + twigs.Length + 1];
            var twigBase = stones.Length * 2;
            for (int i = 0; i < items.Length; i++) { items[i] = new List<(float, Matrix4x4)>(); }

            var b = s.Bounds;
            // Cells cover the sampler bounds rounded outward to whole units, one candidate per
            // cell.
            int minI = Mathf.FloorToInt(b.minX), maxI = Mathf.CeilToInt(b.maxX);
            int minJ = Mathf.FloorToInt(b.minZ), maxJ = Mathf.CeilToInt(b.maxZ);
            for (int j = minJ; j < maxJ; j++)
            {
                for (int i = minI; i < maxI; i++)
                {
                    // Sub-tile jitter from the cell hash: the grid reads as
                    // natural strewn ground, not a lattice.
                    uint h = WorldNoise.Hash2(i, j, 7717);
                    // Draws are taken in a fixed order (x, z, gate, scale, fade, spin, jit);
                    // reordering them moves every item.
                    var r = new WorldNoise.Mulberry32(h);
                    float x = i + r.NextFloat(), z = j + r.NextFloat();
                    if (!s.InBounds(x, z, 0.5f)) { continue; }
                    float y = s.HeightAt(x, z);
                    // Nothing within 1.4 m above sea level.
                    if (y - s.SeaLevel < 1.4f) { continue; }
                    float slope = s.SlopeAt(x, z);
                    float forest = ctrl.ForestAt(x, z);
                    float dirt = ctrl.DirtAt(x, z);
                    // One gate draw against stacked thresholds picks at most one item per cell.
                    float gate = r.NextFloat(), scaleR = r.NextFloat(), fade = r.NextFloat();
                    float ry = r.NextFloat() * Mathf.PI * 2f, jit = r.NextFloat();

                    // Rock on slopes, dry ground and open land; twigs and
                    // cones under forest.
                    float stoneRate = 0.07f + dirt * 0.4f + WorldNoise.Smooth(0.45f, 0.9f, slope) * 0.35f
                        + (1 - forest) * 0.04f;
                    float twigRate = forest * 0.4f;
                    float coneRate = forest * forest * 0.25f;

                    Vector3 n = GroundNormal(s, x, z);
                    if (gate < stoneRate)
                    {
                        // Squaring favours small stones: scaleR 0.5 gives 0.08; above 0.9 the size
                        // is multiplied by 2.2, so 0.95 gives about 0.41.
                        float sc = Mathf.Lerp(0.04f, 0.2f, scaleR * scaleR) * (scaleR > 0.9f ? 2.2f : 1f);
                        // jit picks the mesh, Min guards jit × length reaching length, and stones
                        // under 0.1 go to the pebble lists; sc 0.08 with jit 0.7 gives 1 + 2 = 3.
                        int si = Mathf.Min(stones.Length - 1, (int)(jit * stones.Length)) + (sc < 0.1f ? stones.Length : 0);
                        // Spins about local up, then tilts that up onto the ground normal.
                        var rot = Quaternion.FromToRotation(Vector3.up, n) * Quaternion.Euler(0, ry * Mathf.Rad2Deg, 0);
                        // Sunk slightly so the irregular hull rests on the ground.
                        var p = View.GameSpace.ToUnity(x, y - sc * 0.22f, z);
                        // Uneven scale: height 0.7 to 1.1 times, depth 1.15 times.
                        items[si].Add((fade, Matrix4x4.TRS(p, rot, new Vector3(sc, sc * Mathf.Lerp(0.7f, 1.1f, jit), sc * 1.15f))));
                    }
                    else if (gate < stoneRate + twigRate)
                    {
                        float sc = Mathf.Lerp(0.25f, 0.85f, scaleR);
                        var rot = Quaternion.FromToRotation(Vector3.up, n) * Quaternion.Euler(0, ry * Mathf.Rad2Deg, 0);
                        // Only 4 mm of lift; the twig mesh already raises itself by its root
                        // radius.
                        var p = View.GameSpace.ToUnity(x, y + 0.004f, z);
                        items[twigBase].Add((fade, Matrix4x4.TRS(p, rot, new Vector3(sc, sc, sc))));
                    }
                    else if (gate < stoneRate + twigRate + coneRate)
                    {
                        float sc = Mathf.Lerp(0.06f, 0.1f, scaleR);
                        // Laid on its side, tilted to the slope.
                        var rot = Quaternion.FromToRotation(Vector3.up, n)
                            * Quaternion.Euler(0, ry * Mathf.Rad2Deg, 0)
                            * Quaternion.Euler(84f + jit * 10f, 0, 0);
                        var p = View.GameSpace.ToUnity(x, y + sc * 0.28f, z);
                        items[items.Length - 1].Add((fade,
                            Matrix4x4.TRS(p, rot, new Vector3(sc, sc, sc))));
                    }
                }
            }

            // Sums only instances AddKind accepted; lists it rejects add 0.
            int count = 0;
            for (int k = 0; k < stones.Length; k++)
            {
                // Large stones cast shadows and use the full draw distance.
                count += AddKind(stones[k], stone, items[k], shadows: true, distanceScale: 1f);
            }

            // Small pebbles cast no shadow and draw over a shorter range.
            for (int k = 0; k < stones.Length; k++)
            {
                count += AddKind(stones[k], stone, items[stones.Length + k], shadows: false, distanceScale: 0.45f);
            }
            for (int k = 0; k < twigs.Length; k++)
            {
                count += AddKind(twigs[k], bark, items[twigBase + k], shadows: false, distanceScale: 0.6f);
            }
            count += AddKind(cone, bark, items[items.Length - 1], shadows: true, distanceScale: 0.45f);
            Count = count;

            // Runs after every AddKind so the shadow mode reaches all kinds; later tier changes
            // rerun it.
            ApplyTier(GraphicsQuality.Tier);
            GraphicsQuality.Changed += ApplyTier;
        }

        /// <summary>Ground normal from central differences of the sampler's
        /// height.</summary>
        static Vector3 GroundNormal(Core.TerrainSampler s, float x, float z)
        {
            // Samples 0.35 units either side for central differences.
            const float e = 0.35f;
            float hx = (s.HeightAt(x + e, z) - s.HeightAt(x - e, z)) / (2f * e);
            float hz = (s.HeightAt(x, z + e) - s.HeightAt(x, z - e)) / (2f * e);
            // Unit y plus the gradient terms, normalised; flat ground gives (0, 1, 0).
            return new Vector3(-hx, 1f, hz).normalized;
        }

        /// <summary>Buckets instances into fixed chunks and sorts each chunk
        /// by its fade value, so the per-frame gather thins a batch by
        /// copying a prefix of its matrices.</summary>
        int AddKind(Mesh mesh, Material material, List<(float fade, Matrix4x4 m)> items, bool shadows,
            float distanceScale)
        {
            // Missing mesh or material, or no instances, registers no kind.
            if (mesh == null || material == null || items.Count == 0) { return 0; }
            // Set on the shared material, which RenderMeshInstanced needs.
            material.enableInstancing = true;
            // Shadows start off here; ApplyTier switches them on for casting kinds.
            var kind = new Kind
            {
                Mesh = mesh,
                CastShadows = shadows,
                DistanceScale = distanceScale,
                Params = new RenderParams(material)
                {
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = true,
                    lightProbeUsage = LightProbeUsage.BlendProbes,
                    reflectionProbeUsage = ReflectionProbeUsage.Off,
                    layer = 0,
                }
            };
            // Key puts floor(x / 16) in the high 32 bits and floor(z / 16) in the low, from the
            // translation's x (m03) and z (m23).
            var chunks = new Dictionary<long, List<(float fade, Matrix4x4 m)>>();
            foreach (var it in items)
            {
                long key = ((long)Mathf.FloorToInt(it.m.m03 / ChunkSize) << 32)
                    ^ (uint)Mathf.FloorToInt(it.m.m23 / ChunkSize);
                if (!chunks.TryGetValue(key, out var list))
                {
                    chunks[key] = list = new List<(float, Matrix4x4)>();
                }
                list.Add(it);
            }
            foreach (var list in chunks.Values)
            {
                // Ascending fade, so the instances Update keeps when thinning are those with the
                // lowest fade draws.
                list.Sort((a, b) => a.fade.CompareTo(b.fade));
                // A chunk of 2500 becomes batches of 1023, 1023 and 454.
                for (int start = 0; start < list.Count; start += MaxBatch)
                {
                    int len = Mathf.Min(MaxBatch, list.Count - start);
                    var batch = new Batch { Matrices = new Matrix4x4[len] };
                    Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                    Vector3 max = -min;
                    for (int k = 0; k < len; k++)
                    {
                        var m = list[start + k].m;
                        batch.Matrices[k] = m;
                        // Column 3 is the translation; bounds use positions only, not mesh extent.
                        Vector3 o = m.GetColumn(3);
                        min = Vector3.Min(min, o);
                        max = Vector3.Max(max, o);
                    }
                    // 0.6 m of slack covers the meshes around their
                    // instance points.
                    var b = new Bounds();
                    b.SetMinMax(min - Vector3.one * 0.6f, max + Vector3.one * 0.6f);
                    batch.Bounds = b;
                    batch.Center = b.center;
                    kind.Batches.Add(batch);
                }
            }
            _kinds.Add(kind);
            return items.Count;
        }

        /// <summary>
        /// Distance and density come from GraphicsQuality.Pick; the tier argument only gates
        /// shadows.
        /// </summary>
        void ApplyTier(GraphicsTier tier)
        {
            // The lowest tier draws no clutter.
            _drawDistance = GraphicsQuality.Pick(0f, 25f, 36f, 60f);
            _density = GraphicsQuality.Pick(0f, 0.5f, 0.85f, 1f);
            // Shadows from High up, and only for kinds that cast them.
            bool on = tier >= GraphicsTier.High;
            _shadowsOn = on;
            foreach (var kind in _kinds)
            {
                var p = kind.Params;
                // RenderParams is a struct: copied, changed, stored back.
                p.shadowCastingMode = kind.CastShadows && on ? ShadowCastingMode.On : ShadowCastingMode.Off;
                kind.Params = p;
            }
        }

        void Update()
        {
            if (_density <= 0f || _drawDistance <= 0f) { return; }
            // Looked up lazily and retried every frame until a WorldView is found.
            if (_view == null) { _view = GetComponentInParent<WorldView>(); }
            var cam = _view != null ? _view.Camera : null;
            if (cam == null) { return; }
            Vector3 origin = cam.transform.position;
            // With shadows on, chunks outside the view may still cast into
            // it, so the frustum test is used only when shadows are off.
            bool frustum = !_shadowsOn;
            if (frustum) { GeometryUtility.CalculateFrustumPlanes(cam, _frustum); }

            for (int k = 0; k < _kinds.Count; k++)
            {
                var kind = _kinds[k];
                // Drawing distance 36 gives 36 for large stones, 16.2 for pebbles and cones, 21.6
                // for twigs.
                float range = _drawDistance * kind.DistanceScale;
                // Chunk centers are tested against a padded range, so a chunk
                // still holding an instance inside `range` is not dropped.
                float chunkRange = range * 1.15f + 12.0f;
                float rangeSq = chunkRange * chunkRange;
                // cur is the fill of gather array n; min and max bound everything copied into it.
                int cur = 0, n = 0;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                for (int b = 0; b < kind.Batches.Count; b++)
                {
                    var batch = kind.Batches[b];
                    Vector3 d = batch.Center - origin;
                    // Distance is measured horizontally, ignoring camera height.
                    d.y = 0f;
                    float sq = d.sqrMagnitude;
                    if (sq > rangeSq) { continue; }
                    if (frustum && !GeometryUtility.TestPlanesAABB(_frustum, batch.Bounds)) { continue; }
                    float dist = Mathf.Sqrt(sq);
                    // Full until 0.6 × range, zero at range × 1.15 + 8; for range 36, full to
                    // 21.6, zero at 49.4, and 0.5 at 35.5.
                    float fade = 1f - Mathf.Clamp01((dist - range * 0.6f) / (range * 0.55f + 8f));
                    // 400 matrices at density 0.85 and fade 0.5 give 170; ceiling keeps at least
                    // one while fade is positive.
                    int want = Mathf.CeilToInt(batch.Matrices.Length * _density * fade);
                    int src = 0;
                    // A batch's prefix can span two gather arrays when the current one fills.
                    while (want > 0)
                    {
                        if (n == kind.Gather.Count) { kind.Gather.Add(new Matrix4x4[MaxBatch]); }
                        var dst = kind.Gather[n];
                        int take = Mathf.Min(want, dst.Length - cur);
                        System.Array.Copy(batch.Matrices, src, dst, cur, take);
                        // A fresh array takes the batch bounds, otherwise they are merged; the
                        // whole batch's bounds are used, not only the copied prefix.
                        if (cur == 0) { min = batch.Bounds.min; max = batch.Bounds.max; }
                        else
                        {
                            min = Vector3.Min(min, batch.Bounds.min);
                            max = Vector3.Max(max, batch.Bounds.max);
                        }
                        cur += take;
                        src += take;
                        want -= take;
                        // A full array is drawn at once and the next one is used.
                        if (cur == dst.Length)
                        {
                            Flush(kind, dst, cur, min, max);
                            cur = 0;
                            n++;
                        }
                    }
                }
                // Draws the partly filled last array; arrays stay in Gather for the next frame.
                if (cur > 0) { Flush(kind, kind.Gather[n], cur, min, max); }
            }
        }

        /// <summary>One instanced draw of gathered matrices, bounded by the
        /// union of their batches' bounds.</summary>
        static void Flush(Kind kind, Matrix4x4[] gather, int count, Vector3 min, Vector3 max)
        {
            // Each draw gets its own world bounds on a copy of the struct, stored back before use.
            var p = kind.Params;
            var wb = new Bounds();
            wb.SetMinMax(min, max);
            p.worldBounds = wb;
            kind.Params = p;
            // Only the first count matrices are drawn; later entries from earlier frames are
            // ignored.
            Graphics.RenderMeshInstanced(kind.Params, kind.Mesh, 0, gather, count);
        }

        void OnDestroy()
        {
            // Detaches from the static event so a destroyed component is not called.
            GraphicsQuality.Changed -= ApplyTier;
        }
    }
}
