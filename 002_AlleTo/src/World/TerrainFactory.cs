using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;
using UnityEngine.Rendering;
using UGameTerrain = UnityEngine.Terrain;

namespace AlleTo.World
{
    /// <summary>
    /// The ground: a Unity terrain (heights, collider, ground paint and clutter) over the world
    /// grid, and the coarse horizon mesh that carries the land on past it.
    /// </summary>
    internal static class TerrainFactory
    {
        /// <summary>Horizon vertices over the close terrain are sunk by this much, so the terrain wins.</summary>
        private const float HorizonSink = 0.5f;

        /// <summary>
        /// A terrain covering the world grid, its heights read through the sampler, with a
        /// TerrainCollider for aim and placement rays. The ground paint is made from the
        /// vegetation, trees and bushes, and the clutter field is strewn with it.
        /// </summary>
        public static UGameTerrain CreateTerrain(WorldData data, TerrainSampler sampler, Material material, Transform root,
            List<Object> owned, IReadOnlyList<TreeDef> trees, IReadOnlyList<BushDef> bushes)
        {
            GridSpec g = data.grid;
            float sizeX = (g.width - 1) * g.spacing, sizeZ = (g.height - 1) * g.spacing;
            float min = float.MaxValue, max = float.MinValue;
            foreach (float h in data.heights) { min = Mathf.Min(min, h); max = Mathf.Max(max, h); }
            float height = Mathf.Max(1f, max - min);

            // A heightmap is square, 2^n + 1 samples a side: the smallest that holds the grid's
            // longer side, from 33 to 4097.
            int res = 33;
            while (res < Mathf.Max(g.width, g.height) && res < 4097) res = (res - 1) * 2 + 1;
            var heights = new float[res, res];
            for (int r = 0; r < res; r++)
                for (int c = 0; c < res; c++)
                {
                    // Rows run along Unity z, which is game z mirrored: row 0 is the grid's far
                    // (largest game z) edge.
                    float x = g.originX + c * sizeX / (res - 1);
                    float z = g.originZ + sizeZ - r * sizeZ / (res - 1);
                    heights[r, c] = (sampler.HeightAt(x, z) - min) / height;
                }
            var td = new TerrainData { name = "AlleTo terrain", heightmapResolution = res };
            td.size = new Vector3(sizeX, height, sizeZ);
            td.SetHeights(0, 0, heights);
            owned.Add(td);

            var go = new GameObject("Terrain");
            go.transform.SetParent(root, false);
            // The terrain's corner is its smallest Unity x and z.
            go.transform.position = GameSpace.ToUnity(g.originX, min, g.originZ + sizeZ);
            var terrain = go.AddComponent<UGameTerrain>();
            terrain.terrainData = td;
            terrain.materialTemplate = material;
            terrain.drawTreesAndFoliage = false;
            go.AddComponent<TerrainCollider>().terrainData = td;

            TerrainTextures.GroundControl ground = TerrainTextures.Paint(sampler, material, trees, bushes, owned);
            GroundClutter.Create(go.transform, sampler, ground,
                WorldMaterials.Instance(WorldMaterials.Rock, owned, false),
                WorldMaterials.Instance(WorldMaterials.PineBark, owned, false), owned);
            return terrain;
        }

        /// <summary>
        /// The horizon layer's coarse grid as one vertex-coloured mesh: sea floor, sand, grass,
        /// forest and bare rock by height. Nothing when the world has no horizon layer.
        /// </summary>
        public static void CreateHorizon(WorldData data, TerrainSampler sampler, Material material, Transform root, List<Object> owned)
        {
            HorizonData hz = data.horizon;
            if (hz == null || hz.grid == null || hz.heights == null) return;
            GridSpec g = hz.grid, close = data.grid;
            float cx0 = close.originX, cx1 = close.originX + (close.width - 1) * close.spacing;
            float cz0 = close.originZ, cz1 = close.originZ + (close.height - 1) * close.spacing;
            float sea = sampler.SeaLevel;

            var pos = new Vector3[g.width * g.height];
            var col = new Color[pos.Length];
            for (int j = 0; j < g.height; j++)
                for (int i = 0; i < g.width; i++)
                {
                    int k = j * g.width + i;
                    float x = g.originX + i * g.spacing, z = g.originZ + j * g.spacing, y = hz.heights[k];
                    bool under = x >= cx0 && x <= cx1 && z >= cz0 && z <= cz1;
                    pos[k] = GameSpace.ToUnity(x, under ? y - HorizonSink : y, z);
                    float above = y - sea;
                    int hex = above < -2f ? WorldPalette.SeaFloorDeep
                        : above < 0f ? WorldPalette.SeaFloorShallow
                        : above < 2f ? WorldPalette.SandDry
                        : above < 40f ? WorldPalette.GrassGreen
                        : above < 120f ? WorldPalette.Forest
                        : WorldPalette.Rock;
                    col[k] = WorldPalette.Vertex(hex);
                }

            var idx = new List<int>((g.width - 1) * (g.height - 1) * 6);
            for (int j = 0; j + 1 < g.height; j++)
                for (int i = 0; i + 1 < g.width; i++)
                {
                    // A cell wholly over the close terrain is left out.
                    float x0 = g.originX + i * g.spacing, z0 = g.originZ + j * g.spacing;
                    if (x0 >= cx0 && x0 + g.spacing <= cx1 && z0 >= cz0 && z0 + g.spacing <= cz1) continue;
                    int a = j * g.width + i, b = a + 1, c = a + g.width, d = c + 1;
                    // Mirrored z flips the winding, so these wind upward in Unity space.
                    idx.Add(a); idx.Add(b); idx.Add(c);
                    idx.Add(b); idx.Add(d); idx.Add(c);
                }

            var mesh = new Mesh { name = "AlleTo horizon" };
            if (pos.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = pos;
            mesh.colors = col;
            mesh.SetTriangles(idx, 0, true);
            mesh.RecalculateNormals();
            owned.Add(mesh);

            var go = new GameObject("Horizon");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }
    }
}
