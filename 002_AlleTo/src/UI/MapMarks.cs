/*
 * Collects coloured quads, either rectangles or round dots, in a list and turns them into one UI
 * mesh when Unity rebuilds the graphic's vertices. Callers Clear, add shapes with Rect, Dot,
 * Outline or ClippedRect, then call Commit. OnPopulateMesh then walks the list and emits four
 * vertices and two triangles per quad. Dots map the full 0..1 UV square onto the texture, while
 * rectangles pin every vertex to UV (0.5, 0.5).
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AlleTo.UI
{
    /// <summary>
    /// One batched mesh of world-markers, shared by minimap and world map.
    /// Round dots sample the dot texture across the whole quad; rectangles
    /// sample its centre, so both use the same texture and batch together.
    /// Quads (not one vertex per dot), capped so the mesh stays under the
    /// 65k vertex limit.
    /// </summary>
    public sealed class MapMarks : MaskableGraphic
    {
        /// <summary>
        /// 16000 quads × 4 vertices = 64000 vertices at most.
        /// </summary>
        const int MaxQuads = 16000;
        readonly List<Quad> _quads = new List<Quad>(1024);
        Texture _texture;

        public override Texture mainTexture
        {
            get
            {
                // The dot texture is looked up lazily and cached. While ItemIcons.Dot yields
                // nothing, _texture stays null and the lookup is retried on every access.
                if (_texture == null)
                {
                    var sprite = ItemIcons.Dot;
                    _texture = sprite != null ? sprite.texture : null;
                }
                // With the white fallback, dots render as filled squares in their vertex colour.
                return _texture != null ? _texture : s_WhiteTexture;
            }
        }

        public int QuadCount => _quads.Count;

        public void Clear() => _quads.Clear();

        public void Rect(float xMin, float yMin, float xMax, float yMax, Color32 c)
        {
            // Shapes past the cap are dropped without notice, and QuadCount stays at 16000.
            if (_quads.Count >= MaxQuads) return;
            _quads.Add(new Quad
            {
                A = new Vector2(xMin, yMin), B = new Vector2(xMin, yMax),
                C = new Vector2(xMax, yMax), D = new Vector2(xMax, yMin),
                Color = c,
            });
        }

        public void Dot(float x, float y, float r, Color32 c)
        {
            if (_quads.Count >= MaxQuads) return;
            _quads.Add(new Quad
            {
                A = new Vector2(x - r, y - r), B = new Vector2(x - r, y + r),
                C = new Vector2(x + r, y + r), D = new Vector2(x + r, y - r),
                Color = c, Round = true,
            });
        }

        /// <summary>Rectangle outline of thickness t (edges only).</summary>
        public void Outline(float xMin, float yMin, float xMax, float yMax, float t, Color32 c, Rect clip)
        {
            // Top and bottom bars extend t/2 past each end so they cover the corners. The side
            // bars are shortened by t/2 at each end so corners are not drawn twice. For example,
            // with xMin=0, xMax=10 and t=2, the top bar spans x from -1 to 11, and the left bar
            // spans y from yMin+1 to yMax-1.
            ClippedRect(xMin - t * 0.5f, yMax - t * 0.5f, xMax + t * 0.5f, yMax + t * 0.5f, c, clip); // top
            ClippedRect(xMin - t * 0.5f, yMin - t * 0.5f, xMax + t * 0.5f, yMin + t * 0.5f, c, clip); // bottom
            ClippedRect(xMin - t * 0.5f, yMin + t * 0.5f, xMin + t * 0.5f, yMax - t * 0.5f, c, clip); // left
            ClippedRect(xMax - t * 0.5f, yMin + t * 0.5f, xMax + t * 0.5f, yMax - t * 0.5f, c, clip); // right
        }

        /// <summary>Rect clipped to a screen-space window (minimap viewport).</summary>
        public void ClippedRect(float xMin, float yMin, float xMax, float yMax, Color32 c, Rect clip)
        {
            // Intersects the rect with clip. For example, x 0..10 clipped to 5..20 becomes 5..10.
            xMin = Mathf.Max(xMin, clip.xMin); yMin = Mathf.Max(yMin, clip.yMin);
            xMax = Mathf.Min(xMax, clip.xMax); yMax = Mathf.Min(yMax, clip.yMax);
            // A rect fully outside the clip ends up with zero or negative size and adds nothing.
            if (xMax <= xMin || yMax <= yMin) return;
            Rect(xMin, yMin, xMax, yMax, c);
        }

        /// <summary>
        /// This only marks vertices dirty, so the mesh is rebuilt later, when Unity's graphic
        /// update calls OnPopulateMesh.
        /// </summary>
        public void Commit() => SetVerticesDirty();

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var v = UIVertex.simpleVert;
            // Every rectangle vertex samples the texture's centre point.
            var whole = new Vector4(0.5f, 0.5f, 0, 0);
            for (int i = 0; i < _quads.Count; i++)
            {
                var q = _quads[i];
                int b = vh.currentVertCount;
                v.color = q.Color;

                // The corners go bottom-left, top-left, top-right, bottom-right, and dot UVs
                // follow the same order.
                v.position = q.A; v.uv0 = q.Round ? new Vector4(0, 0, 0, 0) : whole; vh.AddVert(v);
                v.position = q.B; v.uv0 = q.Round ? new Vector4(0, 1, 0, 0) : whole; vh.AddVert(v);
                v.position = q.C; v.uv0 = q.Round ? new Vector4(1, 1, 0, 0) : whole; vh.AddVert(v);
                v.position = q.D; v.uv0 = q.Round ? new Vector4(1, 0, 0, 0) : whole; vh.AddVert(v);

                // Two triangles fan out from corner A: (A,B,C) and (A,C,D).
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
            }
        }

        struct Quad
        {
            public Vector2 A, B, C, D;
            public Color32 Color;
            public bool Round;
        }
    }
}
