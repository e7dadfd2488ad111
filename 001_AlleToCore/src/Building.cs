/*
 * Decides where grid-based structures may go, what they make solid, where a walker stands on them
 * and which of them still have support, computing in double and returning float from the public
 * wrappers. Resolve checks a requested type, cell and side against the terrain, the StructureIndex
 * and the obstacle lookups carried by a BuildContext, snapping the height to nearby floor tops,
 * wall tops or ceilings before a final reach check. Suggest turns an aim point into cell and edge
 * candidates and passes each to Resolve. BoxesOf is the one source of solid geometry for Boxes,
 * SurfaceHeightAtD, CollideCylinderD and BlocksGround. FindUnsupported copies a window of
 * structures into a scratch index and strips unsupported ones until nothing more falls.
 */
namespace AlleTo.Core;

/// <summary>
/// Pure rules for Colony's structures: what fits where, where a block's surface is, what collides, and
/// which blocks lose their footing. Imports nothing from UnityEngine.
/// Every position arrives as a value; the host alone decides whether a structure goes up.
/// </summary>
public static class Building
{
    /// <summary>
    /// The four grid neighbours as (dx, dz) offsets, used for foundation snapping, ceiling
    /// neighbours and ceiling flood fill.
    /// </summary>
    static readonly int[,] Dirs4 = { { 1, 0 }, { -1, 0 }, { 0, 1 }, { 0, -1 } };

    private const double C = GameConfig.BuildCell;                 // cell size, metres
    private const double H = GameConfig.WallHeight;                 // wall height
    /// <summary>
    /// Shared height tolerance for SameHeight, the stair and ceiling stairwell checks and the reach
    /// limit.
    /// </summary>
    private const double EPS = 0.05f;
    private const double WallThicknessD = 0.2;
    private const double CeilingThicknessD = 0.2;
    private const double FoundationThicknessD = GameConfig.FoundationThickness;
    private const double FoundationClearanceD = GameConfig.FoundationClearance;
    private const double FoundationMaxSlopeD = GameConfig.FoundationMaxSlope;
    private const double FoundationSnapHeightD = GameConfig.FoundationSnapHeight;
    private const double ReachD = GameConfig.BuildReach;
    private const double StepHeightD = 0.6;
    private const double TrunkRadiusD = 0.35;
    private const double DoorWidthD = 1.2;
    private const double DoorHeightD = 2.3;

    /// <summary>
    /// Thread-static scratch list, created lazily by NearBuf because an initializer on a
    /// ThreadStatic field would only run for the first thread.
    /// </summary>
    [System.ThreadStaticAttribute] private static System.Collections.Generic.List<StructureState>? _nearBuf;
    private static System.Collections.Generic.List<StructureState> NearBuf => _nearBuf ?? (_nearBuf = new System.Collections.Generic.List<StructureState>());

    [System.ThreadStaticAttribute] private static BoxD[]? _boxBuf;
    /// <summary>
    /// Ten slots is the most BoxesOf ever writes (stairs write ten; a doorframe writes three or
    /// four).
    /// </summary>
    private static BoxD[] BoxBuf => _boxBuf ?? (_boxBuf = new BoxD[10]);

    const string TreeInTheWay = "A tree is in the way";
    const string RockInTheWay = "A rock is in the way";

    /// <summary>
    /// Edge types sit on a grid line between two cells rather than filling one.
    /// </summary>
    public static bool IsEdgeType(string type) => type == "wall" || type == "doorframe";

    public static (int gx, int gz) CellOfPoint(float x, float z) => CellOfPoint((double)x, (double)z);
    /// <summary>
    /// Floor rather than a cast, so negative coordinates fall into the lower cell: x = -0.1 gives
    /// gx = -1, not 0.
    /// </summary>
    static (int gx, int gz) CellOfPoint(double x, double z)
        => ((int)System.Math.Floor(x / C), (int)System.Math.Floor(z / C));

    public static Vec3f Center(StructureSpec s)
    {
        CenterD(s, out double x, out double y, out double z);
        return new Vec3f((float)x, (float)y, (float)z);
    }
    /// <summary>
    /// A north edge runs along x at z = gz*C, any other edge along z at x = gx*C, and edges are
    /// centred at mid-height; cell types are centred at their own y, which is their surface.
    /// </summary>
    static void CenterD(StructureSpec s, out double x, out double y, out double z)
    {
        if (IsEdgeType(s.type))
        {
            if (s.side == "n") { x = s.gx * C + C / 2; y = s.y + H / 2; z = s.gz * C; }
            else { x = s.gx * C; y = s.y + H / 2; z = s.gz * C + C / 2; }
        }
        else { x = s.gx * C + C / 2; y = s.y; z = s.gz * C + C / 2; }
    }

