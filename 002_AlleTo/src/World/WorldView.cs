/*
 * Builds and runs the runtime scene for one world. Build creates the sky, sun, camera, terrain,
 * water and every render layer from world data and material presets. Each frame, Update pushes
 * environment globals and ticks the layers, while LateUpdate turns name tags toward the camera and
 * restores the audio listener. Materials from WorldMaterials.Instance and meshes passed through
 * Own collect in _owned, and lights switched off collect in _disabledLights, so Cleanup can
 * destroy the first and re-enable the second. The frame methods wait for _built, and after Cleanup
 * the public creation and query methods return early.
 */
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using AlleTo.World.Characters;
using UnityEngine;
using UGameTerrain = UnityEngine.Terrain;

namespace AlleTo.World
{
    /// <summary>
    /// The place: terrain, horizon, sky, lighting, water and every piece of vegetation the data
    /// implies, plus the structures, deployables, resource nodes, bags, projectiles, fishing and vessels
    /// drawn on it. Everything here is generated at runtime from the world data.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    [DisallowMultipleComponent]
    public sealed class WorldView : MonoBehaviour, AlleTo.View.IWorldView
    {
        private const int AtlasTiles = 2;

        // ---- subsystems ----
        private TreeLayer _trees;
        private BushLayer _bushes;
        private DecorLayer _decor;
        private WaterSurface _water;
        private WoodChips _chips;
        private AvatarKit _avatars;
        private StructureLayer _structures;
        private DeployableLayer _deployables;
        private NodeLayer _nodes;
        private BagLayer _bags;
        private ProjectileLayer _projectiles;
        private FishingLayer _fishing;
        private VesselLayer _vessels;
        private IViewmodel _viewmodel;
        private DayNightCycle _dayNight;
        private Material _sky;
        private AudioListener _listener;
        /// <summary>
        /// Seconds until LateUpdate next checks whether the listener may be re-enabled. It starts
        /// at 0, so the first check happens at once.
        /// </summary>
        private float _listenerCheckIn;
        /// <summary>
        /// Set at the end of Build. Until then Update and LateUpdate do nothing, because the layers
        /// they tick are still null.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Set first thing in Cleanup, so every entry point stops before touching disposed layers.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Assigned in Build; null until then.
        /// </summary>
        public TerrainSampler Terrain { get; private set; }
        public IReadOnlyList<TreeDef> TreeDefs { get; private set; }
        public ITreeView Trees => _trees;
        public Camera Camera { get; private set; }
        public IStructureView Structures => _structures;
        public IBagView Bags => _bags;
        public IBushView Bushes => _bushes;
        public IDeployableView Deployables => _deployables;
        public INodeView Nodes => _nodes;
        public IFishingView Fishing => _fishing;
        public IVesselView Vessels => _vessels;
        public IProjectileView Projectiles => _projectiles;
        public IViewmodel Viewmodel => _viewmodel;

        /// <summary>Sets the water shader's clock from the server time, in seconds.</summary>
        public void SetWaterTime(double serverTimeMs)
        {
            // Only converts the value and stores it in EnvironmentState. Example: 90500 ms becomes
            // 90.5 s.
            EnvironmentState.PhysicalWaterTimeSeconds = serverTimeMs / 1000d;
        }
        public TreeLayer TreeLayer => _trees;
        public NodeLayer NodeLayer => _nodes;
        public ProjectileLayer ProjectileLayer => _projectiles;
        public Light Sun { get; private set; }
        public UGameTerrain UnityTerrain { get; private set; }

        /// <summary>0 at night, 1 at full day (<see cref="DayNightCycle.Daylight"/>).</summary>
        public float Daylight => _dayNight?.Daylight ?? 1f;
        public WoodChips Chips => _chips;

        // ------------------------------------------------------------------------------- build

