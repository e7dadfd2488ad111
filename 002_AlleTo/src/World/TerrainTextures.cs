using System.Collections.Generic;
using AlleTo.Core;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// The ground's paint: a control map over the terrain grid whose red channel is forest floor
    /// (needles and shade under the canopy) and green bare dirt (thin vegetation and the trodden
    /// ground under shrubs). The ground shader blends its layers with it, and the clutter field
    /// reads the same weights through <see cref="GroundControl"/>.
    /// </summary>
    internal static class TerrainTextures
    {
        private static readonly int ControlId = Shader.PropertyToID("_Control");
        private static readonly int ControlRectId = Shader.PropertyToID("_ControlRect");
        /// <summary>Metres per control texel, widened so a side never exceeds MaxSize texels.</summary>
        private const float Cell = 2f;
        private const int MaxSize = 1024;

        /// <summary>Forest and dirt weights (0..1) on a regular grid in game x/z, read bilinearly.</summary>
        internal sealed class GroundControl
        {
            private readonly float _x0, _z0, _cell;
            private readonly int _w, _h;
            internal readonly float[] Forest, Dirt;

            internal GroundControl(float x0, float z0, float cell, int w, int h)
            {
                _x0 = x0; _z0 = z0; _cell = cell; _w = w; _h = h;
                Forest = new float[w * h];
                Dirt = new float[w * h];
            }

            internal int Width => _w;
            internal int Height => _h;

            public float ForestAt(float x, float z) { return Sample(Forest, x, z); }
            public float DirtAt(float x, float z) { return Sample(Dirt, x, z); }

            private float Sample(float[] v, float x, float z)
            {
                // Clamped to the last cell, so points off the grid take the edge value.
                float fx = Mathf.Clamp((x - _x0) / _cell, 0f, _w - 1.001f);
                float fz = Mathf.Clamp((z - _z0) / _cell, 0f, _h - 1.001f);
                int ix = (int)fx, iz = (int)fz;
                float tx = fx - ix, tz = fz - iz;
                int i = iz * _w + ix;
                float a = Mathf.Lerp(v[i], v[i + 1], tx), b = Mathf.Lerp(v[i + _w], v[i + _w + 1], tx);
                return Mathf.Lerp(a, b, tz);
            }

            /// <summary>Adds a disc of weight at a point, fading smoothly to nothing at its radius.</summary>
            internal void Splat(float[] v, float x, float z, float radius, float weight)
            {
                int i0 = Mathf.Max(0, Mathf.FloorToInt((x - radius - _x0) / _cell)), i1 = Mathf.Min(_w - 1, Mathf.CeilToInt((x + radius - _x0) / _cell));
                int j0 = Mathf.Max(0, Mathf.FloorToInt((z - radius - _z0) / _cell)), j1 = Mathf.Min(_h - 1, Mathf.CeilToInt((z + radius - _z0) / _cell));
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                    {
                        float dx = _x0 + i * _cell - x, dz = _z0 + j * _cell - z;
                        float k = 1f - Mathf.Sqrt(dx * dx + dz * dz) / radius;
                        if (k > 0f) v[j * _w + i] += weight * k * k * (3f - 2f * k);
                    }
            }
        }

        /// <summary>
        /// Paints the control weights from the vegetation grid, the trees and the bushes, hands
        /// them to the ground material as a texture (kept in owned) and returns them.
        /// </summary>
        public static GroundControl Paint(TerrainSampler s, Material ground, IReadOnlyList<TreeDef> trees, IReadOnlyList<BushDef> bushes,
            List<Object> owned)
        {
            GridSpec g = s.Data.grid;
            float sizeX = (g.width - 1) * g.spacing, sizeZ = (g.height - 1) * g.spacing;
            float cell = Mathf.Max(Cell, Mathf.Max(sizeX, sizeZ) / (MaxSize - 1));
            var c = new GroundControl(g.originX, g.originZ, cell, Mathf.CeilToInt(sizeX / cell) + 1, Mathf.CeilToInt(sizeZ / cell) + 1);

            // Every trunk shades a disc of about 4 m at scale 1; each shrub bares a smaller one.
            if (trees != null)
                foreach (TreeDef t in trees)
                    if (t != null) c.Splat(c.Forest, t.x, t.z, 4f * (t.scale > 0.05f ? t.scale : 1f), 0.7f);
            if (bushes != null)
                foreach (BushDef b in bushes)
                    if (b != null) c.Splat(c.Dirt, b.x, b.z, 1.6f * (b.scale > 0.05f ? b.scale : 1f), 0.5f);

            var pixels = new Color32[c.Width * c.Height];
            for (int j = 0; j < c.Height; j++)
                for (int i = 0; i < c.Width; i++)
                {
                    int k = j * c.Width + i;
                    float x = g.originX + i * cell, z = g.originZ + j * cell;
                    float veg = s.VegetationAt(x, z);
                    // Dense vegetation reads as part forest floor even without trunks; thin
                    // vegetation (the footsteps' gravel below 0.35) as bare ground, less so in
                    // shade.
                    float forest = Mathf.Clamp01(c.Forest[k] + WorldNoise.Smooth(0.55f, 0.9f, veg) * 0.35f);
                    float dirt = Mathf.Clamp01(Mathf.Max(c.Dirt[k], 1f - WorldNoise.Smooth(0.15f, 0.35f, veg)) * (1f - 0.6f * forest));
                    c.Forest[k] = forest;
                    c.Dirt[k] = dirt;
                    pixels[k] = new Color32((byte)(forest * 255f), (byte)(dirt * 255f), 0, 255);
                }

            // Rows run along game z from the grid's origin; the rect tells the shader where the
            // map lies, in game x/z.
            var tex = new Texture2D(c.Width, c.Height, TextureFormat.RGBA32, false, true)
            { name = "AlleTo ground control", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            tex.SetPixels32(pixels);
            tex.Apply();
            owned.Add(tex);
            if (ground != null)
            {
                ground.SetTexture(ControlId, tex);
                ground.SetVector(ControlRectId, new Vector4(g.originX, g.originZ, (c.Width - 1) * cell, (c.Height - 1) * cell));
            }
            return c;
        }
    }
}