    /// <summary>The lowest and highest ground over a cell, asked at nine points, so a foundation fits a
    /// slope the way a floor does rather than hanging off its low corner.</summary>
    public static (float lo, float hi) CellGround(TerrainSampler t, int gx, int gz)
    {
        CellGroundD(t, gx, gz, out double lo, out double hi);
        return ((float)lo, (float)hi);
    }
    /// <summary>
    /// Samples a 3×3 grid at steps of C/2, so the four corners, four edge midpoints and the centre
    /// of the cell.
    /// </summary>
    static void CellGroundD(TerrainSampler t, int gx, int gz, out double min, out double max)
    {
        min = double.PositiveInfinity; max = double.NegativeInfinity;
        for (int i = 0; i <= 2; i++)
            for (int j = 0; j <= 2; j++)
            {
                double y = t.HeightAt64(gx * C + i * C / 2, gz * C + j * C / 2);
                if (y < min) min = y;
                if (y > max) max = y;
            }
    }

    struct BoxD { public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ; }

    /// <summary>What a structure is solid where. A foundation reaches 30 cm below the lowest ground under
    /// its cell, so a slope stays closed.</summary>
    public static Box[] Boxes(StructureSpec s, TerrainSampler terrain)
    {
        // A fresh buffer matching BoxBuf's size, so the returned array never shares the
        // thread-static one; only the first n entries are converted.
        var buf = new BoxD[10];
        int n = BoxesOf(s, terrain, buf);
        var boxes = new Box[n];
        for (int i = 0; i < n; i++)
        {
            BoxD b = buf[i];
            boxes[i] = new Box { MinX = (float)b.MinX, MaxX = (float)b.MaxX, MinY = (float)b.MinY, MaxY = (float)b.MaxY, MinZ = (float)b.MinZ, MaxZ = (float)b.MaxZ };
        }
        return boxes;
    }

    /// <summary>
    /// Only a StructureState carries an open flag, so a plain spec such as a preview always gets
    /// the closed door leaf.
    /// </summary>
    static bool IsOpen(StructureSpec s) => s is StructureState st && st.open;

    static int BoxesOf(StructureSpec s, TerrainSampler terrain, BoxD[] buf)
    {
        double x = s.gx * C, z = s.gz * C, y = s.y;
        switch (s.type)
        {
            case "foundation":
                CellGroundD(terrain, s.gx, s.gz, out double gmin, out _);
                // The slab top is s.y; its bottom is 0.3 below whichever is lower, the lowest
                // sampled ground or the slab's nominal underside.
                buf[0] = MakeBox(x, x + C, System.Math.Min(gmin, y - FoundationThicknessD) - 0.3, y, z, z + C);
                return 1;
            case "ceiling":
                // A ceiling's y is its top surface and the slab hangs below it.
                buf[0] = MakeBox(x, x + C, y - CeilingThicknessD, y, z, z + C);
                return 1;
            case "wall":
            {
                double t = WallThicknessD / 2;
                // Centred on the grid line, half the thickness on each side, rising H from its
                // base.
                buf[0] = s.side == "n" ? MakeBox(x, x + C, y, y + H, z - t, z + t) : MakeBox(x - t, x + t, y, y + H, z, z + C);
                return 1;
            }
            case "doorframe":
            {
                const double t = WallThicknessD / 2, w = DoorWidthD / 2;   // wide enough to walk through
                int i = 0;
                // Two jambs from the ends of the edge to the opening, a lintel from DoorHeightD up
                // to H, and, when closed, a leaf filling the opening, giving three or four boxes.
                buf[i++] = EdgePart(s.side, x, z, t, 0, C / 2 - w, y, y + H);
                buf[i++] = EdgePart(s.side, x, z, t, C / 2 + w, C, y, y + H);
                buf[i++] = EdgePart(s.side, x, z, t, C / 2 - w, C / 2 + w, y + DoorHeightD, y + H);
                if (!IsOpen(s)) buf[i++] = EdgePart(s.side, x, z, t, C / 2 - w, C / 2 + w, y, y + DoorHeightD);
                return i;
            }
            case "stairs":
            {
                // Ten steps, each a tenth of the run deep and (i+1)/10 of H tall, all starting at
                // y. For "n" and "w" the run is mirrored, so i = 9 gives ia = 0 and the tallest
                // step sits at the low-coordinate end; for "s" and "e" it sits at the far end.
                // "w"/"e" run along x, "n"/"s" along z.
                int n = 10;
                for (int i = 0; i < n; i++)
                {
                    double a0 = i * C / n, a1 = (i + 1) * C / n;
                    double ia = (s.side == "n" || s.side == "w") ? C - a1 : a0;
                    double ib = (s.side == "n" || s.side == "w") ? C - a0 : a1;
                    buf[i] = (s.side == "w" || s.side == "e")
                        ? MakeBox(x + ia, x + ib, y, y + (i + 1) * H / n, z, z + C)
                        : MakeBox(x, x + C, y, y + (i + 1) * H / n, z + ia, z + ib);
                }
                return n;
            }
        }
        // An unrecognised type is not solid anywhere.
        return 0;
    }

