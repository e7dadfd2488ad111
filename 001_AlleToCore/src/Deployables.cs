using System;
using System.Collections.Generic;

namespace AlleTo.Core
{
    /// <summary>One placeable kind. Radius drives the ground footprint check; Height its standing
    /// collision.</summary>
    public sealed class DeployableDef
    {
        public string Type;
        public string Name;
        public float Radius;
        /// <summary>Standing collision height; 0 means flat stuff (sleeping bag).</summary>
        public float Height;
        /// <summary>Container slot count; 0 for non-container deployables.</summary>
        public int Slots;
        /// <summary>Use/open range from the eye.</summary>
        public float UseRange;
        /// <summary>
        /// Double copies of Radius and Height, set together by Def. Placement maths reads these, so
        /// no threshold shifts through float widening.
        /// </summary>
        internal double RadiusD;
        internal double HeightD;
    }

    /// <summary>What a placed deployable networks: position, yaw, owner, and the lit flag.
    /// <c>attachment</c> is present for deployables that rest on a vessel deck — <c>(x, y, z, yaw)</c>
    /// are then floor-local coordinates.</summary>
    [Serializable]
    public sealed class DeployableState
    {
        public string id;
        public string type;
        public float x;
        public float y;
        public float z;
        public float yaw;
        public string owner;
        public VesselAttachment attachment;
        /// <summary>Campfire burning.</summary>
        public bool lit;
    }

    /// <summary>Campfire cooking state (spec §4.17). <c>product</c> is the output type;
    /// <c>progress</c> [0,1] is the UI bar.</summary>
    [Serializable]
    public sealed class CookingInfo
    {
        public int slot;
        public string product;
        public float progress;
    }

    /// <summary>A hide soaking on a rack (spec §4.18). <c>readyAt</c> is absolute server time ms;
    /// <c>progress</c> [0,1] and <c>ready</c> are what the UI reads.</summary>
    [Serializable]
    public sealed class TanningInfo
    {
        public double readyAt;
        public float progress;
        public bool ready;
    }

    /// <summary>A container's live view: nullable slots aligned by index, lit flag, campfire fuel
    /// remainder, and the cooking/tanning progress.</summary>
    public sealed class ContainerView
    {
        public string id;
        public string type;
        public List<ItemStack> slots;
        public bool lit;
        public float fuelSeconds;
        public string activeFuel;
        public CookingInfo cooking;
        public TanningInfo tanning;
    }

    /// <summary>Placement outcome. <c>HasSpec</c> tells server code whether the spec fields are usable:
    /// refusals reached before a position is known (invalid input, unknown item) carry no spec at all.</summary>
    public sealed class DeployResult
    {
        public bool Ok;
        public string Reason;
        public bool HasSpec;
        public VesselAttachment Attachment;
        public float X;
        public float Y;
        public float Z;
        public float Yaw;

        public override string ToString()
        {
            return (Ok ? "ok" : "refused '" + Reason + "'") + (HasSpec ? " (" + X + ", " + Y + ", " + Z + ") yaw " + Yaw : "");
        }
    }

    /// <summary>
    /// Hand-placed gear (spec §4.15c): the deployable kinds and their placement rules — range,
    /// map bounds, water and slope, structures, trees, rocks and other deployables.
    /// <see cref="Resolve"/> never mutates a caller-owned list.
    /// </summary>
    public static class Deployables
    {
        private const double ReachD = GameConfig.DeployReach;
        /// <summary>
        /// Same value as GameConfig.DeployMaxSlope, kept as a double literal, because widening the
        /// float 0.8f would give 0.800000011920929.
        /// </summary>
        private const double MaxSlopeD = 0.8;
        private const double TrunkRadiusD = 0.35; // standing trunk, GameConfig.TreeTrunkRadius as double

        /// <summary>
        /// useRange defaults to GameConfig.DeployUseRange (3); only the workbench passes its own
        /// (4).
        /// </summary>
        private static DeployableDef Def(string type, string name, double radius, double height,
                                         int slots, float useRange = GameConfig.DeployUseRange)
        {
            return new DeployableDef
            {
                Type = type, Name = name, Radius = (float)radius, Height = (float)height,
                Slots = slots, UseRange = useRange, RadiusD = radius, HeightD = height,
            };
        }

