/*
 * Shows placed deployables by id and one placement ghost per type, all under one root object. Add
 * creates an entry through Create, which calls Build; Build instantiates the parts that Parts
 * makes once per type and caches in _kinds, so every copy and ghost of a type shares its meshes.
 * An attached deployable is positioned only by SetPose. Tick switches each campfire's fire on or
 * off from its lit state and the camera distance. Highlight and ghost tint reuse the single _mpb
 * block. Dispose destroys the root and all children, but leaves the meshes in the caller's owned
 * list.
 */
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// Hand-placed gear: campfires (fire, smoke, embers, glow and a warm light while lit), the
    /// storage boxes, furnace, workbench, sleeping bag and the retired tanning rack. Each kind's
    /// meshes are made once, from a shipped prop model when there is one or else from a few
    /// boxes and cylinders, and shared by every placed copy. Each copy carries a collider with
    /// its <see cref="DeployableTag"/>.
    /// </summary>
    public sealed class DeployableLayer : IDeployableView
    {
        /// <summary>
        /// The highlight sets _Highlight to 1 on a deployable's renderers, and a ghost's tint goes
        /// into _BaseColor.
        /// </summary>
        private static readonly int HighlightId = Shader.PropertyToID("_Highlight");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>A lit campfire's particles and light run only within this distance of the camera.</summary>
        private const float FireDistance = 60f;

        /// <summary>
        /// One mesh and the material it renders with. A kind is an array of these, shared by every
        /// copy built from it.
        /// </summary>
        private struct Part
        {
            public Mesh Mesh;
            public Material Material;
        }

        /// <summary>
        /// The view of one placed deployable. Renderers are captured at creation for highlighting,
        /// and Fire and Light are set only for campfires, so Tick skips any entry whose Fire is
        /// null.
        /// </summary>
        private sealed class Entry
        {
            public DeployableState State;
            public GameObject Root;
            public MeshRenderer[] Renderers;
            public GameObject Fire;
            public Light Light;
        }

        /// <summary>
        /// Every placed copy and ghost hangs under _root, so destroying it in Dispose takes them
        /// all.
        /// </summary>
        private readonly Transform _root;
        private readonly Material _stones, _bark, _wood, _hide, _ghost, _fire, _smoke, _embers, _glow;
        /// <summary>
        /// A list supplied by the caller: Keep adds each generated mesh to it, and Parts passes it
        /// to PropAssets.Material.
        /// </summary>
        private readonly List<Object> _owned;
        private readonly Dictionary<string, Part[]> _kinds = new Dictionary<string, Part[]>();
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        /// <summary>
        /// One ghost per type, built on first request and reused afterwards. _shownGhost is the
        /// only one left active.
        /// </summary>
        private readonly Dictionary<string, GameObject> _ghosts = new Dictionary<string, GameObject>();
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        private GameObject _shownGhost;
        private Entry _highlighted;
        private bool _disposed;

        internal DeployableLayer(Transform root, Material stones, Material bark, Material wood, Material hide, Material ghost,
            Material fire, Material smoke, Material embers, Material glow, List<Object> owned)
        {
            _root = new GameObject("Deployables").transform;
            _root.SetParent(root, false);
            _stones = stones; _bark = bark; _wood = wood; _hide = hide; _ghost = ghost;
            _fire = fire; _smoke = smoke; _embers = embers; _glow = glow;
            _owned = owned;
        }

        // ---------------------------------------------------------------------- placed --

        /// <summary>Adds a deployable, or updates one already shown (pose and fire).</summary>
        public void Add(DeployableState d)
        {
            if (_disposed || d == null || string.IsNullOrEmpty(d.id)) return;
            // The parts depend on the type, so a type change rebuilds the object. An update that
            // keeps the same type reuses the existing object.
            if (_entries.TryGetValue(d.id, out Entry e) && e.State.type != d.type) { Destroy(e); e = null; }
            if (e == null)
            {
                e = Create(d);
                _entries[d.id] = e;
            }
            // The state is replaced on every call, so Tick reads the current lit flag.
            e.State = d;
            // An attached deployable's own fields are deck-local; SetPose puts it on its vessel.
            if (d.attachment == null)
                e.Root.transform.SetPositionAndRotation(GameSpace.ToUnity(d.x, d.y, d.z), GameSpace.YawToRotation(d.yaw));
        }

        private Entry Create(DeployableState d)
        {
            var e = new Entry { State = d, Root = Build(d.type, "Deployable:" + d.id, false) };
            DeployableDef def = Deployables.Get(d.type);
            // For example, Radius 0.5 and Height 1.0 give a 0.8 × 1.0 × 0.8 box centred 0.5 up.
            // With no def, both values fall back to 0.5. A height below 0.15 is raised to 0.15.
            float r = def != null ? def.Radius : 0.5f, h = def != null ? Mathf.Max(def.Height, 0.15f) : 0.5f;
            // A square inside the footprint circle, as tall as the standing collision.
            var col = e.Root.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, h * 0.5f, 0f);
            col.size = new Vector3(r * 1.6f, h, r * 1.6f);
            var tag = e.Root.AddComponent<DeployableTag>();
            tag.Id = d.id; tag.Type = d.type;
            // Taken before CreateFire runs, so the highlight covers the mesh parts only.
            e.Renderers = e.Root.GetComponentsInChildren<MeshRenderer>();
            if (d.type == "campfire") CreateFire(e);
            return e;
        }

        public void SetPose(string id, float x, float y, float z, float yaw, float pitch, float roll, float localYaw = 0f)
        {
            // Unknown ids are ignored, so SetPose must follow the Add for that id.
            if (id == null || !_entries.TryGetValue(id, out Entry e)) return;
            // The vessel's full turn first, then the deployable's own yaw on its deck.
            e.Root.transform.SetPositionAndRotation(GameSpace.ToUnity(x, y, z),
                GameSpace.VesselRotation(yaw, pitch, roll) * GameSpace.YawToRotation(localYaw));
        }

        public void Remove(string id)
        {
            if (id == null || !_entries.TryGetValue(id, out Entry e)) return;
            // The entry leaves the dictionary before its object is destroyed.
            _entries.Remove(id);
            Destroy(e);
        }

        public void Clear()
        {
            // Only placed entries go. Ghosts and cached kinds remain.
            foreach (Entry e in _entries.Values) Destroy(e);
            _entries.Clear();
        }

        private void Destroy(Entry e)
        {
            // Dropping the reference stops SetHighlighted from later writing to destroyed
            // renderers.
            if (_highlighted == e) _highlighted = null;
            Object.Destroy(e.Root);
        }

        public void SetHighlighted(string id)
        {
            // A null or unknown id leaves next null, which clears the highlight. Asking for the
            // current entry again changes nothing.
            Entry next = null;
            if (id != null) _entries.TryGetValue(id, out next);
            if (next == _highlighted) return;
            if (_highlighted != null) SetBlock(_highlighted.Renderers, null);
            _highlighted = next;
            if (next == null) return;
            // The block is shared with ShowGhost, so it is cleared before this use to drop any
            // ghost colour.
            _mpb.Clear();
            _mpb.SetFloat(HighlightId, 1f);
            SetBlock(next.Renderers, _mpb);
        }

        /// <summary>Lit campfires near the camera burn, with a flickering light; the rest stay dark.</summary>
        public void Tick(Vector3 camera)
        {
            if (_disposed) return;
            // Comparing squared distances avoids a square root: 60 m becomes 3600.
            float near = FireDistance * FireDistance;
            foreach (Entry e in _entries.Values)
            {
                if (e.Fire == null) continue;
                bool burn = e.State.lit && (e.Root.transform.position - camera).sqrMagnitude < near;
                // SetActive is called only when the state actually changes.
                if (e.Fire.activeSelf != burn) e.Fire.SetActive(burn);
                // Two sines at different rates make an irregular flicker.
                if (burn) e.Light.intensity = 1.8f + Mathf.Sin(Time.time * 11f) * 0.25f + Mathf.Sin(Time.time * 23f) * 0.12f;
            }
        }

        // ----------------------------------------------------------------------- ghost --

        public void ShowGhost(string type, float x, float y, float z, float yaw, bool valid)
        {
            if (_disposed || type == null) return;
            if (!_ghosts.TryGetValue(type, out GameObject ghost))
            {
                ghost = Build(type, "DeployGhost:" + type, true);
                _ghosts[type] = ghost;
            }
            // Switching type hides the previous ghost, so at most one is visible.
            if (_shownGhost != null && _shownGhost != ghost) _shownGhost.SetActive(false);
            _shownGhost = ghost;
            ghost.transform.SetPositionAndRotation(GameSpace.ToUnity(x, y, z), GameSpace.YawToRotation(yaw));
            ghost.SetActive(true);
            _mpb.Clear();
            // Translucent green at alpha 0.35 when the spot is valid, red otherwise.
            _mpb.SetColor(BaseColorId, valid ? new Color(0.4f, 1f, 0.6f, 0.35f) : new Color(1f, 0.25f, 0.2f, 0.35f));
            SetBlock(ghost.GetComponentsInChildren<MeshRenderer>(), _mpb);
        }

        public void HideGhost()
        {
            // The ghost is only deactivated and stays cached for the next ShowGhost.
            if (_shownGhost != null) _shownGhost.SetActive(false);
            _shownGhost = null;
        }

        public void Dispose()
        {
            // A second call returns at once. Setting _disposed makes Add, ShowGhost and Tick
            // return early from then on.
            if (_disposed) return;
            Clear();
            _disposed = true;
            _ghosts.Clear();
            _shownGhost = null;
            // The ghosts and placed objects go with the root; meshes stay in owned.
            if (_root != null) Object.Destroy(_root.gameObject);
        }

        // ---------------------------------------------------------------------- making --

        private static void SetBlock(MeshRenderer[] renderers, MaterialPropertyBlock block)
        {
            // Passing a null block removes the renderer's overrides. This is how SetHighlighted
            // unhighlights.
            foreach (MeshRenderer r in renderers) if (r != null) r.SetPropertyBlock(block);
        }

        /// <summary>
        /// One child object per part, named after its mesh. A ghost swaps every part to the ghost
        /// material and casts no shadows.
        /// </summary>
        private GameObject Build(string type, string name, bool ghost)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            foreach (Part p in Parts(type))
            {
                var part = new GameObject(p.Mesh.name);
                part.transform.SetParent(go.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                var mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterial = ghost ? _ghost : p.Material;
                if (ghost) mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            return go;
        }

        /// <summary>A kind's meshes and materials, made on first use: the shipped model fitted to the footprint, or the procedural stand-in.</summary>
        private Part[] Parts(string type)
        {
            // A type's parts are made only once. Later calls return the cached array.
            if (_kinds.TryGetValue(type, out Part[] parts)) return parts;
            DeployableDef def = Deployables.Get(type);
            // The fitted size is the footprint diameter: twice the def radius, or 1.0 with no def.
            // When Fit yields no mesh, the procedural shapes below are used.
            Mesh model = PropAssets.Fit(PropAssets.Model(type), (def != null ? def.Radius : 0.5f) * 2f, 0f, 0f, 0, type);
            if (model != null)
                parts = new[] { Keep(model, PropAssets.Material(type, _owned) ?? _wood) };
            else
                switch (type)
                {
                    case "campfire": parts = Campfire(); break;
                    case "large_storage_box": parts = new[] { Keep(Chest(1.5f, 0.95f, 0.95f, "LargeStorageBox"), _wood) }; break;
                    case "furnace": parts = Furnace(); break;
                    case "workbench": parts = Workbench(); break;
                    case "sleeping_bag": parts = SleepingBag(); break;
                    case "tanning_rack": parts = TanningRack(); break;
                    // Any type not listed, plain storage boxes included, gets the small chest.
                    default: parts = new[] { Keep(Chest(0.9f, 0.55f, 0.6f, "StorageBox"), _wood) }; break;
                }
            _kinds[type] = parts;
            return parts;
        }

        private Part Keep(Mesh mesh, Material material)
        {
            // Each generated mesh goes into the owned list. This layer never destroys meshes
            // itself.
            _owned.Add(mesh);
            return new Part { Mesh = mesh, Material = material };
        }

        private static PropMeshBuilder.BoxStyle Style(int layer, float seed, float shade = 1f)
        {
            // A grey tint of the given shade, 0.01 and the seed, passed through to
            // PropMeshBuilder.
            return PropMeshBuilder.BoxStyle.Of(layer, new Color(shade, shade, shade), 0.01f, seed);
        }

        /// <summary>Plank body, overhanging lid and two iron bands.</summary>
        private static Mesh Chest(float w, float h, float d, string name)
        {
            var b = new PropMeshBuilder();
            // The body fills the lower 80% of h and the lid the top 20%, 0.04 wider. For the large
            // box (h 0.95) the body spans 0–0.76 and the lid 0.76–0.95. The bands sit at ±0.35w
            // with differing seeds.
            b.Box(new Vector3(0f, h * 0.4f, 0f), new Vector3(w, h * 0.8f, d), Quaternion.identity, Style(PropMeshBuilder.Boards, 1f));
            b.Box(new Vector3(0f, h * 0.9f, 0f), new Vector3(w + 0.04f, h * 0.2f, d + 0.04f), Quaternion.identity, Style(PropMeshBuilder.Boards, 2f, 0.9f));
            foreach (float x in new[] { -w * 0.35f, w * 0.35f })
                b.Box(new Vector3(x, h * 0.5f, 0f), new Vector3(0.06f, h + 0.02f, d + 0.06f), Quaternion.identity, Style(PropMeshBuilder.Iron, 3f + x, 0.6f));
            return b.ToMesh(name);
        }

        /// <summary>A ring of nine stones round a teepee of four logs.</summary>
        private Part[] Campfire()
        {
            var stones = new PropMeshBuilder();
            for (int i = 0; i < 9; i++)
            {
                // The stones stand at 40° steps on a 0.42 ring, each turned by its own angle.
                float a = i * Mathf.PI * 2f / 9f;
                stones.Box(new Vector3(Mathf.Cos(a) * 0.42f, 0.06f, Mathf.Sin(a) * 0.42f), new Vector3(0.2f, 0.14f, 0.16f),
                    Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f), PropMeshBuilder.BoxStyle.Of(0, Color.white, 0.05f, i));
            }
            var logs = new PropMeshBuilder();
            for (int i = 0; i < 4; i++)
            {
                // The logs sit at 45°, 135°, 225° and 315°. Each runs from a 0.3 ring to one point
                // 0.38 above the centre, so they meet as a teepee.
                float a = (i + 0.5f) * Mathf.PI * 0.5f;
                logs.Cylinder(new Vector3(Mathf.Cos(a) * 0.3f, 0.02f, Mathf.Sin(a) * 0.3f), new Vector3(0f, 0.38f, 0f), 0.05f, 0.035f,
                    8, 2, PropMeshBuilder.Bark, Color.white, i);
            }
            return new[] { Keep(stones.ToMesh("CampfireStones"), _stones), Keep(logs.ToMesh("CampfireLogs"), _bark) };
        }

        /// <summary>A stone kiln: wide body, narrower crown and a chimney.</summary>
        private Part[] Furnace()
        {
            var b = new PropMeshBuilder();
            // Stacked: the body spans 0–1.1, the crown 1.1–1.4 and the chimney 1.4–1.6.
            b.Box(new Vector3(0f, 0.55f, 0f), new Vector3(1.2f, 1.1f, 1.2f), Quaternion.identity, PropMeshBuilder.BoxStyle.Of(0, Color.white, 0.06f, 1f));
            b.Box(new Vector3(0f, 1.25f, 0f), new Vector3(0.85f, 0.3f, 0.85f), Quaternion.identity, PropMeshBuilder.BoxStyle.Of(0, Color.white, 0.05f, 2f));
            b.Box(new Vector3(0f, 1.5f, 0f), new Vector3(0.35f, 0.2f, 0.35f), Quaternion.identity, PropMeshBuilder.BoxStyle.Of(0, Color.white, 0.03f, 3f));
            // The fire mouth, a dark slot on the front.
            b.Box(new Vector3(0f, 0.35f, 0.58f), new Vector3(0.45f, 0.35f, 0.06f), Quaternion.identity, PropMeshBuilder.BoxStyle.Of(0, new Color(0.15f, 0.12f, 0.1f), 0.01f, 4f));
            return new[] { Keep(b.ToMesh("Furnace"), _stones) };
        }

        private Part[] Workbench()
        {
            var b = new PropMeshBuilder();
            // The top spans 0.87–0.95, and the legs (0.87 tall, centred at 0.435) reach its
            // underside. The shelf sits 0.3 up.
            b.Box(new Vector3(0f, 0.91f, 0f), new Vector3(1.4f, 0.08f, 0.8f), Quaternion.identity, Style(PropMeshBuilder.Boards, 1f));
            b.Box(new Vector3(0f, 0.3f, 0f), new Vector3(1.2f, 0.04f, 0.6f), Quaternion.identity, Style(PropMeshBuilder.Boards, 2f, 0.9f));
            foreach (float x in new[] { -0.62f, 0.62f })
                foreach (float z in new[] { -0.32f, 0.32f })
                    b.Box(new Vector3(x, 0.435f, z), new Vector3(0.08f, 0.87f, 0.08f), Quaternion.identity, Style(PropMeshBuilder.Timber, x + z));
            return new[] { Keep(b.ToMesh("Workbench"), _wood) };
        }

        private Part[] SleepingBag()
        {
            var b = new PropMeshBuilder();
            // A flat pad 0.8 wide and 1.9 long. The pillow spans its width near the +z end.
            b.Box(new Vector3(0f, 0.05f, 0f), new Vector3(0.8f, 0.1f, 1.9f), Quaternion.identity, PropMeshBuilder.BoxStyle.Of(0, Color.white, 0.04f, 1f));
            // The rolled pillow across the head end.
            b.Cylinder(new Vector3(-0.36f, 0.12f, 0.78f), new Vector3(0.36f, 0.12f, 0.78f), 0.1f, 0.1f, 10, 2, 0, Color.white, 2f);
            return new[] { Keep(b.ToMesh("SleepingBag"), _hide) };
        }

        /// <summary>Two posts and two rails of poles with a hide stretched between them.</summary>
        private Part[] TanningRack()
        {
            var poles = new PropMeshBuilder();
            // Posts are 1.6 tall. The rails at 0.3 and 1.5 overhang the posts slightly, and the
            // hide covers 0.35–1.45 between them.
            foreach (float x in new[] { -0.7f, 0.7f })
                poles.Cylinder(new Vector3(x, 0f, 0f), new Vector3(x, 1.6f, 0f), 0.05f, 0.04f, 8, 2, PropMeshBuilder.Bark, Color.white, x);
            foreach (float y in new[] { 0.3f, 1.5f })
                poles.Cylinder(new Vector3(-0.75f, y, 0f), new Vector3(0.75f, y, 0f), 0.035f, 0.035f, 8, 2, PropMeshBuilder.Bark, Color.white, y);
            var skin = new PropMeshBuilder();
            skin.Box(new Vector3(0f, 0.9f, 0f), new Vector3(1.2f, 1.1f, 0.03f), Quaternion.identity, PropMeshBuilder.BoxStyle.Of(0, Color.white, 0.005f, 1f));
            return new[] { Keep(poles.ToMesh("TanningRackPoles"), _bark), Keep(skin.ToMesh("TanningRackHide"), _hide) };
        }

        /// <summary>Fire, smoke, embers and glow over the logs, and a warm point light; off until Tick lights it.</summary>
        private void CreateFire(Entry e)
        {
            var fx = new GameObject("Fire");
            fx.transform.SetParent(e.Root.transform, false);
            // The effects start 0.15 above the ground, over the logs.
            fx.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            // The arguments are rate per second, lifetime, speed, size, gravity and cone radius.
            // The negative gravity on smoke and embers lifts them, and the glow does not move.
            Emitter(fx.transform, "Flames", _fire, 24f, 0.6f, 0.8f, 0.35f, 0f, 0.15f);
            Emitter(fx.transform, "Smoke", _smoke, 5f, 3.5f, 0.9f, 0.7f, -0.02f, 0.1f);
            Emitter(fx.transform, "Embers", _embers, 6f, 1.5f, 1.4f, 0.04f, -0.1f, 0.2f);
            Emitter(fx.transform, "Glow", _glow, 3f, 0.8f, 0f, 1.6f, 0f, 0.05f);
            // A warm light with a 9 m range and no shadows. Tick varies its intensity.
            e.Light = fx.AddComponent<Light>();
            e.Light.type = LightType.Point;
            e.Light.color = new Color(1f, 0.55f, 0.22f);
            e.Light.range = 9f;
            e.Light.intensity = 1.8f;
            e.Light.shadows = LightShadows.None;
            e.Fire = fx;
            // Inactive at first, so Tick decides when the fire shows.
            fx.SetActive(false);
        }

        /// <summary>An upward cone of particles; nothing when the material is missing.</summary>
        private static void Emitter(Transform parent, string name, Material material, float rate, float life, float speed,
            float size, float gravity, float radius)
        {
            // A missing material skips only this emitter. The others and the light are still made.
            if (material == null) return;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is set up, then restarted by Play at the
            // end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = true; main.maxParticles = 64;
            // Each random range runs from a fraction of the given value up to it: lifetime and
            // size from 70%, speed from 60%.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.6f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            // Particles simulate in world space, so already-emitted flames and smoke stay behind
            // when the campfire moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = radius;
            shape.angle = 10f;
            // Turned −90° about x so the cone, which emits along local z, points up.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            ps.Play();
        }
    }
}