        internal void Build(WorldData data, IReadOnlyList<TreeDef> trees, IReadOnlyList<BushDef> bushes, IReadOnlyList<NodeDef> nodes)
        {
            // The build order matters. The sampler comes first because the terrain, water,
            // curtain, decor, nodes and projectiles read it. The sky material, sun and camera
            // exist before the day/night cycle that receives them. Wood chips exist before the
            // trees, nodes and projectiles that share them.
            float t0 = Time.realtimeSinceStartup;
            Terrain = new TerrainSampler(data);
            TreeDefs = trees;
            Transform root = transform;

            // sky, sun, mood
            _sky = WorldMaterials.Instance(WorldMaterials.Sky, _owned) ?? WorldMaterials.Instance(WorldMaterials.SkyProcedural, _owned);
            Atmosphere.ConfigureSky(_sky);
            Sun = Atmosphere.CreateSun(root);
            // Other scene lights switched off here are recorded, so Cleanup can turn them back on.
            Atmosphere.DisableOtherSuns(Sun, _disabledLights);
            Atmosphere.ApplyRenderSettings(_sky, Sun);
            Camera = Atmosphere.CreateCamera(root, out _listener);
            Component cameraEffects = Atmosphere.CreatePostFx(root);

            UnityTerrain = TerrainFactory.CreateTerrain(data, Terrain, WorldMaterials.Instance(WorldMaterials.Terrain, _owned), root, _owned, trees, bushes);
            // The arguments fill ConfigureLit's wind, windHeight, tint, receiveShadows and cull.
            // The horizon receives no shadows, unlike the avatar and bag materials, which pass 1.
            TerrainFactory.CreateHorizon(data, Terrain, ConfigureLit(WorldMaterials.Instance(WorldMaterials.Horizon, _owned), 0f, 1f, 0f, 0f, 2f), root, _owned);

            // Kept in a local because the same instance goes to both WaterSurface and
            // DayNightCycle.
            Material water = WorldMaterials.Instance(WorldMaterials.Water, _owned);
            _water = new WaterSurface(root, data, Terrain, water, _owned);

            BoundaryCurtain.Create(root, Terrain, WorldMaterials.Instance(WorldMaterials.BoundaryCurtain, _owned), _owned, 4f, 2f);

            _dayNight = new DayNightCycle(Sun, _sky, water, Camera, cameraEffects);

            // wood chips (shared by trees, nodes and projectiles)
            Mesh chipMesh = Own(VegetationMeshes.WoodChip());
            _chips = new WoodChips(root, WorldMaterials.Instance(WorldMaterials.WoodChips, _owned), chipMesh);

            // trees
            Material barkMat = ConfigureTextured(WorldMaterials.Instance(WorldMaterials.PineBark, _owned), 0f, 1f, 2f);
            _trees = new TreeLayer(root, trees, Camera, Own(FoliageMeshes.Stump()), barkMat, _chips, _owned);

            // bushes
            Material twigMat = ConfigureTextured(WorldMaterials.Instance(WorldMaterials.BushTwigs, _owned), 0.03f, 1.2f, 2f);
            Material leafMat = ConfigureFoliage(WorldMaterials.Instance(WorldMaterials.ShrubLeaves, _owned), 0.03f, 1.2f, 0.02f, 0.15f, 1);
            Material flowerMat = ConfigureFoliage(WorldMaterials.Instance(WorldMaterials.BroomFlowers, _owned), 0.03f, 1.2f, 0.025f, 0.10f, 2);
            Material berryMat = ConfigureFoliage(WorldMaterials.Instance(WorldMaterials.Berries, _owned), 0.03f, 1.2f, 0.010f, 0.10f, 2);
            FoliageMeshes.BushMeshes lentisk = OwnBush(FoliageMeshes.Lentisk(2, 2, 2, 2));
            FoliageMeshes.BushMeshes broom = OwnBush(FoliageMeshes.Broom(2, 2, 2, 2));
            _bushes = new BushLayer(bushes, lentisk, broom, twigMat, leafMat, berryMat, flowerMat, _owned);
            _decor = new DecorLayer(Terrain, _owned);

            // characters
            var avatarRoot = new GameObject("Avatars").transform;
            avatarRoot.SetParent(root, false);
            Material avatarMat = ConfigureLit(WorldMaterials.Instance(WorldMaterials.Avatar, _owned), 0f, 1f, 0f, 1f, 2f);
            _avatars = new AvatarKit(avatarRoot, avatarMat);

            // structures: solid pieces + their own ghost material
            Material structMat = ConfigureTextured(WorldMaterials.Instance(WorldMaterials.Structure, _owned, false) ?? WorldMaterials.Instance(WorldMaterials.Avatar, _owned), 0f, 1f, 2f);
            Material ghostMat = WorldMaterials.Instance(WorldMaterials.Ghost, _owned);
            if (ghostMat != null) ghostMat.enableInstancing = false; // per-piece valid/invalid colours make instancing pointless
            _structures = new StructureLayer(root, Terrain, structMat, ghostMat, null);

            // deployables
            Material deployGhostMat = WorldMaterials.Instance(WorldMaterials.Ghost, _owned, false);
            if (deployGhostMat != null) deployGhostMat.enableInstancing = false;
            _deployables = new DeployableLayer(root,
                ConfigureTextured(WorldMaterials.Instance(WorldMaterials.CampfireStones, _owned), 0f, 1f, 2f),
                ConfigureTextured(WorldMaterials.Instance(WorldMaterials.PineBark, _owned, false), 0f, 1f, 2f),
                structMat,
                ConfigureTextured(WorldMaterials.Instance(WorldMaterials.Hide, _owned), 0f, 1f, 2f),
                deployGhostMat,
                ConfigureParticle(WorldMaterials.Instance(WorldMaterials.Fire, _owned), 1f, new UnityEngine.Color(2.4f, 2.2f, 2f, 1f), additive: true),
                ConfigureParticle(WorldMaterials.Instance(WorldMaterials.Smoke, _owned), 2f, new UnityEngine.Color(0.62f, 0.6f, 0.58f, 0.45f), additive: false),
                ConfigureParticle(WorldMaterials.Instance(WorldMaterials.Embers, _owned), 3f, new UnityEngine.Color(4f, 1.5f, 0.4f, 1f), additive: true),
                ConfigureParticle(WorldMaterials.Instance(WorldMaterials.FireGlow, _owned), 0f, new UnityEngine.Color(1.6f, 0.55f, 0.15f, 0.7f), additive: true),
                _owned);

            // resource nodes
            float waterLevel = data.seaLevel + 0.4f;
            _nodes = new NodeLayer(root, nodes, Terrain,
                ConfigureRock(WorldMaterials.Instance(WorldMaterials.Rock, _owned), -1000f, false),
                ConfigureRock(WorldMaterials.Instance(WorldMaterials.OreRock, _owned), -1000f, true),
                ConfigureRock(WorldMaterials.Instance(WorldMaterials.Pebbles, _owned), waterLevel, false),
                ConfigureParticle(WorldMaterials.Instance(WorldMaterials.Smoke, _owned, false), 2f, new UnityEngine.Color(0.72f, 0.67f, 0.6f, 0.5f), false),
                _chips, _owned);

            // bags, projectiles, fishing, vessels
            _bags = new BagLayer(root,
                ConfigureLit(WorldMaterials.Instance(WorldMaterials.Horizon, _owned, false), 0f, 1f, 0f, 1f, 2f),
                _avatars);
            _projectiles = new ProjectileLayer(root, _avatars, Terrain, _chips, _bags);
            _fishing = new FishingLayer(root, _avatars);
            _vessels = new VesselLayer(root, structMat,
                WorldMaterials.Instance(WorldMaterials.PineBark, _owned),
                WorldMaterials.Instance(WorldMaterials.Hide, _owned),
                WorldMaterials.Instance(WorldMaterials.Ghost, _owned), _owned);
            _viewmodel = new FirstPersonViewmodel(Camera, _avatars);

            // Positions the water at the spawn point and applies a starting day fraction of 0.69,
            // so the scene is placed and lit before the first frame.
            float spawnHeight = Terrain.HeightAt(GameConfig.SpawnX, GameConfig.SpawnZ);
            SetFocus(GameSpace.ToUnity(GameConfig.SpawnX, spawnHeight, GameConfig.SpawnZ));
            SetTimeOfDay(0.69f);

            // Set only after every layer exists, so an exception partway through Build leaves the
            // frame methods switched off.
            _built = true;
            Debug.Log("[AlleTo.World] built in " + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms: "
                + "trees=" + _trees.Count + " bushes=" + _bushes.Count + " (broom " + _bushes.BroomCount
                + ") grass=" + _decor.GrassCount + " rocks=" + _nodes.RockCount + " (ore " + _nodes.OreCount + ") pebbles=" + _nodes.PebbleCount);
        }

