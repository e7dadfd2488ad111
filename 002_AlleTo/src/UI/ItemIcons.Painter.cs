/*
 * Holds the Painter rasteriser and the distance functions that every icon is built from. Each
 * shape function returns a closure giving the signed distance from a point to the shape's edge,
 * negative inside and positive outside. Painter.Paint samples that distance at every pixel centre
 * and blends a colour over its buffer, with coverage that ramps across one pixel. A Painter starts
 * fully transparent, takes any number of Paint and tint calls, and ToSprite then copies the buffer
 * into a mip-mapped texture and wraps it in a sprite.
 */
using System;
using UnityEngine;

namespace AlleTo.UI {
    public static partial class ItemIcons {
        /// <summary>
        /// Rasterises signed-distance shapes into an RGBA pixel buffer with a one-pixel soft edge,
        /// blending each shape over what is already there, and turns the result into a sprite.
        /// </summary>
        private sealed class Painter {
            /// <summary>
            /// Side length in pixels. The buffer is square.
            /// </summary>
            private readonly int _n;
            /// <summary>
            /// Row-major pixels. SetPixels fills a texture from its bottom row up, so a larger row
            /// number means higher in the sprite and y grows upward.
            /// </summary>
            private readonly Color[] _px;

            public Painter(int n) {
                _n = n;
                _px = new Color[n * n];
                for (int i = 0; i < _px.Length; i++) {
                    // Transparent start. The blend treats alpha 0 as empty, so the first shape's
                    // colour is kept unchanged even at its soft edge.
                    _px[i] = new Color(0f, 0f, 0f, 0f);
                }
            }

            /// <summary>Signed distance to the shape, edge via a linear ramp over one pixel.</summary>
            public void Paint(Func<float, float, float> sdf, Color color, float inflate = 0f) =>
                Paint(sdf, (u, v) => color, inflate);

            public void Paint(Func<float, float, float> sdf, Func<float, float, Color> colorAt, float inflate = 0f) {
                for (int row = 0; row < _n; row++) {
                    float cy = row + 0.5f;
                    for (int col = 0; col < _n; col++) {
                        float cx = col + 0.5f;
                        // Subtracting inflate grows the shape by that many pixels. Painting an
                        // inflated shape and then the same shape uninflated leaves an outline of
                        // that width.
                        float d = sdf(cx, cy) - inflate;
                        // Coverage is 1 at distance -0.5 or deeper, 0.5 exactly on the edge, and 0
                        // at +0.5 or farther.
                        float cov = Mathf.Clamp01(0.5f - d);          // one pixel wide edge
                        if (cov <= 0f) { continue; }
                        var src = colorAt(cx, cy);
                        // The source alpha is scaled by coverage, so colours with alpha below 1
                        // blend too.
                        float sa = cov * src.a;
                        int i = row * _n + col;
                        var dst = _px[i];
                        // This is the "over" operator with straight, non-premultiplied colour.
                        // Over an empty pixel w is 0, so an edge pixel with coverage 0.5 keeps the
                        // exact source colour at alpha 0.5.
                        float outA = sa + dst.a * (1f - sa);
                        // This skips pixels that would stay fully transparent and avoids dividing
                        // by a near-zero alpha.
                        if (outA <= 1e-5f) { continue; }
                        float w = dst.a * (1f - sa);
                        _px[i] = new Color(
                            (src.r * sa + dst.r * w) / outA,
                            (src.g * sa + dst.g * w) / outA,
                            (src.b * sa + dst.b * w) / outA,
                            outA);
                    }
                }
            }

            public Sprite ToSprite(string name) {
                var tex = new Texture2D(_n, _n, TextureFormat.RGBA32, mipChain: true) {
                    name = name,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                    hideFlags = HideFlags.DontSave,
                };
                tex.SetPixels(_px);
                // Uploads the pixels and builds mipmaps. makeNoLongerReadable drops the CPU copy,
                // so script can no longer read or write the texture afterwards.
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                // The pivot is at the centre, at 100 pixels per unit, with a FullRect mesh, so the
                // sprite is a plain quad the size of the texture.
                var sprite = Sprite.Create(tex, new Rect(0, 0, _n, _n), new Vector2(0.5f, 0.5f), 100f, 0,
                    SpriteMeshType.FullRect);
                sprite.name = name;
                // DontSave keeps the sprite, like its texture, out of saved scenes and assets.
                sprite.hideFlags = HideFlags.DontSave;
                return sprite;
            }

            /// <summary>
            /// Desaturates the whole icon to a cool grey, brighter for steel than for iron.
            /// </summary>
            public void MetalTint(bool steel) {
                for (int i = 0; i < _px.Length; i++) {
                    var c = _px[i];
                    // Luminance with weights 0.3, 0.59 and 0.11. Alpha is kept, so the outline and
                    // soft edges are unchanged.
                    float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    float bright = steel ? 1.15f : 0.90f;
                    // Green and blue are raised slightly above red, which gives the grey a cool
                    // cast.
                    _px[i] = new Color(lum * bright, lum * bright * 1.03f, lum * bright * 1.08f, c.a);
                }
            }

