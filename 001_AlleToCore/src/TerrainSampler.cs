using System;

namespace AlleTo.Core
{
    // Bilinear samplers over the world-space grid. Shared by the authoritative server
    // (height under a player's feet) and the client (rendering the mesh and placing things).
    public sealed class TerrainSampler
    {
        public readonly WorldData Data;
        public TerrainSampler(WorldData data) { Data = data ?? throw new ArgumentNullException("data"); }

        public Bounds2 Bounds { get { return Data.bounds; } }
        public float SeaLevel { get { return Data.seaLevel; } }

        static double Sample(GridSpec g, float[] values, double x, double z)
        {
            double fx = (x - g.originX) / g.spacing;
            double fz = (z - g.originZ) / g.spacing;
            // Clamps to just below the last cell so ix + 1 and iz + 1 stay inside the grid;
            // outside points take the edge height. Grids need width and height of at least 2.
            fx = Math.Min(Math.Max(fx, 0), g.width - 1.0001);
            fz = Math.Min(Math.Max(fz, 0), g.height - 1.0001);
            int ix = (int)Math.Floor(fx), iz = (int)Math.Floor(fz);
            double tx = fx - ix, tz = fz - iz;
            int w = g.width;
            // The values are row-major: index = row * width + column.
            double a = values[iz * w + ix], b = values[iz * w + ix + 1];
            double c = values[(iz + 1) * w + ix], d = values[(iz + 1) * w + ix + 1];
            return (a * (1 - tx) + b * tx) * (1 - tz) + (c * (1 - tx) + d * tx) * tz;
        }

        // Full precision height (metres above sea level) for the authoritative simulation.
        public double HeightAt64(double x, double z) { return Sample(Data.grid, Data.heights, x, z); }
        // Single precision height for renderers and placement.
        public float HeightAt(float x, float z) { return (float)Sample(Data.grid, Data.heights, x, z); }
        // Distant LOD geometry may be sampled at explicit coarser resolution, while
        // collision / placement keep using HeightAt() against the close-range mesh.
        // Falls through to the close-range grid if the asset has no horizon layer.
        public float HorizonHeightAt(float x, float z)
        {
            if (Data.horizon == null) return HeightAt(x, z);
            return (float)Sample(Data.horizon.grid, Data.horizon.heights, x, z);
        }
        public float VegetationAt(float x, float z) { return (float)Sample(Data.grid, Data.vegetation, x, z); }

        // Slope estimated from a fine central difference, independent of sample spacing.
        public float SlopeAt(float x, float z)
        {
            // The 0.5 m offset is fixed, so the slope does not depend on grid spacing; the result
            // is rise over run, where 0.08 is an 8% grade.
            const float d = 0.5f;
            float dx = (HeightAt(x + d, z) - HeightAt(x - d, z)) / (2 * d);
            float dz = (HeightAt(x, z + d) - HeightAt(x, z - d)) / (2 * d);
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Strictly below sea level; ground exactly at sea level is dry.
        /// </summary>
        public bool IsWater(float x, float z) { return HeightAt(x, z) < SeaLevel; }

        // Is a world position inside the finite bounds, less a margin?
        public bool InBounds(float x, float z, float margin = 0f)
        {
            Bounds2 b = Data.bounds;
            return x >= b.minX + margin && x <= b.maxX - margin && z >= b.minZ + margin && z <= b.maxZ - margin;
        }

        public void ClampToBounds(ref float x, ref float z, float margin = 0.5f)
        {
            Bounds2 b = Data.bounds;
            // Pulls x and z inside the bounds by the margin; a margin over half the bounds gives
            // the max edge.
            x = Math.Min(Math.Max(x, b.minX + margin), b.maxX - margin);
            z = Math.Min(Math.Max(z, b.minZ + margin), b.maxZ - margin);
        }
    }
}