        /// <summary>
        /// Registers a generated mesh for destruction in Cleanup and returns it unchanged.
        /// </summary>
        Mesh Own(Mesh mesh) { _owned.Add(mesh); return mesh; }

        /// <summary>
        /// Registers all three bush meshes. Own adds without checking, so a null part is stored and
        /// later skipped by Cleanup's null check.
        /// </summary>
        FoliageMeshes.BushMeshes OwnBush(FoliageMeshes.BushMeshes m)
        {
            Own(m.Twigs);
            Own(m.Leaves);
            Own(m.Extra);
            return m;
        }

        /// <summary>Wind/tint/shadow/cull defaults for the shared lit family.</summary>
        private static Material ConfigureLit(Material m, float wind, float windHeight, float tint, float receiveShadows, float cull)
        {
            // Null, or a shader without _WindStrength, is returned untouched, so none of the other
            // settings apply to it.
            if (m == null || !m.HasProperty("_WindStrength")) return m;
            m.SetFloat("_WindStrength", wind);
            m.SetFloat("_WindHeight", windHeight);
            if (m.HasProperty("_TintVariation")) m.SetFloat("_TintVariation", tint);
            if (m.HasProperty("_ReceiveShadows")) m.SetFloat("_ReceiveShadows", receiveShadows);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", cull);
            m.SetFloat("_Highlight", 0f);
            if (m.HasProperty("_Flash")) m.SetFloat("_Flash", 0f);
            return m;
        }

