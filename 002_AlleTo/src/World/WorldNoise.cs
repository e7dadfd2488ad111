/*
 * Deterministic noise and random helpers for world generation. Integer and sine-based hashes turn
 * coordinates into pseudo-random values. Patch and TileValue blend those values smoothly across a
 * grid of cells, and TileFbm stacks several TileValue octaves into a tileable field. Mulberry32
 * gives a seedable sequence. Results depend only on the arguments, except for the state carried
 * inside a Mulberry32 value.
 */
using UnityEngine;

namespace AlleTo.World
{
    public static class WorldNoise
    {
        /// <summary>Deterministic 32-bit integer hash of two coordinates and a salt.</summary>
        public static uint Hash2(int a, int b, int salt)
        {
            // The mixing depends on wraparound; the unchecked block keeps the multiplies from
            // throwing when the project compiles with overflow checks.
            unchecked
            {
                int h = a * 668265261;
                h ^= b * 374761393;
                h ^= salt * unchecked((int)0x9E3779B9);
                // Each right shift first reinterprets h as unsigned, so zeros shift in rather than
                // copies of the sign bit.
                h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x85EBCA6B);
                h = (h ^ (int)((uint)h >> 13)) * unchecked((int)0xC2B2AE35);
                return (uint)(h ^ (int)((uint)h >> 16));
            }
        }

        /// <summary>Sine hash: a sine on x*12.9898 + z*78.233 folded into [0,1).</summary>
        public static float HashSin(float x, float z)
        {
            double value = System.Math.Sin(x * 12.9898 + z * 78.233) * 43758.5453;
            // Keeps only the fractional part. Floor, unlike truncation, keeps negative values in
            // [0,1): -2.25 becomes 0.75.
            return (float)(value - System.Math.Floor(value));
        }

        /// <summary>
        /// Same folding as HashSin but with different multipliers, so the two give different values
        /// for the same point.
        /// </summary>
        public static float Hash01(float x, float z)
        {
            double value = System.Math.Sin(x * 127.1 + z * 311.7) * 43758.5453;
            return (float)(value - System.Math.Floor(value));
        }

        /// <summary>Smoothed bilinear patch noise in [0,1].</summary>
        public static float Patch(float x, float z, float scale)
        {
            // Works in cells of size scale, which must be non-zero. Corner values come from
            // HashSin at integer cell coordinates and are blended with smoothstep weights, so the
            // slope is zero at cell edges. Example: x=2.5 with scale=1 gives localX=0.5 and
            // smoothX=0.5, an even mix of the two corners.
            float cellX = x / scale;
            float cellZ = z / scale;
            float floorX = Mathf.Floor(cellX), floorZ = Mathf.Floor(cellZ);
            float localX = cellX - floorX, localZ = cellZ - floorZ;
            float smoothX = localX * localX * (3f - 2f * localX);
            float smoothZ = localZ * localZ * (3f - 2f * localZ);
            float n00 = HashSin(floorX, floorZ);
            float n10 = HashSin(floorX + 1f, floorZ);
            float n01 = HashSin(floorX, floorZ + 1f);
            float n11 = HashSin(floorX + 1f, floorZ + 1f);
            return (n00 * (1f - smoothX) + n10 * smoothX) * (1f - smoothZ) + (n01 * (1f - smoothX) + n11 * smoothX) * smoothZ;
        }

        public static float Smooth(float e0, float e1, float x)
        {
            // Hermite smoothstep; it needs e0 != e1. Example: e0=0, e1=2, x=1 gives t=0.5 and a
            // result of 0.5, and x outside the range clamps to 0 or 1.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        private static int Mod(int a, int m)
        {
            // C# % keeps the sign of a, so -1 % 4 is -1; adding m maps it to 3. m must be
            // positive.
            int r = a % m;
            return r < 0 ? r + m : r;
        }

        /// <summary>Lattice value in [0,1] from <see cref="Hash2"/>.</summary>
        private static float Lattice(int x, int y, int seed)
        {
            // Dividing by uint.MaxValue maps the full hash range onto [0,1], with both ends
            // included.
            return Hash2(x, y, seed) / (float)uint.MaxValue;
        }

        /// <summary>
        /// Tileable value noise in [0,1]: the lattice wraps with the given period (in cells), so the
        /// field is seamless across the tile.
        /// </summary>
        public static float TileValue(float x, float y, int periodX, int periodY, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * (3f - 2f * fx); // smoothstep, same as Patch
            fy = fy * fy * (3f - 2f * fy);
            // Corner indices wrap, so the last cell blends back toward lattice column 0 and the
            // field repeats every period cells. Example: periodX=4 and x=3.5 use columns 3 and 0.
            int x0w = Mod(x0, periodX), x1w = Mod(x0 + 1, periodX);
            int y0w = Mod(y0, periodY), y1w = Mod(y0 + 1, periodY);
            float a = Lattice(x0w, y0w, seed), b = Lattice(x1w, y0w, seed);
            float c = Lattice(x0w, y1w, seed), d = Lattice(x1w, y1w, seed);
            return (a * (1f - fx) + b * fx) * (1f - fy) + (c * (1f - fx) + d * fx) * fy;
        }

        /// <summary>Octave sum of <see cref="TileValue"/> doubling the frequency and halving the amplitude, normalised to [0,1].</summary>
        public static float TileFbm(float u, float v, int period, int octaves, int seed)
        {
            // Octave o samples at p = period·2^o with weight 0.5^(o+1) and seed offset o·101.
            // Because coordinates are scaled by p and the lattice wraps at p, every octave repeats
            // over u and v in [0,1). Example: period 4 with two octaves uses weights 0.5 and 0.25,
            // so norm is 0.75. Zero octaves leave norm at 0, and 0/0 returns NaN.
            float sum = 0f, amplitude = 0.5f, norm = 0f;
            int p = period;
            for (int o = 0; o < octaves; o++)
            {
                sum += amplitude * TileValue(u * p, v * p, p, p, seed + o * 101);
                norm += amplitude;
                amplitude *= 0.5f;
                p *= 2;
            }
            return sum / norm;
        }

        /// <summary>Mulberry32 PRNG returning values in [0,1).</summary>
        public struct Mulberry32
        {
            private uint _s;
            public Mulberry32(uint seed) { _s = seed; }
            public double Next()
            {
                unchecked
                {
                    // Each call advances the state by a fixed step and then scrambles a copy of
                    // it. Since this is a mutable struct, copies of a Mulberry32 advance
                    // independently.
                    _s += 0x6D2B79F5;
                    uint t = _s;
                    t = (t ^ (t >> 15)) * (t | 1u);
                    t ^= t + (t ^ (t >> 7)) * (t | 61u);
                    // Dividing by 2^32 maps the 32-bit result into [0,1).
                    return (t ^ (t >> 14)) / 4294967296.0;
                }
            }
            public float NextFloat() { return (float)Next(); }
        }
    }
}
