/*
 * Produces the four-channel tiling noise texture lazily. The first read of Texture starts
 * generation on a thread-pool task, and later reads return null until it finishes; the pixels are
 * then uploaded once and the texture is cached. Generate fills four float layers from periodic
 * Perlin and Worley fractal sums, stretches each to 0..1 and packs them into RGBA bytes. Every
 * lattice lookup wraps its cell index by the layer's integer period, which is what makes the
 * texture tile.
 */
namespace AlleTo.World
{
    using System.Threading.Tasks;
    using UnityEngine;

    /// <summary>
    ///     The cloud shader's noise input: a seamlessly tiling 128x128 texture, so no shader ever
    ///     wraps sample coordinates.
    ///     <para>
    ///         R: Perlin fbm, the billow mask. G: Worley fbm. B/A: two finer Perlin fbm bands.
    ///     </para>
    ///     <para>
    ///         Generated on a background thread and uploaded once the job has finished.
    ///     </para>
    /// </summary>
    internal static class CloudNoise
    {
        private const int Size = 128;
        /// <summary>
        /// Non-null only from the first read until a successful upload or a fault.
        /// </summary>
        private static Task<Color32[]> _job;
        private static Texture2D _texture;

        public static Texture2D Texture
        {
            get
            {
                if (_texture != null)
                {
                    return _texture;
                }

                if (_job == null)
                {
                    _job = Task.Run(() => Generate());
                }

                // Callers get null until the task completes and must read again later.
                if (!_job.IsCompleted)
                {
                    return null;
                }

                // Clearing the job means the next read starts a fresh generation attempt.
                if (_job.IsFaulted)
                {
                    Debug.LogWarning("[AlleTo.World] cloud noise failed: " + _job.Exception);
                    _job = null;
                    return null;
                }

                // Linear, because the channels are data rather than colour; the mip chain is
                // filled from the pixels by Apply.
                Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true, linear: true);
                texture.name = "AlleToCloudNoise";
                texture.wrapMode = TextureWrapMode.Repeat;
                texture.filterMode = FilterMode.Trilinear; // mips fight cell shimmer at distance
                texture.anisoLevel = 4;
                texture.hideFlags = HideFlags.DontSave;
                _texture = texture;
                _texture.SetPixels32(_job.Result);
                // Mips are built from the full-size pixels before the CPU copy is released.
                _texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                _job = null;
                return _texture;
            }
        }

        private static Color32[] Generate()
        {
            Color32[] pixels = new Color32[Size * Size];
            float[] pw = new float[Size * Size];
            float[] wa = new float[Size * Size];
            float[] wb = new float[Size * Size];
            float[] wc = new float[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // u and v step by 1/128 from 0 to 127/128, so the last texel sits one step
                    // before the wrap point.
                    float u = x / (float)Size;
                    float v = y / (float)Size;
                    int i = (y * Size) + x;
                    // Every layer uses integer periods, so each one tiles across the texture edge.
                    pw[i] = Fbm(u, v, 4, 5, 0.5f, 11);       // the billow mask
                    wa[i] = WorleyFbm(u, v, 5, 3, 23);
                    wb[i] = Fbm(u, v, 8, 4, 0.55f, 37);
                    wc[i] = Fbm(u, v, 16, 3, 0.5f, 51);
                }
            }

