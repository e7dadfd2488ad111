/*
 * Mirrors replicated vessels as scene objects. Each object has four child parts sharing meshes
 * built once in the constructor. Sync creates and destroys objects so the set matches the given
 * states. Tick eases each object's smoothed copy toward its latest state and poses it. Pose
 * exposes that smoothed copy to other code. The built meshes, cloth material and texture go into
 * the caller's owned list and are not destroyed by this class.
 */
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// Sailed-raft layer: replicated vessels drawn with four material channels
    /// (wood deck+mast, bark logs, rope rigging, woven cloth sail) plus a single preview
    /// raft for placement ghosting.
    /// </summary>
    public sealed class VesselLayer : IVesselView, System.IDisposable
    {
        /// <summary>
        /// Target is the state object from the latest Sync, not copied. Current is a separate copy
        /// made on first sight and eased on every Tick.
        /// </summary>
        sealed class Entry
        {
            public GameObject Root;
            public GameObject Sail;
            public VesselState Target;
            public VesselState Current;
        }

        readonly Transform _root;
        readonly Mesh _deck;
        readonly Mesh _logs;
        readonly Mesh _rigging;
        readonly Mesh _sail;
        readonly Material _wood, _bark, _rope, _cloth, _ghost;
        readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        /// <summary>
        /// A reused scratch list, because destroying entries while enumerating the dictionary keys
        /// would throw.
        /// </summary>
        readonly List<string> _remove = new List<string>();
        GameObject _preview;
        MeshRenderer[] _previewRenderers;
        readonly MaterialPropertyBlock _ghostBlock = new MaterialPropertyBlock();

        internal VesselLayer(Transform root, Material wood, Material bark, Material rope, Material ghost,
            List<Object> owned)
        {
            _root = root; _wood = wood; _bark = bark; _rope = rope; _ghost = ghost;

            // Twelve boards from x -1.375 to 1.375 in 0.25 steps, each 0.24 wide, leaving small
            // gaps. The tint cycles every three boards with lerp weights 0, 0.08 and 0.16.
            var b = new PropMeshBuilder();
            // Deck: 12 boards across the raft.
            for (int i = 0; i < 12; i++)
                b.Box(GameSpace.ToUnity(-1.375f + i * 0.25f, -0.05f, 0f), new Vector3(0.24f, 0.1f, 4f),
                    Quaternion.identity,
                    PropMeshBuilder.BoxStyle.Of(0, Color.Lerp(Color.white, new Color(0.72f, 0.66f, 0.53f), (i % 3) * 0.08f),
                        0.012f, i, -1));
            // Mast and a yard pole.
            b.Cylinder(GameSpace.ToUnity(0f, 0f, -0.6f), GameSpace.ToUnity(0f, 3.7f, -0.6f), 0.075f, 0.05f,
                12, 6, 1, Color.white, 9f);
            // The yard spans x -1.4 to 1.4 at height 3.25, at the same z as the mast.
            b.Cylinder(GameSpace.ToUnity(-1.4f, 3.25f, -0.6f), GameSpace.ToUnity(1.4f, 3.25f, -0.6f), 0.045f, 0.045f,
                10, 4, 1, Color.white, 10f);
            // Steering paddle.
            b.Box(GameSpace.ToUnity(0f, 0.1f, 2.1f), new Vector3(0.08f, 0.65f, 0.8f), Quaternion.identity,
                PropMeshBuilder.BoxStyle.Of(1, Color.white, 0.01f, 11f, -1));
            _deck = b.ToMesh("RaftDeckAndMast"); owned.Add(_deck);

            var logB = new PropMeshBuilder();
            // Eight logs spaced 0.375 apart from x -1.31 to 1.315, sitting 0.24 below the deck.
            for (int i = 0; i < 8; i++)
                logB.Cylinder(GameSpace.ToUnity(-1.31f + i * 0.375f, -0.24f, -2f),
                    GameSpace.ToUnity(-1.31f + i * 0.375f, -0.24f, 2f), 0.18f, 0.17f,
                    12, 8, 3, Color.white, i, true, null, 0.015f);
            _logs = logB.ToMesh("RaftLashedLogs"); owned.Add(_logs);

            var rigB = new PropMeshBuilder();
            // Shrouds from the masthead down to the four deck corners, and two cross lashings.
            foreach (float x in new[] { -1.35f, 1.35f })
                foreach (float z in new[] { -1.8f, 1.8f })
                    rigB.Cylinder(GameSpace.ToUnity(0f, 3.6f, -0.6f), GameSpace.ToUnity(x, 0f, z), 0.012f, 0.012f,
                        5, 1, 1, Color.white, 3f);
            foreach (float z in new[] { -1.4f, 1.4f })
                rigB.Cylinder(GameSpace.ToUnity(-1.5f, -0.08f, z), GameSpace.ToUnity(1.5f, -0.08f, z), 0.025f, 0.025f,
                    7, 2, 1, Color.white, z);
            _rigging = rigB.ToMesh("RaftCordage"); owned.Add(_rigging);

            var sailB = new PropMeshBuilder();
            // An 18 by 12 grid, 2.6 wide and rising from 1.8 to 3.2. It bulges toward -z by up to
            // 0.28 at the center and is flat at the edges.
            sailB.Surface(18, 12,
                (u, v) => GameSpace.ToUnity((u - 0.5f) * 2.6f, 1.8f + v * 1.4f,
                    -0.6f - 0.28f * Mathf.Sin(u * Mathf.PI) * Mathf.Sin(v * Mathf.PI)),
                p => p, 0, (u, v) => Color.white);
            _sail = sailB.ToMesh("RaftBillowedSail"); owned.Add(_sail);

            // Copying the wood material keeps its shader; the properties below then give it the
            // linen texture.
            _cloth = new Material(wood) { name = "Raft woven sail" }; owned.Add(_cloth);
            var tex = new Texture2D(128, 128, TextureFormat.RGB24, true)
            { name = "Raft woven linen", wrapMode = TextureWrapMode.Repeat };
            owned.Add(tex);
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Every fourth row and column is darkened to 0.73, other texels are brightened
                    // to 0.85, and a small sine ripple is added.
                    float vv = 0.82f + (x % 4 == 0 || y % 4 == 0 ? -0.09f : 0.03f)
                        + Mathf.Sin(x * 17f + y * 31f) * 0.015f;
                    px[y * 128 + x] = new Color(vv, vv * 0.95f, vv * 0.83f);
                }
            tex.SetPixels(px); tex.Apply();
            _cloth.SetTexture("_BaseMap", tex); _cloth.SetTexture("_BumpMap", null); _cloth.SetTexture("_MaskMap", null);
            _cloth.SetColor("_BaseColor", Color.white); _cloth.SetFloat("_SmoothnessMax", 0.12f);
            _cloth.SetFloat("_Cull", 0f); // double-sided

            // The preview uses the ghost material on all four parts and stays hidden until
            // ShowGhost is called.
            _preview = Create(ghost: true).Root;
            _previewRenderers = _preview.GetComponentsInChildren<MeshRenderer>();
            _preview.SetActive(false);
        }

        GameObject Part(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        Entry Create(bool ghost)
        {
            var go = new GameObject(ghost ? "RaftPreview" : "SailedRaft");
            go.transform.SetParent(_root, false);
            Part(go.transform, "Deck", _deck, ghost ? _ghost : _wood);
            Part(go.transform, "Logs", _logs, ghost ? _ghost : _bark);
            Part(go.transform, "Lashings", _rigging, ghost ? _ghost : _rope);
            var sail = Part(go.transform, "Sail", _sail, ghost ? _ghost : _cloth);
            return new Entry { Root = go, Sail = sail };
        }

        public void Sync(IReadOnlyList<VesselState> states)
        {
            // A null list counts as empty, so every existing vessel is removed.
            var seen = new HashSet<string>();
            if (states != null)
                foreach (var s in states)
                {
                    seen.Add(s.id);
                    Entry e;
                    if (!_entries.TryGetValue(s.id, out e))
                    {
                        e = Create(false);
                        e.Current = s.Copy(); // first sight teleports
                        _entries.Add(s.id, e);
                    }
                    // Only the reference is stored, so Tick reads whatever values that object
                    // holds at the time.
                    e.Target = s;
                }
            _remove.Clear();
            foreach (var key in _entries.Keys)
                if (!seen.Contains(key)) _remove.Add(key);
            foreach (var key in _remove)
            {
                Object.Destroy(_entries[key].Root);
                _entries.Remove(key);
            }
        }

        public void Tick(float dt)
        {
            // Frame-rate-independent easing. At dt = 1/60 the weight is 1 - exp(-0.2), about 0.18
            // per frame.
            float smoothAlpha = 1f - Mathf.Exp(-12f * dt);
            foreach (var e in _entries.Values)
            {
                VesselState c = e.Current, t = e.Target;
                c.x = Mathf.Lerp(c.x, t.x, smoothAlpha);
                c.y = Mathf.Lerp(c.y, t.y, smoothAlpha);
                c.z = Mathf.Lerp(c.z, t.z, smoothAlpha);
                // Turns along the shortest arc. With current 3.1 and target -3.1, the difference
                // wraps to about +0.083 instead of -6.2.
                c.yaw += Mathf.Atan2(Mathf.Sin(t.yaw - c.yaw), Mathf.Cos(t.yaw - c.yaw)) * smoothAlpha;
                c.pitch = Mathf.Lerp(c.pitch, t.pitch, smoothAlpha);
                c.roll = Mathf.Lerp(c.roll, t.roll, smoothAlpha);
                // Discrete fields are copied directly rather than eased.
                c.pilot = t.pilot;
                c.sail = t.sail;
                c.hp = t.hp;
                c.speed = t.speed;
                SetPose(e.Root.transform, c);
                // The sail is shown only while the target sail value is above 0.02.
                e.Sail.SetActive(t.sail > 0.02f);
            }
        }

        static void SetPose(Transform xform, VesselPose v)
        {
            xform.position = GameSpace.ToUnity(v.x, v.y, v.z);
            xform.rotation = GameSpace.VesselRotation(v.yaw, v.pitch, v.roll);
        }

        public VesselState Pose(string id)
        {
            Entry e;
            // Returns the live smoothed object, which later Ticks keep changing, or null for an
            // unknown id.
            return _entries.TryGetValue(id, out e) ? e.Current : null;
        }

        public void ShowGhost(VesselPose pose, bool valid)
        {
            _preview.SetActive(true);
            SetPose(_preview.transform, pose);
            // Tints the preview translucent green for a valid placement and translucent red
            // otherwise, both at alpha 0.35.
            _ghostBlock.SetColor("_BaseColor",
                valid ? new Color(0.4f, 1f, 0.6f, 0.35f) : new Color(1f, 0.25f, 0.2f, 0.35f));
            foreach (var r in _previewRenderers) r.SetPropertyBlock(_ghostBlock);
        }

        public void HideGhost()
        {
            _preview.SetActive(false);
        }

        public void Clear()
        {
            // Destroys all replicated vessels but keeps the preview object. Dispose then destroys
            // the preview as well.
            foreach (var e in _entries.Values) Object.Destroy(e.Root);
            _entries.Clear();
            HideGhost();
        }

        public void Dispose()
        {
            Clear();
            Object.Destroy(_preview);
        }
    }
}
