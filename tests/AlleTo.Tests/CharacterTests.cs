/*
 * Builds player and wildlife avatars and held-item meshes through an AvatarKit with no model
 * assets. It checks that each one produces a mesh with triangles, and that the avatars' walk
 * animation visibly moves their joints. The kit is disposed last, after every avatar built from
 * it.
 */
using System.Linq;
using AlleTo.View;
using AlleTo.World;
using AlleTo.World.Characters;
using UnityEngine;
using Xunit;

namespace AlleTo.Tests;

// Avatars and held props built on the engine stand-in, where no model assets ship.
public class CharacterTests
{
    // Walks the avatar for half a second and tells whether a joint swung more than 5 degrees on the way.
    static bool Walks(IAvatar avatar)
    {
        // GetComponentsInChildren includes the root's own Transform, so the root's rotation is
        // checked along with the joints.
        Transform[] joints = avatar.Root.GetComponentsInChildren<Transform>();
        // The rest rotations are saved in the same order as joints, so rest[i] pairs with
        // joints[i] in the check below.
        Quaternion[] rest = joints.Select(t => t.localRotation).ToArray();
        bool swung = false;
        // Ten steps of 0.05 s give the half second of walking.
        for (int step = 0; step < 10; step++)
        {
            avatar.Animate("walk", 0.05f);
            // The `|=` keeps the result true once any step has turned any joint more than 5
            // degrees from its rest rotation.
            swung |= joints.Where((t, i) => Quaternion.Angle(t.localRotation, rest[i]) > 5f).Any();
        }
        return swung;
    }

    static bool HasMesh(IAvatar avatar)
        => avatar.Root.GetComponentsInChildren<MeshFilter>().Any(f => f.sharedMesh != null && f.sharedMesh.triangles.Length > 0);

    [Fact]
    public void PlayerAndWildlifeAvatarsBuildAndWalk()
    {
        var kit = new AvatarKit(new GameObject("Avatars").transform, null);
        IAvatar player = new PlayerAvatar(kit, "Tester", new Color(0.3f, 0.5f, 0.7f), false);
        // `&&` skips the walk check when the avatar has no mesh.
        Assert.True(HasMesh(player) && Walks(player));
        foreach (string species in new[] { "wolf", "bear", "deer", "hare", "goat" })
        {
            IAvatar animal = new WildlifeAvatar(kit, species);
            // The species is the assertion message, so a failure names the animal.
            Assert.True(HasMesh(animal) && Walks(animal), species);
            // Each animal is disposed before the next one is built on the same kit.
            animal.Dispose();
        }
        player.Dispose();
        kit.Dispose();
    }

    [Fact]
    public void HeldItemsAndThePineStumpBuildMeshes()
    {
        var kit = new AvatarKit(new GameObject("Avatars").transform, null);
        // Every listed kind must give a mesh with triangles; the kind is the failure message.
        foreach (string kind in new[] { "hatchet", "spear", "fishing_rod", "sling", "stone", "bow", "crossbow", "arrow", "flint_knife",
                                        "torch", "waterskin", "stone_pickaxe", "copper_pickaxe", "copper_hatchet", "copper_spear",
                                        "bundle", "hammer", "stone_mace", "iron_sword", "steel_pickaxe" })
            Assert.True(HeldItemMeshes.Build(kit, kind).triangles.Length > 0, kind);
        Assert.True(FoliageMeshes.Stump().triangles.Length > 0);
        kit.Dispose();
    }
}
