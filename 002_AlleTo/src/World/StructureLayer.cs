/*
 * Keeps each placed building piece as a GameObject keyed by its id, built from Core's boxes as one
 * board-textured mesh plus one BoxCollider per box, with a separate hinged leaf for a doorway. Add
 * either updates a piece in place or destroys and rebuilds it. Pieces with something still
 * changing (a swinging door, a fading hit flash) wait in a list that Tick advances each frame.
 * Highlight, damage and flash reach the renderers through one reused property block. A single
 * placement ghost is kept hidden, and its mesh is rebuilt only when the spec it shows changes.
 * Dispose tears down pieces, the ghost mesh, loaded materials and the root.
 */
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// Placed building pieces and the placement ghost. A piece is drawn and collided from the
    /// very boxes Core's <see cref="Building"/> makes it solid with, so what is seen, aimed at
    /// and walked into agree. A doorway's door is its own hinged leaf that swings open and shut.
    /// </summary>
    public sealed class StructureLayer : IStructureView
    {
        /// <summary>
        /// Looked up once and written per renderer through the property block, so the shared
        /// materials themselves are never changed.
        /// </summary>
        private static readonly int HighlightId = Shader.PropertyToID("_Highlight");
        private static readonly int DamageId = Shader.PropertyToID("_Damage");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>Degrees per second a door swings, and how fast a hit's flash fades.</summary>
        private const float DoorSwingSpeed = 240f;
        /// <summary>
        /// A flash starts at 1 and loses 4 per second, so it is gone in 0.25 s; a door's 90° swing
        /// at 240°/s takes 0.375 s.
        /// </summary>
        private const float FlashFade = 4f;

        /// <summary>
        /// The objects of one placed piece. The four door fields are set only for a doorway;
        /// DoorAngle is the leaf's current yaw in degrees and Flash runs from 1 down to 0.
        /// </summary>
        private sealed class Piece
        {
            public StructureState State;
            public GameObject Root;
            public MeshRenderer Renderer;
            public Mesh Mesh;
            public Transform Door;
            public MeshRenderer DoorRenderer;
            public Mesh DoorMesh;
            public BoxCollider DoorCollider;
            public float DoorAngle;
            public float Flash;
        }

        private readonly Transform _root;
        private readonly TerrainSampler _terrain;
        private readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
        private readonly Dictionary<string, Piece> _pieces = new Dictionary<string, Piece>();
        /// <summary>
        /// Pieces Tick still has to advance. Additions are guarded with Contains so a piece appears
        /// once, and Tick drops it when nothing is left to animate.
        /// </summary>
        private readonly List<Piece> _moving = new List<Piece>();
        /// <summary>
        /// Assets loaded for the tier materials, destroyed in Dispose.
        /// </summary>
        private readonly List<Object> _owned = new List<Object>();
        /// <summary>
        /// Shared by every renderer and the ghost; it is cleared and refilled before each
        /// SetPropertyBlock.
        /// </summary>
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        private readonly GameObject _ghost;
        private readonly MeshRenderer _ghostRenderer;
        private Mesh _ghostMesh;
        /// <summary>
        /// Spec text plus material; the ghost mesh is rebuilt only when this changes.
        /// </summary>
        private string _ghostKey;
        private Piece _highlighted;
        private bool _disposed;

        public WoodChips Chips { get; set; }

        internal StructureLayer(Transform root, TerrainSampler terrain, Material solid, Material ghost, WoodChips chips)
        {
            _root = new GameObject("Structures").transform;
            _root.SetParent(root, false);
            _terrain = terrain;
            Chips = chips;
            // Each tier may ship its own material; without one the shared solid material is used
            // and the tier shows in the vertex tint alone.
            foreach (string tier in new[] { "wood", "stone", "reinforced_stone" })
                _materials[tier] = PropAssets.Material("Structure_" + tier, _owned) ?? solid;

            // Made once and hidden; ShowGhost swaps its mesh and moves it.
            _ghost = new GameObject("StructureGhost");
            _ghost.transform.SetParent(_root, false);
            _ghost.AddComponent<MeshFilter>();
            _ghostRenderer = _ghost.AddComponent<MeshRenderer>();
            _ghostRenderer.sharedMaterial = ghost;
            _ghostRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ghost.SetActive(false);
        }

        // ------------------------------------------------------------------------ pieces --

        /// <summary>Adds a piece, or updates it: hp and the door in place, anything else by rebuilding it.</summary>
        public void Add(StructureState s)
        {
            if (_disposed || s == null || string.IsNullOrEmpty(s.id)) return;
            if (_pieces.TryGetValue(s.id, out Piece p))
            {
                StructureState o = p.State;
                // These fields decide the geometry. If any differs, the old piece is destroyed and
                // control falls through to Create, whose result overwrites the dictionary entry.
                if (o.type != s.type || o.material != s.material || o.gx != s.gx || o.gz != s.gz || o.y != s.y || o.side != s.side)
                    Destroy(p);
                else
                {
                    // Same shape: only the state is replaced. Hp reaches the look through
                    // ApplyVisual, and open reaches the collider and the queued swing.
                    p.State = s;
                    if (p.DoorCollider != null) p.DoorCollider.enabled = !s.open;
                    // Queued even when open did not change; Tick drops it on the first frame it is
                    // already at its target angle.
                    if (p.Door != null && !_moving.Contains(p)) _moving.Add(p);
                    ApplyVisual(p);
                    return;
                }
            }
            p = Create(s);
            _pieces[s.id] = p;
            ApplyVisual(p);
        }

        private Piece Create(StructureState s)
        {
            var p = new Piece { State = s };
            // Built from the closed shape, so a doorway has its door box: it becomes the leaf and
            // the leaf's collider, which an open door switches off.
            Box[] boxes = Building.Boxes(new StructureSpec(s.type, s.gx, s.gz, s.y, s.side), _terrain);
            // A doorway is recognised by its fourth box, the door box.
            bool doorway = s.type == "doorframe" && boxes.Length == 4;
            Vec3f c = Building.Center(s);
            Vector3 origin = GameSpace.ToUnity(c.X, c.Y, c.Z);
            p.Root = new GameObject("Structure:" + s.id);
            p.Root.transform.SetParent(_root, false);
            p.Root.transform.position = origin;
            p.Root.AddComponent<StructureTag>().Id = s.id;
            Material material = MaterialOf(s.material);
            // For a doorway only the first three boxes go into the frame mesh, since the leaf
            // draws the fourth; colliders are still made for all four below.
            p.Mesh = BoxMesh(boxes, doorway ? 3 : boxes.Length, origin, s.material, s.type);
            p.Root.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            p.Renderer = p.Root.AddComponent<MeshRenderer>();
            p.Renderer.sharedMaterial = material;
            for (int i = 0; i < boxes.Length; i++)
            {
                var col = p.Root.AddComponent<BoxCollider>();
                // Relative to the root, which sits at the piece's centre.
                col.center = Center(boxes[i]) - origin;
                col.size = Size(boxes[i]);
                // The door box's collider is kept so an open door can switch it off.
                if (doorway && i == 3) p.DoorCollider = col;
            }

            if (doorway)
            {
                // The leaf hangs from a hinge at one end of the opening and swings a quarter turn
                // when open.
                Box d = boxes[3];
                // A north-side door hinges at its min-x end, mid-depth in z; any other side hinges
                // at min z, mid-width in x.
                Vector3 hinge = s.side == "n" ? GameSpace.ToUnity(d.MinX, d.MinY, (d.MinZ + d.MaxZ) * 0.5f)
                    : GameSpace.ToUnity((d.MinX + d.MaxX) * 0.5f, d.MinY, d.MinZ);
                var door = new GameObject("Door");
                door.transform.SetParent(p.Root.transform, false);
                door.transform.localPosition = hinge - origin;
                var b = new PropMeshBuilder();
                // The box is placed relative to the hinge, so rotating the door transform swings
                // it about that point. It is 4 cm narrower in x and z and 2 cm lower than the
                // opening, and tinted to 0.8 of the tier colour.
                b.Box(Center(d) - hinge, Size(d) - new Vector3(0.04f, 0.02f, 0.04f), Quaternion.identity,
                    PropMeshBuilder.BoxStyle.Of(PropMeshBuilder.Timber, Tint(s.material) * 0.8f, 0.01f, 7f));
                p.DoorMesh = b.ToMesh("Door " + s.material);
                door.AddComponent<MeshFilter>().sharedMesh = p.DoorMesh;
                p.DoorRenderer = door.AddComponent<MeshRenderer>();
                p.DoorRenderer.sharedMaterial = material;
                p.Door = door.transform;
                // Starts at its resting angle, so a newly created door does not swing.
                p.DoorAngle = s.open ? 90f : 0f;
                p.Door.localRotation = Quaternion.Euler(0f, p.DoorAngle, 0f);
                p.DoorCollider.enabled = !s.open;
            }
            return p;
        }

        public void Remove(string id)
        {
            if (id == null || !_pieces.TryGetValue(id, out Piece p)) return;
            _pieces.Remove(id);
            Destroy(p);
        }

        public void Clear()
        {
            // Destroy leaves the dictionary alone, so iterating its values here is sound; the
            // entries are dropped afterwards.
            foreach (Piece p in _pieces.Values) Destroy(p);
            _pieces.Clear();
        }

        private void Destroy(Piece p)
        {
            _moving.Remove(p);
            // Cleared so a later SetHighlighted or ApplyVisual never touches a destroyed piece.
            if (_highlighted == p) _highlighted = null;
            // Destroying the root takes its colliders, renderer and door child with it; the meshes
            // are separate assets and are destroyed explicitly.
            Object.Destroy(p.Root);
            Object.Destroy(p.Mesh);
            if (p.DoorMesh != null) Object.Destroy(p.DoorMesh);
        }

        public void SetHighlighted(string id)
        {
            Piece next = null;
            if (id != null) _pieces.TryGetValue(id, out next);
            // No change, including both being null. An unknown id counts as null and clears the
            // highlight.
            if (next == _highlighted) return;
            Piece previous = _highlighted;
            _highlighted = next;
            // The old piece is repainted first so its highlight value goes back to 0 or its block
            // is cleared.
            if (previous != null) ApplyVisual(previous);
            if (next != null) ApplyVisual(next);
        }

        /// <summary>Chips fly from the hit point (the piece's middle when none is given) and the piece flashes.</summary>
        public void HitEffect(string id, Vector3 at)
        {
            if (_disposed || id == null || !_pieces.TryGetValue(id, out Piece p)) return;
            // A zero vector stands for no hit point given.
            if (at == default) at = p.Root.transform.position;
            bool stone = p.State.material == "stone" || p.State.material == "reinforced_stone";
            // Stone tiers throw ten pebble-coloured chips, and wood throws wood-chip colour; the
            // two also differ in the fourth argument (0.07 vs 0.09).
            Chips?.Burst(at, stone ? WorldPalette.Srgb(WorldPalette.Pebbles) : WorldPalette.Srgb(WorldPalette.WoodChip), 10, 3f, stone ? 0.07f : 0.09f, 0.9f, 1.1f);
            p.Flash = 1f;
            // Queued so Tick fades the flash out.
            if (!_moving.Contains(p)) _moving.Add(p);
            ApplyVisual(p);
        }

        /// <summary>Swings doors toward open or shut and fades hit flashes.</summary>
        public void Tick(float dt)
        {
            if (_disposed) return;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _moving.Count - 1; i >= 0; i--)
            {
                Piece p = _moving[i];
                bool done = true;
                if (p.Door != null)
                {
                    // Example: opening from 0 at dt = 0.1 moves 24° a frame and reaches 90 on the
                    // fourth frame.
                    p.DoorAngle = Mathf.MoveTowards(p.DoorAngle, p.State.open ? 90f : 0f, DoorSwingSpeed * dt);
                    p.Door.localRotation = Quaternion.Euler(0f, p.DoorAngle, 0f);
                    // Exact comparison holds because MoveTowards returns the target itself once it
                    // is within one step.
                    done = p.DoorAngle == (p.State.open ? 90f : 0f);
                }
                if (p.Flash > 0f)
                {
                    p.Flash = Mathf.Max(0f, p.Flash - FlashFade * dt);
                    ApplyVisual(p);
                    // A piece is finished only when its door has settled and its flash is gone.
                    done &= p.Flash <= 0f;
                }
                if (done) _moving.RemoveAt(i);
            }
        }

        private void ApplyVisual(Piece p)
        {
            int maxHp = GameConfig.StructureMaxHp(p.State.type, p.State.material);
            // A type or tier with a max hp of zero or less shows no damage.
            float damage = maxHp > 0 ? Mathf.Clamp01(1f - p.State.hp / maxHp) : 0f;
            bool highlighted = p == _highlighted;
            // With nothing to show the block is cleared, so the shared material's values apply.
            if (!highlighted && damage <= 0f && p.Flash <= 0f)
            {
                // Clearing the block lets the shared material's own values apply, and the door is
                // handled the same way.
                p.Renderer.SetPropertyBlock(null);
                if (p.DoorRenderer != null) p.DoorRenderer.SetPropertyBlock(null);
                return;
            }
            _mpb.Clear();
            _mpb.SetFloat(HighlightId, highlighted ? 1f : 0f);
            _mpb.SetFloat(DamageId, damage);
            _mpb.SetFloat(FlashId, p.Flash);
            p.Renderer.SetPropertyBlock(_mpb);
            if (p.DoorRenderer != null) p.DoorRenderer.SetPropertyBlock(_mpb);
        }

        // ------------------------------------------------------------------------- ghost --

        public void ShowGhost(StructureSpec spec, bool valid)
        {
            if (_disposed || spec == null) return;
            string key = spec.ToString() + spec.material;
            if (key != _ghostKey)
            {
                _ghostKey = key;
                // The previous mesh is destroyed before replacement so stale meshes do not pile
                // up.
                if (_ghostMesh != null) Object.Destroy(_ghostMesh);
                Box[] boxes = Building.Boxes(spec, _terrain);
                Vec3f c = Building.Center(spec);
                Vector3 origin = GameSpace.ToUnity(c.X, c.Y, c.Z);
                _ghostMesh = BoxMesh(boxes, boxes.Length, origin, spec.material, "Ghost " + spec.type);
                _ghost.GetComponent<MeshFilter>().sharedMesh = _ghostMesh;
                _ghost.transform.position = origin;
            }
            _mpb.Clear();
            // Green for a valid spot, red for an invalid one, both at 35% opacity.
            _mpb.SetColor(BaseColorId, valid ? new Color(0.4f, 1f, 0.6f, 0.35f) : new Color(1f, 0.25f, 0.2f, 0.35f));
            _ghostRenderer.SetPropertyBlock(_mpb);
            _ghost.SetActive(true);
        }

        public void HideGhost()
        {
            // Guarded in case it is called after the ghost object is gone.
            if (_ghost != null) _ghost.SetActive(false);
        }

        // ----------------------------------------------------------------------- helpers --

        private Material MaterialOf(string material)
        {
            // A null tier means wood, and an unknown tier name also falls back to wood's material.
            return _materials.TryGetValue(material ?? "wood", out Material m) ? m : _materials["wood"];
        }

        /// <summary>Wood keeps its texture's colour; stone is grey, reinforced stone a darker grey.</summary>
        private static Color Tint(string material)
        {
            return material == "reinforced_stone" ? new Color(0.5f, 0.5f, 0.52f)
                : material == "stone" ? new Color(0.68f, 0.66f, 0.62f)
                : Color.white;
        }

        /// <summary>The first count boxes as one mesh, relative to origin (Unity space).</summary>
        private static Mesh BoxMesh(Box[] boxes, int count, Vector3 origin, string material, string name)
        {
            // Each box passes its index as the style's last value, so adjacent boxes do not share
            // that value.
            var b = new PropMeshBuilder();
            for (int i = 0; i < count; i++)
                b.Box(Center(boxes[i]) - origin, Size(boxes[i]), Quaternion.identity,
                    PropMeshBuilder.BoxStyle.Of(PropMeshBuilder.Boards, Tint(material), 0.015f, i));
            return b.ToMesh(name);
        }

        private static Vector3 Center(Box b)
        {
            return GameSpace.ToUnity((b.MinX + b.MaxX) * 0.5f, (b.MinY + b.MaxY) * 0.5f, (b.MinZ + b.MaxZ) * 0.5f);
        }

        private static Vector3 Size(Box b)
        {
            // Lengths per axis, taken straight from the box without the position conversion Center
            // applies.
            return new Vector3(b.MaxX - b.MinX, b.MaxY - b.MinY, b.MaxZ - b.MinZ);
        }

        public void Dispose()
        {
            // A second call does nothing.
            if (_disposed) return;
            Clear();
            _disposed = true;
            if (_ghostMesh != null) Object.Destroy(_ghostMesh);
            // Materials loaded for the tiers; the shared fallback material was passed in and is
            // not destroyed here.
            foreach (Object o in _owned) if (o != null) Object.Destroy(o);
            _owned.Clear();
            if (_root != null) Object.Destroy(_root.gameObject);
        }
    }
}