    /// <summary>
    /// a0..a1 is the span along the edge measured from its start, t the half-thickness across it.
    /// </summary>
    static BoxD EdgePart(string side, double x0, double z0, double t, double a0, double a1, double y0, double y1)
        => side == "n" ? MakeBox(x0 + a0, x0 + a1, y0, y1, z0 - t, z0 + t) : MakeBox(x0 - t, x0 + t, y0, y1, z0 + a0, z0 + a1);

    static BoxD MakeBox(double minX, double maxX, double minY, double maxY, double minZ, double maxZ)
        => new() { MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY, MinZ = minZ, MaxZ = maxZ };

    /// <summary>The four edges bounding a cell, each named from the north or west end.</summary>
    public static (int gx, int gz, string side)[] CellEdges(int gx, int gz) => new[]
    {
        (gx, gz, "n"), (gx, gz, "w"), (gx, gz + 1, "n"), (gx + 1, gz, "w")
    };

    /// <summary>The cells an edge touches. A north edge at (gx, gz) is the one between cells gz−1 and gz.</summary>
    public static (int gx, int gz)[] EdgeCells(int gx, int gz, string side) => side == "n"
        ? new[] { (gx, gz), (gx, gz - 1) }
        : new[] { (gx, gz), (gx - 1, gz) };

    /// <summary>
    /// Nearest value within maxDiff of target, or null if none qualifies; on a tie the earlier
    /// value wins because the comparison is strict.
    /// </summary>
    static double? Closest(System.Collections.Generic.List<double> values, double target, double maxDiff)
    {
        double? best = null;
        foreach (double v in values)
        {
            if (System.Math.Abs(v - target) > maxDiff) continue;
            if (best == null || System.Math.Abs(v - target) < System.Math.Abs(best.Value - target)) best = v;
        }
        return best;
    }

    /// <summary>A foundation's surface: the cell's own ground plus clearance, snapped to the nearest
    /// neighbouring foundation within <see cref="FoundationSnapHeightD"/>.</summary>
    public static float FoundationHeight(BuildContext ctx, int gx, int gz)
        => (float)FoundationHeightD(ctx, gx, gz);
    /// <summary>
    /// Starts from the highest sampled ground plus clearance, then adopts the closest neighbouring
    /// foundation top within the snap height. Example: hi = 10, so y = 10 + clearance; a neighbour
    /// 0.1 higher than that, inside the snap range, is returned instead, so adjoining slabs line
    /// up.
    /// </summary>
    static double FoundationHeightD(BuildContext ctx, int gx, int gz)
    {
        CellGroundD(ctx.Terrain, gx, gz, out _, out double hi);
        double y = hi + FoundationClearanceD;
        var nearby = new System.Collections.Generic.List<double>(4);
        for (int i = 0; i < 4; i++)
        {
            StructureState? other = ctx.Index.FoundationAt(gx + Dirs4[i, 0], gz + Dirs4[i, 1]);
            // Neighbours more than 0.1 below this cell's highest ground are ignored, so snapping
            // cannot sink the slab noticeably under its own terrain.
            if (other != null && other.y >= hi - 0.1)
                nearby.Add(other.y);
        }
        return Closest(nearby, y, FoundationSnapHeightD) ?? y;
    }

    /// <summary>Whether a structure's footprint lies inside the map.</summary>
    static bool InsideBounds(TerrainSampler terrain, StructureSpec s)
    {
        // A north edge spans x..x+C at fixed z, a west edge z..z+C at fixed x; a cell type needs
        // its whole square inside.
        var b = terrain.Bounds;
        double x = s.gx * C, z = s.gz * C;
        if (IsEdgeType(s.type))
        {
            double maxX = s.side == "n" ? x + C : x, maxZ = s.side == "n" ? z : z + C;
            return x >= b.minX && maxX <= b.maxX && z >= b.minZ && maxZ <= b.maxZ;
        }
        return x >= b.minX && x + C <= b.maxX && z >= b.minZ && z + C <= b.maxZ;
    }

    /// <summary>Standing trees near a point, or none when the host gives no lookup.</summary>
    static System.Collections.Generic.IEnumerable<TreeDef> TreesNear(BuildContext ctx, double x, double z, double radius)
        => ctx.StandingTreesNear == null
            ? System.Array.Empty<TreeDef>()
            : ctx.StandingTreesNear((float)x, (float)z, (float)radius) ?? System.Array.Empty<TreeDef>();

