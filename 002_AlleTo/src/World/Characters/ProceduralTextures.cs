/*
 * Builds seamless textures in code from an integer hash and a periodic value noise. Each public
 * builder fills one Color32 array per output, uploads it with SetPixels32 and Apply(true, true),
 * which builds mipmaps and then drops the CPU-readable copy, and adds every texture to the
 * caller's owned list. Copper and FishScales work in two passes. The first fills a float height
 * field. The second reads that field through a wrapping sampler to shade the albedo and derive
 * tangent normals by central differences. Because lattice and texel indices wrap, the left and
 * right edges match, as do the top and bottom.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.World.Characters
{
    /// <summary>
    /// Seamless procedural material textures, built by code and owned by the caller's list: linen cloth weave,
    /// tooled leather, weathered copper with verdigris, overlapping fish scales, soft fur noise. All are tileable
    /// (wrap Repeat): sRGB color maps plus linear tangent-normal and roughness maps.
    /// </summary>
    internal static class ProceduralTextures
    {
        /// <summary>
        /// Mixes the lattice coordinates and the seed into a value in [0, 1] by keeping the low 24
        /// bits and dividing by 0xFFFFFF.
        /// </summary>
        static float Hash(int x, int y, int seed)
        {
            // The multiplications overflow on purpose, and unchecked keeps them wrapping instead
            // of throwing in a checked build.
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 1442695041;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return ((h ^ (int)((uint)h >> 16)) & 0x00FFFFFF) / (float)0x00FFFFFF;
            }
        }

        // Periodic (wrap cells) smooth value noise — the base of every tiling texture here.
        static float Value(float u, float v, int cells, int seed)
        {
            // Keeps indices non-negative, e.g. -1 with cells 6 gives (-1 + 6) % 6 = 5, so the
            // noise repeats every 1.0 of u and v.
            int Wrap(int l) { return ((l % cells) + cells) % cells; }
            float x = u * cells, y = v * cells;
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep fade 3t² − 2t³, so the bilinear blend has no creases at lattice lines.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(Wrap(ix), Wrap(iy), seed), b = Hash(Wrap(ix + 1), Wrap(iy), seed);
            float c = Hash(Wrap(ix), Wrap(iy + 1), seed), d = Hash(Wrap(ix + 1), Wrap(iy + 1), seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        static Texture2D New(string name, int size, bool linear, FilterMode filter)
        {
            // The linear flag decides the colour space: false gives an sRGB colour map, and true
            // is used for the normal, roughness and fur data maps.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true, linear) { name = name };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = filter;
            tex.anisoLevel = 4;
            return tex;
        }

        public static Texture2D Linen(List<UnityEngine.Object> owned)
        {
            const int size = 256;
            var tex = New("AlleToLinen", size, false, FilterMode.Trilinear);
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size, v = y / (float)size;
                    // weave term chosen per 2x2 block, alternating between a y-based and an x-based sine
                    float warp = ((x >> 1) + (y >> 1)) % 2 == 0 ? 0.5f + 0.5f * Mathf.Sin((y % 2 + 0.5f) * Mathf.PI) : 0.5f + 0.5f * Mathf.Sin((x % 2 + 0.5f) * Mathf.PI);
                    // Scaling u by 4 with 6 cells gives 24 lattice steps across the tile, which
                    // Wrap still folds back to 0 at u = 1, so the stretched fibres stay seamless.
                    float fibres = Value(u * 4f, v, 6, 7) * 0.5f + Value(u, v * 4f, 6, 11) * 0.5f;       // long fabric fibres
                    float dust = Value(u, v, 6, 3);
                    // The terms can reach 0.74 + 0.10 + 0.12 + 0.06 = 1.02, so the clamp keeps the
                    // byte from overflowing.
                    float shade = Mathf.Clamp01(0.74f + 0.10f * warp + 0.12f * fibres + 0.06f * dust);
                    byte c = (byte)(shade * 255f);
                    pixels[y * size + x] = new Color32(c, c, c, 255);                                           // luminance only — the tint supplies the thread
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true, true);
            owned.Add(tex);
            return tex;
        }

        public static Texture2D Leather(List<UnityEngine.Object> owned)
        {
            const int size = 256;
            var tex = New("AlleToLeather", size, false, FilterMode.Trilinear);
            var pixels = new Color32[size * size];
            // shared base the tint then multiplies: dark-to-light grain noise + thin tooling dents + stray dots
            Color dark = new Color(0.33f, 0.22f, 0.14f), light = new Color(0.62f, 0.47f, 0.32f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size, v = y / (float)size;
                    // The octave weights add to 1, so grain stays in [0, 1] and blends fully from
                    // dark to light.
                    float grain = Value(u, v, 5, 21) * 0.55f + Value(u, v, 13, 22) * 0.3f + Value(u, v, 40, 23) * 0.15f;
                    // Marks a thin contour band where the noise is within 0.02 of 0.5 and darkens
                    // it to 75%.
                    float dent = Mathf.Abs(Value(u, v, 9, 24) - 0.5f) < 0.02f ? 0.75f : 1f;
                    // About 7% of pixels fall above 0.93 and are darkened to 90%. Each depends
                    // only on its own pixel, so tiling is unaffected.
                    float speck = Hash(x, y, 25) > 0.93f ? 0.9f : 1f;
                    Color c = Color.Lerp(dark, light, grain) * dent * speck;
                    pixels[y * size + x] = c;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true, true);
            owned.Add(tex);
            return tex;
        }

        // ---------------------------------------------------------------- weathered copper

        // Distance to the nearest point of a jittered grid over a 9x9 period (wrap), 0 at each point.
        public static void Copper(List<UnityEngine.Object> owned, out Texture2D albedo, out Texture2D normal, out Texture2D roughness)
        {
            const int size = 256, period = 9;
            var height = new float[size * size];
            // Wraps texel reads, so the central differences at column 0 sample column 255. It must
            // only be used after the first loop has filled height.
            float H(int tx, int ty) { return height[((ty % size + size) % size) * size + ((tx % size + size) % size)]; }
            for (int ty = 0; ty < size; ty++)
            {
                for (int tx = 0; tx < size; tx++)
                {
                    float u = tx / (float)size * period, v = ty / (float)size * period;
                    int cellx = Mathf.FloorToInt(u), celly = Mathf.FloorToInt(v);
                    // Holds a squared distance, and starts at a value larger than any point in the
                    // 3x3 cell neighbourhood can give.
                    float nearest = period;
                    for (int j = -1; j <= 1; j++)
                    {
                        for (int i = -1; i <= 1; i++)
                        {
                            int cx = cellx + i, cy = celly + j;
                            // Wrapping the hash coordinates by period makes cell 9 reuse cell 0's
                            // point, and u spans 0..9, so the pattern tiles.
                            int wx = ((cx % period) + period) % period, wy = ((cy % period) + period) % period;
                            // Each point is jittered within [0.15, 0.85] of its cell, which keeps
                            // the nearest point inside the 3x3 neighbourhood searched.
                            float px = cx + 0.15f + 0.7f * Hash(wx, wy, 61), py = cy + 0.15f + 0.7f * Hash(wx, wy, 62);
                            float d2 = (px - u) * (px - u) + (py - v) * (py - v);
                            if (d2 < nearest) nearest = d2;
                        }
                    }
                    float d = Mathf.Clamp01(Mathf.Sqrt(nearest) / 0.75f);
                    // The distance is smoothstepped, so height is 0 at each point and reaches 0.85
                    // from 0.75 cells away, plus up to 0.15 of fine noise.
                    height[ty * size + tx] = d * d * (3f - 2f * d) * 0.85f + Value(tx / (float)size, ty / (float)size, 32, 63) * 0.15f;
                }
            }
            albedo = New("AlleToCopper", size, false, FilterMode.Trilinear);
            normal = New("AlleToCopper_Normal", size, true, FilterMode.Trilinear);
            roughness = New("AlleToCopper_Roughness", size, true, FilterMode.Trilinear);
            var ap = new Color32[size * size];
            var np = new Color32[size * size];
            var rp = new Color32[size * size];
            Color raw = new Color(0.66f, 0.40f, 0.27f), ox = new Color(0.44f, 0.25f, 0.16f), dark = new Color(0.27f, 0.16f, 0.11f);
            Color verdi = new Color(0.36f, 0.45f, 0.34f), verdiSh = new Color(0.22f, 0.27f, 0.19f);
            for (int ty = 0; ty < size; ty++)
            {
                for (int tx = 0; tx < size; tx++)
                {
                    float u = tx / (float)size, v = ty / (float)size;
                    float d = height[ty * size + tx];
                    // verdigris deposits: splotchy noise above a threshold, skewed toward the recesses
                    float split = Value(u, v, 5, 64) * 0.6f + Value(u, v, 17, 65) * 0.4f;
                    // Verdigris needs split * 0.8 + (1 − d) * 0.5 above 1.12. At d = 1 this is at
                    // most 0.8, so ridges never get any. At d = 0 with split = 1 it gives (1.3 −
                    // 1.12) * 4 * 0.75 = 0.54, the highest coverage possible.
                    float vd = Mathf.Clamp01(((split * 0.8f + (1f - d) * 0.5f) - 1.12f) * 4f) * 0.75f;
                    // Noise at 0.45 or below gives no blotch, and noise at 1.0 gives 0.88.
                    float blotch = Mathf.Clamp01((Value(u, v, 4, 66) - 0.45f) * 1.6f);
                    // ridges hold the bright raw metal, recesses the ochre/oxide; occasional dark spot
                    Color copperCol = Color.Lerp(Color.Lerp(ox, raw, d * d * 0.7f), dark, 0.25f + blotch * 0.45f);
                    Color body = Color.Lerp(verdiSh, verdi, Value(u, v, 23, 67));
                    Color o = Color.Lerp(copperCol, body, vd);
                    // Alpha is the inverse of verdigris coverage, so it stays at 0.46 or above and
                    // marks where the deposit lies.
                    o.a = 1f - vd;
                    ap[ty * size + tx] = o;
                    // The factor 4 sets the bump strength. The normal (−dh, −dv, 1) is normalized
                    // and then packed from [−1, 1] into [0, 1].
                    float dh = (H(tx + 1, ty) - H(tx - 1, ty)) * 4f, dv = (H(tx, ty + 1) - H(tx, ty - 1)) * 4f;
                    Vector3 n = new Vector3(-dh, -dv, 1f).normalized;
                    np[ty * size + tx] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
                    // Bare copper ranges from 0.30 to 0.58 roughness, and verdigris pulls it
                    // toward 0.95.
                    float r = Mathf.Clamp01(Mathf.Lerp(0.42f - 0.12f * d + 0.16f * blotch, 0.95f, vd));
                    byte rb = (byte)(r * 255f);
                    rp[ty * size + tx] = new Color32(rb, rb, rb, 255);
                }
            }
            albedo.SetPixels32(ap);            albedo.Apply(true, true);
            normal.SetPixels32(np);            normal.Apply(true, true);
            roughness.SetPixels32(rp);         roughness.Apply(true, true);
            owned.Add(albedo); owned.Add(normal); owned.Add(roughness);
        }

        // ------------------------------------------------------------------------------- overlapping fish scales

        // height: brick rows of overlapping circles (the later row wins, 0.25 lip floor), low-contrast.
        // albedo/normal pair, 128px.
        public static void FishScales(List<UnityEngine.Object> owned, out Texture2D albedo, out Texture2D normal)
        {
            // 8 scales across 128 pixels gives 16 pixels per scale.
            const int size = 128, cells = 8;
            var height = new float[size * size];
            float H(int tx, int ty) { return height[((ty % size + size) % size) * size + ((tx % size + size) % size)]; }
            for (int ty = 0; ty < size; ty++)
            {
                for (int tx = 0; tx < size; tx++)
                {
                    float u = tx / (float)size * cells, w = ty / (float)size * cells;
                    int row0 = Mathf.FloorToInt(w);
                    float h = 0f;
                    // Rows are visited in ascending order, and any circle in a lower row than the
                    // current owner is skipped. The highest covering row therefore wins, and
                    // within that row the last matching column wins.
                    int ownerRow = int.MinValue;
                    for (int row = row0 - 1; row <= row0 + 1; row++)
                    {
                        // Normalizes the parity for row −1 to 1, so odd rows, including the row
                        // above the tile, shift by half a scale.
                        float shift = (((row % 2) + 2) % 2) * 0.5f;
                        int col0 = Mathf.FloorToInt(u - shift);
                        for (int col = col0 - 1; col <= col0 + 1; col++)
                        {
                            float ccol = col + shift + 0.5f, crow = row + 0.15f;
                            float dx = u - ccol, dy = (w - crow) * 0.8f;        // slightly squashed circle
                            float rr = Mathf.Sqrt(dx * dx + dy * dy);
                            if (rr > 0.78f || row < ownerRow) continue;
                            ownerRow = row;
                            float t = 1f - rr / 0.78f;
                            // The centre gives 1.0 and the rim falls to the 0.25 lip. Below the
                            // centre, the height drops a further 0.12 per row unit, and pixels
                            // outside every circle stay at 0.
                            h = 0.25f + 0.75f * Mathf.Sqrt(t) - (w < crow ? 0f : 0.12f * (w - crow));
                        }
                    }
                    height[ty * size + tx] = h;
                }
            }
            albedo = New("AlleToFishScales", size, false, FilterMode.Trilinear);
            normal = New("AlleToFishScales_Normal", size, true, FilterMode.Trilinear);
            var ap = new Color32[size * size];
            var np = new Color32[size * size];
            for (int ty = 0; ty < size; ty++)
            {
                for (int tx = 0; tx < size; tx++)
                {
                    float hcur = H(tx, ty);
                    // A height of 0.625 or more counts as no recess. The 0.25 lip gives 0.6, and
                    // uncovered gaps give 1.
                    float recess = Mathf.Clamp01(1f - hcur * 1.6f);               // ridge lines pale, recesses shadowed
                    // The hash is taken per 3x3 pixel block, so brightness varies in small flecks
                    // of 94% to 100%.
                    float v = Mathf.Lerp(0.95f, 0.62f, recess) * (0.94f + 0.06f * Hash(tx / 3, ty / 3, 141));
                    ap[ty * size + tx] = new Color(v, v, v * 1.01f, 1f);       // neutral — the tissue colour multiplies in
                    // Uses the same central-difference normal as copper, with a gentler strength
                    // of 3.
                    float dh = (H(tx + 1, ty) - H(tx - 1, ty)) * 3f;
                    float dv = (H(tx, ty + 1) - H(tx, ty - 1)) * 3f;
                    Vector3 n = new Vector3(-dh, -dv, 1f).normalized;
                    np[ty * size + tx] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
                }
            }
            albedo.SetPixels32(ap); albedo.Apply(true, true);
            normal.SetPixels32(np); normal.Apply(true, true);
            owned.Add(albedo); owned.Add(normal);
        }

        // ------------------------------------------------------------------------ fur noise

        // Fine per-pixel grain over soft clumps, with a sparse scatter of bright flecks. Linear and Repeat-wrapped.
        public static Texture2D FurNoise(List<UnityEngine.Object> owned)
        {
            const int size = 128;
            var tex = New("AlleToFurNoise", size, true, FilterMode.Bilinear);
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size, v = y / (float)size;
                    float fine = Hash(x, y, 91);
                    float clumps = Value(u, v, 16, 92);
                    // Raising fine to the 1.6 power pushes most grain toward dark, and the weights
                    // cap value at 1.
                    float value = Mathf.Pow(fine, 1.6f) * 0.75f + clumps * 0.25f;
                    // Roughly 10% of pixels pass 0.9, and those are overwritten with a bright
                    // 0.85–1.0 fleck instead of being added to.
                    if (Hash(x, y, 93) > 0.9f) value = 0.85f + 0.15f * fine;          // a sparse scatter of highlight flecks
                    byte c = (byte)(Mathf.Clamp01(value) * 255f);
                    pixels[y * size + x] = new Color32(c, c, c, 255);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true, true);
            owned.Add(tex);
            return tex;
        }
    }
}