        /// <summary>
        /// Unlike ConfigureLit, each property is set only if it exists, so any shader is accepted.
        /// Emission is cleared to black, and null yields null.
        /// </summary>
        private static Material ConfigureTextured(Material m, float wind, float windHeight, float cull)
        {
            if (m == null) return null;
            if (m.HasProperty("_WindStrength")) { m.SetFloat("_WindStrength", wind); m.SetFloat("_WindHeight", windHeight); }
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", cull);
            if (m.HasProperty("_Highlight")) m.SetFloat("_Highlight", 0f);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", UnityEngine.Color.black);
            return m;
        }

        private static Material ConfigureFoliage(Material m, float wind, float windHeight, float flutter, float tint, int proceduralShape)
        {
            // Gated only on _Flutter; the other properties are then set without checks. With no
            // _BaseMap texture, the shader is told to cut a procedural alpha shape chosen by
            // proceduralShape: 1 for leaves, 2 for flowers and berries here.
            if (m == null || !m.HasProperty("_Flutter")) return m;
            m.SetFloat("_WindStrength", wind);
            m.SetFloat("_WindHeight", windHeight);
            m.SetFloat("_Flutter", flutter);
            m.SetFloat("_TintVariation", tint);
            m.SetFloat("_Highlight", 0f);
            bool usingTexture = m.GetTexture("_BaseMap") != null;
            m.SetFloat("_ProceduralAlpha", usingTexture ? 0f : 1f);
            m.SetFloat("_ProceduralShape", proceduralShape);
            return m;
        }

