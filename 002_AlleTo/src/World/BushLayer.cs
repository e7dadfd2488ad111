/*
 * Builds per-chunk lists of bush transforms once, at construction, and draws them each frame with
 * GPU instancing. The constructor drops invalid or duplicate definitions, puts each bush into a
 * 64-unit XZ grid cell and sizes every chunk's matrix arrays. SetHarvested and SetHighlighted only
 * change flags and mark the owning chunk dirty. Render culls chunks by horizontal distance from
 * the camera, rebuilds dirty ones just before drawing them, and issues twig, leaf and extra
 * batches per shape. The highlighted bush is left out of its chunk's arrays and drawn last through
 * the shared single-element matrix buffer.
 */
namespace AlleTo.World
{
    using System.Collections.Generic;
    using AlleTo.Core;
    using AlleTo.View;
    using UnityEngine;

    /// <summary>
    ///     Renders the wild bushes that are the harvest deposits, instanced per map chunk and per
    ///     bush shape (lentisk or broom). Harvested bushes keep their twigs but drop their leaves
    ///     and berries or flowers; the highlighted bush is drawn on its own with yellow material
    ///     copies.
    /// </summary>
    public sealed class BushLayer : IBushView
    {
        /// <summary>
        /// Side of the square XZ grid cell; a bush's cell is floor(coordinate / 64) on each axis.
        /// </summary>
        private const float ChunkSize = 64f;
        /// <summary>
        /// Horizontal cutoff from the camera to a chunk centre; Render compares squared values, so
        /// 320 becomes 102400.
        /// </summary>
        private const float DrawDistance = 320f;

        /// <summary>
        /// Lookup used by both setters; the first definition with a given id wins and later
        /// duplicates are skipped, so Count is the number of accepted bushes.
        /// </summary>
        private readonly Dictionary<string, Bush> _byId = new Dictionary<string, Bush>();

        // Chunks never shrink; harvesting or highlighting only re-instances a chunk.
        private readonly List<Chunk> _chunks = new List<Chunk>();
        /// <summary>
        /// The index is the shape used everywhere as s: 0 for non-flowering, 1 for flowering; a
        /// null entry makes Render skip that shape.
        /// </summary>
        private readonly FoliageMeshes.BushMeshes[] _meshes; // [0] lentisco, [1] escobon
        private readonly UnityEngine.RenderParams _twigParams;  // woody stems
        private readonly UnityEngine.RenderParams _leafParams;  // leaves
        /// <summary>
        /// Indexed by shape, so lentisks draw berries and brooms draw flowers over the same leafy
        /// matrices.
        /// </summary>
        private readonly UnityEngine.RenderParams[] _extraParams = new UnityEngine.RenderParams[2]; // [0] berries, [1] flowers

        /// <summary>Yellow highlight copies, per layer: [0]/[1] twigs/leaves of both shapes,
        ///     [2] the lentisk's berries, [3] the broom's flowers.</summary>
        private readonly Material[] _highlightMats;

        /// <summary>
        /// Null when nothing is highlighted; Rebuild leaves this bush out of the chunk arrays so
        /// Render can draw it alone.
        /// </summary>
        private Bush _highlighted;

