using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using AlleTo.Core;
using AlleTo.View;
using AlleTo.World.Characters;

namespace AlleTo.World
{
    /// <summary>
    /// Keys live flights by server id; an id holds at most one flight, and renderers are pooled per
    /// mesh kind rather than destroyed.
    /// </summary>
    public sealed class ProjectileLayer : IProjectileView
    {
        // A stuck shot disappears after a beat, or at once if an item turned up near where it hit.
        private const float HoldStuck = 1.5f;

        // A stuck shaft reads buried, not pasted on.
        internal const float Bury = 0.2f;

        // How far above the ground an end point may be and still count as a landing (m).
        private const float GroundTolerance = 0.5f;

        private readonly Transform _root;
        private readonly AvatarKit _kit;
        private readonly TerrainSampler _terrain;
        private readonly WoodChips _chips;
        private readonly BagLayer _bags;
        private readonly Dictionary<string, Flight> _flights = new Dictionary<string, Flight>();
        private readonly List<Flight> _active = new List<Flight>();
        private readonly Dictionary<string, Stack<Renderer>> _pool = new Dictionary<string, Stack<Renderer>>();
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        private bool _disposed;

        internal ProjectileLayer(Transform parent, AvatarKit kit, TerrainSampler terrain,
            WoodChips chips, BagLayer bags)
        {
            _root = new GameObject("Projectiles").transform;
            _root.SetParent(parent, false);
            _kit = kit;
            _terrain = terrain;
            _chips = chips;
            _bags = bags;
        }

        public int Count { get { return _active.Count; } }

        public void Spawn(string id, string item, float x, float y, float z, float vx, float vy, float vz, float gravity = 20f)
        {
            if (_disposed || id == null) return;
            if (!Finite(x, y, z) || !Finite(vx, vy, vz)) return;
            Flight previous;
            // A repeated id replaces the earlier flight, so its renderer goes back to the pool
            // before a new one is taken.
            if (_flights.TryGetValue(id, out previous)) Release(previous);

            // A null or empty item falls back to "spear", and so does an item the mesh table gives
            // no kind for.
            string kind = HeldItemMeshes.KindFor(string.IsNullOrEmpty(item) ? "spear" : item);
            if (string.IsNullOrEmpty(kind)) kind = "spear";
            Renderer renderer = Take(kind);
            // With no mesh or material for the kind, nothing is shown and no flight is recorded.
            if (renderer == null) return;

            var f = new Flight
            {
                Id = id, Gravity = gravity, Kind = kind, Renderer = renderer,
                TipY = TipOf(renderer),
                P0 = new Vector3(x, y, z),
                V0 = new Vector3(vx, vy, vz),
            };
            _flights[id] = f;
            _active.Add(f);
            // Posed before activation, so the mesh is never seen for a frame at its pooled
            // position.
            PoseFlight(f);
            renderer.gameObject.SetActive(true);
        }

        // A corrupted frame should not pose a mesh.
        private static bool Finite(float a, float b, float c)
        {
            return !float.IsNaN(a) && !float.IsNaN(b) && !float.IsNaN(c)
                && !float.IsInfinity(a) && !float.IsInfinity(b) && !float.IsInfinity(c);
        }

