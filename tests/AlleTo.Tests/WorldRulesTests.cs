/*
 * Checks Core and Net rules as plain functions against fixed inputs, most using TestWorld's
 * island. Only the first test builds a BuildContext and adds a wall to its index between calls.
 * The other tests use only the arguments they pass in.
 */
using AlleTo.Core;
using AlleTo.Net;
using Xunit;

namespace AlleTo.Tests;

public class WorldRulesTests
{
    [Fact]
    public void DeployableIsRefusedTooFarAwayOrAgainstAWall()
    {
        BuildContext ctx = TestWorld.Context();
        var player = new Vec3f(7.5f, 10f, 9f);
        // The player stands 1.5 m from (7.5, 7.5); (15, 15) is about 9.6 m away.
        Assert.True(Deployables.Resolve(ctx, null, "campfire", 7.5f, 7.5f, 0f, player).Ok);
        Assert.Equal("Too far away", Deployables.Resolve(ctx, null, "campfire", 15f, 15f, 0f, player).Reason);
        ctx.Index.Add(new StructureState { id = "w", type = "wall", gx = 2, gz = 2, y = 10f, side = "n" });
        // Only the wall added to the index above separates this point from the accepted one.
        Assert.Equal("Blocked by a structure", Deployables.Resolve(ctx, null, "campfire", 7.5f, 6.3f, 0f, player).Reason);
    }

    [Fact]
    public void RaftNeedsDeepWaterUnderTheWholeDeck()
    {
        TerrainSampler terrain = TestWorld.Terrain();
        Assert.True(VesselRules.WaterClear(terrain, new VesselPose { x = 10f, z = 25f }));
        // At z = 19 the deck reaches back over land at 10 m; at z = 25 it is all over sea 2 m
        // deep.
        Assert.False(VesselRules.WaterClear(terrain, new VesselPose { x = 10f, z = 19f }));
    }

    [Fact]
    public void FishingAimHitsTheWaterlineOnlyLookingDown()
    {
        // Falling 0.5 per unit from y = 3 reaches y = 1 after 4 units, at z = 4.
        FishingPoint? hit = FishingRules.Aim(new FishingPoint(0f, 3f, 0f), new FishingPoint(0f, -0.5f, 1f), 1f);
        Assert.Equal((0f, 1f, 4f), (hit.Value.X, hit.Value.Y, hit.Value.Z));
        Assert.Null(FishingRules.Aim(new FishingPoint(0f, 3f, 0f), new FishingPoint(0f, 0.5f, 1f), 1f));
    }

    [Fact]
    public void RangedDamageGrowsWithChargeUpToTheWeaponsFull()
    {
        // Half charge gives half of 25; a charge of 3 stays at the 25 full.
        Assert.Equal(12.5f, RangedRules.Damage(0.5f));
        Assert.Equal(25f, RangedRules.Damage(3f));
        Assert.Equal(15f, RangedRules.Damage(1f, sling: true));
        Assert.Same(RangedRules.For(false), RangedRules.For("unknown"));
    }

    [Fact]
    public void SprintCostAddsClimbAndHalvesSteepDescent()
    {
        Assert.Equal(7f, StaminaRules.SprintCost(10f, 2f));
        Assert.Equal(2.5f, StaminaRules.SprintCost(10f, -0.5f));
        Assert.Equal(5f, StaminaRules.SprintCost(10f, -0.2f));
        Assert.Equal(0f, StaminaRules.SprintCost(0f, 2f));
    }

    [Fact]
    public void ClockStringFloorsToTheMinute()
    {
        // 0.79 of 24 h is 18.96 h, 18:57.6, floored to 18:57.
        Assert.Equal("18:57", DayNight.ClockString(0.79));
        Assert.Equal("06:00", DayNight.ClockString(0.25));
    }

    [Fact]
    public void MapMathProjectsOntoTheLayerImage()
    {
        var layer = new MapLayer { west = -180, east = 180, north = 60, south = -60, width = 1024, height = 512 };
        MapMath.ToLayerPixel(layer, 0, 0, out double px, out double py);
        // Longitude 0 is the middle of -180..180, and latitude 0 is the middle of ±60, giving the
        // image centre.
        Assert.Equal(512, px, 6);
        Assert.Equal(256, py, 6);
        Assert.Equal(50, MapMath.InverseMercatorY(MapMath.MercatorY(50)), 6);
    }

    [Fact]
    public void ReleaseVersionsCompareNumerically()
    {
        // Compared as numbers, 10 beats 9, where comparing the text would put "0.10.1" first.
        Assert.True(ReleaseVersion.Compare("0.10.1", "0.9.9") > 0);
        Assert.Equal(0, ReleaseVersion.Compare("1.2.3", "1.2.3"));
        // A two-part version and a part with a leading zero both give null.
        Assert.Null(ReleaseVersion.Compare("0.10", "0.9.9"));
        Assert.Null(ReleaseVersion.Compare("0.01.1", "0.9.9"));
    }

    [Fact]
    public void UpdateManifestChecksNameSizeAndHash()
    {
        var m = new UpdateManifest { version = "0.11.0", file = "AlleTo-Setup-0.11.0.exe", bytes = 1000, sha256 = new string('a', 64) };
        Assert.True(m.IsValid());
        Assert.False(m.IsValid(mac: true));
        // The file name's version no longer matches 0.11.0.
        m.file = "AlleTo-Setup-0.10.0.exe";
        Assert.False(m.IsValid());
    }
}
