// Stands in for Unity's physics: colliders keep world-space bounds; rays are tested against the
// bounds of the active colliders (TerrainCollider against the terrain's heights), nothing more.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    // World-space bounds of the collider's local box.
    public virtual Bounds bounds => WorldBox(LocalBox());
    internal virtual Bounds LocalBox() => default;

    internal Bounds WorldBox(Bounds local)
    {
        var m = transform.localToWorldMatrix;
        var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
        for (var i = 0; i < 8; i++)
        {
            var e = local.extents;
            b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
        }
        return b;
    }

    internal virtual bool Raycast(Ray ray, float maxDistance, out float distance) =>
        bounds.IntersectRay(ray, out distance) && distance <= maxDistance;
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds LocalBox() => new Bounds(center, size);
}

public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    internal override Bounds LocalBox()
    {
        var s = Vector3.one * (radius * 2f);
        s[direction] = Math.Max(height, radius * 2f);
        return new Bounds(center, s);
    }
}

public sealed class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : default;
}

public sealed class TerrainCollider : Collider
{
    public TerrainData terrainData { get; set; }
    internal override Bounds LocalBox() => terrainData == null ? default : new Bounds(terrainData.size * 0.5f, terrainData.size);

    // Steps along the ray through the terrain's box until it passes under the height field, then
    // narrows the crossing down.
    internal override bool Raycast(Ray ray, float maxDistance, out float distance)
    {
        distance = 0;
        if (terrainData == null || !bounds.IntersectRay(ray, out var enter) || enter > maxDistance) return false;
        var size = terrainData.size;
        var step = Math.Max(0.05f, Math.Min(size.x, size.z) / Math.Max(1, terrainData.heightmapResolution - 1) * 0.5f);
        var end = Math.Min(maxDistance, enter + bounds.size.magnitude);
        float prev = enter;
        if (Above(ray.GetPoint(enter)) <= 0) { distance = enter; return true; }
        for (var t = enter + step; t <= end + step; t += step)
        {
            var tt = Math.Min(t, end);
            if (Above(ray.GetPoint(tt)) <= 0)
            {
                float lo = prev, hi = tt;
                for (var i = 0; i < 20; i++) { var mid = (lo + hi) * 0.5f; if (Above(ray.GetPoint(mid)) <= 0) hi = mid; else lo = mid; }
                distance = hi;
                return true;
            }
            prev = tt;
            if (tt >= end) break;
        }
        return false;
    }

    // Height of a world point above the terrain surface (positive above).
    private float Above(Vector3 p)
    {
        var local = p - transform.position;
        return local.y - terrainData.GetInterpolatedHeight(local.x / terrainData.size.x, local.z / terrainData.size.z);
    }
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public float distance { get; internal set; }
    public Vector3 point { get; internal set; }
    /// <summary>
    /// Unity gives the transform of the hit Rigidbody when there is one, else the collider's. This
    /// stub has no Rigidbody and always gives the collider's transform.
    /// </summary>
    public Transform transform => collider != null ? collider.transform : null;
}

public static class Physics
{
    private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        foreach (var c in Object.FindObjectsByType<Collider>())
        {
            if (!c.enabled || (q == QueryTriggerInteraction.Ignore && c.isTrigger) || ((1 << c.gameObject.layer) & layerMask) == 0) continue;
            if (c.Raycast(ray, maxDistance, out var d)) hits.Add(new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) });
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction).Count > 0;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.Count > 0 ? hits[0] : default;
        return hits.Count > 0;
    }

    /// <summary>
    /// Unity leaves the order of these hits unspecified. Here they come sorted nearest first, so
    /// when results is too short only the nearest hits are kept.
    /// </summary>
    public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
        var n = Math.Min(hits.Count, results.Length);
        for (var i = 0; i < n; i++) results[i] = hits[i];
        return n;
    }
}

public sealed class Terrain : Behaviour
{
    public TerrainData terrainData { get; set; }
    public Material materialTemplate { get; set; }
    public bool drawTreesAndFoliage { get; set; } = true;
}

public sealed class TerrainData : Object
{
    private float[,] _heights = new float[1, 1];
    private int _resolution = 33;
    /// <summary>
    /// Any value is taken as it is here, while Unity clamps the resolution to the range 33 to 4097
    /// and rounds it to a power of two plus one.
    /// </summary>
    public int heightmapResolution { get => _resolution; set { _resolution = value; _heights = new float[value, value]; } }
    public Vector3 size { get; set; } = new Vector3(1000, 600, 1000);

    public void SetHeights(int xBase, int yBase, float[,] heights)
    {
        for (var y = 0; y < heights.GetLength(0); y++)
            for (var x = 0; x < heights.GetLength(1); x++)
                _heights[yBase + y, xBase + x] = heights[y, x];
    }

    // World height (0..size.y) at normalized x/z, bilinear between the samples.
    public float GetInterpolatedHeight(float x, float y)
    {
        var n = _resolution - 1;
        float fx = Mathf.Clamp01(x) * n, fy = Mathf.Clamp01(y) * n;
        int x0 = Math.Min((int)fx, n - 1), y0 = Math.Min((int)fy, n - 1);
        float tx = fx - x0, ty = fy - y0;
        var h = Mathf.Lerp(Mathf.Lerp(_heights[y0, x0], _heights[y0, x0 + 1], tx), Mathf.Lerp(_heights[y0 + 1, x0], _heights[y0 + 1, x0 + 1], tx), ty);
        return h * size.y;
    }
}
