/*
 * Checks that WorldBuilder turns server data (a height grid, trees, bushes and resource nodes)
 * into a scene whose object counts and solid raycasts match that data. Structures and deployables
 * added through the view must also appear where Core places them and leave once removed. Positions
 * go through GameSpace in both directions, so a swapped or mirrored axis fails the position
 * checks. Removal is only seen after Frame runs a StandInLoop frame.
 */
using System.Collections.Generic;
using System.Linq;
using AlleTo.Core;
using AlleTo.View;
using AlleTo.World;
using UnityEngine;
using Xunit;

namespace AlleTo.Tests;

// The world a server publishes, built into the client's view on the engine stand-in.
[Collection("Engine stand-in")]
public class WorldBuildTests
{
    // A 64 m square on a 2 m grid, tilted on both axes, so a mirrored or shifted terrain shows.
    static float Height(float x, float z) => 5f + 0.1f * x + 0.05f * z;

    static WorldData World()
    {
        // 33 samples at 2 m span -32..32 on each axis, a little wider than the -30..30 bounds, so
        // every ray point has grid around it.
        const int n = 33;
        var heights = new float[n * n];
        // Index i is row-major with x fastest: i = 34 gives column 1, row 1, so x = -30, z = -30
        // and height 5 - 3 - 1.5 = 0.5.
        for (int i = 0; i < heights.Length; i++) heights[i] = Height(-32 + i % n * 2, -32 + i / n * 2);
        return new WorldData
        {
            bounds = new Bounds2 { minX = -30, maxX = 30, minZ = -30, maxZ = 30 },
            grid = new GridSpec { originX = -32, originZ = -32, spacing = 2, width = n, height = n },
            heights = heights,
            vegetation = Enumerable.Repeat(0.5f, n * n).ToArray(),
        };
    }

    [Fact]
    public void WorldBuildsTerrainLayersAndSolidRays()
    {
        var trees = new List<TreeDef> { Tree("t1", -10, -10), Tree("t2", 8, -12), Tree("t3", 15, 15) };
        var bushes = new List<BushDef> { new BushDef { id = "b1", x = -5, y = Height(-5, 20), z = 20, scale = 1 }, new BushDef { id = "b2", x = 20, y = Height(20, 0), z = 0, scale = 1, flowering = true } };
        var nodes = new List<NodeDef> { Node("rock_1", "rock", -20, -20), Node("rock_2", "ore", 20, -20), Node("pebble_1", "pebble", 0, 10) };
        IWorldView view = WorldBuilder.Build(World(), trees, bushes, nodes);
        try
        {
            var world = (WorldView)view;
            // Both the "rock" and "ore" nodes count as rocks; only "pebble" counts as a pebble.
            Assert.Equal((3, 2, 2, 1), (world.TreeLayer.Count, ((BushLayer)view.Bushes).Count, world.NodeLayer.RockCount, world.NodeLayer.PebbleCount));
            // These points lie away from every tree, bush and node, so each ray can only stop on
            // the ground.
            foreach ((float x, float z) in new[] { (-20f, 10f), (12f, -17f), (3f, 25f) })
            {
                // Starting 100 m up and reaching 200 m passes every terrain height here, which lie
                // between 0.2 and 9.8 m.
                Assert.True(view.RaycastSolid(GameSpace.ToUnity(x, 100f, z), Vector3.down, 200f, out Vector3 hit));
                GameSpace.FromUnity(hit, out float hx, out float hy, out float hz);
                // A straight-down ray keeps x and z, so any mismatch comes from the coordinate
                // mapping and not from the hit.
                Assert.Equal((x, z), (hx, hz));
                Assert.Equal(Height(x, z), hy, 0.1f);
            }
        }
        finally { view.Dispose(); }
    }

    [Fact]
    public void StructuresAndDeployablesStandWhereCorePutsThemUntilRemoved()
    {
        IWorldView view = WorldBuilder.Build(World(), new List<TreeDef>(), new List<BushDef>(), new List<NodeDef>());
        try
        {
            // The wall's base height is the terrain height at (7.5, 3).
            var wall = new StructureState { id = "s1", type = "wall", material = "stone", gx = 2, gz = 1, side = "n", y = Height(7.5f, 3f), hp = 400 };
            var box = new DeployableState { id = "d1", type = "storage_box", x = -5f, y = Height(-5f, 4f), z = 4f, yaw = 1f };
            view.Structures.Add(wall);
            view.Deployables.Add(box);
            Vec3f c = Building.Center(wall);
            Assert.Equal(GameSpace.ToUnity(c.X, c.Y, c.Z), Tagged<StructureTag>(t => t.Id == "s1").transform.position);
            Assert.Equal(GameSpace.ToUnity(box.x, box.y, box.z), Tagged<DeployableTag>(t => t.Id == "d1").transform.position);
            // Straight down onto the wall: the ray stops on its top, 3 m above its base.
            Vector3 above = GameSpace.ToUnity(c.X, c.Y + 20f, c.Z);
            Assert.True(view.RaycastSolid(above, Vector3.down, 50f, out Vector3 hit));
            Assert.Equal(wall.y + GameConfig.WallHeight, hit.y, 0.01f);

            view.Structures.Remove("s1");
            view.Deployables.Remove("d1");
            // Without this frame the destroyed objects would still be found and both Null checks
            // would fail.
            Frame();
            Assert.Null(Tagged<StructureTag>(t => t.Id == "s1"));
            Assert.Null(Tagged<DeployableTag>(t => t.Id == "d1"));
            Assert.True(view.RaycastSolid(above, Vector3.down, 50f, out hit));
            // With the wall gone, the same ray falls to the ground below the wall's centre.
            Assert.Equal(Height(c.X, c.Z), hit.y, 0.1f);
        }
        finally { view.Dispose(); }
    }

    // Destroyed objects go at the end of a frame, as in Unity; the frame keeps the test's own
    // synchronization context.
    static void Frame()
    {
        var context = System.Threading.SynchronizationContext.Current;
        StandInLoop.Start(new[] { "-batchmode" }, ReleaseVersion.Current);
        // StandInLoop.Start changes the current context, so the saved one is put back before the
        // frame runs.
        System.Threading.SynchronizationContext.SetSynchronizationContext(context);
        StandInLoop.RunFrame();
    }

    /// <summary>
    /// FirstOrDefault returns null when nothing matches, which the removal checks rely on.
    /// </summary>
    static T Tagged<T>(System.Func<T, bool> match) where T : Object
        => Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(match);

    static TreeDef Tree(string id, float x, float z) => new TreeDef { id = id, species = "pine", x = x, y = Height(x, z), z = z, scale = 1 };

    static NodeDef Node(string id, string kind, float x, float z) => new NodeDef { id = id, kind = kind, x = x, y = Height(x, z), z = z, scale = 1, radius = 1, height = 1 };
}