        /// <summary>
        /// Where the shot ended.
        /// </summary>
        public void End(string id, float x, float y, float z, bool broke)
        {
            if (_disposed || id == null || !Finite(x, y, z)) return;
            // Broken shots need no flight, so an end with an unknown id can still throw chips.
            Vector3 end = GameSpace.ToUnity(x, y, z);

            Flight f;
            _flights.TryGetValue(id, out f);
            string kind = f != null ? f.Kind : "spear";

            if (broke)
            {
                // With no flight, the chips fall straight down and use a 1.25 m shaft, the same
                // default TipOf uses.
                Splinter(end, f != null ? f.Dir : Vector3.down, f != null ? f.TipY : 1.25f, kind);
                if (f != null) Release(f);
                return;
            }
            // A clean end for an unknown id has nothing to stick, so it is ignored.
            if (f == null) return;

            // An end point well above the ground is not a landing; the shot just goes away.
            float ground = _terrain != null ? _terrain.HeightAt(x, z) : y;
            if (y - ground > GroundTolerance) { Release(f); return; }

            Vector3 d = f.Dir;
            // A shot falling almost straight down has no usable horizontal heading, so its yaw
            // falls back to 0.
            float yaw = new Vector2(d.x, d.z).sqrMagnitude > 1e-6f
                ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : 0f;
            // The tilt is held between 20 and 35 degrees from vertical whatever the flight angle.
            // A flat skim still stands up, and a straight drop still leans.
            float tilt = Mathf.Clamp(Vector3.Angle(Vector3.down, d), BagLayer.MinTilt, BagLayer.MaxTilt);
            Vector3 pos; Quaternion rot;
            ItemPose.Stuck(end, yaw, tilt, f.TipY, Bury, out pos, out rot);
            f.Renderer.transform.SetPositionAndRotation(pos, rot);
            // Stuck flights leave the arc in Tick and only count down HoldStuck from here.
            f.Stuck = true; f.StuckT = 0f;
            f.EndAt = end; f.EndTime = Time.time;
            // The impact hint and HasItemNear in Tick let a dropped item that shows up here
            // replace the stuck shaft.
            if (_bags != null) _bags.HintImpact(end, yaw, tilt);
        }

        public void Clear()
        {
            if (_disposed) return;
            // Backwards because Release removes from _active during the loop.
            for (int i = _active.Count - 1; i >= 0; i--) Release(_active[i]);
            _active.Clear();
            _flights.Clear();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _flights.Clear();
            _active.Clear();
            _pool.Clear();
            // Pooled renderers are children of _root, so destroying it also removes them. Clearing
            // the pool first drops references that would point at destroyed objects.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        internal void Tick(float dt)
        {
            if (_disposed || _active.Count == 0) return;
            // Backwards because Release removes the current entry.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Flight f = _active[i];
                if (f.Stuck)
                {
                    f.StuckT += dt;
                    if (f.StuckT > HoldStuck
                        || (_bags != null && _bags.HasItemNear(f.EndAt, 1f, f.EndTime - 0.5f)))
                        Release(f);
                    continue;
                }

                f.T += dt;
                // A shot that never gets an End is dropped after MaxLife, even once grounded.
                if (f.T > MaxLife(f.Kind)) { Release(f); continue; }
                // Grounded shots stay frozen at their last pose until End or MaxLife.
                if (f.Grounded) continue;

                PoseFlight(f);
            }
        }

        private void PoseFlight(Flight f)
        {
            float t = f.T;
            float g = f.Gravity;
            // The server's own quadratic: x0 + v0 t - 1/2 g t^2.
            Vector3 p = f.P0 + f.V0 * t;
            // Flight is simulated in game space and turned into Unity space only when posed.
            p.y -= 0.5f * g * t * t;
            Vector3 v = new Vector3(f.V0.x, f.V0.y - g * t, f.V0.z);

            // The first 0.05 s skip the ground test, so a launch from at or just under the surface
            // is not grounded at once.
            if (_terrain != null && t > 0.05f)
            {
                float ground = _terrain.HeightAt(p.x, p.z);
                // Only a point more than Bury below the ground counts as grounded, the same depth
                // a stuck shaft is sunk.
                if (p.y < ground - Bury) { f.Grounded = true; return; }
            }

            Vector3 d = GameSpace.ToUnity(v.x, v.y, v.z);
            // Keeps the last good heading when the velocity is near zero at the top of a vertical
            // throw.
            if (d.sqrMagnitude > 1e-6f) f.Dir = d.normalized;
            Quaternion rot = ItemPose.Along(f.Dir);
            // Until the shot has travelled its own length, the tip leads from the launch point
            // instead of the whole shaft appearing ahead of it.
            float dist = (p - f.P0).magnitude;
            // Example: a 1.25 m shaft 0.5 m from launch gives e = 0.4, so the tip sits 0.5 m out
            // and the butt stays 0.75 m behind the shaft's full length. Near-zero tips skip the
            // easing.
            float e = f.TipY > 0.01f ? Mathf.Clamp01(dist / f.TipY) : 1f;
            Vector3 reach = new Vector3(0f, f.TipY * e, 0f);
            f.Renderer.transform.SetPositionAndRotation(GameSpace.ToUnity(p.x, p.y, p.z) - rot * reach, rot);
        }

