using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AlleTo.Core
{
    // The deterministic node list a cell sends on connect, and the persisted
    // depletion state for one node. Positions / rotation / scale are floats;
    // hp is an integer.
    [Serializable]
    public sealed class NodeDef
    {
        public string id;     // "<kind>_<cx>_<cz>_<k>"
        public string kind;   // pebble | rock | ore | iron
        public int cx;
        public int cz;
        public int k;
        public float x;
        public float y;       // collision/anchor base
        public float z;
        public float scale;
        public float rot;
        public float radius;
        public float height;
    }

    [Serializable]
    public sealed class NodeList { public List<NodeDef> nodes; }

    [Serializable]
    public sealed class NodeState
    {
        public string id;
        public int hp;
        public bool depleted;

        public NodeState() { }
        public NodeState(string id, int hp, bool depleted)
        {
            this.id = id; this.hp = hp; this.depleted = depleted;
        }
    }

    public sealed class NodeKindDef
    {
        public string Id;
        public string Interaction;     // "use" or "hit"
        public int Hp;
        public IReadOnlyDictionary<string, int> PerHit;
        public IReadOnlyDictionary<string, int> OnBreak;
        public int RegrowSeconds;
        public bool Solid;
        public float Range;
        public string Name;

        public bool IsUse { get { return Interaction == "use"; } }
        public bool IsHit { get { return Interaction == "hit"; } }
    }

    // Pure deterministic resource-node rules, shared by the authoritative
    // server and the local-play host: constants, the loot/yield rules, the
    // cell-id parse, and the collision/surface maths. Returns plain data only.
    public static class Nodes
    {
        public const string Pebble = "pebble";
        public const string Rock = "rock";
        public const string Ore = "ore";
        public const string Iron = "iron";

        public const string InteractionUse = "use";
        public const string InteractionHit = "hit";

        // Ore spawn tuning shared with the placement code.
        public const float OreMinElevationRealM = 100f;
        public const float OreChanceHigh = 0.5f;

        // Catalog order.
        private static readonly NodeKindDef[] Defs =
        {
            new NodeKindDef
            {
                // Kind ids must be unique; BuildIndex keeps the last entry on a duplicate.
                Id = "iron", Interaction = InteractionHit, Hp = 5,
                PerHit = new Dictionary<string, int> { ["iron_ore"] = 1 },
                OnBreak = new Dictionary<string, int> { ["iron_ore"] = 3, ["stone"] = 3 },
                RegrowSeconds = 1200, Solid = true, Range = 3.2f, Name = "Iron Ore Rock"
            },
            new NodeKindDef
            {
                Id = Pebble, Interaction = InteractionUse, Hp = 1,
                // Pebbles yield nothing per press.
                PerHit = new Dictionary<string, int>(),
                OnBreak = new Dictionary<string, int> { ["stone"] = 1 },
                RegrowSeconds = 300, Solid = false, Range = 2.4f, Name = "Pebbles"
            },
            new NodeKindDef
            {
                Id = Rock, Interaction = InteractionHit, Hp = 5,
                // Rock hits yield stone; the break grants 5 more.
                PerHit = new Dictionary<string, int> { ["stone"] = 1 },
                OnBreak = new Dictionary<string, int> { ["stone"] = 5 },
                RegrowSeconds = 900, Solid = true, Range = 3.2f, Name = "Rock"
            },
            new NodeKindDef
            {
                Id = Ore, Interaction = InteractionHit, Hp = 5,
                PerHit = new Dictionary<string, int> { ["copper_ore"] = 1 },
                OnBreak = new Dictionary<string, int> { ["copper_ore"] = 3, ["stone"] = 3 },
                RegrowSeconds = 1200, Solid = true, Range = 3.2f, Name = "Copper Ore Rock"
            }
        };

        private static Dictionary<string, NodeKindDef> BuildIndex()
        {
            var m = new Dictionary<string, NodeKindDef>(StringComparer.Ordinal);
            // Ordinal keys, so kind lookup is case-sensitive and culture-independent.
            foreach (var d in Defs) m[d.Id] = d;
            return m;
        }

        private static readonly Dictionary<string, NodeKindDef> ByKind = BuildIndex();

        public static readonly IReadOnlyList<NodeKindDef> All = Array.AsReadOnly(Defs);

        // ---------- kind + loot/yield rules ----------

        public static NodeKindDef Kind(string kind)
        {
            // Unknown or null kinds give null, which callers treat as not solid and not
            // harvestable.
            if (kind == null) return null;
            NodeKindDef d;
            return ByKind.TryGetValue(kind, out d) ? d : null;
        }

        public static NodeKindDef Kind(NodeDef node)
        {
            if (node == null) return null;
            return Kind(node.kind);
        }

        public static bool IsSolid(string kind)
        {
            var d = Kind(kind);
            return d != null && d.Solid;
        }

        // Can the held item count as a valid hit on this node? Use-kinds are
        // always harvestable (interaction "use"); hit-kinds need a harvesting tool.
        public static bool CanHarvest(string kind, ItemDef held)
        {
            var d = Kind(kind);
            if (d == null) return false;
            if (d.IsUse) return true;
            // Hit kinds need a tool with HarvestsRocks; a bare hand (null) fails.
            return held != null && held.HarvestsRocks;
        }

        // A tool's gather bonus, multiplying a node's grants; 1 without a bonus.
        public static double GatherMultiplier(ItemDef held)
        {
            // Zero or negative multipliers fall back to 1, so a tool can never cancel out a yield.
            return held != null && held.GatherMultiplier > 0 ? held.GatherMultiplier : 1.0;
        }

        // Per-strike grant (yield) as item-id -> count. multiplier is the holder's
        // GatherMultiplier; slope is the terrain slope at the node (a broken Rock
        // on steep enough ground also grants flint).
        public static Dictionary<string, int> Yield(string kind, bool breaking, double multiplier = 1.0, double slope = 0)
        {
            var output = new Dictionary<string, int>(StringComparer.Ordinal);
            var d = Kind(kind);
            if (d == null) return output;

            // The breaking strike gets both the per-hit and the break grants, so a Rock's last hit
            // gives 1 + 5 = 6 stone.
            Add(output, d.PerHit, multiplier);
            if (breaking) Add(output, d.OnBreak, multiplier);

            // Breaking Rock on a slope of 0.08 or more uncovers flint.
            if (kind == Rock && breaking && slope >= GameConfig.PrimitiveFlintMinSlope) output["flint"] = 1;
            return output;
        }

        // output[key] = (output[key] ?? 0) + round(src * multiplier) for each entry.
        private static void Add(Dictionary<string, int> output, IReadOnlyDictionary<string, int> src, double multiplier)
        {
            foreach (var kv in src)
            {
                output.TryGetValue(kv.Key, out var cur);
                // Each count is rounded on its own before adding: 1 * 1.5 = 1.5 rounds to 2.
                output[kv.Key] = cur + JsRound(kv.Value * multiplier);
            }
        }

        // Math.floor(v + 0.5) rounding.
        private static int JsRound(double v)
        {
            // Halves always round up, -0.5 goes to 0, unlike Math.Round's banker's rounding where
            // 2.5 gives 2.
            return (int)Math.Floor(v + 0.5);
        }

        // ---------- cell-id parse (node vs structure id) ----------

        // Node cell ids are "<kind>_CX_CZ_i" (pebble, rock, ore, iron) with possibly-negative
        // CX/CZ; this recovers the cell from the id.
        private static readonly Regex CellRe =
            new Regex(@"^(?:pebble|rock|ore|iron)_(-?\d+)_(-?\d+)_\d+$", RegexOptions.CultureInvariant);

        public static bool TryCell(string id, out int cx, out int cz)
        {
            cx = 0;
            cz = 0;
            if (id == null) return false;
            var m = CellRe.Match(id);
            if (!m.Success) return false;
            // Digits that fit the regex can still overflow int, in which case this returns false.
            return int.TryParse(m.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out cx)
                && int.TryParse(m.Groups[2].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out cz);
        }

        // ---------- collision / surface maths ----------

        // A node top higher than this above your feet is too tall to step onto.
        private const double StepHeightD = 0.6;

        // A node's walkable top — base y plus height, but only for solid nodes.
        public static float TopY(NodeDef n)
        {
            // Non-solid nodes report -Infinity, so they never act as a floor.
            if (n == null || !IsSolid(n.kind)) return float.NegativeInfinity;
            return (float)(n.y + n.height);
        }

        // The walking surface under (x, z): the top of the highest solid node you
        // are within reach of horizontally and can step onto from feet at feetY.
        // -Inf = bare ground.
        public static float SurfaceAt(IEnumerable<NodeDef> nodes, float x, float z, float feetY)
        {
            double s = SurfaceAtD(nodes, x, z, feetY);
            return double.IsNegativeInfinity(s) ? float.NegativeInfinity : (float)s;
        }

        internal static double SurfaceAtD(IEnumerable<NodeDef> nodes, double x, double z, double feetY)
        {
            double best = double.NegativeInfinity;
            if (nodes == null) return best;
            foreach (var n in nodes)
            {
                if (n == null || !IsSolid(n.kind)) continue;
                double top = n.y + n.height;
                // Tops more than 0.6 above the feet cannot be stepped onto, and CollideD pushes
                // the body out of them instead.
                if (top > feetY + StepHeightD) continue;            // too tall a step from here
                // The cheaper height test runs before the distance test; a tie keeps the earlier
                // node.
                if (top <= best) continue;
                // 0.9 of the radius, so the body must be well over the node before it stands on
                // it.
                if (Hypot(x - n.x, z - n.z) > n.radius * 0.9) continue;
                best = top;
            }
            return best;
        }

        // Push a capsule's centre out of any solid node too tall to step onto
        // whose height range overlaps the capsule's [feetY, feetY+height].
        // Mutates (x, z). Deterministic.
        public static void Collide(IEnumerable<NodeDef> nodes, ref float x, ref float z,
                                   float feetY, float radius, float height)
        {
            double cx = x, cz = z;
            // Done in double so the float-only and double-only callers share one result.
            CollideD(nodes, ref cx, ref cz, feetY, radius, height);
            x = (float)cx;
            z = (float)cz;
        }

        internal static void CollideD(IEnumerable<NodeDef> nodes, ref double x, ref double z,
                                      double feetY, double radius, double height)
        {
            if (nodes == null) return;
            foreach (var n in nodes)
            {
                if (n == null || !IsSolid(n.kind)) continue;
                // Uses the same 0.6 step threshold as SurfaceAtD, so each node is either a floor
                // or a wall, never both.
                if (n.y + n.height <= feetY + StepHeightD) continue; // a step you can climb onto, not a wall to be pushed off
                // 0.3 of slack below the node base before the head counts as passing under it.
                if (feetY + height < n.y - 0.3) continue;             // overhang you walk under
                double dx = x - n.x, dz = z - n.z;
                double d = Hypot(dx, dz);
                double r = n.radius + radius;
                if (d >= r) continue;
                // A centre exactly on the node would divide by zero, so it is pushed out along +x.
                if (d < 1e-6) { x = n.x + r; continue; }
                // Only the distance is corrected, not the direction: the centre lands exactly on
                // the combined radius.
                x = n.x + dx / d * r;
                z = n.z + dz / d * r;
            }
        }

        private static double Hypot(double a, double b)
        {
            return Math.Sqrt(a * a + b * b);
        }
    }
}
