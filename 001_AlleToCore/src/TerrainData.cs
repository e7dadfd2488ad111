/*
 * Serializable containers for a baked world: grid layout, planar bounds, height and vegetation
 * samples, a horizon heightfield, a geographic anchor, sea level and metadata. They carry data
 * only.
 */
using System;
using System.Collections.Generic;

namespace AlleTo.Core;

[Serializable]
public sealed class GridSpec
{
    public float originX;
    public float originZ;
    public float spacing;
    public int width;
    public int height;
}

[Serializable]
public sealed class Bounds2
{
    public float minX;
    public float maxX;
    public float minZ;
    public float maxZ;
}

[Serializable]
public sealed class HorizonData
{
    /// <summary>
    /// Horizon heights use their own grid, independent of the main one.
    /// </summary>
    public GridSpec grid;
    public float[] heights;
}

[Serializable]
public sealed class LatLon
{
    public double lat;
    public double lon;
}

[Serializable]
public sealed class WorldData
{
    public int version;
    public LatLon anchor;
    public float scale;
    public Bounds2 bounds;
    public float seaLevel;
    public GridSpec grid;
    public float[] heights;
    public float[] vegetation;
    public HorizonData horizon;
    public List<string> sources;
    public string bakedAt;
    public Dictionary<string, int> wildlife;
}