    struct Obstacle { public double X, Z, R; public string What; }

    /// <summary>
    /// Rocks are queried over a radius 2 larger than trees; a tree's trunk radius grows with its
    /// scale. Null entries and null results are skipped.
    /// </summary>
    static System.Collections.Generic.List<Obstacle> ObstaclesNear(BuildContext ctx, double x, double z, double radius)
    {
        var list = new System.Collections.Generic.List<Obstacle>();
        foreach (TreeDef t in TreesNear(ctx, x, z, radius))
            if (t != null) list.Add(new Obstacle { X = t.x, Z = t.z, R = TrunkRadiusD * t.scale, What = TreeInTheWay });
        if (ctx.SolidNodesNear != null)
        {
            System.Collections.Generic.IEnumerable<NodeDef>? nodes = ctx.SolidNodesNear((float)x, (float)z, (float)(radius + 2.0));
            if (nodes != null)
                foreach (NodeDef n in nodes)
                    if (n != null) list.Add(new Obstacle { X = n.x, Z = n.z, R = n.radius, What = RockInTheWay });
        }
        return list;
    }

    /// <summary>
    /// An obstacle blocks the cell when its centre lies in the cell square grown by its radius on
    /// every side, a square test that includes the grown corners.
    /// </summary>
    static string? ObstacleInCell(BuildContext ctx, int gx, int gz)
    {
        double cx = gx * C + C / 2, cz = gz * C + C / 2;
        foreach (Obstacle o in ObstaclesNear(ctx, cx, cz, C))
            if (o.X > gx * C - o.R && o.X < gx * C + C + o.R && o.Z > gz * C - o.R && o.Z < gz * C + C + o.R) return o.What;
        return null;
    }

    /// <summary>
    /// CenterD is only used to find the edge's midpoint for the search, so the wall type and zero
    /// height are placeholders. Along and across are measured from the edge's start point; an
    /// obstacle blocks if it lies within its radius plus half the wall thickness of the edge line,
    /// with the same margin past each end.
    /// </summary>
    static string? ObstacleOnEdge(BuildContext ctx, int gx, int gz, string side)
    {
        CenterD(new StructureSpec("wall", gx, gz, 0, side), out double ex, out _, out double ez);
        foreach (Obstacle o in ObstaclesNear(ctx, ex, ez, C))
        {
            double pastEnd = o.R + WallThicknessD / 2;
            double along = side == "n" ? o.X - gx * C : o.Z - gz * C;
            double across = side == "n" ? o.Z - gz * C : o.X - gx * C;
            if (along > -pastEnd && along < C + pastEnd && System.Math.Abs(across) < pastEnd) return o.What;
        }
        return null;
    }

