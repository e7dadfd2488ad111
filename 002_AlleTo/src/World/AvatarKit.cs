/*
 * Holds the pieces every avatar layer shares: a string-keyed mesh cache, a parent transform and
 * material, a lazily loaded set of character rigs, the local player's look, and a registry of
 * world-space name tags. Meshes made through Box, Cached or CachedMesh live in one dictionary and
 * are destroyed together in Dispose. CreateNameTag registers each tag so BillboardTags can copy
 * the camera rotation onto it every call, pruning tags whose objects were destroyed. Health bars
 * hang under a tag, and SetHealthBar resizes and recolours the bar's first child.
 */
using System;
using System.Collections.Generic;
using AlleTo.World.Characters;
using UnityEngine;
using UnityEngine.UI;

namespace AlleTo.World
{
    /// <summary>The shared meshes, material and local player look the avatar layers
    /// draw from, plus the floating name tags that turn to face the camera.</summary>
    internal sealed class AvatarKit
    {
        /// <summary>
        /// Key to built mesh; a destroyed mesh compares equal to null, so lookups treat it as
        /// missing and rebuild.
        /// </summary>
        private readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Name tag rects rotated by BillboardTags; destroyed entries are dropped lazily there.
        /// </summary>
        private readonly List<Transform> _tags = new List<Transform>();
        private Font _font;
        public readonly Transform Parent;
        public readonly Material Material;
        private CharacterAssets _characters;
        /// <summary>
        /// Separate from a null check, so a Load that yields null is still not retried on each
        /// access.
        /// </summary>
        private bool _charactersLoaded;

        /// <summary>The shared character rigs, loaded on first use.</summary>
        public CharacterAssets Characters
        {
            get
            {
                if (!_charactersLoaded)
                {
                    // Set before calling Load, so even a Load that returns null or throws is not
                    // attempted again.
                    _charactersLoaded = true;
                    _characters = CharacterAssets.Load();
                }
                return _characters;
            }
        }

        /// <summary>The local player's shirt colour.</summary>
        public Color LocalShirt = new Color(0.62f, 0.57f, 0.49f);

        /// <summary>The armour look the local player is wearing.</summary>
        public ArmorLook LocalChest = ArmorLook.None;

        /// <summary>The local player's rig, or null when there is none.</summary>
        public Transform LocalAvatar = null;

        public AvatarKit(Transform parent, Material material)
        {
            Parent = parent;
            Material = material;
        }

        /// <summary>A box mesh, built once per key.</summary>
        public Mesh Box(float w, float h, float d, float oy = 0f, float oz = 0f) =>
            Cached($"box:{w}:{h}:{d}:{oy}:{oz}", b => b.Box(new Vector3(0, oy, oz),
                new Vector3(w, h, d), Color.white));

        /// <summary>
        /// Returns the stored mesh for the key unless it is missing or destroyed; otherwise builds
        /// a fresh one, names it after the key and stores it. The key must encode everything the
        /// build depends on, since a hit skips build entirely.
        /// </summary>
        public Mesh Cached(string key, Action<MeshBuilder> build)
        {
            if (_meshes.TryGetValue(key, out var m) && m != null) return m;
            var b = new MeshBuilder();
            build(b);
            m = b.ToMesh(key);
            _meshes[key] = m;
            return m;
        }

        /// <summary>Like <see cref="Cached"/> for meshes built elsewhere: same key cache,
        /// destroyed together with the kit.</summary>
        public Mesh CachedMesh(string key, Func<Mesh> build)
        {
            if (_meshes.TryGetValue(key, out var m) && m != null) return m;
            m = build();
            if (m != null) m.name = key;
            // A null result is stored too, but the null check above means build runs again on the
            // next call.
            _meshes[key] = m;
            return m;
        }

