/*
 * Shows dropped bags by keeping one pooled Slot per bag id, reconciled against a full snapshot on
 * each Sync. New ids take a slot from the free stack or a new one; the display kind chooses
 * between the shared sack mesh and an item mesh from HeldItemMeshes; and slots not stamped in the
 * current pass go back to the pool, hidden. Items whose grip class is spear stand stuck in the
 * ground, with yaw and tilt hashed from the id unless a recent impact hint from HintImpact lies
 * nearby. Pose is redone only when kind or ground position change. BoundaryCurtain builds a
 * glowing strip wall along the four edges of the terrain bounds.
 */
using System;
using System.Collections.Generic;
using AlleTo.View;
using AlleTo.World.Characters;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>The bags that carry what people drop: a burlap sack for provisions, or the
    /// item itself lying or stuck in the ground where it fell.</summary>
    public sealed class BagLayer : IBagView
    {
        // The tilt range of a weapon stuck in the ground.
        internal const float MinTilt = 20f;
        /// <summary>
        /// The same 20 to 35 degree range bounds the hashed tilt and clamps a hinted one.
        /// </summary>
        internal const float MaxTilt = 35f;
        /// <summary>
        /// Measured horizontally; Near also needs the heights within 2 units.
        /// </summary>
        private const float HintRadius = 1.2f; // how far from an impact a hint applies
        private const float HintLife = 8f;     // how long a hint is remembered, in seconds

        private readonly Transform _root;
        private readonly Mesh _sack;
        private readonly Material _material;
        private readonly AvatarKit _kit;
        /// <summary>
        /// Live slots by bag id; _live holds the same slots for the stale sweep, and _free holds
        /// hidden slots for reuse.
        /// </summary>
        private readonly Dictionary<string, Slot> _byId = new Dictionary<string, Slot>();
        private readonly List<Slot> _live = new List<Slot>();
        private readonly Stack<Slot> _free = new Stack<Slot>();
        private readonly List<Hint> _hints = new List<Hint>();
        /// <summary>
        /// May name an id that is not live yet; the slot picks it up when ShowKind first runs for
        /// it.
        /// </summary>
        private string _highlighted;
        /// <summary>
        /// Shared by every renderer and cleared before each use.
        /// </summary>
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        /// <summary>
        /// Bumped once per Sync; a live slot whose Stamp differs was not in the latest snapshot.
        /// </summary>
        private int _stamp;
        private bool _disposed;
        private static readonly int HighlightId = Shader.PropertyToID("_Highlight");

        internal BagLayer(Transform parent, Material material, AvatarKit kit)
        {
            _material = material;
            _kit = kit;
            _root = new GameObject("Bags").transform;
            _root.SetParent(parent, false);
            _sack = BuildSack();
            // With -propsShowcase, one sack is placed at a fixed spot for inspection.
            if (Array.Exists(Environment.GetCommandLineArgs(),
                a => a.ToLowerInvariant() == "-propsshowcase"))
            {
                // This slot is never added to _byId or _live, so Sync never recycles it; it lasts
                // until Dispose destroys the root.
                var s = NewSlot(); s.Root.name = "ShowcaseSack"; s.Root.SetActive(true);
                s.Sack.SetPositionAndRotation(
                    GameSpace.ToUnity(-7f, 24.7f, 1f), Quaternion.Euler(0f, 30f, 0f));
            }
        }

        public int Count => _live.Count;

        /// <summary>
        /// A null list counts as empty, so every live slot goes back to the pool.
        /// </summary>
        public void Sync(IReadOnlyList<BagInfo> bags)
        {
            if (_disposed) return;
            _stamp++;
            int n = bags?.Count ?? 0;
            for (int i = 0; i < n; i++)
            {
                BagInfo b = bags[i];
                if (b.Id == null) continue; // a row may not exist as yet
                // A duplicate id in one snapshot updates the same slot twice, and the last row
                // wins.
                if (!_byId.TryGetValue(b.Id, out Slot s))
                {
                    s = _free.Count > 0 ? _free.Pop() : NewSlot();
                    s.Id = b.Id;
                    // DisplayKind never returns null, so the first pass always counts as a reshow
                    // and runs ShowKind and Pose.
                    s.Kind = null; // rebuilt when the kind arrives, as a new drop does
                    s.Hinted = false;
                    // HintImpact only re-poses items shown within HintLife of now, and HasItemNear
                    // compares against this time.
                    s.ShownAt = Time.time;
                    s.Root.name = "Bag:" + b.Id;
                    _byId.Add(b.Id, s);
                    _live.Add(s);
                    if (!s.Root.activeSelf) s.Root.SetActive(true);
                }

                s.Stamp = _stamp;
                string kind = DisplayKind(b.Item);
                Vector3 ground = GameSpace.ToUnity(b.X, b.Y, b.Z);
                bool reshow = s.Kind != kind;
                if (reshow)
                {
                    s.Kind = kind;
                    ShowKind(s);
                }
                // Unchanged bags are not re-posed, so a hint or pose survives later snapshots.
                if (reshow || ground != s.Ground)
                {
                    s.Ground = ground;
                    // A stuck item takes the pose of a recent impact nearby, if there is one.
                    if (IsStuck(kind) && !s.Hinted) TryHint(s);
                    Pose(s);
                }
            }

            // Not in this snapshot any more (looted, despawned, or out of range): back in the pool.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Slot s = _live[i];
                if (s.Stamp == _stamp) continue;
                _live.RemoveAt(i);
                _byId.Remove(s.Id);
                // The pooled slot keeps its item object and mesh; Kind and Hinted are reset when
                // it is reused.
                s.Id = null;
                s.Root.SetActive(false);
                _free.Push(s);
            }
        }

        public void SetHighlighted(string id)
        {
            // The old highlight is re-applied after the id changes so it turns off, then the new
            // one turns on.
            if (_disposed || id == _highlighted) return;
            string was = _highlighted;
            _highlighted = id;
            if (was != null && _byId.TryGetValue(was, out Slot f)) ApplyHighlight(f);
            if (id != null && _byId.TryGetValue(id, out Slot s)) ApplyHighlight(s);
        }

        /// <summary>Remember where and which way an item struck, and re-pose every matching
        /// stuck item near it; items that appear later pick the hint up in Sync.</summary>
        internal void HintImpact(Vector3 at, float yawDeg, float tiltDeg)
        {
            if (_disposed) return;
            float now = Time.time;
            // Expired hints are pruned first, so the list holds only hints under 8 seconds old.
            for (int i = _hints.Count - 1; i >= 0; i--)
                if (now - _hints[i].Time > HintLife) _hints.RemoveAt(i);
            _hints.Add(new Hint { At = at, Yaw = yawDeg, Tilt = tiltDeg, Time = now });
            foreach (var s in _live)
                if (!s.Hinted && IsStuck(s.Kind) && now - s.ShownAt <= HintLife && Near(s.Ground, at, HintRadius))
                {
                    SetHint(s, yawDeg, tiltDeg);
                    Pose(s);
                }
        }

        /// <summary>Whether any item bag has appeared near a place since a time.</summary>
        internal bool HasItemNear(Vector3 at, float radius, float since)
        {
            if (_disposed) return false;
            foreach (var s in _live)
                if (!string.IsNullOrEmpty(s.Kind) && s.ShownAt >= since && Near(s.Ground, at, radius))
                    return true;
            return false;
        }

        private void TryHint(Slot s)
        {
            float now = Time.time;
            // Walks newest first, so the latest nearby live hint wins; expired hints are skipped
            // but left for HintImpact to prune.
            for (int i = _hints.Count - 1; i >= 0; i--)
            {
                var h = _hints[i];
                if (now - h.Time > HintLife) continue;
                if (Near(s.Ground, h.At, HintRadius)) { SetHint(s, h.Yaw, h.Tilt); return; }
            }
        }

        private static void SetHint(Slot s, float yaw, float tilt)
        {
            // Only the tilt is clamped; the yaw is used as given.
            s.Hinted = true; s.HintYaw = yaw; s.HintTilt = Mathf.Clamp(tilt, MinTilt, MaxTilt);
        }

        private static bool Near(Vector3 a, Vector3 b, float r)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            // A horizontal circle plus a height gate: a=(1,0,1), b=(0,0.5,0), r=1.2 gives 2 >
            // 1.44, so not near.
            return dx * dx + dz * dz <= r * r && Mathf.Abs(a.y - b.y) < 2f;
        }

        /// <summary>The item as displayed: a bundle, or an item without a kind, drops as a sack.</summary>
        private static string DisplayKind(string item)
        {
            // An empty kind means the sack, here and in every Slot.
            if (string.IsNullOrEmpty(item)) return "";
            string k = HeldItemMeshes.KindFor(item);
            return k == "bundle" || k == null ? "" : k;
        }

        private static bool IsStuck(string kind) =>
            !string.IsNullOrEmpty(kind) && HeldItemMeshes.GripClass(kind) == "spear";

        /// <summary>Switch a slot between the sack look (shared mesh and material) and an item
        /// (its held-item mesh).</summary>
        private void ShowKind(Slot s)
        {
            bool item = !string.IsNullOrEmpty(s.Kind);
            Mesh mesh = item && _kit != null ? HeldItemMeshes.Build(_kit, s.Kind) : null;
            // A kind with no mesh drops as the sack.
            if (mesh == null) { s.Kind = ""; item = false; }
            if (item)
            {
                // The item object is made once and kept when the slot later shows a sack or is
                // pooled.
                if (s.Item == null) AddItemRenderer(s);
                // Metal items use the metal material when there is one.
                var forged = HeldItemMeshes.IsMetal(s.Kind) ? _kit.Characters?.HeldMetal : null;
                s.ItemFilter.sharedMesh = mesh;
                // Non-metal items, or kits without a metal material, use the kit's shared
                // material.
                s.ItemRenderer.sharedMaterial = forged != null ? forged : _kit.Material;
            }
            // Visibility is only touched when it changes, flipping between sack and item.
            if (s.Sack.gameObject.activeSelf == item) s.Sack.gameObject.SetActive(!item);
            if (s.Item != null && s.Item.gameObject.activeSelf != item) s.Item.gameObject.SetActive(item);
            // The highlight path differs for sacks and items, so it is re-applied after a switch.
            ApplyHighlight(s);
        }

        private void Pose(Slot s)
        {
            // An FNV-1a hash of the id gives a whole-degree yaw from 0 to 359 that stays the same
            // for that id across syncs.
            float yaw = Hash(s.Id, 2166136261u) % 360;
            if (string.IsNullOrEmpty(s.Kind))
            {
                s.Sack.SetPositionAndRotation(s.Ground, Quaternion.Euler(0f, yaw, 0f));
                return;
            }
            var mesh = s.ItemFilter.sharedMesh;
            if (mesh == null) return;
            if (IsStuck(s.Kind))
            {
                // A second seed gives an independent fraction: a hash ending in 500 gives 20 + 0.5
                // × 15 = 27.5 degrees.
                float tilt = MinTilt + (Hash(s.Id, 374761393u) % 1000) / 1000f * (MaxTilt - MinTilt);
                if (s.Hinted) { yaw = s.HintYaw; tilt = s.HintTilt; }
                // The pose is placed from the mesh's top height and ProjectileLayer.Bury.
                ItemPose.Stuck(s.Ground, yaw, tilt, mesh.bounds.max.y, ProjectileLayer.Bury,
                    out Vector3 pos, out Quaternion rot);
                s.Item.SetPositionAndRotation(pos, rot);
            }
            else
            {
                ItemPose.Lying(s.Ground, yaw, mesh.bounds, out Vector3 pos, out Quaternion rot);
                s.Item.SetPositionAndRotation(pos, rot);
            }
        }

        /// <summary>Show whether a bag is the highlighted one: items through their own look,
        /// the sack through the highlight property.</summary>
        private void ApplyHighlight(Slot s)
        {
            bool hot = s.Id != null && s.Id == _highlighted;
            if (!string.IsNullOrEmpty(s.Kind))
            {
                ItemPose.ApplyLook(s.ItemRenderer, _mpb, s.Kind, hot);
                return;
            }
            var r = s.SackRenderer;
            if (r == null) return;
            // A null block clears any earlier highlight override on the sack.
            if (!hot) { r.SetPropertyBlock(null); return; }
            _mpb.Clear();
            _mpb.SetFloat(HighlightId, 0.6f);
            r.SetPropertyBlock(_mpb);
        }

        private Slot NewSlot()
        {
            var root = new GameObject("Bag");
            root.transform.SetParent(_root, false);
            var sack = new GameObject("Sack");
            sack.transform.SetParent(root.transform, false);
            var mf = sack.AddComponent<MeshFilter>();
            var mr = sack.AddComponent<MeshRenderer>();
            mf.sharedMesh = _sack;
            mr.sharedMaterial = _material;
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // A new slot has only the sack; the item object is added when first needed.
            root.SetActive(false); // hidden until a bag is seen
            return new Slot { Root = root, Sack = sack.transform, SackRenderer = mr };
        }

        /// <summary>An item's own object, made the first time a slot shows an item.</summary>
        private static void AddItemRenderer(Slot s)
        {
            var go = new GameObject("Item");
            go.transform.SetParent(s.Root.transform, false);
            s.Item = go.transform;
            s.ItemFilter = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            s.ItemRenderer = mr;
        }

        public void Dispose()
        {
            // Later calls, and every other public call after this, do nothing.
            if (_disposed) return;
            _disposed = true;
            if (_sack != null) UnityEngine.Object.Destroy(_sack);
            // Destroying the root takes every slot's objects with it, the showcase sack included.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _byId.Clear();
            _live.Clear();
            _free.Clear();
            _hints.Clear();
        }

        /// <summary>
        /// FNV-1a over the string's chars with a chosen seed; the uint multiply wraps on overflow,
        /// and a null string returns the seed.
        /// </summary>
        private static uint Hash(string s, uint seed)
        {
            uint h = seed;
            if (s != null)
                foreach (char c in s) h = (h ^ c) * 16777619u;
            return h;
        }

        private sealed class Slot
        {
            public GameObject Root;
            public Transform Sack;
            public Renderer SackRenderer;
            public Transform Item;
            public MeshFilter ItemFilter;
            public Renderer ItemRenderer;
            /// <summary>
            /// Null while the slot sits in the pool.
            /// </summary>
            public string Id;
            /// <summary>
            /// Null before the first ShowKind, "" for the sack, otherwise the item kind.
            /// </summary>
            public string Kind;
            public Vector3 Ground;
            /// <summary>
            /// Time.time when the slot took its current id.
            /// </summary>
            public float ShownAt;
            public int Stamp;
            /// <summary>
            /// Whether HintYaw and HintTilt override the hashed pose.
            /// </summary>
            public bool Hinted;
            public float HintYaw, HintTilt;
        }

        /// <summary>
        /// Where and which way an item struck, and when, for matching later drops.
        /// </summary>
        private struct Hint
        {
            public Vector3 At;
            public float Yaw;
            public float Tilt;
            public float Time;
        }

        /// <summary>The burlap sack: a lathed body tied at the neck with twine.</summary>
        private static Mesh BuildSack()
        {
            var pb = new PropMeshBuilder { LayerOffset = 1f };
            Color burlap = WorldPalette.Vertex(0xB39566);
            Color dark = WorldPalette.Vertex(0x7A5E3A);
            Color twine = WorldPalette.Vertex(0x5B4128);
            // Maps a grid point to the sack surface: u goes round the sack, v up its 0.52-unit
            // height, with an oval cross-section 0.85 as deep as it is wide.
            Func<float, float, Vector3> body = (u, v) =>
            {
                float ang = u * Mathf.PI * 2f;
                float y = v * 0.52f;
                float r = SackRadius(y, ang);
                // In the bottom 4% of v the radius shrinks to zero and the height is halved,
                // closing the base at the centre: v=0.02 gives half the radius at height 0.01.
                if (v < 0.04f) r *= v / 0.04f;
                float py = v < 0.04f ? v * 0.5f : y;
                return new Vector3(Mathf.Cos(ang) * r, py + 0.01f * Mathf.Sin(ang * 4f) * v, Mathf.Sin(ang) * r * 0.85f);
            };
            pb.Surface(30, 22, body,
                p => new Vector3(p.x, p.y < 0.03f ? -1f : 0.15f, p.z), 9,
                (u, v) => Color.Lerp(dark, burlap, 0.5f + 0.5f * Mathf.Clamp01(v * 1.6f)) * (0.92f + 0.08f * Mathf.Sin(u * 40f)),
                3f, 1.6f, null, null);
            // A twine coil at heights 0.395 to 0.42 with a radius of 0.062, just outside the
            // roughly 0.055 neck that SackRadius gives there.
            pb.Helix(new Vector3(0f, 0.395f, 0f), new Vector3(0f, 0.42f, 0f), 0.062f, 0.008f, 2f, -1, twine, 3f, 0f);
            // A small tilted twine box for the knot.
            pb.Box(new Vector3(0.065f, 0.405f, 0f), new Vector3(0.025f, 0.03f, 0.03f), Quaternion.Euler(10f, 20f, 30f),
                PropMeshBuilder.BoxStyle.Of(-1, twine, 0.008f, 1f, -1));
            // Two thin twine cylinders, this one and the next, hang down from the knot.
            pb.Cylinder(new Vector3(0.07f, 0.4f, 0.005f), new Vector3(0.11f, 0.3f, 0.03f), 0.007f, 0.006f, 6, 3, -1, twine, 4f, true, null, 0f);
            pb.Cylinder(new Vector3(0.07f, 0.4f, -0.005f), new Vector3(0.09f, 0.32f, -0.04f), 0.007f, 0.006f, 6, 3, -1, twine, 5f, true, null, 0f);
            return pb.ToMesh("Bag");
        }

        /// <summary>The sack's radius at a height and angle: a round belly, a pinched neck
        /// and a flared top, with a little ripple and slump.</summary>
        internal static float SackRadius(float y, float a)
        {
            // Three spans: up to 0.16 the belly swells from 0.20 to 0.27; to 0.40 it narrows
            // smoothly to 0.055 (y=0.28 gives 0.1625); above that it flares to 0.10 by 0.50.
            float b = y < 0.16f ? Mathf.Lerp(0.20f, 0.27f, Mathf.Sin(Mathf.Clamp01(y / 0.16f) * Mathf.PI * 0.5f))
                    : y < 0.40f ? Mathf.Lerp(0.27f, 0.055f, Mathf.SmoothStep(0f, 1f, (y - 0.16f) / 0.24f))
                    : Mathf.Lerp(0.055f, 0.10f, Mathf.Clamp01((y - 0.40f) / 0.10f));
            // Zero below 0.20, ramping to 1 at 0.40, and raised to 1.6 above 0.42 for the flared
            // top.
            float pinch = Mathf.Clamp01((y - 0.20f) / 0.20f) * (y < 0.42f ? 1f : 1.6f);
            // Nine folds that grow with the pinch near the neck, and a three-lobed swell on the
            // belly that fades as the pinch grows.
            float ripple = 1f + 0.08f * pinch * Mathf.Sin(a * 9f + y * 6f) + 0.05f * Mathf.Sin(a * 3f + 1.3f) * (1f - pinch);
            // The +x side bulges up to 12% at the base, fading out by y=0.30.
            float slump = 1f + 0.12f * Mathf.Cos(a) * Mathf.Clamp01(1f - y / 0.30f);
            return b * ripple * slump;
        }
    }

    /// <summary>A low glowing wall along the four edges of the loaded world, standing on the
    /// ground or the sea, whichever is higher.</summary>
    internal static class BoundaryCurtain
    {
        /// <summary>
        /// Samples each edge every step units, at least one segment per edge, with a vertex pair
        /// per sample 0.30 below and height above the higher of ground and sea. A 100-unit edge
        /// with a step of 2 gives 50 segments, 102 vertices and 300 indices. Edges share no
        /// vertices, so each corner is doubled, and the mesh goes into owned for the caller to
        /// destroy.
        /// </summary>
        public static GameObject Create(Transform parent, AlleTo.Core.TerrainSampler sampler, Material material, List<UnityEngine.Object> owned, float height = 4f, float step = 2f)
        {
            var wb = sampler.Bounds; float sea = sampler.SeaLevel;
            var pos = new List<Vector3>(); var uv = new List<Vector2>(); var idx = new List<int>();
            void Edge(float x0, float z0, float x1, float z1)
            {
                float len = Mathf.Sqrt((x1-x0)*(x1-x0)+(z1-z0)*(z1-z0));
                int segs = Mathf.Max(1, Mathf.CeilToInt(len / step));
                int basei = pos.Count;
                for (int i = 0; i <= segs; i++)
                {
                    float t = i / (float)segs, x = x0+(x1-x0)*t, z = z0+(z1-z0)*t;
                    float top = Mathf.Max(sampler.HeightAt(x,z), sea);
                    // the ground edge sits a fixed drop below the surface, clear of the land mesh
                    pos.Add(GameSpace.ToUnity(x, top - 0.30f, z));
                    pos.Add(GameSpace.ToUnity(x, top + height, z));
                    // U is the distance along the edge and V runs 0 at the foot to 1 at the top.
                    uv.Add(new Vector2(t*len,0)); uv.Add(new Vector2(t*len,1));
                }
                for (int i = 0; i < segs; i++) { int j = basei+i*2;
                    // Two triangles per quad between sample pairs j and j+2.
                    idx.Add(j); idx.Add(j+1); idx.Add(j+2); idx.Add(j+1); idx.Add(j+3); idx.Add(j+2); }
            }
            Edge(wb.minX,wb.minZ, wb.maxX,wb.minZ);   // the four sides of the loaded world
            Edge(wb.maxX,wb.minZ, wb.maxX,wb.maxZ);
            Edge(wb.maxX,wb.maxZ, wb.minX,wb.maxZ);
            Edge(wb.minX,wb.maxZ, wb.minX,wb.minZ);
            var mesh = new Mesh { name = "BoundaryCurtain" }; owned.Add(mesh);
            mesh.SetVertices(pos); mesh.SetUVs(0, uv); mesh.SetTriangles(idx, 0, true);
            // Every vertex gets an up normal instead of computed ones.
            var nor = new Vector3[pos.Count]; for (int i=0;i<nor.Length;i++) nor[i]=Vector3.up;
            mesh.normals = nor;
            // Sets the colour and intensity on the material itself, so everything sharing it
            // changes too.
            if (material != null) { material.SetColor("_Color", WorldPalette.Srgb(WorldPalette.BoundaryGlow)); material.SetFloat("_Intensity", 0.22f); }
            var go = new GameObject("BoundaryCurtain"); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false; mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go;
        }
    }
}