    /// <summary>A position from a player is whatever they sent, so the first thing checked about it is
    /// that it is a number. NaN passes every comparison below as false, which is "not too far away".</summary>
    static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned, carrying the spec whenever
    /// one has been built so the host can still show where it would go. Each branch builds the
    /// snapped spec; the shared reach test at the end uses that spec's centre.
    /// </summary>
    public static PlacementResult Resolve(BuildContext ctx, string type, int gx, int gz, string? side, float yHint, Vec3f player)
    {
        if (!Finite(yHint)) return PlacementResult.Fail("Invalid position");
        if (!Finite(player.X) || !Finite(player.Y) || !Finite(player.Z)) return PlacementResult.Fail("Invalid position");
        TerrainSampler terrain = ctx.Terrain;
        StructureIndex index = ctx.Index;
        StructureSpec spec;

        if (type == "foundation")
        {
            double y = FoundationHeightD(ctx, gx, gz);
            spec = new StructureSpec(type, gx, gz, (float)y, null);
            if (!InsideBounds(terrain, spec)) return PlacementResult.Fail("Outside the map", spec);
            if (index.FoundationAt(gx, gz) != null) return PlacementResult.Fail("Already built here", spec);
            // A ceiling at about this height already closes the cell.
            foreach (StructureState ce in index.CeilingsAt(gx, gz))
                if (System.Math.Abs(ce.y - y) < FoundationThicknessD * 2) return PlacementResult.Fail("Already built here", spec);
            CellGroundD(terrain, gx, gz, out double lo, out double hi);
            // Slope is the spread between the nine sampled heights, so a cell whose highest and
            // lowest samples differ by more than the limit is refused.
            if (hi - lo > FoundationMaxSlopeD) return PlacementResult.Fail("Ground too steep", spec);
            string? tree = ObstacleInCell(ctx, gx, gz);
            if (tree != null) return PlacementResult.Fail(tree, spec);
        }
        else if (IsEdgeType(type))
        {
            // Only "n" and "w" name edges; south and east edges are the north or west edge of the
            // neighbouring cell, as CellEdges shows.
            if (side != "n" && side != "w") return PlacementResult.Fail("Invalid wall side");
            var tops = new System.Collections.Generic.List<double>();
            foreach ((int ex, int ez) in EdgeCells(gx, gz, side))
                foreach (float t in index.FloorTops(ex, ez)) tops.Add(t);
            foreach (StructureState w in index.WallsOnEdge(gx, gz, side)) tops.Add(w.y + H);   // stack
            // Nearest candidate within 1.6 of the hint: with tops 0.5 and 3.4, a hint of 2.9 picks
            // 3.4, and a hint of 1.9 picks 0.5, which is 1.4 away against 1.5.
            double? level = Closest(tops, yHint, 1.6);
            spec = new StructureSpec(type, gx, gz, (float)(level ?? yHint), side);
            if (level == null) return PlacementResult.Fail("Needs a foundation or ceiling", spec);
            if (!InsideBounds(terrain, spec)) return PlacementResult.Fail("Outside the map", spec);
            // A wall whose base is within H minus half a thickness of the new level overlaps it;
            // one exactly H below, the stacking case, passes.
            foreach (StructureState w in index.WallsOnEdge(gx, gz, side))
                if (System.Math.Abs(w.y - level.Value) < H - WallThicknessD / 2)
                    return PlacementResult.Fail("Already built here", spec);
            string? tree = ObstacleOnEdge(ctx, gx, gz, side);
            if (tree != null) return PlacementResult.Fail(tree, spec);
        }
        else if (type == "stairs")
        {
            // Stairs accept all four facings and default to "n" when no side is given.
            string dir = side ?? "n";
            if (dir != "n" && dir != "w" && dir != "s" && dir != "e") return PlacementResult.Fail("Invalid stair direction");
            var tops = new System.Collections.Generic.List<double>();
            foreach (float t in index.FloorTops(gx, gz)) tops.Add(t);
            double? level = Closest(tops, yHint, 1.6);
            spec = new StructureSpec(type, gx, gz, (float)(level ?? yHint), dir);
            if (level == null) return PlacementResult.Fail("Needs a foundation or ceiling", spec);
            if (!InsideBounds(terrain, spec)) return PlacementResult.Fail("Outside the map", spec);
            // Two stairs in one cell clash unless their bases are at least a storey apart, less
            // EPS.
            foreach (StructureState s in index.InCell(gx, gz))
                if (s.type == "stairs" && System.Math.Abs(s.y - level.Value) < H - EPS)
                    return PlacementResult.Fail("Already built here", spec);
            // A ceiling over the run would close the stairwell. One exactly at the foot is the ceiling this
            // is built from, and is what lets a tower go up cell after cell.
            foreach (StructureState c in index.CeilingsAt(gx, gz))
                if (c.y > level.Value + EPS && c.y <= level.Value + H + EPS) return PlacementResult.Fail("Leave the stairwell open", spec);
            string? tree = ObstacleInCell(ctx, gx, gz);
            if (tree != null) return PlacementResult.Fail(tree, spec);
        }
        else if (type == "ceiling")
        {
            // A ceiling sits on top of the walls around its cell or level with a neighbouring ceiling.
            var tops = new System.Collections.Generic.List<double>();
            foreach ((int ex, int ez, string es) in CellEdges(gx, gz))
                foreach (StructureState w in index.WallsOnEdge(ex, ez, es)) tops.Add(w.y + H);
            // Neighbouring ceilings offer their own level, so a ceiling can extend sideways from
            // another.
            for (int d = 0; d < 4; d++)
                foreach (StructureState c in index.CeilingsAt(gx + Dirs4[d, 0], gz + Dirs4[d, 1])) tops.Add(c.y);   // neighbour ceilings
            // A wider 2.5 window than walls and stairs use when matching the hint.
            double? level = Closest(tops, yHint, 2.5);
            spec = new StructureSpec(type, gx, gz, (float)(level ?? yHint), null);
            if (level == null) return PlacementResult.Fail("Needs walls to rest on", spec);
            if (!InsideBounds(terrain, spec)) return PlacementResult.Fail("Outside the map", spec);
            // 2.5 ceiling thicknesses, 0.5, is how close two ceilings in one cell may be before
            // they count as the same one.
            foreach (StructureState c in index.CeilingsAt(gx, gz))
                if (System.Math.Abs(c.y - level.Value) < CeilingThicknessD * 2.5) return PlacementResult.Fail("Already built here", spec);
            // A roof over a stairwell spoils it, so “Leave the stairwell open” has a reason.
            foreach (StructureState s in index.InCell(gx, gz))
                if (s.type == "stairs" && level.Value > s.y + EPS && level.Value <= s.y + H + EPS) return PlacementResult.Fail("Leave the stairwell open", spec);
            // A ceiling level with the foundation under it would sit inside that slab.
            StructureState? underneath = index.FoundationAt(gx, gz);
            if (underneath != null && System.Math.Abs(underneath.y - level.Value) < CeilingThicknessD * 2.5)
                return PlacementResult.Fail("Already built here", spec);
        }
        else return PlacementResult.Fail("Unknown structure");

        CenterD(spec, out double cx, out double cy, out double cz);
        // Reach is the straight-line distance from the player to the structure's centre, with EPS
        // of slack; NaN positions were already refused above.
        if (Hypot3(cx - player.X, cy - player.Y, cz - player.Z) > ReachD + EPS)
            return PlacementResult.Fail("Too far away", spec);
        return PlacementResult.Success(spec);
    }