        /// <summary>
        /// Type must be unique: BuildIndex keeps the last entry for a repeated key, while All still
        /// lists both.
        /// </summary>
        private static readonly DeployableDef[] Defs =
        {
            Def("tanning_rack", "Tanning Rack", 0.80, 1.60, 8),
            Def("workbench", "Workbench", 0.75, 0.95, 4, 4f),
            Def("campfire", "Campfire", 0.55, 0.35, 8),
            Def("large_storage_box", "Large Storage Chest", 0.85, 1.02, 100),
            Def("storage_box", "Small Storage Box", 0.50, 0.60, 20),
            Def("sleeping_bag", "Sleeping Bag", 0.60, 0.0, 0),
            Def("furnace", "Furnace", 0.80, 1.60, 10),
        };

        private static readonly Dictionary<string, DeployableDef> ByType = BuildIndex();
        public static readonly IReadOnlyList<DeployableDef> All = Array.AsReadOnly(Defs);

        private static Dictionary<string, DeployableDef> BuildIndex()
        {
            // Ordinal, so type lookups are case-sensitive and culture-free.
            Dictionary<string, DeployableDef> map = new Dictionary<string, DeployableDef>(StringComparer.Ordinal);
            foreach (DeployableDef d in Defs)
            {
                map[d.Type] = d;
            }
            return map;
        }

        public static DeployableDef Get(string type)
        {
            DeployableDef def;
            // A null or unknown type gives null rather than an exception, so every caller must
            // handle null.
            return type != null && ByType.TryGetValue(type, out def) ? def : null;
        }

        /// <summary>True for storage deployables.</summary>
        public static bool IsContainer(string type)
        {
            DeployableDef d = Get(type);
            // Slots > 0 is the container test, so campfire, furnace and tanning rack count; the
            // sleeping bag (0) does not.
            return d != null && d.Slots > 0;
        }

        private static bool Finite(double v)
        {
            return !(double.IsNaN(v) || double.IsInfinity(v));
        }

        private static double Hypot2(double a, double b)
        {
            return Math.Sqrt(a * a + b * b);
        }

        private static double Hypot3(double a, double b, double c)
        {
            return Math.Sqrt(a * a + b * b + c * c);
        }

        private static double SlopeAtD(TerrainSampler t, double x, double z)
        {
            // Central differences over 1 unit (±0.5) divided by BuildCell/3 = 1, so each term is
            // rise per unit of run. Example: a rise of 0.6 along x and 0.6 along z gives 0.85,
            // over MaxSlopeD.
            double gx = (t.HeightAt64(x + 0.5, z) - t.HeightAt64(x - 0.5, z)) / (GameConfig.BuildCell / 3d);
            double gz = (t.HeightAt64(x, z + 0.5) - t.HeightAt64(x, z - 0.5)) / (GameConfig.BuildCell / 3d);
            return Hypot2(gx, gz);
        }

        private static DeployResult Fail(string reason)
        {
            // No-spec refusal for failures before a position is worked out: HasSpec stays false
            // and X/Y/Z/Yaw stay 0.
            return new DeployResult { Ok = false, Reason = reason };
        }

        private static DeployResult Fail(string reason, double x, double y, double z, double yaw)
        {
            return new DeployResult
            { Ok = false, Reason = reason, HasSpec = true, X = (float)x, Y = (float)y, Z = (float)z, Yaw = (float)yaw };
        }

