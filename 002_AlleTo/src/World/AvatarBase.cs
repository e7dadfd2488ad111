/*
 * Base class for in-world avatars. It creates a root GameObject under the kit's parent, places it
 * from game-space coordinates, and keeps a list of registered renderers. Each renderer's color,
 * gloss and hit-flash go to the shader through one shared MaterialPropertyBlock. Animate first
 * counts the hit-flash down, then passes the animation name, with empty or null turned into
 * "idle", to the subclass's OnAnimate. After Dispose, the pose, animate, visibility and flash
 * methods return early. Subclasses hook their cleanup in through OnDispose.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    internal abstract class AvatarBase : AlleTo.View.IAvatar
    {
        private struct PartInfo
        {
            public Renderer Renderer;
            public Color Color;
            public float Gloss;
        }

        /// <summary>
        /// Degrees per radian, about 57.2958.
        /// </summary>
        protected const float RadToDeg = 360f / (2f * Mathf.PI);
        protected const float TwoPi = 2f * Mathf.PI;
        /// <summary>
        /// Seconds a hit-flash lasts. The shader's _Flash value is the remaining time divided by
        /// this, so it falls linearly from 1 to 0.
        /// </summary>
        private const float FlashTime = 0.22f;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int GlossId = Shader.PropertyToID("_Gloss");

        protected readonly AvatarKit Kit;
        protected readonly GameObject Go;
        protected Transform NameTag;
        protected bool ForceHidden;
        private readonly System.Collections.Generic.List<PartInfo> _parts = new System.Collections.Generic.List<PartInfo>();
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        private bool _visible = true;
        private float _flash;
        private bool _disposed;

        protected AvatarBase(AvatarKit kit, string name)
        {
            Kit = kit;
            Go = new GameObject(name);
            Go.transform.SetParent(kit.Parent, false);
        }

        public GameObject Root => Go;

        public void SetPose(float x, float y, float z, float yaw)
        {
            if (_disposed) return;
            Go.transform.SetPositionAndRotation(
                View.GameSpace.ToUnity(x, y, z),
                View.GameSpace.YawToRotation(yaw));
        }

        public void Animate(string anim, float dt)
        {
            if (_disposed) return;
            // Example: after FlashHit, a frame with dt 0.11 lowers _flash from 0.22 to 0.11, and
            // every part gets flash 0.5. The frame that brings it to 0 applies flash 0, and no
            // later frame re-applies colors.
            if (_flash > 0f) { _flash = Mathf.Max(0f, _flash - dt); ApplyColors(_flash / FlashTime); }
            OnAnimate(string.IsNullOrEmpty(anim) ? "idle" : anim, dt);
        }

        protected abstract void OnAnimate(string anim, float dt);

        public virtual void SetVisible(bool visible)
        {
            // ForceHidden overrides any request to show. When the effective state is unchanged,
            // the early return leaves renderers and the name tag alone. Entries whose renderer has
            // been destroyed are skipped.
            if (ForceHidden) visible = false;
            if (_disposed || visible == _visible) return;
            _visible = visible;
            for (int i = 0; i < _parts.Count; i++) if (_parts[i].Renderer != null) _parts[i].Renderer.enabled = visible;
            if (NameTag != null) NameTag.gameObject.SetActive(visible);
        }

        public void FlashHit()
        {
            if (_disposed) return;
            // Restarts the full flash, even while one is already running.
            _flash = FlashTime;
            ApplyColors(1f);
        }

        public virtual void SetHealth(float fraction) { }
        public virtual void SetHeld(string itemId) { }
        public virtual void SetCrossbow(bool loaded, float reloadProgress) { }
        public virtual void SetHeldLit(bool lit) { }
        public virtual void SetArmor(int mask) { }
        public virtual void SetArmorItems(System.Collections.Generic.IReadOnlyList<string> items) { }
        public virtual void SetStance(string stance) { }
        protected bool Disposed => _disposed;

        public void Dispose()
        {
            // Calling Dispose again does nothing, so OnDispose and Destroy run once.
            if (_disposed) return;
            _disposed = true;
            // OnDispose runs before the root is destroyed, so subclass cleanup can still reach its
            // objects.
            OnDispose();
            Kit.RemoveNameTag(NameTag);
            if (Go != null) UnityEngine.Object.Destroy(Go);
        }

        protected virtual void OnDispose() { }

        protected static Transform Pivot(Transform parent, string name, float x, float y, float z)
        {
            var go = new GameObject(name).transform;
            go.SetParent(parent, false);
            go.localPosition = new Vector3(x, y, z);
            return go;
        }

        protected Transform Part(Transform parent, Mesh mesh, Color color, float gloss = 0f, bool castShadows = true, Material material = null)
        {
            var go = new GameObject(mesh != null ? mesh.name : "Part");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material != null ? material : Kit.Material;
            renderer.shadowCastingMode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            AddRenderer(renderer, color, gloss);
            return go.transform;
        }

        protected void AddRenderer(Renderer r, Color color, float gloss = 0f)
        {
            if (r == null) return;
            var part = new PartInfo { Renderer = r, Color = color, Gloss = gloss };
            _parts.Add(part);
            // A part added mid-flash starts at the current flash level, and its enabled state
            // follows the current visibility, so it matches the parts already present.
            Apply(part, _flash / FlashTime);
            r.enabled = _visible;
        }

        protected void SetRendererColor(Renderer r, Color color)
        {
            // Only the first entry for this renderer is updated. The list holds structs, so the
            // changed copy must be written back. An unregistered renderer is ignored.
            for (int i = 0; i < _parts.Count; i++)
            {
                if (_parts[i].Renderer != r) continue;
                var part = _parts[i];
                part.Color = color;
                _parts[i] = part;
                Apply(part, _flash / FlashTime);
                return;
            }
        }

        protected void RemoveRenderer(Renderer r)
        {
            // The loop runs backwards so RemoveAt does not skip the next entry. It also removes
            // any entry whose renderer has been destroyed.
            for (int i = _parts.Count - 1; i >= 0; i--)
                if (_parts[i].Renderer == r || _parts[i].Renderer == null) _parts.RemoveAt(i);
        }

        /// <summary>Visibility requested by the world, unless the avatar is force-hidden.</summary>
        protected bool Visible => _visible && !ForceHidden;

        private void ApplyColors(float flash)
        {
            for (int i = 0; i < _parts.Count; i++) Apply(_parts[i], flash);
        }

        private void Apply(PartInfo p, float flash)
        {
            if (p.Renderer == null) return;
            // One block is shared by every part, so it is cleared and refilled before each
            // SetPropertyBlock.
            _mpb.Clear();
            _mpb.SetColor(BaseColorId, p.Color);
            _mpb.SetFloat(GlossId, p.Gloss);
            _mpb.SetFloat(FlashId, flash);
            p.Renderer.SetPropertyBlock(_mpb);
        }

        /// <summary>Framerate-independent exponential move toward a target.</summary>
        protected static float Damp(float current, float target, float rate, float dt)
            => current + (target - current) * (1f - Mathf.Exp(-rate * dt));
    }
}
