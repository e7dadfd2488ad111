/*
 * Checks Building's placement rules against the world from TestWorld.Context(). Suggest turns a
 * free world point into a grid placement, and Resolve checks a given cell, side and height for a
 * builder at a position. Each refusal comes back as a Reason string, which the tests match
 * exactly.
 */
using AlleTo.Core;
using Xunit;

namespace AlleTo.Tests;

public class BuildingRulesTests
{
    static readonly Vec3f Player = new Vec3f(10f, 10f, 7.5f);

    [Fact]
    public void FoundationOnFlatGroundIsValid()
    {
        // The point (7.5, 10, 7.5) snaps to cell (2, 2), and its height becomes 10.25 rather than
        // the 10 that was asked for.
        PlacementResult r = Building.Suggest(TestWorld.Context(), "foundation", new Vec3f(7.5f, 10f, 7.5f), Player);
        Assert.True(r.Ok, r.ToString());
        Assert.Equal((2, 2, 10.25f), (r.Spec.gx, r.Spec.gz, r.Spec.y));
    }

    [Fact]
    public void WallNeedsAFoundation()
    {
        BuildContext ctx = TestWorld.Context();
        // With nothing built at cell (2, 2), the wall is refused. After a foundation is indexed
        // there, the wall takes the foundation's y of 10.25, not the 10 passed in.
        Assert.Equal("Needs a foundation or ceiling", Building.Resolve(ctx, "wall", 2, 2, "n", 10f, Player).Reason);
        ctx.Index.Add(new StructureState { id = "f", type = "foundation", gx = 2, gz = 2, y = 10.25f });
        PlacementResult r = Building.Resolve(ctx, "wall", 2, 2, "n", 10f, Player);
        Assert.True(r.Ok, r.ToString());
        Assert.Equal(10.25f, r.Spec.y);
    }

    [Fact]
    public void FoundationOnSteepGroundIsRefused()
    {
        Assert.Equal("Ground too steep", Building.Resolve(TestWorld.Context(), "foundation", 7, 2, null, 10f, new Vec3f(22f, 14f, 7.5f)).Reason);
    }

    [Fact]
    public void StandingTreeBlocksAFoundation()
    {
        BuildContext ctx = TestWorld.Context();
        // The replaced query returns one tree at the foundation's own point, whatever position and
        // radius it is asked about.
        ctx.StandingTreesNear = (x, z, radius) => new[] { new TreeDef { x = 7.5f, y = 10f, z = 7.5f, scale = 1f } };
        Assert.Equal("A tree is in the way", Building.Resolve(ctx, "foundation", 2, 2, null, 10f, Player).Reason);
    }
}