        private static Material ConfigureRock(Material m, float wetLevel, bool ore)
        {
            if (m == null) return null;
            // Raises _OreStrength to 1 only when the preset leaves it at zero or below, so an
            // authored positive strength is kept.
            if (ore && m.HasProperty("_OreStrength") && m.GetFloat("_OreStrength") <= 0f) m.SetFloat("_OreStrength", 1f);
            if (m.HasProperty("_WetLevel")) m.SetFloat("_WetLevel", wetLevel);
            if (m.HasProperty("_Damage")) m.SetFloat("_Damage", 0f);
            if (m.HasProperty("_Highlight")) m.SetFloat("_Highlight", 0f);
            if (m.HasProperty("_Flash")) m.SetFloat("_Flash", 0f);
            return m;
        }

        /// <summary>Particle preset (mode, tint, additive blend) shared by the fire/smoke/embers materials.</summary>
        private static Material ConfigureParticle(Material m, float mode, UnityEngine.Color color, bool additive)
        {
            // The blend factors use Unity's BlendMode values: 1 and 1 are One/One for additive
            // glow, and 5 and 10 are SrcAlpha/OneMinusSrcAlpha for normal alpha blending, as used
            // for smoke. Instancing is switched off for these materials.
            if (m == null || !m.HasProperty("_Mode")) return m;
            m.SetFloat("_Mode", mode);
            m.SetColor("_Color", color);
            m.SetFloat("_SrcBlend", additive ? 1f : 5f);
            m.SetFloat("_DstBlend", additive ? 1f : 10f);
            m.enableInstancing = false;
            return m;
        }

        // ---------------------------------------------------------------------- avatars, time, queries

        /// <summary>A controllable avatar: its mesh under the shared character material, plus its name tag.</summary>
        public IAvatar CreatePlayerAvatar(string name, UnityEngine.Color color, bool isLocal)
        {
            if (_disposed) return null;
            // A null or empty name becomes "player".
            return new PlayerAvatar(_avatars, string.IsNullOrEmpty(name) ? "player" : name, color, isLocal, false);
        }

        /// <summary>A creature body by species; unknown species fall back to a boar.</summary>
        public IAvatar CreateCreatureAvatar(string species)
        {
            if (_disposed) return null;
            // Matching is exact and case-sensitive. Wolf, bear, deer, hare and goat share
            // WildlifeAvatar, which receives the species string, and a null species also reaches
            // the default branch.
            switch (species)
            {
                case "fish": return new FishAvatar(_avatars);
                case "wolf": case "bear": case "deer": case "hare": case "goat": return new WildlifeAvatar(_avatars, species);
                case "boar": return new BoarAvatar(_avatars);
                default:
                    Debug.LogWarning("[AlleTo.World] Unknown creature species '" + species + "', using a boar.");
                    return new BoarAvatar(_avatars);
            }
        }

        public void SetTimeOfDay(float dayFraction)
        {
            // NaN or infinite fractions are ignored, so the lighting keeps its last state.
            if (_disposed || _dayNight == null || float.IsNaN(dayFraction) || float.IsInfinity(dayFraction)) return;
            _dayNight.Apply(dayFraction);
        }

        /// <summary>Aim ray against the solid world: the terrain collider plus every structure.</summary>
        public bool RaycastSolid(UnityEngine.Vector3 origin, UnityEngine.Vector3 direction, float maxDistance, out UnityEngine.Vector3 point)
        {
            point = default;
            // A near-zero direction cannot be normalised, so it reports no hit.
            if (_disposed || direction.sqrMagnitude < 1e-8f) return false;
            // RaycastNonAlloc fills at most the 32-slot buffer and returns hits in no guaranteed
            // order, hence the closest-hit scan below.
            int count = Physics.RaycastNonAlloc(new Ray(origin, direction.normalized), _rayHits, maxDistance, ~0, QueryTriggerInteraction.Ignore);
            float closest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _rayHits[i];
                // Skipping hits no nearer than the current best leaves the closest solid hit in
                // point. Trigger colliders were already excluded by the query.
                if (hit.distance >= closest || hit.collider == null) continue;
                // Only terrain and structures count as solid.
                if (hit.collider is UnityEngine.TerrainCollider || hit.collider.GetComponent<StructureTag>() != null)
                {
                    closest = hit.distance;
                    point = hit.point;
                }
            }
            return closest < float.PositiveInfinity;
        }