        private void Splinter(Vector3 at, Vector3 dir, float tipY, string kind)
        {
            if (_chips == null) return;
            // Raised off the ground so the chips do not start inside it.
            var origin = at + Vector3.up * 0.08f;
            // Back is the reverse of the flight direction, so the heavy piece lands behind the
            // break.
            Vector3 back = dir.sqrMagnitude > 1e-6f ? -dir.normalized : Vector3.up;
            // The heavy piece: back along the shaft from where it broke.
            Vector3 slide = at + back * (tipY * 0.45f);
            // Kept at least 0.05 m above the break point, so a shaft pointing up-and-back does not
            // push the piece into the ground.
            if (slide.y < at.y + 0.05f) slide.y = at.y + 0.05f;
            _chips.Burst(origin, SplinterColor, 10, 3.2f, 0.08f, 1.0f, 1.1f);
            _chips.Burst(slide, SplinterColor, 7, 2.4f, 0.12f, 1.2f, 0.9f);
            _chips.Burst(origin, CharColor, 3, 2.6f, 0.06f, 0.9f, 1.0f);
            if (HeldItemMeshes.IsCopper(kind))
                _chips.Burst(origin, CopperColor, 3, 2.8f, 0.05f, 1.0f, 1.1f);
        }

        // --- pool -------------------------------------------------------------

        private Renderer Take(string kind)
        {
            Stack<Renderer> s;
            if (_pool.TryGetValue(kind, out s))
                while (s.Count > 0)
                {
                    // Skips pooled renderers that Unity has already destroyed; the == null check
                    // catches these.
                    var r = s.Pop();
                    if (r != null) return r;
                }
            Mesh mesh = _kit != null ? HeldItemMeshes.Build(_kit, kind) : null;
            if (mesh == null) return null;
            // Metal kinds use the characters' metal material when there is one, and otherwise the
            // kit's base material.
            Material mat = HeldItemMeshes.IsMetal(kind) ? _kit.Characters?.HeldMetal : null;
            if (mat == null) mat = _kit.Material;
            if (mat == null) return null;

            var go = new GameObject("Projectile:" + kind);
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            ItemPose.ApplyLook(mr, _mpb, kind, false);
            go.SetActive(false);
            return mr;
        }

        /// <remarks>
        /// The renderer is deactivated and pooled by kind, not destroyed.
        /// </remarks>
        private void Release(Flight f)
        {
            if (f == null) return;
            Flight it;
            // Removes the id only if it still maps to this flight, so releasing a replaced flight
            // does not drop its successor.
            if (_flights.TryGetValue(f.Id, out it) && it == f) _flights.Remove(f.Id);
            _active.Remove(f);
            Renderer r = f.Renderer;
            // Nulled so a second Release of the same flight cannot push the renderer into the pool
            // twice.
            f.Renderer = null;
            if (r == null) return;
            r.gameObject.SetActive(false);
            Stack<Renderer> s;
            if (!_pool.TryGetValue(f.Kind, out s)) _pool[f.Kind] = s = new Stack<Renderer>();
            s.Push(r);
        }

        private static float TipOf(Renderer r)
        {
            var mf = r.GetComponent<MeshFilter>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            // The tip is the mesh's top in +Y, at least 0.05 m. With no mesh it is 1.25 m.
            return m != null ? Mathf.Max(0.05f, m.bounds.max.y) : 1.25f;
        }

        // --- look -------------------------------------------------------------

        internal static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        internal static readonly int Gloss = Shader.PropertyToID("_Gloss");
        internal static readonly int Flash = Shader.PropertyToID("_Flash");
        internal static readonly int Highlight = Shader.PropertyToID("_Highlight");

        private static readonly Color SplinterColor = new Color(0.62f, 0.47f, 0.30f, 1f);
        private static readonly Color CharColor = new Color(0.22f, 0.17f, 0.13f, 1f);
        private static readonly Color CopperColor = new Color(0.78f, 0.47f, 0.28f, 1f);

        // Seconds a shot may fly before it is dropped.
        private static float MaxLife(string kind) { return (kind == "arrow" ? 12f : 4f) + 2f; }

        private sealed class Flight
        {
            public string Id;
            public string Kind;
            public Renderer Renderer;
            public float TipY;
            public Vector3 P0;
            public Vector3 V0;
            public float T;
            public float Gravity;
            public bool Grounded;
            public bool Stuck;
            public float StuckT;
            public Vector3 EndAt;
            public float EndTime;
            public Vector3 Dir = Vector3.forward;
        }
    }