    static double Hypot3(double a, double b, double c) => System.Math.Sqrt(a * a + b * b + c * c);

    /// <summary>Picks a placement from where the player aims: the aim point is nudged 30 cm toward the
    /// player to choose the cell, and an edge type tries that cell's edges nearest first.</summary>
    public static PlacementResult Suggest(BuildContext ctx, string type, Vec3f aim, Vec3f player)
    {
        double ax = aim.X, az = aim.Z;
        double dx = player.X - ax, dz = player.Z - az;
        double len = System.Math.Sqrt(dx * dx + dz * dz);
        // With the player directly above the aim, or a NaN offset, len becomes 1 and the nudge is
        // zero or NaN-free scaling of a zero vector.
        if (len == 0 || double.IsNaN(len)) len = 1;
        double px = ax + (dx / len) * 0.3, pz = az + (dz / len) * 0.3;
        (int gx, int gz) = CellOfPoint(px, pz);
        // Stairs face along the dominant horizontal axis from aim to player; tracing BoxesOf, a
        // player at greater x gives "w" with the tallest step at low x, so the flight always rises
        // away from the player.
        if (type == "stairs") return Resolve(ctx, type, gx, gz, System.Math.Abs(dx) > System.Math.Abs(dz) ? (dx > 0 ? "w" : "e") : (dz > 0 ? "n" : "s"), aim.Y, player);
        if (!IsEdgeType(type)) return Resolve(ctx, type, gx, gz, null, aim.Y, player);

        // Offsets of the unnudged aim inside the chosen cell; they may fall slightly outside 0..C
        // because the cell came from the nudged point.
        double fx = ax - gx * C, fz = az - gz * C;
        // Distances to the north, west, south (the next cell's north) and east (the next cell's
        // west) edges, with a fixed order to break ties.
        var cands = new System.Collections.Generic.List<(double Dist, int gx, int gz, string side, int order)>
        {
            (fz, gx, gz, "n", 0), (fx, gx, gz, "w", 1), (C - fz, gx, gz + 1, "n", 2), (C - fx, gx + 1, gz, "w", 3)
        };
        cands.Sort((a, b) => { int c = a.Dist.CompareTo(b.Dist); return c != 0 ? c : a.order.CompareTo(b.order); });
        PlacementResult? firstFail = null;
        foreach ((_, int cx, int cz, string side, _) in cands)
        {
            PlacementResult r = Resolve(ctx, type, cx, cz, side, aim.Y, player);
            if (r.Ok) return r;
            // The failure kept is that of the nearest edge; with four candidates it is always set
            // when no edge succeeds.
            firstFail ??= r;
        }
        return firstFail!;
    }

    /// <summary>
    /// The highest surface under the point that is no more than a step above the feet, or the
    /// terrain if none is.
    /// </summary>
    public static float SurfaceHeightAt(StructureIndex index, TerrainSampler terrain, float x, float z, float feetY)
        => (float)SurfaceHeightAtD(index, terrain, x, z, feetY);
    internal static double SurfaceHeightAtD(StructureIndex index, TerrainSampler terrain, double x, double z, double feetY)
    {
        double best = terrain.HeightAt64(x, z);
        var near = NearBuf;
        // Structures are gathered within 0.5 of the point; the list is cleared at the end so the
        // thread-static buffer starts empty next time.
        index.NearInto(x, z, 0.5, near);
        BoxD[] buf = BoxBuf;
        for (int i = 0; i < near.Count; i++)
        {
            int n = BoxesOf(near[i], terrain, buf);
            for (int k = 0; k < n; k++)
            {
                BoxD b = buf[k];
                // The footprint test is inclusive, so a point on a box's edge counts as on it.
                if (x < b.MinX || x > b.MaxX || z < b.MinZ || z > b.MaxZ) continue;
                // Example: feet at 1.0 with a 0.6 step, a box top at 1.5 becomes the surface, one
                // at 1.7 is left to collision.
                if (b.MaxY <= feetY + StepHeightD && b.MaxY > best) best = b.MaxY;
            }
        }
        near.Clear();
        return best;
    }

