using System.Linq;
using AlleTo.Core;

namespace AlleTo.Tests;

// A 30 m square island on a 1 m grid: flat ground at 10 m, a steep rise east of x = 20 and sea
// 2 m deep from z = 20 on (sea level 0).
static class TestWorld
{
    public static BuildContext Context() => new BuildContext { Terrain = Terrain(), Index = new StructureIndex() };

    public static TerrainSampler Terrain()
    {
        const int n = 31;
        float[] heights = Enumerable.Range(0, n * n).Select(i => (float)(i / n >= 20 ? -2 : i % n > 20 ? 10 + (i % n - 20) * 2 : 10)).ToArray();
        return new TerrainSampler(new WorldData
        {
            bounds = new Bounds2 { minX = 0, maxX = 30, minZ = 0, maxZ = 30 },
            seaLevel = 0,
            grid = new GridSpec { spacing = 1, width = n, height = n },
            heights = heights,
            vegetation = new float[n * n],
        });
    }
}