        /// <summary>Moves the water surface to follow the given position.</summary>
        public void SetFocus(UnityEngine.Vector3 unityPosition)
        {
            if (_disposed) return;
            _water?.Follow(unityPosition);
        }

        public void Dispose()
        {
            if (_disposed) return;
            Cleanup();
            // Unity's overloaded equality makes this false once the object has been destroyed, so
            // Destroy is not called on it again.
            if (this != null) Destroy(gameObject);
        }

        // ---------------------------------------------------------------------- per-frame

        void Update()
        {
            if (!_built || _disposed) return;
            float dt = Time.deltaTime;
            // Falls back to the origin when the camera is gone, so the distance-based layers still
            // tick.
            Vector3 camera = Camera != null ? Camera.transform.position : Vector3.zero;
            EnvironmentState.PushGlobals();
            _trees.Tick(dt);
            _structures.Tick(dt);
            _deployables.Tick(camera);
            _nodes.Tick(dt, camera);
            _projectiles.Tick(dt);
            // Fishing receives the unscaled clock, so Time.timeScale does not change it.
            _fishing.Tick(Time.unscaledTime);
            _bushes.Render(camera);
            _decor.Render(camera);
        }

        void LateUpdate()
        {
            if (!_built || _disposed || Camera == null) return;
            // Runs after every Update, so tags face the camera's rotation as it stands at the end
            // of this frame's updates.
            _avatars.BillboardTags(Camera.transform.rotation);

            // Only one audio listener may be active at a time: re-enable ours once no other is,
            // checking twice a second rather than every frame.
            if (_listener != null && !_listener.enabled)
            {
                // Unscaled time keeps the countdown running while the game is paused; after a
                // failed check, the next one comes 0.5 s later.
                _listenerCheckIn -= Time.unscaledDeltaTime;
                if (_listenerCheckIn <= 0f)
                {
                    _listenerCheckIn = 0.5f;
                    if (!Atmosphere.OtherListenerActive(_listener)) _listener.enabled = true;
                }
            }
        }

        void OnDestroy()
        {
            // Covers destruction without Dispose, such as a scene unload. After Dispose, _disposed
            // is already true, so Cleanup does not run twice.
            if (!_disposed) Cleanup();
        }

        void Cleanup()
        {
            // Set first, so the OnDestroy that follows Dispose's Destroy call returns early.
            _disposed = true;
            if (_listener != null) _listener.enabled = false;
            // Render settings are restored before the owned sky material is destroyed at the end.
            Atmosphere.ResetRenderSettings(Sun, _sky);
            _dayNight?.Dispose();
            // Lights switched off during Build are re-enabled, skipping any that have been
            // destroyed since.
            foreach (var light in _disabledLights) if (light != null) light.enabled = true;
            _disabledLights.Clear();
            _avatars?.Dispose();
            _structures?.Dispose();
            _deployables?.Dispose();
            _nodes?.Dispose();
            _projectiles?.Dispose();
            _fishing?.Dispose();
            _vessels?.Dispose();
            (_viewmodel as System.IDisposable)?.Dispose();
            _viewmodel = null;
            _bags?.Dispose();
            // Owned materials and meshes are destroyed last, after the layers that used them have
            // been disposed.
            foreach (var obj in _owned) if (obj != null) Destroy(obj);
            _owned.Clear();
        }

        private readonly List<Object> _owned = new List<Object>();
        private readonly List<Light> _disabledLights = new List<Light>();
        /// <summary>
        /// Reused by RaycastSolid, so no new array is allocated for each ray.
        /// </summary>
        private readonly RaycastHit[] _rayHits = new RaycastHit[32];
    }
}