    public static void CollideCylinder(StructureIndex index, TerrainSampler terrain, ref float x, ref float z, float feetY, float radius, float height)
    {
        // The float position is widened, pushed, then narrowed back into the caller's variables.
        double px = x, pz = z;
        CollideCylinderD(index, terrain, ref px, ref pz, feetY, radius, height);
        x = (float)px; z = (float)pz;
    }
    internal static void CollideCylinderD(StructureIndex index, TerrainSampler terrain, ref double px, ref double pz, double feetY, double radius, double height)
    {
        double r = radius;
        var near = NearBuf;
        BoxD[] buf = BoxBuf;
        // Two passes because pushing out of one box can move the cylinder into another.
        for (int pass = 0; pass < 2; pass++)
        {
            // Computed before NearInto fills the list, since SurfaceHeightAtD fills and clears the
            // same thread-static list and box buffer.
            double ground = System.Math.Max(feetY, SurfaceHeightAtD(index, terrain, px, pz, feetY));
            index.NearInto(px, pz, r + 1.0, near);
            for (int i = 0; i < near.Count; i++)
            {
                int n = BoxesOf(near[i], terrain, buf);
                for (int k = 0; k < n; k++)
                {
                    BoxD b = buf[k];
                    // Boxes low enough to step onto are skipped. For stairs the limit uses the
                    // ground under the walker, never lower than the feet, so climbing steps does
                    // not count as hitting them.
                    if (b.MaxY <= (near[i].type == "stairs" ? ground + 1e-6 : feetY) + StepHeightD) continue;
                    // Boxes entirely above the head are skipped.
                    if (b.MinY >= feetY + height) continue;
                    // Closest point of the box footprint to the cylinder axis; if it lies within
                    // the radius the axis is pushed out along that direction to exactly the
                    // radius.
                    double cx = System.Math.Min(System.Math.Max(px, b.MinX), b.MaxX);
                    double cz = System.Math.Min(System.Math.Max(pz, b.MinZ), b.MaxZ);
                    double dx = px - cx, dz = pz - cz;
                    double d2 = dx * dx + dz * dz;
                    if (d2 >= r * r) continue;
                    if (d2 > 1e-8)
                    {
                        double d = System.Math.Sqrt(d2);
                        px = cx + (dx / d) * r; pz = cz + (dz / d) * r;
                    }
                    else
                    {
                        // The axis is inside the footprint, so there is no direction to push
                        // along; it leaves through the nearest face, ties favouring -x, then +x,
                        // then -z.
                        double best = px - b.MinX, outX = b.MinX - r, outZ = pz;
                        double right = b.MaxX - px;
                        if (right < best) { best = right; outX = b.MaxX + r; outZ = pz; }
                        double near2 = pz - b.MinZ;
                        if (near2 < best) { best = near2; outX = px; outZ = b.MinZ - r; }
                        double far = b.MaxZ - pz;
                        if (far < best) { best = far; outX = px; outZ = b.MaxZ + r; }
                        px = outX; pz = outZ;
                    }
                }
            }
        }
        near.Clear();
    }

    /// <summary>Whether a structure stands within <paramref name="radius"/> of a point on the ground.
    /// Ceilings, and walls or doorframes on an upper storey, do not count.</summary>
    public static bool BlocksGround(StructureIndex index, TerrainSampler terrain, float x, float z, float radius)
    {
        // The storey test compares against the terrain at the point, not any floor built there.
        double ground = terrain.HeightAt64(x, z);
        var near = NearBuf;
        BoxD[] buf = BoxBuf;
        index.NearInto(x, z, radius, near);
        // The finally block clears the shared list even on the early return.
        try
        {
            for (int i = 0; i < near.Count; i++)
            {
                StructureState s = near[i];
                // A ceiling is overhead, not in the way on the ground.
                if (s.type == "ceiling") continue;
                // A wall or doorframe standing more than a storey above the ground is on an upper floor.
                if (IsEdgeType(s.type) && s.y > ground + H) continue;
                int n = BoxesOf(s, terrain, buf);
                for (int k = 0; k < n; k++)
                {
                    BoxD b = buf[k];
                    // The footprint is grown by the radius on every side, a square test.
                    if (x > b.MinX - radius && x < b.MaxX + radius && z > b.MinZ - radius && z < b.MaxZ + radius) return true;
                }
            }
            return false;
        }
        finally { near.Clear(); }
    }