            // Each layer is stretched on its own, so every channel spans the full byte range.
            Normalize(pw);
            Normalize(wa);
            Normalize(wb);
            Normalize(wc);
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(ToByte(pw[i]), ToByte(wa[i]), ToByte(wb[i]), ToByte(wc[i]));
            }

            return pixels; // raw bytes, safe to hand from the worker to the main thread
        }

        /// <summary>
        /// Rounds and clamps, so a value of exactly 1 maps to 255 and nothing wraps.
        /// </summary>
        private static byte ToByte(float f) => (byte)Mathf.Clamp(Mathf.RoundToInt(f * 255f), 0, 255);

        private static void Normalize(float[] v)
        {
            float lo = float.MaxValue;
            float hi = float.MinValue;
            foreach (float f in v)
            {
                if (f < lo)
                {
                    lo = f;
                }

                if (f > hi)
                {
                    hi = f;
                }
            }

            // A constant layer gets scale 1 and becomes all zeros; otherwise, e.g. lo -0.4 and hi
            // 0.6 map 0.1 to 0.5.
            float scale = hi > lo ? 1f / (hi - lo) : 1f;
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = (v[i] - lo) * scale;
            }
        }

        private static uint Hash(int x, int y, int seed)
        {
            // Mixes the cell coordinates and seed into one value, then spreads the bits with
            // shift-xor and multiply steps so neighbouring cells differ widely.
            int h = (x * 374761393) + (y * 668265263) + (seed * 0x7FFFFFFF);
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)(h ^ (int)((uint)h >> 16));
        }

        private static float Grad(int ix, int iy, int period, int seed, float dx, float dy)
        {
            // Double modulo wraps negative indices too, e.g. -1 with period 4 gives 3 and 4 gives
            // 0; the low 16 bits of the hash pick an angle in [0, 2π].
            float angle = (Hash(((ix % period) + period) % period, ((iy % period) + period) % period, seed) & 0xFFFF) /
                          65535f * Mathf.PI * 2f;
            return (Mathf.Cos(angle) * dx) + (Mathf.Sin(angle) * dy);
        }

        /// <summary>
        /// Quintic curve 6t^5 - 15t^4 + 10t^3, whose first and second derivatives vanish at 0 and
        /// 1, hiding cell borders.
        /// </summary>
        private static float Fade(float t) => t * t * t * ((t * ((t * 6f) - 15f)) + 10f);

        private static float Perlin(float u, float v, int period, int seed)
        {
            // Scales u and v by the period, so the cell index runs from 0 to period - 1 and the +1
            // corners wrap back to cell 0.
            float fx = u * period;
            float fy = v * period;
            int ix = Mathf.FloorToInt(fx);
            int iy = Mathf.FloorToInt(fy);
            float dx = fx - ix;
            float dy = fy - iy;
            float n00 = Grad(ix, iy, period, seed, dx, dy);
            float n10 = Grad(ix + 1, iy, period, seed, dx - 1f, dy);
            float n01 = Grad(ix, iy + 1, period, seed, dx, dy - 1f);
            float n11 = Grad(ix + 1, iy + 1, period, seed, dx - 1f, dy - 1f);
            float sx = Fade(dx);
            float sy = Fade(dy);
            return Mathf.Lerp(Mathf.Lerp(n00, n10, sx), Mathf.Lerp(n01, n11, sx), sy);
        }

        private static float Fbm(float u, float v, int period, int octaves, float gain, int seed)
        {
            float sum = 0f;
            float amp = 1f;
            for (int o = 0; o < octaves; o++)
            {
                // Each octave doubles the period and shifts the seed by 101; e.g. period 4 with
                // five octaves and gain 0.5 sums periods 4 to 64 at weights 1, 0.5, 0.25, 0.125,
                // 0.0625.
                sum += Perlin(u, v, period << o, seed + (o * 101)) * amp;
                amp *= gain;
            }

            return sum;
        }

        private static float Worley(float u, float v, int period, int seed)
        {
            float fx = u * period;
            float fy = v * period;
            int ix = Mathf.FloorToInt(fx);
            int iy = Mathf.FloorToInt(fy);
            // Any feature point in the 3x3 block is less than 8 squared units away, so 9 is always
            // replaced.
            float best = 9f;
            for (int y = -1; y <= 1; y++)
            {
                for (int x = -1; x <= 1; x++)
                {
                    int cx = ix + x;
                    int cy = iy + y;
                    // Feature point inside the cell, hashed from its wrapped index.
                    uint h = Hash(((cx % period) + period) % period, ((cy % period) + period) % period, seed);
                    // The low and high 16 hash bits place the point in the cell; it is offset from
                    // the unwrapped index, so distances stay continuous across the wrap.
                    float px = cx + ((h & 0xFFFF) / 65535f);
                    float py = cy + ((h >> 16) / 65535f);
                    float ddx = px - fx;
                    float ddy = py - fy;
                    float d = (ddx * ddx) + (ddy * ddy);
                    if (d < best)
                    {
                        best = d;
                    }
                }
            }

            // Inverted nearest-point distance: bright near feature points, darker toward cell
            // borders.
            return 1f - Mathf.Sqrt(best);
        }

        private static float WorleyFbm(float u, float v, int period, int octaves, int seed)
        {
            float sum = 0f;
            float amp = 1f;
            for (int o = 0; o < octaves; o++)
            {
                // Periods 5, 10 and 20 at weights 1, 0.45 and 0.2025, with the seed shifted by 17
                // per octave.
                sum += Worley(u, v, period << o, seed + (o * 17)) * amp;
                amp *= 0.45f;
            }

            return sum;
        }
    }
}