        /// <summary>The placement gates, in refusal-priority order.</summary>
        public static DeployResult Resolve(BuildContext ctx, IEnumerable<DeployableState> nearby,
                                           string type, float x, float z, float yaw, Vec3f player)
        {
            // Widened once; every later check runs in double on these copies.
            double sx = x, sz = z, syaw = yaw;
            if (!Finite(sx) || !Finite(sz) || !Finite(syaw) || !Finite(player.X) || !Finite(player.Y) || !Finite(player.Z))
            {
                return Fail("Invalid position");
            }
            // Refused ahead of Get, so the rack keeps its definition. Get and IsContainer still
            // resolve it, and placed racks still block in the overlap check below.
            if (type == "tanning_rack")
            {
                // Retired (spec §4.18): still in the table, refused by placement.
                return Fail("Tanning racks have been retired");
            }
            DeployableDef def = Get(type);
            if (def == null)
            {
                return Fail("Unknown item");
            }

            TerrainSampler t = ctx.Terrain;
            StructureIndex index = ctx.Index;
            // Standing height at the point, found from player.Y + 1; it may be a structure top
            // rather than terrain. The gates below run in refusal-priority order, so reordering
            // changes the reason the player sees.
            double y = Building.SurfaceHeightAtD(index, t, sx, sz, player.Y + 1d);
            // The radius is the margin, so the whole footprint, not just the centre, must lie
            // inside Bounds.
            if (!InBoundsD(t, sx, sz, def.RadiusD))
            {
                return Fail("Outside the map", sx, y, sz, syaw);
            }
            if (Hypot3(sx - player.X, y - player.Y, sz - player.Z) > ReachD)
            {
                return Fail("Too far away", sx, y, sz, syaw);
            }
            double ground = t.HeightAt64(sx, sz);
            // Within 1 cm of the terrain counts as ground placement, where the ground must also
            // clear sea level by 0.15. Anything higher rests on a structure and skips the water
            // and slope gates.
            if (Math.Abs(y - ground) < 0.01)
            {
                // Resting on the terrain itself: the water and slope rules apply.
                if (ground < t.SeaLevel + 0.15)
                {
                    return Fail("Not in the water", sx, y, sz, syaw);
                }
                if (SlopeAtD(t, sx, sz) > MaxSlopeD)
                {
                    return Fail("Ground too steep", sx, y, sz, syaw);
                }
            }
            double cx = sx, cz = sz;
            // Pushes the footprint circle out of nearby structures; a shift of more than 2 cm
            // means an overlap. Height is floored at 0.5 so the flat sleeping bag (0) still gets a
            // collision column.
            Building.CollideCylinderD(index, t, ref cx, ref cz, y, def.RadiusD, Math.Max(def.HeightD, 0.5));
            if (Hypot2(cx - sx, cz - sz) > 0.02)
            {
                return Fail("Blocked by a structure", sx, y, sz, syaw);
            }

            // Trunks are collision but not in the structure index.
            if (ctx.StandingTreesNear != null)
            {
                // The search radius is footprint + 1, which covers trunks whose TrunkRadiusD ×
                // scale is at most 1, i.e. scale up to about 2.86.
                var trees = ctx.StandingTreesNear(x, z, (float)(def.RadiusD + 1.0));
                if (trees != null)
                {
                    foreach (var tree in trees)
                    {
                        if (tree != null && Hypot2(tree.x - sx, tree.z - sz) < def.RadiusD + TrunkRadiusD * tree.scale)
                        {
                            return Fail("A tree is in the way", sx, y, sz, syaw);
                        }
                    }
                }
            }
            // Solid resource nodes (rocks).
            if (ctx.SolidNodesNear != null)
            {
                // The search radius is footprint + 2, so only rocks with radius at most 2 are sure
                // to be returned.
                var nodes = ctx.SolidNodesNear(x, z, (float)(def.RadiusD + 2.0));
                if (nodes != null)
                {
                    foreach (var n in nodes)
                    {
                        if (n != null && Hypot2(n.x - sx, n.z - sz) < def.RadiusD + n.radius)
                        {
                            return Fail("A rock is in the way", sx, y, sz, syaw);
                        }
                    }
                }
            }
            // ~10% overlap allowed: many small props next to each other stay placeable.
            if (nearby != null)
            {
                foreach (DeployableState other in nearby)
                {
                    DeployableDef otherDef = other != null ? Get(other.type) : null;
                    // Only items within 1 unit of height conflict, so gear on different floors may
                    // share x/z. Example: two campfires need centres at least (0.55 + 0.55) × 0.9
                    // = 0.99 apart.
                    if (otherDef != null && Math.Abs(other.y - y) < 1.0
                        && Hypot2(other.x - sx, other.z - sz) < (def.RadiusD + otherDef.RadiusD) * 0.9)
                    {
                        return Fail("Too close to another item", sx, y, sz, syaw);
                    }
                }
            }
            // Returns the caller's float x, z and yaw untouched (no snapping); only Y comes from
            // the surface probe.
            return new DeployResult { Ok = true, HasSpec = true, X = x, Y = (float)y, Z = z, Yaw = yaw };
        }

        /// <summary>Footprint must sit inside the playable area, margin included.</summary>
        private static bool InBoundsD(TerrainSampler t, double x, double z, double margin)
        {
            // Edges are inclusive: a footprint that exactly touches the margin counts as inside.
            return x >= t.Bounds.minX + margin && x <= t.Bounds.maxX - margin
                && z >= t.Bounds.minZ + margin && z <= t.Bounds.maxZ - margin;
        }

    }
}
