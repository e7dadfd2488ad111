/*
 * Keeps one record per tree and draws every standing tree each frame with GPU instancing. The
 * constructor turns each usable tree definition into a GameObject carrying an id tag, a trunk
 * collider and a hidden stump. It also gives the tree a hashed mesh variant, files it into a
 * 48-metre ground chunk, and sizes every matrix buffer once. Callers report hits, felling and
 * highlight through the ITreeView methods, which put trees on the shaking or falling lists. Tick,
 * run each frame, advances those timers, reapplies the distance bands when the graphics tier
 * changes, and then renders. Render sorts batched trees by horizontal camera distance into
 * per-chunk near and mid buffers and one forest-wide far buffer, then draws shaking, falling and
 * highlighted trees one at a time with animated matrices.
 */
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// The forest: every tree is drawn with instanced meshes, sorted into
    /// ground chunks and three distance LOD bands that cross fade in the
    /// shader. Shaking, falling and highlighted trees leave the batches and
    /// are drawn one by one.
    /// </summary>
    public sealed class TreeLayer : ITreeView
    {
        /// <summary>
        /// Seconds a hit shake lasts; ShakeMatrix scales its amplitude down linearly from full at 0
        /// to nothing at this time.
        /// </summary>
        private const float ShakeTime = 0.25f;
        /// <summary>
        /// Local collider height, so it grows with the tree: at scale 2 the trunk capsule is 12.8 m
        /// tall.
        /// </summary>
        private const float TrunkHeight = 6.4f;
        /// <summary>
        /// Side of the square ground cells, in metres, that trees are grouped into for per-chunk
        /// bounds and culling.
        /// </summary>
        private const float ChunkSize = 48f;
        /// <summary>
        /// The fall runs in three phases: FallTime seconds of tipping, LieTime seconds lying still,
        /// then FadeTime seconds of dissolve. Together they add up to the 5 seconds after which
        /// Tick drops a falling tree.
        /// </summary>
        private const float FallTime = 2.3f;
        private const float LieTime = 1.6f;
        private const float FadeTime = 1.1f;
        /// <summary>
        /// Seconds after a hit during which felling plays the fall animation instead of making the
        /// tree vanish.
        /// </summary>
        private const float RecentHit = 1.5f;

        /// <summary>
        /// Property ids are looked up once so the per-frame material and property-block calls avoid
        /// string lookups.
        /// </summary>
        private static readonly int DissolveId =
            Shader.PropertyToID("_Dissolve");
        private static readonly int VegCameraId =
            Shader.PropertyToID("_AlleToVegCamera");
        private static readonly int LodRangeId =
            Shader.PropertyToID("_LodRange");
        private static readonly int LodFlipId =
            Shader.PropertyToID("_LodFlip");

        /// <summary>
        /// Lookup by tree id; definitions whose id is already here are skipped in the constructor,
        /// so each id maps to exactly one entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _byId;
        private readonly List<Entry> _all;
        private readonly List<Chunk> _chunks;
        /// <summary>
        /// Trees with a running shake or fall. Membership is tracked by ShakeT and FallT being
        /// non-negative, which keeps each entry from being added twice.
        /// </summary>
        private readonly List<Entry> _shaking;
        private readonly List<Entry> _falling;
        /// <summary>
        /// Indexed by Entry.Variant: 0 to 3 are the pine variants, 4 to 7 the same meshes drawn
        /// with oak leaf materials.
        /// </summary>
        private readonly FoliageMeshes.PineModel[] _models;
        private readonly Material[] _oakLod;
        private readonly Material _oakSolo;
        private readonly Material _oakHi;
        private readonly Material _oakShadow;
        private readonly Material[] _barkLod;
        private readonly Material[] _needleLod;
        private readonly Material _barkHi;
        private readonly Material _needleHi;
        private readonly Material _barkSolo;
        private readonly Material _needleSolo;
        private readonly Material _barkShadow;
        private readonly Material _needleShadow;
        // Trees past the far band, per variant, drawn against the whole
        // forest's bounds.
        private readonly Matrix4x4[][] _farMats;
        private readonly int[] _farCounts;
        private readonly Bounds _worldBounds;
        /// <summary>
        /// One-element matrix array reused for every single-tree draw so no array is allocated per
        /// call.
        /// </summary>
        private readonly Matrix4x4[] _one;
        /// <summary>
        /// Shared by all solo draws; DrawSolo clears it and sets only the dissolve amount before
        /// each tree.
        /// </summary>
        private readonly MaterialPropertyBlock _mpb;
        private readonly WoodChips _chips;
        private readonly Camera _camera;
        private readonly Color _chipColor;

        private Entry _highlighted;
        // The distance bands, in metres, scaled by the graphics tier:
        // _lod01 is where LOD 0 hands over to LOD 1, _lod12 where LOD 1 hands
        // over to LOD 2, and _fadeWidth each band's cross fade width.
        private GraphicsTier _tier;
        private float _lod01;
        private float _lod12;
        private float _fadeWidth;
        private bool _farShadows;

        public int Count
        {
            get { return _byId.Count; }
        }

        public string HighlightedId
        {
            get { return _highlighted?.Def.id; }
        }

        internal TreeLayer(Transform parent, IReadOnlyList<TreeDef> trees,
                           Camera camera, Mesh stump, Material stumpMaterial,
                           WoodChips chips, List<Object> owned)
        {
            _byId = new Dictionary<string, Entry>();
            _all = new List<Entry>();
            _chunks = new List<Chunk>();
            _shaking = new List<Entry>();
            _falling = new List<Entry>();
            _oakLod = new Material[3];
            _barkLod = new Material[3];
            _needleLod = new Material[3];
            _one = new Matrix4x4[1];
            _mpb = new MaterialPropertyBlock();
            _chipColor = WorldPalette.Srgb(WorldPalette.WoodChip);
            // An out-of-range tier, so _tier never matches a real tier until ApplyTier has stored
            // the current one.
            _tier = (GraphicsTier)(-1);
            _chips = chips;
            _camera = camera;

            // Four pine variants, then the same four with oak leaves.
            _models = new FoliageMeshes.PineModel[8];
            for (int i = 0; i < _models.Length; i++)
            {
                _models[i] = FoliageMeshes.Pine(i);
                for (int lod = 0; lod < 3; lod++)
                {
                    // Every mesh and material created here goes into owned, the caller's list of
                    // generated objects.
                    owned.Add(_models[i].Bark[lod]);
                    owned.Add(_models[i].Needles[lod]);
                }
            }

            Material trunk = WorldMaterials.Instance("PineTrunk", owned, true);
            Material needles = WorldMaterials.Instance("PineNeedles", owned, true);
            for (int lod = 0; lod < 3; lod++)
            {
                // Each LOD gets its own material copy because ApplyTier writes a different
                // distance range into each one.
                _barkLod[lod] = Copy(trunk, "LOD" + lod, owned);
                _needleLod[lod] = Copy(needles, "LOD" + lod, owned);
            }
            _barkHi = Copy(trunk, "highlight", owned);
            _needleHi = Copy(needles, "highlight", owned);
            SetFloat(_barkHi, "_Highlight", 1f);
            SetFloat(_needleHi, "_Highlight", 1f);
            _barkSolo = Copy(trunk, "solo", owned);
            _barkShadow = Copy(trunk, "LOD1 shadow proxy", owned);
            _needleShadow = Copy(needles, "LOD1 shadow proxy", owned);
            _needleSolo = Copy(needles, "solo", owned);

            Material oakLeaves = WorldMaterials.Instance("ShrubLeaves", owned, true);
            for (int lod = 0; lod < 3; lod++)
            {
                // Oak materials copy the needle LOD materials, so they must be made after those
                // exist; the LOD ranges set later in ApplyTier reach the oak materials as well.
                _oakLod[lod] = OakCopy(_needleLod[lod]);
            }
            _oakSolo = OakCopy(_needleSolo);
            _oakHi = OakCopy(_needleHi);
            _oakShadow = OakCopy(_needleShadow);

            Transform root = new GameObject("Trees").transform;
            root.SetParent(parent, false);
            var chunkByKey = new Dictionary<long, Chunk>();
            var mapMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 mapMax = -mapMin;
            for (int i = 0; i < trees.Count; i++)
            {
                TreeDef def = trees[i];
                // Null definitions, empty ids and repeated ids are skipped, so later lookups never
                // meet duplicates.
                if (def == null || string.IsNullOrEmpty(def.id)
                    || _byId.ContainsKey(def.id))
                {
                    continue;
                }

                // Scales at or below 0.05, including zero and negative values, fall back to 1.
                float scale = def.scale > 0.05f ? def.scale : 1f;
                var go = new GameObject(def.id);
                go.transform.SetParent(root, false);
                // The base is sunk 0.15 m per unit of scale below the definition's height so the
                // trunk meets uneven ground.
                Vector3 ground = GameSpace.ToUnity(def.x, def.y - 0.15f * scale, def.z);
                Quaternion rotation = GameSpace.YawToRotation(def.rot);
                go.transform.SetPositionAndRotation(ground, rotation);
                go.transform.localScale =
                    new Vector3(scale, scale, scale);
                var tag = go.AddComponent<TreeTag>();
                tag.Id = def.id;

                // The trunk collider keeps its world radius whatever the
                // tree's scale.
                var collider = go.AddComponent<CapsuleCollider>();
                collider.direction = 1;
                // The capsule is scaled with the GameObject, so dividing by scale cancels it. At
                // scale 2 the local radius is half the configured value and the world radius
                // equals it.
                collider.radius = GameConfig.TreeTrunkRadius / scale;
                collider.height = TrunkHeight;
                collider.center = new Vector3(0.2f, 3.2f, 0f);

                var entry = new Entry
                {
                    Def = def,
                    Go = go,
                    Collider = collider,
                    ChipOrigin = GameSpace.ToUnity(def.x,
                                                   def.y + 1.1f,
                                                   def.z),
                    Position = ground,
                    Rotation = rotation,
                    Scale = scale,
                    Matrix = Matrix4x4.TRS(ground, rotation,
                                           new Vector3(scale, scale, scale)),
                    Variant = VariantOf(def.id) + (def.species == "oak" ? 4 : 0),
                };
                entry.Stump = AddStump(go.transform, stump, stumpMaterial);
                // Hidden until SetState marks the tree felled.
                entry.Stump.SetActive(false);

                // The x cell goes into the high 32 bits and the z cell into the low 32. The uint
                // cast keeps a negative z cell from sign-extending into the x bits. For ground at
                // x = 100, z = -10 the cells are 2 and -1, giving (2 << 32) ^ 0xFFFFFFFF.
                long key = ((long)Mathf.FloorToInt(ground.x / ChunkSize) << 32)
                           ^ (uint)Mathf.FloorToInt(ground.z / ChunkSize);
                Chunk chunk;
                if (!chunkByKey.TryGetValue(key, out chunk))
                {
                    chunk = new Chunk();
                    chunkByKey[key] = chunk;
                    _chunks.Add(chunk);
                }
                entry.Chunk = chunk;
                chunk.Trees.Add(entry);

                _byId.Add(def.id, entry);
                _all.Add(entry);
                mapMin = Vector3.Min(mapMin, ground);
                mapMax = Vector3.Max(mapMax, ground);
            }

            // Bounds reach around the widest crown and up to the tallest tip.
            int variants = _models.Length;
            // Bounds reach 7 m sideways and 0.5 m below each base, and 15 m above it.
            var pad = new Vector3(7f, 0.5f, 7f);
            foreach (Chunk chunk in _chunks)
            {
                var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                foreach (Entry entry in chunk.Trees)
                {
                    min = Vector3.Min(min, entry.Position);
                    max = Vector3.Max(max, entry.Position);
                }
                chunk.Bounds = default(Bounds);
                chunk.Bounds.SetMinMax(min - pad, max + new Vector3(pad.x, 15f, pad.z));
                // Only near and mid bands are stored per chunk; the far band is batched
                // forest-wide.
                for (int band = 0; band < 2; band++)
                {
                    chunk.Mats[band] = new Matrix4x4[variants][];
                    chunk.Counts[band] = new int[variants];
                    for (int v = 0; v < variants; v++)
                    {
                        // Each variant buffer holds as many matrices as the chunk has trees. A
                        // tree is written at most once per band per frame, so the counts cannot
                        // pass the array length.
                        chunk.Mats[band][v] = new Matrix4x4[chunk.Trees.Count];
                    }
                }
            }

            _farMats = new Matrix4x4[variants][];
            _farCounts = new int[variants];
            for (int v = 0; v < variants; v++)
            {
                // At least one slot so the array is valid even for an empty forest; each tree adds
                // to the far buffer at most once per frame.
                _farMats[v] = new Matrix4x4[Mathf.Max(1, _all.Count)];
            }
            _worldBounds = default(Bounds);
            // With no trees the bounds stay at their zero default; Render returns before using
            // them.
            if (_all.Count > 0)
            {
                _worldBounds.SetMinMax(mapMin - pad, mapMax + new Vector3(pad.x, 15f, pad.z));
            }
            // Runs after every LOD, shadow and oak material exists, because it writes ranges into
            // all of them.
            ApplyTier();

            // The needle material with the shrub's leaf textures and colour.
            Material OakCopy(Material source)
            {
                // The copy keeps the needle material's LOD range and instancing settings and swaps
                // in the shrub's textures and colour. _ProceduralAlpha is switched on only when
                // the shrub material has no base texture.
                var copy = new Material(source);
                owned.Add(copy);
                copy.SetTexture("_BaseMap", oakLeaves.GetTexture("_BaseMap"));
                copy.SetTexture("_BumpMap", oakLeaves.GetTexture("_BumpMap"));
                copy.SetColor("_BaseColor", oakLeaves.GetColor("_BaseColor"));
                copy.SetFloat("_ProceduralAlpha",
                    oakLeaves.GetTexture("_BaseMap") != null ? 0f : 1f);
                copy.SetFloat("_ProceduralShape", 1f);
                return copy;
            }
        }

        // A stable variant from the id: FNV-1a followed by a final mix.
        private static int VariantOf(string id)
        {
            // 2166136261 and 16777619 are the 32-bit FNV-1a offset basis and prime. The result
            // depends only on the id's characters, so a tree keeps its variant between runs.
            uint hash = 2166136261u;
            for (int i = 0; i < id.Length; i++)
            {
                hash = (hash ^ id[i]) * 16777619u;
            }
            hash ^= hash >> 13;
            hash *= 1540483477u;
            hash ^= hash >> 15;
            // The modulo maps the mixed hash onto the four pine variants, 0 to 3.
            return (int)(hash % 4u);
        }

        private static Material Copy(Material m, string tag, List<Object> owned)
        {
            // A missing source material gives a null copy; SetLod, SetFloat and the draw methods
            // all skip nulls.
            if (m == null)
            {
                return null;
            }

            var copy = new Material(m);
            copy.name = m.name + " " + tag;
            // Instancing has to be on for these materials to be drawn through RenderMeshInstanced.
            copy.enableInstancing = true;
            owned.Add(copy);
            return copy;
        }

        private static void SetFloat(Material m, string prop, float v)
        {
            // Materials whose shader lacks the property are left as they are.
            if (m != null && m.HasProperty(prop))
            {
                m.SetFloat(prop, v);
            }
        }

        private static GameObject AddStump(Transform parent, Mesh mesh, Material material)
        {
            var go = new GameObject("Stump");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return go;
        }

        private void ApplyTier()
        {
            _tier = GraphicsQuality.Tier;
            // The four values are picked by GraphicsQuality.Pick. At scale 1, LOD 0 hands over at
            // 30 m and LOD 1 at 95 m, with a 7 m fade. At 0.55 those become 16.5 m and 52.25 m,
            // and the fade is held at 7 × 0.7 = 4.9 m.
            float scale = GraphicsQuality.Pick<float>(0.55f, 0.75f, 1f, 1.4f);
            _lod01 = 30f * scale;
            _lod12 = 95f * scale;
            _fadeWidth = 7f * Mathf.Max(scale, 0.7f);
            // Far trees cast shadows only at the Ultra tier.
            _farShadows = _tier == GraphicsTier.Ultra;
            float fade = _fadeWidth;
            // Each range holds the distances where the band fades in and where it fades out. LOD 0
            // is fully in from the camera onward, while LOD 2 only fades in and never fades out
            // within 100 km.
            SetLod(_barkLod[0], _needleLod[0],
                new Vector4(-2f, -1f, _lod01, _lod01 + fade), 0f);
            SetLod(_barkLod[1], _needleLod[1],
                new Vector4(_lod01, _lod01 + fade, _lod12, _lod12 + fade), 1f);
            // The shadow proxies get the mid band's range, since Render draws them for exactly the
            // mid-band trees.
            SetLod(_barkShadow, _needleShadow,
                new Vector4(_lod01, _lod01 + fade, _lod12, _lod12 + fade), 1f);
            SetLod(_barkLod[2], _needleLod[2],
                new Vector4(_lod12, _lod12 + fade, 100000f, 100001f), 0f);
            SetLod(_oakLod[0], null,
                new Vector4(-2f, -1f, _lod01, _lod01 + fade), 0f);
            // The oak shadow proxy rides in the second slot so it gets the same mid range as oak
            // LOD 1.
            SetLod(_oakLod[1], _oakShadow,
                new Vector4(_lod01, _lod01 + fade, _lod12, _lod12 + fade), 1f);
            SetLod(_oakLod[2], null,
                new Vector4(_lod12, _lod12 + fade, 100000f, 100001f), 0f);
        }

        private static void SetLod(Material bark, Material needles, Vector4 range, float flip)
        {
            // Either material may be null; the one given is still set.
            foreach (Material m in new[] { bark, needles })
            {
                if (m == null)
                {
                    continue;
                }
                if (m.HasProperty(LodRangeId))
                {
                    m.SetVector(LodRangeId, range);
                }
                if (m.HasProperty(LodFlipId))
                {
                    m.SetFloat(LodFlipId, flip);
                }
            }
        }

        public GameObject GetTreeObject(string id)
        {
            Entry entry;
            // A null id returns null without a dictionary lookup.
            return id != null && _byId.TryGetValue(id, out entry)
                ? entry.Go
                : null;
        }

        public bool TryGetTreeId(Collider collider, out string id)
        {
            id = null;
            if (collider == null)
            {
                return false;
            }

            // Searching the parents lets a hit on a child collider, such as the stump, still
            // resolve to its tree.
            TreeTag tag = collider.GetComponentInParent<TreeTag>();
            if (tag == null)
            {
                return false;
            }
            id = tag.Id;
            return true;
        }

        public bool IsFelled(string id)
        {
            Entry entry;
            return id != null && _byId.TryGetValue(id, out entry)
                && entry.Felled;
        }

        public void SetState(string id, int hp, bool felled)
        {
            Entry entry;
            // Repeated reports of the same state, and unknown ids, change nothing. Only a change
            // starts or cancels a fall.
            if (id == null || !_byId.TryGetValue(id, out entry) || entry.Felled == felled)
            {
                return;
            }

            entry.Felled = felled;
            entry.Stump.SetActive(felled);
            // A felled tree keeps only its stump; the trunk collider is off, so raycasts stop
            // finding it.
            entry.Collider.enabled = !felled;

            // A tree going down cancels any in progress hit shake and, if it
            // happened within a second and a half of that tree being chopped,
            // starts its matrix driven fall away from the camera: eased tip,
            // a few damped bounces, then a dissolve (see FallMatrix).
            // Anywhere else the tree simply vanishes.
            entry.ShakeT = -1f;
            if (felled)
            {
                if (ReferenceEquals(_highlighted, entry))
                {
                    _highlighted = null;
                }
                if (Time.time - entry.LastHit < RecentHit)
                {
                    // Without a camera the offset becomes Vector3.forward. When the camera is
                    // straight above the tree the tree's own right axis is used instead.
                    Vector3 away = entry.Position - (_camera != null
                        ? _camera.transform.position
                        : entry.Position - Vector3.forward);
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.0001f)
                    {
                        away = entry.Rotation * Vector3.right;
                    }
                    away.Normalize();
                    // Rotating about up × away by a positive angle tips the crown toward away.
                    // With away along +z the axis is +x.
                    entry.FallAxis = Vector3.Cross(Vector3.up, away).normalized;
                    // Re-felling during a fall restarts the timer without adding the entry a
                    // second time.
                    if (entry.FallT < 0f)
                    {
                        _falling.Add(entry);
                    }
                    entry.FallT = 0f;
                }
            }
            else if (entry.FallT >= 0f)
            {
                entry.FallT = -1f;
                _falling.Remove(entry);
            }
        }

        public void HitEffect(string id)
        {
            Entry entry;
            if (id == null || !_byId.TryGetValue(id, out entry) || entry.Felled)
            {
                return;
            }

            // A second hit during a shake restarts the timer without adding the entry again.
            if (entry.ShakeT < 0f)
            {
                _shaking.Add(entry);
            }
            entry.ShakeT = 0f;
            // Read by SetState to decide whether felling plays the fall animation.
            entry.LastHit = Time.time;
            // Chips come from ChipOrigin, 1.1 m above the definition's height; with no chip system
            // the burst is skipped.
            _chips?.Burst(entry.ChipOrigin, _chipColor, 9, 3.2f, 0.09f, 0.9f,
                1.1f);
        }

        public void SetHighlighted(string id)
        {
            Entry next = null;
            // An unknown, null or felled id clears the highlight.
            if (id != null && _byId.TryGetValue(id, out Entry found)
                && !found.Felled)
            {
                next = found;
            }
            _highlighted = next;
        }

        internal void Tick(float dt)
        {
            if (GraphicsQuality.Tier != _tier)
            {
                ApplyTier();
            }

            // Walking backwards lets the last element be swapped into slot i and removed without
            // skipping anything; list order does not matter. An entry leaves when it is felled,
            // was cancelled to -1, or has shaken for ShakeTime.
            for (int i = _shaking.Count - 1; i >= 0; i--)
            {
                Entry entry = _shaking[i];
                if (!entry.Felled && entry.ShakeT >= 0f)
                {
                    entry.ShakeT += dt;
                }
                if (entry.Felled || entry.ShakeT < 0f || entry.ShakeT >= ShakeTime)
                {
                    entry.ShakeT = -1f;
                    int last = _shaking.Count - 1;
                    _shaking[i] = _shaking[last];
                    _shaking.RemoveAt(last);
                }
            }

            for (int i = _falling.Count - 1; i >= 0; i--)
            {
                Entry entry = _falling[i];
                entry.FallT += dt;
                // At 5 s the dissolve in FallMatrix has just reached 1, since 2.3 + 1.6 + 1.1 = 5.
                // A tree stood back up is dropped at once.
                if (!entry.Felled || entry.FallT >= 5f)
                {
                    entry.FallT = -1f;
                    int last = _falling.Count - 1;
                    _falling[i] = _falling[last];
                    _falling.RemoveAt(last);
                }
            }

            // Rendering follows the timer updates, so entries removed this tick are not drawn.
            Render();
        }

        private void Render()
        {
            // With no camera or no trees nothing is drawn, not even the global camera vector.
            if (_camera == null || _all.Count == 0)
            {
                return;
            }

            Vector3 cam = _camera.transform.position;
            // Published globally so the vegetation shaders can measure their own LOD distances
            // from the same point.
            Shader.SetGlobalVector(VegCameraId, new Vector4(cam.x, cam.y, cam.z, 1f));
            int variants = _models.Length;
            float nearEnd = _lod01 + _fadeWidth;
            float midStart = _lod01;
            float midEnd = _lod12 + _fadeWidth;
            float farStart = _lod12;
            for (int v = 0; v < variants; v++)
            {
                _farCounts[v] = 0;
            }

            // Trees drawn one by one stay out of the batches.
            foreach (Entry entry in _shaking)
            {
                // Solo is set just for this frame's batching and cleared at the end of Render.
                entry.Solo = true;
            }
            foreach (Entry entry in _falling)
            {
                entry.Solo = true;
            }
            if (_highlighted != null)
            {
                _highlighted.Solo = true;
            }

            for (int i = 0; i < _chunks.Count; i++)
            {
                Chunk chunk = _chunks[i];
                for (int band = 0; band < 2; band++)
                {
                    for (int v = 0; v < variants; v++)
                    {
                        chunk.Counts[band][v] = 0;
                    }
                }

                // A chunk wholly past the mid band goes to the far batch
                // without per tree distances.
                Vector3 center = chunk.Bounds.center;
                // The larger horizontal half-extent times 1.42, about √2, reaches the chunk's
                // corners. Take a chunk with extents of 31 m: its radius term is 44 m. If its
                // centre is 200 m away at scale 1, 200 - 44 = 156 > 102, so all its trees go to
                // the far batch.
                float radius = Mathf.Max(chunk.Bounds.extents.x, chunk.Bounds.extents.z);
                bool allFar = Mathf.Sqrt((center.x - cam.x) * (center.x - cam.x)
                                         + (center.z - cam.z) * (center.z - cam.z))
                              - radius * 1.42f > midEnd;
                for (int t = 0; t < chunk.Trees.Count; t++)
                {
                    Entry entry = chunk.Trees[t];
                    if (entry.Felled || entry.Solo)
                    {
                        continue;
                    }

                    int v = entry.Variant;
                    if (allFar)
                    {
                        _farMats[v][_farCounts[v]++] = entry.Matrix;
                        continue;
                    }

                    float dx = entry.Position.x - cam.x;
                    float dz = entry.Position.z - cam.z;
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    // The three tests overlap in the fade zones, so a tree can land in two bands
                    // and be cross faded. At scale 1 a tree at 33 m is in near (under 37 m) and
                    // mid (from 30 m), and one at 98 m is in mid (under 102 m) and far (from 95
                    // m).
                    if (dist < nearEnd)
                    {
                        chunk.Mats[0][v][chunk.Counts[0][v]++] = entry.Matrix;
                    }
                    if (dist >= midStart && dist < midEnd)
                    {
                        chunk.Mats[1][v][chunk.Counts[1][v]++] = entry.Matrix;
                    }
                    if (dist >= farStart)
                    {
                        _farMats[v][_farCounts[v]++] = entry.Matrix;
                    }
                }

                for (int band = 0; band < 2; band++)
                {
                    for (int v = 0; v < variants; v++)
                    {
                        int count = chunk.Counts[band][v];
                        if (count == 0)
                        {
                            continue;
                        }

                        // Only the near band casts shadows from its own meshes.
                        ShadowCastingMode shadows = band == 0
                            ? ShadowCastingMode.On
                            : ShadowCastingMode.Off;
                        Matrix4x4[] mats = chunk.Mats[band][v];
                        Draw(_barkLod[band], _models[v].Bark[band], mats, count,
                             chunk.Bounds, shadows);
                        // Variants 4 to 7 draw their leaves with oak materials; the bark material
                        // is shared.
                        Draw(v >= 4 ? _oakLod[band] : _needleLod[band],
                             _models[v].Needles[band], mats, count, chunk.Bounds, shadows);
                        if (band == 1)
                        {
                            // The mid band casts its shadow with the far meshes.
                            Draw(_barkShadow, _models[v].Bark[2], mats, count,
                                 chunk.Bounds, ShadowCastingMode.ShadowsOnly);
                            Draw(v >= 4 ? _oakShadow : _needleShadow,
                                 _models[v].Needles[2], mats, count, chunk.Bounds,
                                 ShadowCastingMode.ShadowsOnly);
                        }
                    }
                }
            }

            for (int v = 0; v < variants; v++)
            {
                int count = _farCounts[v];
                if (count == 0)
                {
                    continue;
                }
                // The whole forest's bounds are used because far trees from many chunks share one
                // buffer.
                Draw(_barkLod[2], _models[v].Bark[2], _farMats[v], count,
                     _worldBounds, _farShadows);
                Draw(v >= 4 ? _oakLod[2] : _needleLod[2], _models[v].Needles[2],
                     _farMats[v], count, _worldBounds, _farShadows);
            }

            if (_highlighted != null && !_highlighted.Felled)
            {
                // The highlight draws at LOD 0 with the highlight materials and still shows any
                // running shake.
                DrawSolo(_highlighted, ShakeMatrix(_highlighted), _barkHi, _needleHi, 0f);
            }
            foreach (Entry entry in _shaking)
            {
                // The highlighted tree is already drawn above. Felled trees are left out because
                // the shake was cancelled when they fell, and Tick drops them.
                if (!ReferenceEquals(entry, _highlighted) && !entry.Felled)
                {
                    DrawSolo(entry, ShakeMatrix(entry), _barkSolo, _needleSolo, 0f);
                }
            }
            // Falling trees are always felled and were cleared as highlight by SetState, so no
            // other solo pass draws them.
            foreach (Entry entry in _falling)
            {
                float dissolve;
                Matrix4x4 matrix = FallMatrix(entry, out dissolve);
                DrawSolo(entry, matrix, _barkSolo, _needleSolo, dissolve);
            }

            foreach (Entry entry in _shaking)
            {
                entry.Solo = false;
            }
            foreach (Entry entry in _falling)
            {
                entry.Solo = false;
            }
            if (_highlighted != null)
            {
                _highlighted.Solo = false;
            }
        }

        /// <summary>
        /// Entries not shaking use their resting matrix. That is how the highlight pass draws a
        /// tree at rest.
        /// </summary>
        private Matrix4x4 ShakeMatrix(Entry e)
        {
            if (e.ShakeT < 0f)
            {
                return e.Matrix;
            }

            // 0.035 rad is about 2° at the hit, falling linearly to 0 at 0.25 s. At 60 rad/s the
            // sine runs about 2.4 cycles in that time.
            float amplitude = 0.035f * (1f - e.ShakeT / ShakeTime) * Mathf.Rad2Deg;
            float wave = Mathf.Sin(e.ShakeT * 60f);
            // Multiplying on the right rotates in the tree's local space, so it sways about its
            // own base.
            return e.Matrix * Matrix4x4.Rotate(
                Quaternion.Euler(wave * amplitude, 0f, wave * amplitude * 0.6f));
        }

        private Matrix4x4 FallMatrix(Entry e, out float dissolve)
        {
            float t = e.FallT;
            float angle;
            if (t < FallTime)
            {
                float k = t / FallTime;
                // A cubic ease starts slowly and speeds up: halfway through, at 1.15 s, the tilt
                // is 86 × 0.125 = 10.75°, and it reaches 86° at 2.3 s.
                angle = 86f * k * k * k;
            }
            else
            {
                float after = t - FallTime;
                // After landing, the tree bounces up by at most 5°. The bounce is damped by
                // e^(-6s), so it has mostly settled within half a second.
                angle = 86f - 5f * Mathf.Exp(-after * 6f)
                        * Mathf.Abs(Mathf.Sin(after * 14f));
            }
            // Stays 0 until 3.9 s, is 0.5 at 4.45 s, and reaches 1 at 5 s.
            dissolve = Mathf.Clamp01((t - FallTime - LieTime) / FadeTime);

            // The tree tips over a hinge just beside and above its base.
            Vector3 pivot = e.Position
                            + Vector3.Cross(e.FallAxis, Vector3.up) * (0.25f * e.Scale)
                            + Vector3.up * 0.35f * e.Scale;
            Quaternion tilt = Quaternion.AngleAxis(angle, e.FallAxis);
            // The base is rotated about the hinge and the rotation is applied on top of the tree's
            // own yaw, so the whole tree swings as one piece.
            return Matrix4x4.TRS(pivot + tilt * (e.Position - pivot),
                                 tilt * e.Rotation,
                                 new Vector3(e.Scale, e.Scale, e.Scale));
        }

        private void DrawSolo(Entry e, Matrix4x4 m, Material bark, Material needles, float dissolve)
        {
            // Solo trees always use the LOD 0 meshes, whatever their distance.
            FoliageMeshes.PineModel model = _models[e.Variant];
            _one[0] = m;
            // A 24 m cube per unit of scale, centred 5 m per unit of scale above the base, so the
            // bounds still hold the tree while it lies flat.
            var bounds = new Bounds(e.Position + Vector3.up * 5f * e.Scale,
                                    new Vector3(24f, 24f, 24f) * e.Scale);
            _mpb.Clear();
            _mpb.SetFloat(DissolveId, dissolve);
            DrawOne(bark, model.Bark[0], bounds);
            // Oak leaves take the oak highlight material when the needle highlight was passed in,
            // and the oak solo material otherwise.
            Material leaves = e.Def.species == "oak"
                ? (needles == _needleHi ? _oakHi : _oakSolo)
                : needles;
            DrawOne(leaves, model.Needles[0], bounds);
        }

        private void DrawOne(Material m, Mesh mesh, Bounds bounds)
        {
            if (m == null || mesh == null)
            {
                return;
            }

            // A single-tree draw always casts shadows and carries the shared property block with
            // its dissolve value.
            var rp = new RenderParams(m)
            {
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
                lightProbeUsage = LightProbeUsage.BlendProbes,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                layer = 0,
                worldBounds = bounds,
                matProps = _mpb,
            };
            Graphics.RenderMeshInstanced(rp, mesh, 0, _one, 1, 0);
        }

        private static void Draw(Material m, Mesh mesh, Matrix4x4[] matrices, int count,
                                 Bounds bounds, bool shadows)
        {
            // Maps the far band's on/off flag onto Unity's shadow casting modes.
            Draw(m, mesh, matrices, count, bounds,
                 shadows ? ShadowCastingMode.On : ShadowCastingMode.Off);
        }

        private static void Draw(Material m, Mesh mesh, Matrix4x4[] matrices, int count,
                                 Bounds bounds, ShadowCastingMode shadows)
        {
            // Null materials, from a missing source, and empty buffers are skipped.
            if (m == null || mesh == null || count <= 0)
            {
                return;
            }

            var rp = new RenderParams(m)
            {
                shadowCastingMode = shadows,
                receiveShadows = true,
                lightProbeUsage = LightProbeUsage.BlendProbes,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                layer = 0,
                worldBounds = bounds,
            };
            // Only the first count matrices are drawn; older entries past count are ignored.
            Graphics.RenderMeshInstanced(rp, mesh, 0, matrices, count, 0);
        }

        private sealed class Entry
        {
            public TreeDef Def;
            public GameObject Go;
            public GameObject Stump;
            public CapsuleCollider Collider;
            public Vector3 ChipOrigin;
            /// <summary>
            /// The resting transform, built once in the constructor and reused by every batch.
            /// </summary>
            public Matrix4x4 Matrix;
            public Vector3 Position;
            public Quaternion Rotation;
            public float Scale;
            public int Variant;
            public Chunk Chunk;
            public bool Felled;
            public Vector3 FallAxis;
            /// <summary>
            /// Set only during Render to keep shaking, falling and highlighted trees out of the
            /// batched buffers.
            /// </summary>
            public bool Solo;
            /// <summary>
            /// -1 means idle. The shake and fall timers count up from 0 only while their effect
            /// runs.
            /// </summary>
            public float ShakeT = -1f;
            /// <summary>
            /// Far in the past, so a tree felled before any hit never counts as recently hit.
            /// </summary>
            public float LastHit = -100f;
            public float FallT = -1f;
        }

        private sealed class Chunk
        {
            public Bounds Bounds;
            public readonly List<Entry> Trees = new List<Entry>();
            // Per band (near, mid) and variant: the matrices drawn this frame.
            public readonly Matrix4x4[][][] Mats = new Matrix4x4[2][][];
            /// <summary>
            /// Per band and variant, how many entries of Mats are filled this frame; Render zeroes
            /// them for each chunk before sorting.
            /// </summary>
            public readonly int[][] Counts = new int[2][];
        }
    }

    [DisallowMultipleComponent]
    public sealed class TreeTag : MonoBehaviour
    {
        /// <summary>
        /// Copied from the tree definition when the tree is built; TryGetTreeId returns it for any
        /// collider under the tree.
        /// </summary>
        public string Id;
    }
}