            public void StoneTint() {
                for (int i = 0; i < _px.Length; i++) {
                    var c = _px[i];
                    float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    _px[i] = new Color(lum, lum, lum * 0.96f, c.a);       // grey stone, not brown
                }
            }
        }

        // --- shape functions --------------------------------------------------------------------

        private static Func<float, float, float> Circle(float cx, float cy, float r) =>
            (x, y) => Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r;

        /// <summary>
        /// A band of width w centred on the circle of radius r.
        /// </summary>
        private static Func<float, float, float> Ring(float cx, float cy, float r, float w) =>
            (x, y) => Mathf.Abs(Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r) - w * 0.5f;

        /// <summary>
        /// A capsule: distance to the segment from a to b, minus r. t projects the point onto the
        /// segment and is clamped to its ends, which gives the round caps.
        /// </summary>
        private static Func<float, float, float> Seg(float ax, float ay, float bx, float by, float r) => (x, y) => {
            float px = x - ax, py = y - ay;
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01((px * dx + py * dy) / (dx * dx + dy * dy));
            float ex = px - dx * t, ey = py - dy * t;
            return Mathf.Sqrt(ex * ex + ey * ey) - r;
        };

        /// <summary>
        /// A rounded rectangle rotated by rot radians. hw and hh include the corner radius. For
        /// Box(32, 32, 16, 27, 0, 2) at (50, 32): u is 18, qx is 4, qy is -25, and the result is 4
        /// - 2 = 2, two pixels outside the edge at x 48.
        /// </summary>
        private static Func<float, float, float> Box(float cx, float cy, float hw, float hh, float rot, float radius) {
            float cs = Mathf.Cos(rot), sn = Mathf.Sin(rot);
            return (x, y) => {
                float dx = x - cx, dy = y - cy;
                float u = Mathf.Abs(dx * cs + dy * sn);
                float v = Mathf.Abs(-dx * sn + dy * cs);
                float qx = u - (hw - radius), qy = v - (hh - radius);
                float ox = Mathf.Max(qx, 0f), oy = Mathf.Max(qy, 0f);
                return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;
            };
        }

        /// <summary>
        /// An approximate distance: the scaled radial distance minus 1, times the smaller radius.
        /// It is exact for a circle. Along a longer axis it understates distance: for rx 20 and ry
        /// 10, a point 1 pixel past the long end reads 0.5, so outlines come out thicker there.
        /// </summary>
        private static Func<float, float, float> Ellipse(float cx, float cy, float rx, float ry, float rot) {
            float cs = Mathf.Cos(rot), sn = Mathf.Sin(rot);
            float m = Mathf.Min(rx, ry);
            return (x, y) => {
                float dx = x - cx, dy = y - cy;
                float u = (dx * cs + dy * sn) / rx;
                float v = (-dx * sn + dy * cs) / ry;
                return (Mathf.Sqrt(u * u + v * v) - 1f) * m;
            };
        }

        private static Func<float, float, float> Tri(float ax, float ay, float bx, float by, float cx, float cy) =>
            Poly(new Vector2(ax, ay), new Vector2(bx, by), new Vector2(cx, cy));

        /// <summary>Convex polygon: the largest signed distance to any of its edge lines.</summary>
        private static Func<float, float, float> Poly(params Vector2[] pts) {
            float area = 0f;
            for (int i = 0; i < pts.Length; i++) {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Length];
                area += a.x * b.y - b.x * a.y;
            }
            // The sign of the shoelace sum gives the winding, so the normals computed below always
            // point outward.
            float sign = area >= 0f ? 1f : -1f;
            int n = pts.Length;
            float[] nx = new float[n];
            float[] ny = new float[n];
            float[] off = new float[n];
            for (int i = 0; i < n; i++) {
                var a = pts[i];
                var b = pts[(i + 1) % n];
                float ex = b.x - a.x;
                float ey = b.y - a.y;
                float len = Mathf.Sqrt(ex * ex + ey * ey);
                if (len < 1e-5f) {
                    len = 1e-5f;
                }
                nx[i] = sign * ey / len;
                ny[i] = sign * -ex / len;
                // off is each edge line's distance from the origin along its normal, so n·p - off
                // is the signed distance to that line.
                off[i] = nx[i] * a.x + ny[i] * a.y;
            }
            return (x, y) => {
                // The largest signed distance to any edge line. It is exact inside the polygon and
                // along edges, but beyond a corner it is smaller than the true distance, so the
                // soft edge widens there.
                float d = float.MinValue;
                for (int i = 0; i < n; i++) {
                    float e = nx[i] * x + ny[i] * y - off[i];
                    if (e > d) {
                        d = e;
                    }
                }
                return d;
            };
        }

        /// <summary>
        /// A polynomial smooth minimum. When a and b differ by k or more, it returns the plain
        /// minimum. Where a equals b it returns the value minus k/4, so with a = b = 0 and k = 4 it
        /// gives -1 and the join bulges outward by 1 pixel.
        /// </summary>
        private static float SmoothMin(float a, float b, float k) {
            float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
            return Mathf.Lerp(b, a, h) - k * h * (1f - h);
        }

        /// <summary>
        /// Every icon colour passes through here with alpha 1.
        /// </summary>
        private static Color Hex(int rgb) => UiTheme.Hex(rgb, 1f);
    }
}
