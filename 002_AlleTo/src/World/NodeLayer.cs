using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    // The resource field scattered around a faction shard: stones and ore deposits you chip
    // apart, and pebbles. The server has already laid the nodes out and owns their health, so
    // this layer only shows whatever state it is told about.
    //
    // Two very different objects share the class:
    //  * stones live as GameObjects. Each one needs its own mesh, material, effects and
    //    collider, and they change on their own - they shrink while being worked and vanish
    //    as they are finished.
    //  * pebbles are decoration. Few meshes, one material, no collider, never moving, so they
    //    are instanced per chunk.
    // Everything created here - meshes and materials - is handed to the caller's owned list.
    public sealed partial class NodeLayer : INodeView
    {
        // Small and flung in a random direction - the read on being hit.
        private static readonly Color RockChip = new Color(0.56f, 0.54f, 0.50f);
        private static readonly Color PebbleChip = new Color(0.66f, 0.64f, 0.60f);
        // Ore deposits crumble with the green of malachite and the warm copper they are
        // worked for.
        private static readonly Color MalachiteChip = new Color(0.10f, 0.48f, 0.30f);
        private static readonly Color CopperChip = new Color(0.72f, 0.38f, 0.16f);
        // Per-renderer values set through a property block.
        private static readonly int HighlightId = Shader.PropertyToID("_Highlight");
        private static readonly int DamageId = Shader.PropertyToID("_Damage");
        // How many distinct boulder silhouettes exist. Each placement is hashed onto one of
        // these.
        public const int BoulderVariants = 5;
        private const int ScannedBoulders = 4;
        private const int PebbleVariants = 3;
        private const float ChunkSize = 64f;
        // Pebbles further away than this are not submitted.
        private const float PebbleDrawDistance = 180f;

        // The shrink grows with damage; the jolt is brief and spent.
        private const float MaxShrink = 0.12f;
        // How far a stone leans onto the slope it lies on.
        private const float SlopeLean = 0.25f;
        private const float JoltTime = 0.18f;

        private readonly Transform _root;
        private readonly TerrainSampler _terrain;

        private readonly Dictionary<string, Rock> _rocks = new Dictionary<string, Rock>();
        private readonly Dictionary<string, Pebble> _pebbles = new Dictionary<string, Pebble>();
        private readonly List<Chunk> _chunks = new List<Chunk>();

        // Stones that are part-way through a jolt after a hit.
        private readonly List<Rock> _jolting = new List<Rock>();

        private readonly ParticleSystem _dust;
        private readonly ParticleSystem _sparks;
        // Optional - when the layer is built without it the hit shows only dust and sparks
        // (see HitEffect).
        private readonly WoodChips _chips;
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        private readonly Matrix4x4[] _one = new Matrix4x4[1];
        private readonly RenderParams _pebbleParams;
        // Copy of the pebble material with the highlight switched on, used for the one
        // highlighted pebble.
        private readonly Material _pebbleHighlight;
        private Rock _highlightedRock;
        private Pebble _highlightedPebble;

        // Per variant: the mesh, its footprint radius and its height, used to fit a node's
        // authored radius and walkable top.
        private readonly Mesh[] _boulders = new Mesh[BoulderVariants];
        private readonly float[] _boulderFootprint = new float[BoulderVariants];
        private readonly float[] _boulderHeight = new float[BoulderVariants];
        private readonly Mesh[] _pebbleMeshes = new Mesh[PebbleVariants];
        private Vector3 _camera;
        private float _age;
        private bool _disposed;

        internal NodeLayer(Transform parent, IReadOnlyList<NodeDef> nodes, TerrainSampler terrain,
            Material rock, Material ore, Material pebbles, Material dust, WoodChips chips,
            List<Object> owned)
        {
            _root = new GameObject("Nodes").transform;
            _root.SetParent(parent, false);
            _terrain = terrain;
            _chips = chips;
            // Publish the rock material's texture arrays globally so other stone shaders can
            // sample the same textures.
            if (rock != null && rock.HasProperty("_BaseArray") && rock.GetTexture("_BaseArray") != null)
            {
                Shader.SetGlobalTexture("_AlleToRockBaseArray", rock.GetTexture("_BaseArray"));
                Shader.SetGlobalTexture("_AlleToRockNormalArray", rock.GetTexture("_NormalArray"));
            }
            // Scanned silhouettes keyed by the index mod 4. A failed fetch returns null and the
            // procedural fallback wins.
            for (int v = 0; v < BoulderVariants; v++)
            {
                int ix = v % ScannedBoulders;
                var scanned = RockMeshes.ScannedBoulder(PropAssets.Model("Boulder" + ix), ix, v + 1, out float standTop);
                _boulders[v] = scanned != null ? scanned : RockMeshes.Boulder(v + 1, out standTop);
                owned.Add(_boulders[v]);
                Bounds b = _boulders[v].bounds;
                // Footprint is the mean of the X and Z half-extents, floored at 0.1 so the scale
                // division in AddRock cannot blow up.
                _boulderFootprint[v] = Mathf.Max(0.1f, (b.extents.x + b.extents.z) * 0.5f);
                // Height uses the value the scanned or procedural builder reports through its out
                // parameter, not the mesh bounds. It is floored at 0.1 so the heightScale division
                // stays finite.
                _boulderHeight[v] = Mathf.Max(0.1f, standTop);
            }
            var pebbleComponents = new Mesh[ScannedBoulders];
            for (int c = 0; c < ScannedBoulders; c++) pebbleComponents[c] = PropAssets.Model("Pebble" + c);
            // RockMeshes.ScannedPebbleCluster returns null when the fetch has not landed and the
            // procedural cluster fills in.
            for (int p = 0; p < PebbleVariants; p++)
            {
                // The scanned cluster is tried first. The procedural cluster is used when it
                // returns null.
                _pebbleMeshes[p] = RockMeshes.ScannedPebbleCluster(p + 1, pebbleComponents) ?? RockMeshes.PebbleCluster(p + 1);
                owned.Add(_pebbleMeshes[p]);
            }
            _pebbleParams = new RenderParams(pebbles)
            {
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
                lightProbeUsage = LightProbeUsage.BlendProbes,
                reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
                layer = 0
            };
            if (pebbles != null)
            {
                pebbles.enableInstancing = true;
                _pebbleHighlight = new Material(pebbles) { name = pebbles.name + " (highlight)", enableInstancing = true };
                if (_pebbleHighlight.HasProperty(HighlightId)) _pebbleHighlight.SetFloat(HighlightId, 1f);
                owned.Add(_pebbleHighlight);
            }
            _dust = CreateDust(_root, dust);
            _sparks = CreateSparks(_root, WorldMaterials.Instance("Embers", owned, false));

            // "iron" nodes get a copy of the rock material tinted blue-grey. The shared rock
            // material is left untouched for plain stones.
            Material rockMat = rock != null ? new Material(rock) : null;
            if (rockMat != null)
            {
                owned.Add(rockMat);
                if (rockMat.HasProperty("_BaseColor"))
                    rockMat.SetColor("_BaseColor", new Color(0.62f, 0.68f, 0.73f));
            }

            var byKey = new Dictionary<long, Chunk>();
            if (nodes != null)
                foreach (NodeDef d in nodes)
                {
                    // Skips null, id-less and repeated ids. The first definition of an id wins,
                    // whether it became a stone or a pebble, so a later duplicate never replaces
                    // it or double-counts RockCount.
                    if (d == null || string.IsNullOrEmpty(d.id) || _rocks.ContainsKey(d.id) || _pebbles.ContainsKey(d.id)) continue;
                    if (d.kind == "pebble") AddPebble(d, byKey);
                    else AddRock(d, d.kind == "iron" ? rockMat : (d.kind == "ore" ? ore : rock));
                }
            foreach (Chunk c in _chunks) FinishChunk(c);
        }

        public int RockCount { get; private set; }
        public int OreCount { get; private set; }
        public int PebbleCount { get { return _pebbles.Count; } }

        // --------------------------------------------------------------------------- build --

        private void AddRock(NodeDef d, Material material)
        {
            // The variant comes from the node's cell and index, not from the id. The same layout
            // therefore always picks the same silhouette.
            int variant = (int)(WorldNoise.Hash2(d.cx * 131 + d.k, d.cz, 6007) % BoulderVariants);
            float radius = d.radius > 0.05f ? d.radius : 1f;
            // The scale that fits the mesh's own footprint onto the gameplay radius.
            float scale = radius / _boulderFootprint[variant];

            // The stone is sunk into wherever the ground is lowest under it, so it never floats
            // on the uphill edge.
            var lean = TerrainNormal(d.x, d.z, radius * 0.7f, out float minY);
            // The sink scales with the stone, so a scale-2 stone goes 0.08 below the lowest of the
            // four sampled ground heights, or below d.y if that is lower.
            float setInto = Mathf.Min(d.y, minY) - 0.04f * scale;
            var take = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, lean), SlopeLean);
            // Height is sized so the top reaches the walkable top, corrected for the lean.
            float walkTop = WalkableTop(d);
            // The up-axis is tilted by the lean, so the height is scaled by the cosine to keep the
            // top at walkTop. It is floored at 0.5 so a steep slope cannot more than double the
            // height.
            float upright = Mathf.Max(0.5f, Vector3.Dot(take * Vector3.up, Vector3.up));
            // The floor of 0.2 × scale keeps a stone from flattening when walkTop is at or below
            // the sunk base.
            var heightScale = Mathf.Max(0.2f * scale, (walkTop - setInto) * upright / _boulderHeight[variant]);
            var go = new GameObject(d.id);
            go.transform.SetParent(_root, false);
            go.transform.SetPositionAndRotation(GameSpace.ToUnity(d.x, setInto, d.z), take * GameSpace.YawToRotation(d.rot));
            go.transform.localScale = new Vector3(scale, heightScale, scale);
            var tag = go.AddComponent<NodeTag>();
            tag.Id = d.id; tag.Kind = d.kind;
            var col = go.AddComponent<MeshCollider>();
            col.sharedMesh = _boulders[variant];

            var vt = new GameObject("Visual").transform;
            vt.SetParent(go.transform, false);
            var mf = vt.gameObject.AddComponent<MeshFilter>(); mf.sharedMesh = _boulders[variant];
            var mr = vt.gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material; mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true; mr.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

            NodeKindDef kindDef = Nodes.Kind(d.kind);
            int maxHp = kindDef != null && kindDef.Hp > 0 ? kindDef.Hp : 5;
            var rock = new Rock
            {
                Def = d, Go = go, Visual = vt, Renderer = mr,
                Ore = d.kind == "ore",
                MaxHp = maxHp, Hp = maxHp,
                Height = Mathf.Max(0.3f, walkTop - setInto)
            };
            _rocks.Add(d.id, rock);
            RockCount++;
            if (rock.Ore) OreCount++;
        }

        // Top of the stone in world Y: the authored height, or one derived from its scale.
        private static float WalkableTop(NodeDef d)
        {
            float h = d.height > 0.05f ? d.height : 0.6f + (d.scale > 0.05f ? d.scale : 1f) * 0.3f;
            return d.y + h;
        }

        private void AddPebble(NodeDef d, Dictionary<long, Chunk> byKey)
        {
            float scale = d.scale > 0.05f ? d.scale : 1f;
            // Tilted onto the ground's slope and bedded slightly below the node's height.
            var lean = TerrainNormal(d.x, d.z, 0.3f, out float minY);
            var take = Quaternion.FromToRotation(Vector3.up, lean) * GameSpace.YawToRotation(d.rot);
            var at = GameSpace.ToUnity(d.x, d.y - 0.015f, d.z);
            var p = new Pebble
            {
                Id = d.id,
                Variant = (int)(WorldNoise.Hash2(d.cx * 977 + d.k, d.cz, 6011) % PebbleVariants),
                Matrix = Matrix4x4.TRS(at, take, new Vector3(scale, scale, scale))
            };
            // Chunk key packs the X cell into the high 32 bits and the Z cell into the low 32. The
            // uint cast keeps a negative Z cell from sign-extending over the X half. For example,
            // at (-10, 70) the cells are -1 and 1.
            long key = ((long)Mathf.FloorToInt(at.x / ChunkSize) << 32) ^ (uint)Mathf.FloorToInt(at.z / ChunkSize);
            if (!byKey.TryGetValue(key, out Chunk c)) { c = new Chunk(); byKey[key] = c; _chunks.Add(c); }
            p.Chunk = c;
            c.Items.Add(p);
            _pebbles.Add(d.id, p);
        }

        private static void FinishChunk(Chunk c)
        {
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            foreach (Pebble p in c.Items)
            {
                var o = (Vector3)p.Matrix.GetColumn(3);
                min = Vector3.Min(min, o); max = Vector3.Max(max, o);
            }
            // Padded for where the vertices extend - a cluster's lobes spread around its origin.
            c.Bounds = new Bounds();
            // The box is padded more upward (0.5) than downward (0.4), since cluster lobes rise
            // above an origin that is bedded into the ground.
            c.Bounds.SetMinMax(min - new Vector3(0.8f, 0.4f, 0.8f), max + new Vector3(0.8f, 0.5f, 0.8f));
            c.Center = c.Bounds.center;
            // One array per variant, each sized for every pebble in the chunk, because any number
            // of them may share a variant. Rebuild fills only a prefix, tracked by Counts.
            for (int v = 0; v < PebbleVariants; v++) c.Matrices[v] = new Matrix4x4[c.Items.Count];
        }

        private Vector3 TerrainNormal(float x, float z, float r, out float minY)
        {
            float h0 = _terrain.HeightAt(x - r, z), h1 = _terrain.HeightAt(x + r, z);
            float h2 = _terrain.HeightAt(x, z - r), h3 = _terrain.HeightAt(x, z + r);
            minY = Mathf.Min(Mathf.Min(h0, h1), Mathf.Min(h2, h3));
            // Central differences across a span of 2r give the slope. The X term is negated to
            // match how GameSpace maps game axes into Unity; r must be non-zero.
            var n = new Vector3(-(h1 - h0) / (2f * r), 1f, (h3 - h2) / (2f * r));
            return n.normalized;
        }

        // ------------------------------------------------------------------------- effects --

        // Additive, bright streaks. Plays forever with emission off and is fed by Emit.
        private static ParticleSystem CreateSparks(Transform parent, Material material)
        {
            // Without the "_Mode" property the material cannot be switched to additive, so there
            // are no sparks and Sparks() returns early.
            if (material == null || !material.HasProperty("_Mode")) return null;
            material.SetFloat("_Mode", 3f);
            // Colour values above 1 are deliberate HDR, so under additive blending the streaks
            // overbright and can bloom.
            material.SetColor("_Color", new Color(6f, 2.6f, 0.8f, 1f));
            material.SetFloat("_SrcBlend", (float)BlendMode.One);
            material.SetFloat("_DstBlend", (float)BlendMode.One);
            material.enableInstancing = false;
            var go = new GameObject("NodeSparks");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system starts stopped and cleared so the settings below apply before it plays.
            // It then plays forever with emission off, and Emit adds particles on demand.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = 64;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(1.2f);
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var size = ps.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material; r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.035f; r.lengthScale = 1.5f;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off; r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            ps.Play();
            return ps;
        }

        // Sparks travel toward the camera - where the streak reads - with a fan so it is not a
        // single line, and are pulled down by gravity. Spent in under half a second.
        private void Sparks(Vector3 at, int count)
        {
            if (_sparks == null) return;
            var p = default(ParticleSystem.EmitParams);
            Vector3 toward = (_camera - at).normalized;
            for (int i = 0; i < count; i++)
            {
                Vector3 d = (toward * 0.6f + Random.insideUnitSphere + Vector3.up * 0.5f).normalized;
                p.position = at;
                p.velocity = d * (2.5f + Random.value * 3.5f);
                p.startSize = 0.02f + Random.value * 0.02f;
                p.startLifetime = 0.18f + Random.value * 0.3f;
                p.startColor = Color.Lerp(new Color(1f, 0.8f, 0.5f, 1f), new Color(1f, 0.45f, 0.15f, 1f), Random.value);
                _sparks.Emit(p, 1);
            }
        }

        private static ParticleSystem CreateDust(Transform parent, Material material)
        {
            if (material == null) return null;
            var go = new GameObject("NodeDust");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = 96;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // It should stay on the ground and drift apart slowly, not fountain.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f);
            var emission = ps.emission; emission.enabled = false;       // bursts only, never steady
            var shape = ps.shape; shape.enabled = false;
            var size = ps.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.45f, 1f, 1.6f));
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.12f), new GradientAlphaKey(0.35f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var drag = ps.limitVelocityOverLifetime; drag.enabled = true;
            drag.drag = new ParticleSystem.MinMaxCurve(2.2f);
            drag.multiplyDragByParticleSize = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off; r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            ps.Play();
            return ps;
        }

        // ------------------------------------------------------------------------ state in --

        public void SetState(string id, int hp, bool depleted)
        {
            if (_disposed || id == null) return;
            if (_rocks.TryGetValue(id, out Rock r))
            {
                // The crumble is only for a stone that was being worked - damaged or hit in the
                // last moment - and flips to depleted while visible, not for the initial sync.
                bool mining = (r.Hp < r.MaxHp || Time.time - r.LastHit < 1.5f) && r.Go.activeSelf && _age > 3f;
                bool broke = depleted && !r.Depleted && mining;
                r.Hp = Mathf.Clamp(hp, 0, r.MaxHp);
                r.Depleted = depleted;
                r.Damage = depleted ? 0f : Mathf.Clamp01(1f - (r.Hp / (float)r.MaxHp));
                if (broke) Crumble(r);
                // Toggles the object only when its active state disagrees with depleted, so a
                // repeated state costs nothing. A depleted stone is hidden instead of destroyed
                // and comes back if a later state says it is no longer depleted.
                if (r.Go.activeSelf == depleted) r.Go.SetActive(!depleted);
                // A depleted stone is dropped from the jolt list so Tick no longer rescales a
                // hidden object. Its JoltT is left as it was, so a stone that returns finishes a
                // jolt still in progress on its next hit.
                if (depleted) _jolting.Remove(r);
                ApplyVisual(r);
                return;
            }
            if (_pebbles.TryGetValue(id, out Pebble p) && p.Depleted != depleted)
            {
                // Dust plays only for a pebble within 30 units of the camera, compared squared,
                // and only after the startup window, the same as the stone crumble.
                if (depleted && _age > 3f && ((Vector3)p.Matrix.GetColumn(3) - _camera).sqrMagnitude < 30f * 30f)
                    Dust(p.Matrix.GetColumn(3), 0.5f, 3);
                p.Depleted = depleted;
                p.Chunk.Dirty = true;
            }
        }

        public void SetHighlighted(string id)
        {
            Rock rock = null; Pebble pebble = null;
            // A rock id clears the pebble highlight and a pebble id clears the rock highlight. A
            // null id clears both.
            if (id != null && !_rocks.TryGetValue(id, out rock)) _pebbles.TryGetValue(id, out pebble);
            if (rock != _highlightedRock)
            {
                var previous = _highlightedRock;
                _highlightedRock = rock;
                if (previous != null) ApplyVisual(previous);
                if (rock != null) ApplyVisual(rock);
            }
            if (pebble != _highlightedPebble)
            {
                // Both the old and new chunks are marked dirty so the pebble moves between the
                // instanced batch and its solo highlighted draw.
                if (_highlightedPebble != null) _highlightedPebble.Chunk.Dirty = true;
                _highlightedPebble = pebble;
                if (pebble != null) pebble.Chunk.Dirty = true;
            }
        }

        public void HitEffect(string id)
        {
            if (_disposed || id == null) return;
            if (_rocks.TryGetValue(id, out Rock r))
            {
                // A hit on a depleted or hidden stone is ignored, so no effects play at an empty
                // spot.
                if (r.Depleted || !r.Go.activeSelf) return;
                Vector3 at = ChipOrigin(r, 0.45f);
                if (_chips != null)
                {
                    _chips.Burst(at, RockChip, r.Ore ? 6 : 9, 3.3f, 0.06f, 0.9f, 1.1f);
                    if (r.Ore)
                    {
                        _chips.Burst(at, MalachiteChip, 3, 3f, 0.055f, 0.9f, 1.1f);
                        _chips.Burst(at, CopperChip, 2, 3f, 0.05f, 0.9f, 1.1f);
                    }
                }
                Dust(at, 0.7f, 5);
                Sparks(at, r.Ore ? 9 : 5);
                r.JoltT = 0f;
                r.LastHit = Time.time;
                // A second hit during a jolt restarts it from zero without adding the stone to the
                // list twice.
                if (!_jolting.Contains(r)) _jolting.Add(r);
                return;
            }
            if (_pebbles.TryGetValue(id, out Pebble p))
            {
                // Kicked out of the ground, so it comes up out of it.
                Vector3 at = (Vector3)p.Matrix.GetColumn(3) + Vector3.up * 0.08f;
                _chips?.Burst(at, PebbleChip, 3, 1.6f, 0.04f, 0.6f, 1.2f);
                Dust(at, 0.4f, 2);
            }
        }

        // Null for a pebble or an unknown id - the caller has to check.
        public GameObject GetNodeObject(string id)
        {
            return (id != null && _rocks.TryGetValue(id, out Rock r)) ? r.Go : null;
        }

        // The collider's object carries the tag, so it is found by GetComponentInParent on the
        // hit collider.
        public static bool TryGetNodeId(Collider c, out string id)
        {
            var tag = c != null ? c.GetComponentInParent<NodeTag>() : null;
            id = tag != null ? tag.Id : null;
            return id != null;
        }

        // ------------------------------------------------------------------------- locals --

        internal void Tick(float dt, Vector3 cameraPosition)
        {
            if (_disposed) return;
            _camera = cameraPosition;
            _age += dt;
            for (int i = _jolting.Count - 1; i >= 0; i--)
            {
                Rock r = _jolting[i];
                r.JoltT += dt;
                // Setting JoltT to -1 marks the jolt as over for ApplyScale. The list is walked
                // backwards so RemoveAt does not skip the next entry. ApplyScale still runs once
                // more to settle the scale.
                if (r.JoltT >= JoltTime) { r.JoltT = -1f; _jolting.RemoveAt(i); }
                ApplyScale(r);
            }
            RenderPebbles(cameraPosition);
        }

        private void Rebuild(Chunk c)
        {
            c.Dirty = false;
            for (int v = 0; v < PebbleVariants; v++) c.Counts[v] = 0;
            foreach (Pebble p in c.Items)
            {
                // Depleted pebbles are left out, and so is the highlighted one, which is drawn
                // alone with the highlight material. The counts per variant can therefore be below
                // Items.Count, which is what the arrays are sized to.
                if (p.Depleted || p == _highlightedPebble) continue;
                c.Matrices[p.Variant][c.Counts[p.Variant]++] = p.Matrix;
            }
        }

        private void ApplyVisual(Rock r)
        {
            ApplyScale(r);
            bool highlighted = r == _highlightedRock;
            // With nothing to show, the property block is cleared so the renderer falls back to
            // the shared material's own values.
            if (!highlighted && r.Damage <= 0f) { r.Renderer.SetPropertyBlock(null); return; }
            _mpb.Clear();
            _mpb.SetFloat(HighlightId, highlighted ? 1f : 0f);
            _mpb.SetFloat(DamageId, r.Damage);
            r.Renderer.SetPropertyBlock(_mpb);
        }

        // Chip origin on the rock's outward-facing side: toward the camera at mid-height.
        private Vector3 ChipOrigin(Rock r, float up)
        {
            Vector3 pos = r.Go.transform.position;
            Vector3 toward = _camera - pos;
            toward.y = 0f;
            // When the camera is straight above the stone the horizontal direction vanishes, so a
            // fixed forward direction is used.
            Vector3 dir = toward.sqrMagnitude > 0.0001f ? toward.normalized : Vector3.forward;
            float rad = r.Def.radius > 0.05f ? r.Def.radius : 1f;
            return pos + dir * (rad * 0.75f) + Vector3.up * (r.Height * up);
        }

        private void ApplyScale(Rock r)
        {
            // Full damage shrinks the footprint to 88%. Damage is 0 for a depleted stone, so a
            // stone that returns comes back at full size.
            float shrink = 1f - MaxShrink * r.Damage;
            float stretch = 1f;
            if (r.JoltT >= 0f)
            {
                // Shrinks down and is pushed back up to size as one smooth change.
                float k = r.JoltT / JoltTime;
                // The dip is zero at both ends, k = 0 and k = 1, so there is no pop when the jolt
                // starts or ends. It peaks near k ≈ 0.4 at about 2% smaller.
                float wobble = 1f - 0.035f * Mathf.Sin(k * Mathf.PI) * (1f - k);
                shrink *= wobble; stretch *= wobble;
            }
            r.Visual.localScale = new Vector3(shrink, stretch, shrink);
        }

        private void Crumble(Rock r)
        {
            Vector3 at = r.Go.transform.position + Vector3.up * (r.Height * 0.40f);
            if (_chips != null)
            {
                _chips.Burst(at, RockChip, 14, 3.6f, 0.16f, 1.4f, 1f);
                _chips.Burst(at, RockChip, 10, 4.2f, 0.07f, 1f, 1.2f);
                if (r.Ore)
                {
                    _chips.Burst(at, MalachiteChip, 6, 3.4f, 0.10f, 1.3f, 1f);
                    _chips.Burst(at, CopperChip, 4, 3.4f, 0.08f, 1.3f, 1f);
                }
            }
            Dust(at, 1.6f, 14);
        }

        private void Dust(Vector3 at, float spread, int count)
        {
            if (_dust == null) return;
            var p = default(ParticleSystem.EmitParams);
            for (int i = 0; i < count; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                float sp = spread * (0.5f + Random.value);
                p.position = at + new Vector3(Mathf.Cos(a), Random.value * 0.6f, Mathf.Sin(a)) * (0.15f * spread);
                p.velocity = new Vector3(Mathf.Cos(a) * sp, 0.25f + Random.value * 0.6f, Mathf.Sin(a) * sp);
                p.startSize = (0.35f + Random.value * 0.35f) * Mathf.Max(0.6f, spread);
                p.startLifetime = 0.9f + Random.value * 0.7f;
                p.startColor = new Color(1f, 1f, 1f, 0.55f + Random.value * 0.3f);
                p.rotation = Random.value * 360f;
                _dust.Emit(p, 1);
            }
        }

        // --------------------------------------------------------------------------- close --

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _rocks.Clear(); _pebbles.Clear(); _chunks.Clear(); _jolting.Clear();
            _highlightedRock = null; _highlightedPebble = null;
            // Destroying the root takes the stones and particle systems with it. Meshes and
            // materials stay in the caller's owned list and are freed by the caller.
            if (_root != null) Object.Destroy(_root.gameObject);
        }

        private sealed class Rock
        {
            public NodeDef Def;
            public GameObject Go;
            public Transform Visual;
            public MeshRenderer Renderer;
            public bool Ore;
            public int MaxHp, Hp;
            public bool Depleted;
            public float Damage;
            public float Height;
            public float JoltT = -1f;
            public float LastHit = -100f;
        }

        private sealed class Pebble
        {
            public string Id;
            public Matrix4x4 Matrix;
            public int Variant;
            public bool Depleted;
            public Chunk Chunk;
        }

        private sealed class Chunk
        {
            public Bounds Bounds;
            public Vector3 Center;
            public readonly List<Pebble> Items = new List<Pebble>();
            public bool Dirty = true;
            public readonly Matrix4x4[][] Matrices = new Matrix4x4[PebbleVariants][];
            public readonly int[] Counts = new int[PebbleVariants];
        }
    }

    // Marks a stone's GameObject with its node id and kind, so a collider hit can be mapped
    // back to the node.
    [DisallowMultipleComponent]
    public sealed class NodeTag : MonoBehaviour
    {
        public string Id;
        public string Kind;
    }
}