    /// <summary>
    /// Poses shared by flying and settled items. Same orientation for both, so a shot in the
    /// air and the same shot on the ground read as one object rather than two poses meeting.
    /// </summary>
    internal static class ItemPose
    {
        private static readonly int FlashColorId = Shader.PropertyToID("_FlashColor");
        // A warm tint for a highlighted copper item.
        private static readonly Color HighlightWarm = new Color(1f, 0.78f, 0.35f, 1f);

        // Item meshes point their tip along +Y; this turns it onto +Z so LookRotation can aim it.
        private static readonly Quaternion TipToForward = Quaternion.Euler(90f, 0f, 0f);

        public static Quaternion Along(Vector3 dir)
        {
            if (dir.sqrMagnitude < 1e-8f) return Quaternion.identity;
            dir.Normalize();
            // When pointing nearly straight up or down, a forward hint replaces up, because
            // LookRotation is undefined with parallel vectors.
            Vector3 up = Mathf.Abs(dir.y) > 0.98f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(dir, up) * TipToForward;
        }

        /// <summary>Downward direction of a shaft stuck at the given yaw and tilt from vertical.</summary>
        public static Vector3 StuckDir(float yawDeg, float tiltDeg)
        {
            float tilt = tiltDeg * Mathf.Deg2Rad;
            // Tilt 0 points straight down. A positive tilt leans toward +Z before the yaw turn.
            return Quaternion.Euler(0f, yawDeg, 0f)
                * new Vector3(0f, -Mathf.Cos(tilt), Mathf.Sin(tilt));
        }

        /// <remarks>Stuck points down-and-into the ground the projectile hit.</remarks>
        public static void Stuck(Vector3 ground, float yawDeg, float tiltDeg, float tipY, float bury,
            out Vector3 pos, out Quaternion rot)
        {
            Vector3 dir = StuckDir(yawDeg, tiltDeg);
            rot = Along(dir);
            // Puts the tip bury metres along the shaft past the ground point, then moves the pivot
            // back by the tip length.
            pos = ground + dir * bury - rot * new Vector3(0f, tipY, 0f);
        }

        /// <remarks>Dropped items lie on their side, turned to the yaw and raised by their half-width.</remarks>
        public static void Lying(Vector3 ground, float yawDeg, Bounds meshBounds,
            out Vector3 pos, out Quaternion rot)
        {
            // Rolled 90 degrees about Z so the +Y shaft lies along X, then turned to the yaw.
            rot = Quaternion.Euler(0f, yawDeg, 0f) * Quaternion.Euler(0f, 0f, 90f);
            // Clamp the clear depth, so a mesh with no girth on that side still sits on the ground.
            float clear = Mathf.Max(0.01f, -meshBounds.min.x);
            pos = ground + Vector3.up * clear - rot * new Vector3(0f, meshBounds.center.y, 0f);
        }

        public static void ApplyLook(Renderer r, MaterialPropertyBlock mpb, string kind, bool highlighted)
        {
            if (r == null) return;
            bool copper = HeldItemMeshes.IsCopper(kind);
            string grip = HeldItemMeshes.GripClass(kind);
            // Copper shines most, hatchets a little, everything else stays matte.
            float gloss = copper ? 0.9f : (grip == "hatchet" ? 0.6f : 0.15f);
            // Highlight is the "this is a pickup" cue; copper also gets a brighter base and a
            // warm flash.
            mpb.Clear();
            mpb.SetColor(ProjectileLayer.BaseColor,
                highlighted && copper ? new Color(1.25f, 1.2f, 1.1f, 1f) : Color.white);
            mpb.SetFloat(ProjectileLayer.Gloss, gloss);
            mpb.SetFloat(ProjectileLayer.Highlight, highlighted ? 1f : 0f);
            // When not highlighted, the flash colour is red with Flash at 0.
            mpb.SetColor(FlashColorId, highlighted && copper ? HighlightWarm : new Color(0.9f, 0.08f, 0.05f, 1f));
            mpb.SetFloat(ProjectileLayer.Flash, highlighted && copper ? 0.1f : 0f);
            r.SetPropertyBlock(mpb);
        }
    }
}