    /// <summary>
    /// Heights within EPS are treated as equal, absorbing float rounding in stored y values.
    /// </summary>
    static bool SameHeight(double a, double b) => System.Math.Abs(a - b) <= EPS;

    /// <summary>A wall or doorframe stands on a floor top of either cell beside its edge, or on another wall
    /// directly below it on the same edge.</summary>
    static bool EdgeSupported(StructureIndex index, StructureState s)
    {
        foreach ((int ex, int ez) in EdgeCells(s.gx, s.gz, s.side))
            foreach (float t in index.FloorTops(ex, ez))
                if (SameHeight(t, s.y)) return true;
        foreach (StructureState w in index.WallsOnEdge(s.gx, s.gz, s.side))
            if (w.id != s.id && SameHeight(w.y + H, s.y)) return true;
        return false;
    }

    /// <summary>A ceiling rests on a wall running along any of its edges at that height.</summary>
    static bool CeilingRestsOnWall(StructureIndex index, StructureState c)
    {
        foreach ((int ex, int ez, string side) in CellEdges(c.gx, c.gz))
            foreach (StructureState w in index.WallsOnEdge(ex, ez, side))
                if (SameHeight(w.y + H, c.y)) return true;
        return false;
    }

    /// <summary>
    /// Foundations always stand; stairs need a floor top of their own cell at their base; edges
    /// defer to EdgeSupported; only ceilings reach the flood fill below.
    /// </summary>
    public static bool IsSupported(StructureIndex index, StructureState s)
    {
        if (s.type == "foundation") return true;
        if (s.type == "stairs")
        {
            foreach (float t in index.FloorTops(s.gx, s.gz))
                if (SameHeight(t, s.y)) return true;
            return false;
        }
        if (IsEdgeType(s.type)) return EdgeSupported(index, s);

        // A ceiling holds if it, or a ceiling joined to it at the same height, rests on a wall.
        var group = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { s.id };
        var queue = new System.Collections.Generic.Queue<StructureState>();
        queue.Enqueue(s);
        while (queue.Count > 0 && group.Count <= 400)
        {
            StructureState cur = queue.Dequeue();
            if (CeilingRestsOnWall(index, cur)) return true;
            for (int d = 0; d < 4; d++)
                foreach (StructureState n in index.CeilingsAt(cur.gx + Dirs4[d, 0], cur.gz + Dirs4[d, 1]))
                    if (!group.Contains(n.id) && SameHeight(n.y, cur.y)) { group.Add(n.id); queue.Enqueue(n); }
        }
        return false;
    }

    /// <summary>
    /// Gathers every structure within radiusCells of each given cell, a 13×13 square for the
    /// default 6, deduplicated by id with the first-seen order kept and the last seen instance
    /// stored. Support is judged only against what this window holds.
    /// </summary>
    public static System.Collections.Generic.List<StructureState> FindUnsupported(StructureIndex index, System.Collections.Generic.IEnumerable<(int gx, int gz)> cells, int radiusCells = 6)
    {
        var lost = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var out_ = new System.Collections.Generic.List<StructureState>();
        // A scratch index, so removals during the search never touch the caller's index.
        var sim = new StructureIndex();
        var order = new System.Collections.Generic.List<string>();   // first-seen order
        var seeds = new System.Collections.Generic.Dictionary<string, StructureState>(System.StringComparer.Ordinal);
        foreach ((int cgx, int cgz) in cells)
            for (int dz = -radiusCells; dz <= radiusCells; dz++)
                for (int dx = -radiusCells; dx <= radiusCells; dx++)
                    foreach (StructureState s in index.InCell(cgx + dx, cgz + dz))
                    {
                        if (!seeds.ContainsKey(s.id)) order.Add(s.id);
                        seeds[s.id] = s;
                    }
        foreach (string id in order) sim.Add(seeds[id]);

        bool changed = true;
        // Removing one structure can strand one earlier in the order, so passes repeat until one
        // removes nothing. Example: a ceiling listed before the wall it rests on survives pass
        // one, the wall falls, and the ceiling falls in pass two. The result lists structures in
        // the order they fell.
        while (changed)
        {
            changed = false;
            foreach (string id in order)
            {
                StructureState s = seeds[id];
                if (lost.Contains(s.id)) continue;
                if (IsSupported(sim, s)) continue;
                lost.Add(s.id); sim.Remove(s.id); out_.Add(s);
                changed = true;
            }
        }
        return out_;
    }

    /// <summary>
    /// Single-cell form of the search above.
    /// </summary>
    public static System.Collections.Generic.List<StructureState> FindUnsupported(StructureIndex index, int gx, int gz, int radiusCells = 6)
        => FindUnsupported(index, new[] { (gx, gz) }, radiusCells);
}
