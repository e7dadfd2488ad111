/*
 * Builds meadow grass around the camera lazily, block by block, and draws each block with
 * instanced rendering. The constructor creates the tuft mesh, material and a 256 by 256 mask
 * texture that shaders read through global properties. Render then walks rings of blocks outward
 * from the camera, builds at most six missing blocks per call, and draws a prefix of each block's
 * instances that shrinks with distance. Instances are sorted by a per-position hash, so thinning
 * drops the same tufts every frame. A graphics-tier change resets spacing, radius and shadows and
 * discards all built blocks.
 */
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// Meadow grass as 12 m blocks of instanced tufts. A block carries its own bounds, so culling is per block rather
    /// than one bound over the entire radius, which would admit the whole disc every time the camera turned.
    /// </summary>
    public sealed class DecorLayer
    {
        private static readonly int MaskId = Shader.PropertyToID("_AlleToGrassMask");
        private static readonly int MaskStId = Shader.PropertyToID("_AlleToGrassMaskST");
        private static readonly int FadeRangeId = Shader.PropertyToID("_FadeRange");

        /// <summary>
        /// Block edge length along both x and z, in the same units as camera position.
        /// </summary>
        private const float BlockSize = 12f;
        /// <summary>
        /// At most this many missing blocks are built per Render call.
        /// </summary>
        private const int BuildPerFrame = 6;
        /// <summary>
        /// Mixed into each block's RNG seed.
        /// </summary>
        private const int Salt = 3041;

        /// <summary>
        /// Mats and Keep are parallel arrays sorted by ascending Keep; Bounds is only set when the
        /// block has instances.
        /// </summary>
        private sealed class Block
        {
            public Matrix4x4[] Mats;
            public float[] Keep;
            public Bounds Bounds;

            public float MinX;

            public float MinZ;
        }

        private readonly TerrainSampler _terrain;
        private readonly Mesh _mesh;
        private readonly Material _material;
        private readonly Texture2D _mask;
        private readonly Vector4 _maskSt;
        private float _spacing;
        private float _radius;
        private float _fadeStart;

        private bool _shadows;
        /// <summary>
        /// Reused for every draw; Render overwrites worldBounds per block.
        /// </summary>
        private RenderParams _rp;

        /// <summary>
        /// Cache keyed by packed block coordinates; cleared only on a tier change.
        /// </summary>
        private readonly Dictionary<long, Block> _blocks = new Dictionary<long, Block>();
        private readonly List<Matrix4x4> _tmpMats = new List<Matrix4x4>(2048);
        private readonly List<float> _tmpKeep = new List<float>(2048);
        private readonly List<int> _order = new List<int>(2048);

        /// <summary>
        /// Instance count over all blocks built since the last tier change.
        /// </summary>
        private int _built;
        /// <summary>
        /// Placeholder tier; the constructor's ApplyTier overwrites it at once.
        /// </summary>
        private GraphicsTier _tier = (GraphicsTier)(-1);

        public int GrassCount
        {
            get { return _built; }
        }

        public DecorLayer(TerrainSampler terrain, List<Object> owned)
        {
            _terrain = terrain;
            _mesh = VegetationMeshes.GrassTuft();
            // Created objects go into the caller's owned list.
            owned.Add(_mesh);
            _material = WorldMaterials.Instance("MeadowGrass", owned, true);
            if (_material != null) _material.enableInstancing = true;
            _mask = BuildMask(terrain, out _maskSt);
            owned.Add(_mask);
            ApplyTier();
        }

        /// <summary>Grouping field: patchy at a coarse scale and thinned where vegetation is dense, so grass,
        /// bushes and trees agree about where the vegetated ground is.</summary>
        private static Texture2D BuildMask(TerrainSampler t, out Vector4 st)
        {
            Bounds2 w = t.Bounds;
            float x0 = w.minX;
            float x1 = w.maxX;
            // Texture v follows Unity z, which is the negated game z, so the game z range is
            // flipped.
            float z0 = -w.maxZ;
            float z1 = -w.minZ;
            // A minimum extent of 1 keeps the scale finite on degenerate bounds.
            float sx = Mathf.Max(1f, x1 - x0);
            float sz = Mathf.Max(1f, z1 - z0);
            const int n = 256;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false, true);
            tex.name = "AlleToGrassMask";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[n * n];
            for (int iz = 0; iz < n; iz++)
            for (int ix = 0; ix < n; ix++)
            {
                // Each texel is sampled at its centre.
                float gx = x0 + (ix + 0.5f) / n * sx;
                float uz = z0 + (iz + 0.5f) / n * sz;
                float x = gx;
                float z = -uz;
                float veg = t.VegetationAt(x, z);
                float alt = t.HeightAt(x, z) - t.SeaLevel;
                // Coarse patches plus sparse vegetation raise the mask, a finer patch adds
                // variation, and ground within a few units of sea level gets a bonus.
                float mask = WorldNoise.Patch(x, z, 14f) * 0.75f + (1f - veg) * 0.35f - 0.12f;
                mask += WorldNoise.Patch(x + 91f, z - 37f, 4.5f) * 0.25f - 0.12f;
                mask += (1f - WorldNoise.Smooth(1f, 4f, alt)) * 0.25f;
                // Only red carries the mask.
                px[iz * n + ix] = new Color32((byte)(Mathf.Clamp01(mask) * 255f), 0, 0, 255);
            }

            tex.SetPixels32(px);
            tex.Apply(false, true);
            // Maps world x to u = x * st.x + st.z, e.g. x0 = -500 and sx = 1000 give st.x = 0.001
            // and st.z = 0.5, so x = 0 lands at u = 0.5.
            st = new Vector4(1f / sx, 1f / sz, -x0 / sx, -z0 / sz);
            return tex;
        }

        private void ApplyTier()
        {
            _tier = GraphicsQuality.Tier;
            _spacing = GraphicsQuality.Pick(1.0f, 0.80f, 0.68f, 0.55f);
            _radius = GraphicsQuality.Pick(16f, 22f, 28f, 72f);

            // Fading starts at 42 % of the radius, e.g. radius 28 gives 11.76.
            _fadeStart = _radius * 0.42f;
            _shadows = _tier == GraphicsTier.Ultra;
            // Cached blocks were built at the old spacing, so all are dropped and rebuilt.
            _blocks.Clear();
            _built = 0;
            if (_material != null && _material.HasProperty(FadeRangeId))
                _material.SetVector(FadeRangeId, new Vector4(_fadeStart, _radius, 0f, 0f));
            _rp = new RenderParams(_material)
            {
                shadowCastingMode = _shadows ? ShadowCastingMode.On : ShadowCastingMode.Off,
                receiveShadows = true,
                lightProbeUsage = LightProbeUsage.BlendProbes,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                layer = 0,
            };
        }

        /// <summary>
        /// Packs bx into the high 32 bits and bz as unsigned into the low bits, e.g. (1, -1) gives
        /// 0x1_FFFFFFFF, so negative bz does not overwrite bx.
        /// </summary>
        private static long Key(int bx, int bz) { return ((long)bx << 32) ^ (uint)bz; }

        /// <summary>Grid-cell hash, so the keep value is stable within each 1/16 m cell.</summary>
        private static float Keep(float ux, float uz)
        {
            // Snaps to 1/16-unit cells so nearby positions share a keep value.
            float gx = Mathf.Floor(ux * 16f) + 0.5f;
            float gz = Mathf.Floor(uz * 16f) + 0.5f;
            float px = Frac(gx * 0.1031f);
            float py = Frac(gz * 0.1031f);
            float pz = Frac(gx * 0.1031f);
            float dot = px * (py + 33.33f) + py * (pz + 33.33f) + pz * (px + 33.33f);
            px += dot;
            py += dot;
            pz += dot;
            // Result lies in [0, 1), the range the fade thresholds compare against.
            return Frac((px + py) * pz);
        }

        private static float Frac(float v) { return v - Mathf.Floor(v); }

        private Block Build(int bx, int bz)
        {
            _tmpMats.Clear();
            _tmpKeep.Clear();
            TerrainSampler terrain = _terrain;
            float sea = terrain.SeaLevel;
            // Cells per side, e.g. spacing 0.68 gives 17.6 rounded to 18 and a step of about
            // 0.667.
            int n = Mathf.Max(1, Mathf.RoundToInt(BlockSize / _spacing));
            float step = BlockSize / n;
            // Seeded from block coordinates, so the same block at the same spacing always yields
            // the same tufts.
            var rng = new WorldNoise.Mulberry32(WorldNoise.Hash2(bx, bz, Salt));
            float originX = bx * BlockSize;
            float originZ = bz * BlockSize;
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(-float.MaxValue, -float.MaxValue, -float.MaxValue);
            for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                // All five draws happen before any rejection, so each cell consumes a fixed slice
                // of the sequence.
                float jx = rng.NextFloat();
                float jz = rng.NextFloat();
                float hskip = rng.NextFloat();
                float hval = rng.NextFloat();
                float hrot = rng.NextFloat();
                float gx = originX + (i + jx) * step;
                float uz = originZ + (j + jz) * step;
                float x = gx;
                float z = -uz;
                // Skips cells near the terrain edge, within 0.9 of sea level, or steeper than
                // 0.85.
                if (!terrain.InBounds(x, z, 0.5f)) continue;
                float surface = terrain.HeightAt(x, z);
                float alt = surface - sea;
                if (alt < 0.9f) continue;
                float slope = terrain.SlopeAt(x, z);
                if (slope > 0.85f) continue;
                float mask = WorldNoise.Smooth(0.9f, 1.8f, alt) * (1f - WorldNoise.Smooth(0.5f, 0.85f, slope));
                float veg = terrain.VegetationAt(x, z);
                mask *= Mathf.Lerp(1.0f, 0.5f, WorldNoise.Smooth(0.55f, 0.95f, veg));
                mask *= Mathf.Lerp(0.35f, 1.0f, WorldNoise.Smooth(0.22f, 0.62f, WorldNoise.Patch(x + 31f, z - 17f, 6.5f)));
                // hskip is uniform, so a cell survives with probability mask.
                if (hskip > mask) continue;
                const float tilt = 0.4f;
                // Central differences over 0.8; the z gradient is negated to follow Unity z.
                float gradX = (terrain.HeightAt(x + tilt, z) - terrain.HeightAt(x - tilt, z)) / (2f * tilt);
                float gradZ = -(terrain.HeightAt(x, z + tilt) - terrain.HeightAt(x, z - tilt)) / (2f * tilt);
                float h = Mathf.Lerp(0.30f, 0.50f, hval) * Mathf.Lerp(0.8f, 1.1f, mask);
                float w = Mathf.Lerp(0.85f, 1.2f, Frac(hval * 7.31f));
                Matrix4x4 lean = Matrix4x4.identity;
                // Shear makes local y follow the terrain gradient across the tuft's footprint.
                lean.m10 = gradX;
                lean.m12 = gradZ;
                // Sunk 3 cm so the base does not float on slopes.
                var pos = new Vector3(gx, surface - 0.03f, uz);
                Matrix4x4 m = Matrix4x4.Translate(pos) * lean
                              * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, hrot * 360f, 0f),
                                  new Vector3(w, h, w));
                _tmpMats.Add(m);
                _tmpKeep.Add(Keep(gx, uz));
                // Bounds track only base positions; padding is added after the loop.
                min = Vector3.Min(min, pos);
                max = Vector3.Max(max, pos);
            }

            var block = new Block { MinX = originX, MinZ = originZ };
            int count = _tmpMats.Count;
            block.Mats = new Matrix4x4[count];
            block.Keep = new float[count];
            if (count > 0)
            {
                _order.Clear();
                for (int k = 0; k < count; k++) _order.Add(k);
                // Ascending keep order lets a prefix of the arrays stand for every instance below
                // a threshold.
                _order.Sort((a, b) => _tmpKeep[a].CompareTo(_tmpKeep[b]));
                for (int k = 0; k < count; k++)
                {
                    block.Mats[k] = _tmpMats[_order[k]];
                    block.Keep[k] = _tmpKeep[_order[k]];
                }

                block.Bounds = new Bounds();
                // Padding covers tuft width, lean and height beyond the base points.
                block.Bounds.SetMinMax(min - new Vector3(1f, 0.3f, 1f), max + new Vector3(1f, 0.9f, 1f));
            }

            _built += count;
            return block;
        }

        public void Render(Vector3 cameraPosition)
        {
            if (_material == null || _mesh == null) return;
            // A tier change is caught here and resets the cache before drawing.
            if (GraphicsQuality.Tier != _tier) ApplyTier();

            // Globals are set each call so the shader always sees this mask.
            Shader.SetGlobalTexture(MaskId, _mask);
            Shader.SetGlobalVector(MaskStId, _maskSt);
            int minBx = Mathf.FloorToInt((cameraPosition.x - _radius) / BlockSize);
            int maxBx = Mathf.FloorToInt((cameraPosition.x + _radius) / BlockSize);
            int minBz = Mathf.FloorToInt((cameraPosition.z - _radius) / BlockSize);
            int maxBz = Mathf.FloorToInt((cameraPosition.z + _radius) / BlockSize);
            int newBlocksLeft = BuildPerFrame;
            int cxb = Mathf.FloorToInt(cameraPosition.x / BlockSize);
            int czb = Mathf.FloorToInt(cameraPosition.z / BlockSize);
            // The farthest ring needed to reach every block in the square around the camera.
            int maxRing = Mathf.Max(Mathf.Max(cxb - minBx, maxBx - cxb), Mathf.Max(czb - minBz, maxBz - czb));
            // Rings go outward from the camera's block, so the build budget fills the nearest
            // blocks first.
            for (int ring = 0; ring <= maxRing; ring++)
            for (int bz = czb - ring; bz <= czb + ring; bz++)
            {
                for (int bx = cxb - ring; bx <= cxb + ring; bx++)
                {
                    // Only the perimeter of the current ring is visited.
                    if (Mathf.Max(Mathf.Abs(bx - cxb), Mathf.Abs(bz - czb)) != ring) continue;
                    float bsx = bx * BlockSize;
                    float bsz = bz * BlockSize;
                    // Distance from the camera to the nearest point of the block's rectangle, zero
                    // when inside it.
                    float ddx = Mathf.Max(0f, Mathf.Max(bsx - cameraPosition.x, cameraPosition.x - (bsx + BlockSize)));
                    float ddz = Mathf.Max(0f, Mathf.Max(bsz - cameraPosition.z, cameraPosition.z - (bsz + BlockSize)));
                    float dist = Mathf.Sqrt((ddx * ddx) + (ddz * ddz));
                    if (dist >= _radius) continue;
                    long key = Key(bx, bz);
                    if (!_blocks.TryGetValue(key, out Block b))
                    {
                        // Blocks over budget are skipped this frame and built on a later call.
                        if (newBlocksLeft <= 0) continue;
                        newBlocksLeft--;
                        b = Build(bx, bz);
                        _blocks[key] = b;
                    }

                    // Empty blocks stay cached, so they are not rebuilt.
                    if (b.Mats.Length == 0) continue;
                    // E.g. radius 28, fade start 11.76 and dist 20 give a fade of about 0.49, and
                    // the threshold below becomes about 0.61.
                    float blockFade = 1f - Mathf.Clamp01((dist - _fadeStart) / Mathf.Max(_radius - _fadeStart, 1e-3f));
                    // The threshold tops out at 1.22, so every instance in a near block is drawn.
                    int visible = UpperBound(b.Keep, blockFade * 1.2f + 0.02f);
                    if (visible <= 0) continue;
                    _rp.worldBounds = b.Bounds;
                    // Draws only the first visible matrices, the ones with the lowest keep.
                    Graphics.RenderMeshInstanced(_rp, _mesh, 0, b.Mats, visible);
                }
            }
        }

        /// <summary>
        /// Returns the count of elements below value in an ascending array, e.g. [0.1, 0.3, 0.6]
        /// with 0.5 gives 2, and an empty array gives 0.
        /// </summary>
        private static int UpperBound(float[] sorted, float value)
        {
            int lo = 0;
            int hi = sorted.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (sorted[mid] < value) lo = mid + 1;
                else hi = mid;
            }

            return lo;
        }
    }
}