        /// <summary>A camera-facing name tag above an avatar root.</summary>
        public Transform CreateNameTag(Transform parent, string text)
        {
            // Loaded once and shared by every tag.
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var go = new GameObject("NameTag", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var can = go.AddComponent<Canvas>();
            can.renderMode = RenderMode.WorldSpace;
            var rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(256, 64);
            // 256 by 64 canvas units at a scale of 0.0075 make a tag about 1.92 by 0.48 world
            // units, 2.25 units above the parent's origin.
            rect.localPosition = new Vector3(0, 2.25f, 0);
            rect.localScale = new Vector3(0.0075f, 0.0075f, 0.0075f);

            var bgGo = new GameObject("Background", typeof(RectTransform));
            bgGo.transform.SetParent(go.transform, false);
            var bg = bgGo.AddComponent<Image>();
            bg.color = new Color(0.06f, 0.08f, 0.1f, 0.55f);
            // Tags never catch UI raycasts, so they cannot block clicks.
            bg.raycastTarget = false;

            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(go.transform, false);
            var t = labelGo.AddComponent<Text>();
            t.font = _font;
            t.fontSize = 34;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            // Names are shown literally even if they contain markup.
            t.supportRichText = false;
            t.text = text;
            var r = (RectTransform)labelGo.transform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
            var bgr = (RectTransform)bgGo.transform;
            bgr.anchorMin = bgr.anchorMax = new Vector2(0.5f, 0.5f);
            bgr.anchoredPosition = Vector2.zero;
            // The background hugs the label with 28 units of padding, capped below the 256-unit
            // canvas: a 100-wide name gets 128, a 300-wide name gets 248.
            bgr.sizeDelta = new Vector2(Mathf.Min(248f, t.preferredWidth + 28f), 48f);
            _tags.Add(rect);
            return rect;
        }

        /// <summary>A health bar above a name tag: a dark trough and a fill that
        /// shrinks left with health. Hidden until the avatar is actually hurt.</summary>
        public RectTransform CreateHealthBar(Transform nameTag)
        {
            var go = new GameObject("HealthBar", typeof(RectTransform));
            go.transform.SetParent(nameTag, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(150f, 12f);
            // In tag units, 34 above the tag's centre, so the bar sits just over the name.
            rect.anchoredPosition = new Vector2(0f, 34f);
            var bg = go.AddComponent<Image>();
            bg.color = new Color(0.05f, 0.05f, 0.06f, 0.75f);
            bg.raycastTarget = false;
            var fillGo = new GameObject("Fill", typeof(RectTransform));
            fillGo.transform.SetParent(go.transform, false);
            var fill = fillGo.AddComponent<Image>();
            fill.color = new Color(0.86f, 0.24f, 0.2f, 0.95f);
            fill.raycastTarget = false;
            var fr = (RectTransform)fillGo.transform;
            fr.anchorMin = new Vector2(0f, 0f);
            fr.anchorMax = new Vector2(1f, 1f);
            // The fill spans the whole trough with a 2-unit inset top and bottom; SetHealthBar
            // narrows it by moving anchorMax.x.
            fr.offsetMin = new Vector2(0f, 2f);
            fr.offsetMax = new Vector2(0f, -2f);
            go.SetActive(false);
            return rect;
        }

        /// <summary>Set a health bar's fill from a 0–1 fraction; the bar only shows when hurt.</summary>
        public static void SetHealthBar(RectTransform bar, float fraction)
        {
            if (bar == null) return;
            fraction = Mathf.Clamp01(fraction);
            // Anything from 0.999 up counts as full health and hides the bar.
            bool show = fraction < 0.999f;
            if (bar.gameObject.activeSelf != show) bar.gameObject.SetActive(show);
            if (!show || bar.childCount == 0) return;
            // Relies on the fill being the bar's first child, as CreateHealthBar builds it.
            var fill = (RectTransform)bar.GetChild(0);
            fill.anchorMax = new Vector2(fraction, 1f);
            var img = fill.GetComponent<Image>();
            // Red at 0, green at 1; a fraction of 0.5 gives the colour halfway between.
            if (img != null) img.color = Color.Lerp(new Color(0.86f, 0.24f, 0.2f, 0.95f),
                new Color(0.45f, 0.85f, 0.35f, 0.95f), fraction);
        }

        public void RemoveNameTag(Transform tag) { if (tag != null) _tags.Remove(tag); }

        /// <summary>
        /// Walks backwards so RemoveAt on a destroyed tag does not skip the next entry. Each tag
        /// takes the camera's world rotation, so all of them face the same way the camera does.
        /// </summary>
        public void BillboardTags(Quaternion cameraRotation)
        {
            for (int i = _tags.Count - 1; i >= 0; i--)
            {
                var t = _tags[i];
                if (t == null) { _tags.RemoveAt(i); continue; }
                t.rotation = cameraRotation;
            }
        }

        public void Dispose()
        {
            // Destroys every cached mesh, including those from CachedMesh.
            foreach (var m in _meshes.Values) if (m != null) UnityEngine.Object.Destroy(m);
            _meshes.Clear();
            // Tags are only forgotten, not destroyed.
            _tags.Clear();
            _characters?.Dispose();
            // _charactersLoaded stays true, so Characters returns null after Dispose.
            _characters = null;
        }
    }
}