        /// <summary>
        /// The highlight copies are appended to owned, so the caller ends up holding every material
        /// this layer creates.
        /// </summary>
        internal BushLayer(IReadOnlyList<BushDef> bushes, FoliageMeshes.BushMeshes lentisk,
            FoliageMeshes.BushMeshes broom, Material twig, Material leaves, Material berries,
            Material flowers, List<Object> owned)
        {
            this._meshes = new[] { lentisk, broom };
            this._twigParams = Params(twig);
            this._leafParams = Params(leaves);
            this._extraParams[0] = Params(berries);
            this._extraParams[1] = Params(flowers);
            this._highlightMats = new[]
            {
                HighlightCopy(twig, owned),
                HighlightCopy(leaves, owned),
                HighlightCopy(berries, owned),
                HighlightCopy(flowers, owned)
            };
            // Only needed while bucketing; _chunks keeps the chunks in the order they were first
            // seen.
            Dictionary<long, Chunk> byKey = new Dictionary<long, Chunk>();
            int broomCount = 0;
            if (bushes != null)
            {
                for (int i = 0; i < bushes.Count; i++)
                {
                    BushDef def = bushes[i];
                    // Null definitions, empty ids and repeated ids are skipped without error.
                    if (def == null || string.IsNullOrEmpty(def.id) || this._byId.ContainsKey(def.id))
                    {
                        continue;
                    }

                    // Scales at or below 0.05 fall back to 1; e.g. 0.02 becomes 1, while 0.8 stays
                    // and gives a matrix scale of (0.88, 0.8, 0.88).
                    float scale = def.scale > 0.05f ? def.scale : 1f;
                    // The bush is placed 0.06 below the definition's height before conversion to
                    // Unity space.
                    Vector3 position = GameSpace.ToUnity(def.x, def.y - 0.06f, def.z);
                    Bush bush = new Bush
                    {
                        Id = def.id,
                        Broom = def.flowering,
                        Matrix = Matrix4x4.TRS(position, GameSpace.YawToRotation(def.rot),
                            new Vector3(scale * 1.1f, scale, scale * 1.1f))
                    };

                    if (bush.Broom)
                    {
                        broomCount++;
                    }

                    // Packs the signed X cell into the high 32 bits and the Z cell, reinterpreted
                    // as uint, into the low 32; e.g. x=130, z=-10 gives cells 2 and -1 and key (2
                    // << 32) ^ 0xFFFFFFFF.
                    long key = (((long)Mathf.FloorToInt(position.x / ChunkSize)) << 32) ^
                               (uint)Mathf.FloorToInt(position.z / ChunkSize);
                    if (!byKey.TryGetValue(key, out Chunk chunk))
                    {
                        byKey[key] = chunk = new Chunk();
                        this._chunks.Add(chunk);
                    }

                    bush.Chunk = chunk;
                    chunk.Bushes.Add(bush);
                    this._byId.Add(bush.Id, bush);
                }
            }

            this.BroomCount = broomCount;
            foreach (Chunk c in this._chunks)
            {
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                foreach (Bush b in c.Bushes)
                {
                    // Column 3 of a TRS matrix is its translation, i.e. the bush origin.
                    Vector3 p = b.Matrix.GetColumn(3);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }

                // Generous vertical headroom: the shrubs are wider than tall, so one box per chunk
                // wastes almost nothing while keeping the per-frame cost at a handful of chunks.
                c.Bounds = new Bounds();
                c.Bounds.SetMinMax(min - new Vector3(1.5f, 0.5f, 1.5f), max + new Vector3(1.5f, 2.2f, 1.5f));
                // The centre drives the distance test in Render.
                c.Center = c.Bounds.center;
                for (int s = 0; s < 2; s++)
                {
                    // Each shape's arrays are sized to the whole chunk, so Rebuild can put every
                    // bush under either shape without resizing.
                    c.Twigs[s] = new Matrix4x4[c.Bushes.Count];
                    c.Leafy[s] = new Matrix4x4[c.Bushes.Count];
                }
            }
        }

        public int Count => this._byId.Count;
        public int BroomCount { get; }

        /// <summary>
        /// Turns instancing on in the material itself, as RenderMeshInstanced requires; a null
        /// material still yields params, which Draw later skips.
        /// </summary>
        private static UnityEngine.RenderParams Params(Material m)
        {
            if (m != null)
            {
                m.enableInstancing = true;
            }

            return new UnityEngine.RenderParams(m)
            {
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                receiveShadows = true,
                lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes,
                reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off,
                layer = 0
            };
        }

        /// <summary>
        /// Clones the material and sets _Highlight to 1 only where the shader declares it; a null
        /// source yields null, which DrawSingle skips.
        /// </summary>
        private static Material HighlightCopy(Material m, List<Object> owned)
        {
            if (m == null)
            {
                return null;
            }

            Material copy = new Material(m) { name = m.name + " (highlight)" };
            if (copy.HasProperty("_Highlight"))
            {
                copy.SetFloat("_Highlight", 1f);
            }

            owned.Add(copy);
            return copy;
        }

        /// <summary>Exhausted bushes keep their twigs but drop their leaves + berries, in place —
        ///     no mesh swap, no allocation, just the leafy chunk re-instanced on its next draw.</summary>
        public void SetHarvested(string id, bool harvested)
        {
            // A null or unknown id, or an unchanged state, returns early and leaves the chunk
            // clean so no rebuild is queued.
            if (id == null || !this._byId.TryGetValue(id, out Bush bush) || bush.Harvested == harvested)
            {
                return;
            }

            bush.Harvested = harvested;
            // Only the flag changes here; the chunk's arrays refresh on the next Render that
            // reaches this chunk.
            bush.Chunk.Dirty = true;
        }

        /// <summary>
        /// A null or unknown id clears the highlight. Both chunks are dirtied: the old one takes
        /// its bush back into the batches, the new one drops its bush from them.
        /// </summary>
        public void SetHighlighted(string id)
        {
            Bush next = null;
            if (id != null)
            {
                this._byId.TryGetValue(id, out next);
            }

            if (next == this._highlighted)
            {
                return;
            }

            if (this._highlighted != null)
            {
                this._highlighted.Chunk.Dirty = true;
            }

            this._highlighted = next;
            if (next != null)
            {
                next.Chunk.Dirty = true;
            }
        }

        /// <summary>
        /// Refills the per-shape arrays from scratch: every non-highlighted bush goes into Twigs,
        /// only unharvested ones into Leafy; e.g. three lentisks, one harvested and another
        /// highlighted, give TwigCount[0]=2 and LeafyCount[0]=1.
        /// </summary>
        private void Rebuild(Chunk c)
        {
            // Counts restart at zero on every rebuild, so stale matrices past the count are never
            // drawn.
            c.Dirty = false;
            for (int s = 0; s < 2; s++)
            {
                c.TwigCount[s] = 0;
                c.LeafyCount[s] = 0;
            }

            foreach (Bush b in c.Bushes)
            {
                if (b == this._highlighted)
                {
                    continue; // drawn separately so the whole body can turn yellow
                }

                int s = b.Broom ? 1 : 0;
                c.Twigs[s][c.TwigCount[s]++] = b.Matrix;
                if (!b.Harvested)
                {
                    c.Leafy[s][c.LeafyCount[s]++] = b.Matrix;
                }
            }
        }

        /// <summary>Draws the chunks within reach, one instanced batch per (mesh part x bush
        ///     shape), then the highlighted bush on its own.</summary>
        internal void Render(Vector3 cameraPosition)
        {
            float drawSq = DrawDistance * DrawDistance;
            foreach (Chunk c in this._chunks)
            {
                Vector3 delta = c.Center - cameraPosition;
                // Height is ignored, so culling depends only on horizontal distance.
                delta.y = 0f;
                if (delta.sqrMagnitude > drawSq)
                {
                    continue;
                }

                // Chunks out of reach stay dirty and are only rebuilt once they come within range.
                if (c.Dirty)
                {
                    this.Rebuild(c);
                }

                for (int s = 0; s < 2; s++)
                {
                    FoliageMeshes.BushMeshes mesh = this._meshes[s];
                    if (mesh == null)
                    {
                        continue;
                    }

                    Draw(this._twigParams, mesh.Twigs, c.Twigs[s], c.TwigCount[s], c.Bounds);
                    Draw(this._leafParams, mesh.Leaves, c.Leafy[s], c.LeafyCount[s], c.Bounds);
                    // Berries or flowers reuse the leafy list, so harvested bushes lose them along
                    // with the leaves.
                    Draw(this._extraParams[s], mesh.Extra, c.Leafy[s], c.LeafyCount[s], c.Bounds);
                }
            }

            Bush hl = this._highlighted;
            if (hl == null)
            {
                return;
            }

            int si = hl.Broom ? 1 : 0;
            FoliageMeshes.BushMeshes hm = this._meshes[si];
            if (hm == null)
            {
                return;
            }

            // The one-element buffer is filled here and read by each DrawSingle call below.
            this._one[0] = hl.Matrix;
            // A fixed 3 x 4 x 3 box around the bush origin replaces the chunk bounds for culling.
            Bounds hb = new Bounds(hl.Matrix.GetColumn(3), new Vector3(3f, 4f, 3f));
            DrawSingle(this._highlightMats[0], hm.Twigs, hb);
            if (!hl.Harvested)
            {
                DrawSingle(this._highlightMats[1], hm.Leaves, hb);
                // Highlight slot 2 holds the lentisk's berries and slot 3 the broom's flowers.
                DrawSingle(this._highlightMats[si == 0 ? 2 : 3], hm.Extra, hb);
            }
        }

        /// <summary>
        /// rp arrives by value, so setting worldBounds leaves the stored params untouched; empty
        /// batches, missing meshes and null materials are skipped, and only submesh 0 is drawn.
        /// </summary>
        private static void Draw(UnityEngine.RenderParams rp, Mesh mesh, Matrix4x4[] matrices, int count, Bounds bounds)
        {
            if (count <= 0 || mesh == null || rp.material == null)
            {
                return;
            }

            rp.worldBounds = bounds;
            Graphics.RenderMeshInstanced(rp, mesh, 0, matrices, count);
        }

        /// <summary>The highlighted bush is drawn as its own single instance outside the chunk
        ///     batches, from the layer's one-element matrix array.</summary>
        private void DrawSingle(Material m, Mesh mesh, Bounds bounds)
        {
            if (m == null || mesh == null)
            {
                return;
            }

            // Builds fresh params on each call, which also enables instancing on the highlight
            // copy.
            UnityEngine.RenderParams rp = Params(m);
            rp.worldBounds = bounds;
            Graphics.RenderMeshInstanced(rp, mesh, 0, this._one, 1);
        }

        private sealed class Bush
        {
            public string Id;
            public Matrix4x4 Matrix;
            public bool Broom;
            public bool Harvested;
            /// <summary>
            /// Back-reference the setters use to dirty the right chunk.
            /// </summary>
            public Chunk Chunk;
        }

        private sealed class Chunk
        {
            public readonly List<Bush> Bushes = new List<Bush>();
            public readonly Matrix4x4[][] Twigs = new Matrix4x4[2][]; // [shape]
            public readonly Matrix4x4[][] Leafy = new Matrix4x4[2][]; // [shape]
            public readonly int[] TwigCount = new int[2];             // [shape]
            public readonly int[] LeafyCount = new int[2];            // [shape]
            public Vector3 Center;
            public Bounds Bounds;
            /// <summary>
            /// Starts true so each chunk is filled on its first Render within reach.
            /// </summary>
            public bool Dirty = true;
        }

        /// <summary>
        /// Single-instance matrix buffer shared by Render and DrawSingle.
        /// </summary>
        private readonly Matrix4x4[] _one = new Matrix4x4[1];
    }
}
