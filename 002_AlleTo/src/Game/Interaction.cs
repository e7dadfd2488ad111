using System;
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.View;
using UnityEngine;

namespace AlleTo.Game
{
    // What's under the crosshair, plus the swing itself. Each kind of target has a highlight, a
    // prompt, and a message; how it's aimed at is the only difference.
    public sealed class Interaction
    {
        enum Look { World, Body, Missing }

        private readonly TreeIndex trees;
        private readonly ITreeView treeView;
        private readonly RemoteEntities entities;
        private readonly NetClient net;
        private readonly List<TreeDef> near = new List<TreeDef>(32);
        private readonly List<CreatureInfo> creatures = new List<CreatureInfo>(32);
        private readonly List<PlayerInfo> players = new List<PlayerInfo>(32);
        private const float FrontDot = 0.35f;
        private const float MaxDy = 2.5f;
        private const string TreeLabel = "Aleppo pine";
        public const float StructureReachSlack = 0.6f;
        private string highlighted;
        private bool canChop;
        private string heldName;
        private bool canDamageStructures;
        private bool repairing;
        private bool prone;
        private float aimX, aimY, aimZ;
        private StructureIndex structures;
        // Whether the held tool mines rock.
        private bool canMine;
        public NodeIndex Nodes;
        public string HighlightNodeId { get { return Target.Kind == AimKind.Node && canMine && !prone ? Target.Id : null; } }
        public AlleTo.View.INodeView NodeView;
        public string LastNodeHitId { get; private set; }
        public double LastNodeHitMs { get; private set; } = double.NegativeInfinity;
        public string LastStructureHitId { get; private set; }
        public double LastStructureHitMs { get; private set; } = double.NegativeInfinity;
        public System.Action<string, float, float, float> StructureHitEffect;
        private double lastSwingMs = double.NegativeInfinity;
        // Melee reach of the held weapon — unarmed when nothing's held.
        private float reach = GameConfig.MeleeRange;

        public Stamina Stamina;
        public Interaction(TreeIndex trees, ITreeView treeView, RemoteEntities entities, NetClient net, StructureIndex structures = null)
        {
            this.trees = trees;
            this.treeView = treeView;
            this.entities = entities;
            this.net = net;
            this.structures = structures;
        }
        public AimTarget Target;
        // A structure's part kind + material (`ramp_oak`, `spike_iron`, ...) resolves back to the item
        // that places it — the same id that lands in the inventory/hotbar above — so what the player
        // holds, the loot they get, and what they aim at all read with the same name.
        public static string StructureName(string type, string material = null)
        {
            // A missing material matches "wood" on both sides, so a plain wooden part finds its
            // item without a material being set.
            foreach (var item in AlleTo.Core.Items.All) if (item != null && item.Structure == type && (item.Material ?? "wood") == (material ?? "wood")) return item.Name;
            // With no matching item, the type is shown with its first letter in upper case, so
            // "ramp" becomes "Ramp".
            return string.IsNullOrEmpty(type) ? "Structure" : char.ToUpperInvariant(type[0]) + type.Substring(1);
        }

        // A part's name plus its durability — "Door 64/90" — sized by its material's max health.
        public static string StructureLabel(AlleTo.Core.StructureState s)
        {
            if (s == null) return null;
            int max = GameConfig.StructureMaxHp(s.type, s.material);
            if (max <= 0) return StructureName(s.type);
            // An hp of zero or less shows as full. Anything above max is capped, and fractions
            // round up, so 63.2 shows as 64.
            int shown = s.hp <= 0 ? max : (int)Math.Ceiling(Math.Min(s.hp, max));
            return StructureName(s.type, s.material) + " " + shown + "/" + max;
        }

        // What the prompt should say for current target
        public string HintText
        {
            get
            {
                if (prone && Target.Kind != AimKind.None) return "Can't attack while prone · X to stand up";
                switch (Target.Kind)
                {
                    // Only a tool that damages or repairs structures prompts for one.
                    case AimKind.Structure: {
                        if (!canDamageStructures) return null;
                        var s = structures != null ? structures.Get(Target.Id) : null;
                        var head = (repairing ? "Click: repair " : "") + (s != null ? StructureLabel(s) : Target.Label);
                        // Repairing costs material, so the cost is part of the prompt.
                        if (repairing && s != null)
                        {
                            var cost = AlleTo.Core.RepairRules.Cost(s);
                            if (cost != null && cost.Count > 0)
                            {
                                var parts = new List<string>();
                                // Each entry reads as an amount and an item name, such as "5
                                // Wood".
                                foreach (var kv in cost) parts.Add(kv.Value + " " + AlleTo.Core.Items.Get(kv.Key).Name);
                                head += " · " + string.Join(", ", parts);
                            }
                        }
                        return head;
                    }
                    case AimKind.Node:
                        // The message depends on whether something is held. Bare hands are told
                        // what to equip, and a wrong tool is named.
                        if (!canMine) return heldName == null ? "Equip a pickaxe to mine " + Target.Label : $"{heldName} can't mine · equip a pickaxe";
                        return "Click: mine " + Target.Label;
                    case AimKind.Tree:
                        if (!canChop) return heldName == null ? "Equip your hatchet to chop" : $"{heldName} can't chop · equip your hatchet";
                        return "Click: chop " + Target.Label;
                    case AimKind.Creature: return "Click: hit " + Target.Label;
                    case AimKind.Player: return "Click: attack " + Target.Label;

                    default:
                        return null;
                }
            }
        }

        // Aim test + highlight. The held item decides reach and what each kind of target allows.
        public void Update(float px, float py, float pz, float cameraYaw, ItemDef held)
        {
            Update(px, py, pz, cameraYaw, held, default(StructureAim), false);
        }

        public void Update(float px, float py, float pz, float cameraYaw, ItemDef held, StructureAim aim, bool prone)
        {
            canChop = held != null && held.HarvestsTrees;
            canMine = held != null && held.HarvestsRocks;
            repairing = held != null && held.Id == "hammer";
            canDamageStructures = repairing || (held != null && held.StructureDamage > 0);
            reach = ItemDef.MeleeReach(held);
            heldName = held != null ? held.Name : null;
            this.prone = prone;
            // The forward vector on the ground plane for the given yaw. A yaw of 0 faces -Z.
            var fx = (float)-Math.Sin(cameraYaw);
            var fz = (float)-Math.Cos(cameraYaw);

            // Holding the hammer skips players and creatures entirely, so a repair swing can't
            // land on them. The order then sets priority: aimed node, then aimed structure, then
            // the nearest node or tree in front.
            Target = repairing ? new AimTarget() : FindPlayer(px, py, pz, fx, fz);
            if (Target.IsNone && !repairing) Target = FindCreature(px, py, pz, fx, fz);
            if (Target.IsNone) Target = FindAimedNode(px, py, pz, aim);
            if (Target.IsNone) Target = FindStructure(px, py, pz, aim);
            if (Target.IsNone)
            {
                float nodeReach, treeDist;
                var hitNode = FindNodeInFront(px, py, pz, fx, fz, out nodeReach);
                var hitTree = FindTree(px, pz, fx, fz, out treeDist);
                // With both a node and a tree in front, the held tool decides; if it does both or
                // neither, the closer one wins.
                var preferNode = canMine != canChop ? canMine : nodeReach <= treeDist;
                // A node is taken only if one exists and either no tree was found or the node is
                // preferred. Otherwise the tree, or none, is the result.
                Target = !hitNode.IsNone && (hitTree.IsNone || preferNode) ? hitNode : hitTree;
            }
            var highlightId = Target.Kind == AimKind.Tree && canChop ? Target.Id : null;
            // The view is only called on a change, not every frame.
            if (highlightId != highlighted)
            {
                highlighted = highlightId;
                if (treeView != null) treeView.SetHighlighted(highlightId);
            }
        }

        // For when we leave gameplay — un-highlight whatever's still lit.
        public void Reset()
        {
            Target = new AimTarget();
            if (highlighted != null)
            {
                highlighted = null;
                if (treeView != null) treeView.SetHighlighted(null);
            }
        }

        // Swing at the current target, honoring each kind's own rules: trees need the hatchet, nodes
        // a pickaxe, structures a tool that damages or repairs them; then stamina and cooldown.
        public SwingResult TrySwing(double nowMs)
        {
            var target = Target;
            // Being prone blocks swings only when there is a target. A swing at nothing still goes
            // through the checks below.
            if (prone && target.Kind != AimKind.None) return SwingResult.Prone;

            if (target.Kind == AimKind.Tree && !canChop) return SwingResult.NeedHatchet;
            if (target.Kind == AimKind.Node && !canMine) return SwingResult.NeedPickaxe;
            if (target.Kind == AimKind.Structure && !canDamageStructures) return SwingResult.CantDamageStructure;
            if (Stamina != null && !Stamina.CanSwing) return SwingResult.Tired;
            // A 450 ms cooldown between swings. lastSwingMs only advances once every gate above
            // has passed, so a refused swing doesn't restart the wait.
            if (nowMs - lastSwingMs < GameConfig.SwingCooldownMs) return SwingResult.Cooldown;
            lastSwingMs = nowMs;

            var online = net != null && net.Welcomed;
            // Online, every swing at a target spends stamina.
            if (online && target.Kind != AimKind.None && Stamina != null) Stamina.SpendSwing(nowMs);
            switch (target.Kind)
            {
                case AimKind.Player:
                    if (online) net.Send(new HitPlayerMsg { id = target.Id });
                    break;
                case AimKind.Creature:
                    if (online) net.Send(new HitCreatureMsg { id = target.Id });
                    break;
                case AimKind.Tree:
                    // Plays locally before the server replies, so the hit shows even when no
                    // message is sent.
                    if (treeView != null) treeView.HitEffect(target.Id); // guaranteed feedback on the whiff side
                    if (online) net.Send(new HitTreeMsg { id = target.Id });
                    break;
                case AimKind.Node:
                    // Recorded even offline, so that others can match the server's later state to
                    // this blow.
                    LastNodeHitId = target.Id;
                    LastNodeHitMs = nowMs;
                    if (NodeView != null) NodeView.HitEffect(target.Id);
                    if (online) net.Send(new HitNodeMsg { id = target.Id });
                    break;
                case AimKind.Structure:
                    // The hammer repairs the part instead of damaging it.
                    if (repairing)
                    {
                        if (online) net.Send(new RepairStructureMsg { id = target.Id });
                    }
                    else
                    {
                        LastStructureHitId = target.Id;
                        LastStructureHitMs = nowMs;
                        StructureHitEffect?.Invoke(target.Id, aimX, aimY, aimZ);
                        if (online) net.Send(new HitStructureMsg { id = target.Id });
                    }
                    break;
            }
            return SwingResult.Swung;
        }

        // Whatever part the aim landed on, re-validated against the live model: a part that's gone
        // or out of reach is no target.
        AimTarget FindStructure(float px, float py, float pz, StructureAim aim)
        {
            if (aim.IsNone) return new AimTarget();
            var s = structures != null ? structures.Get(aim.Id) : null;
            // With no index, the aim is accepted as it stands. With an index, a part that's
            // missing there is rejected.
            if (structures != null && s == null) return new AimTarget();
            // Measured from the body to the aimed point.
            var dh = GameMath.Hypot(aim.X - px, aim.Z - pz);
            // The vertical gap is zero while the aim point lies between the feet and a body height
            // of 1.8 above them. Otherwise it is the distance to the nearer end.
            var dv = Math.Max(0f, Math.Max(py - aim.Y, aim.Y - (py + GameConfig.PlayerHeight)));
            // An example: the aim is 3 across and 1 above the head, giving about 3.16, which is in
            // reach. Being 3 across and 1.2 above gives about 3.23, which is out of reach.
            if (GameMath.Hypot(dh, dv) > 3.1999998f) return new AimTarget();
            // Stored so the hit effect in TrySwing plays at the point that was aimed at.
            aimX = aim.X; aimY = aim.Y; aimZ = aim.Z;
            return new AimTarget
            {
                Kind = AimKind.Structure,
                Id = aim.Id,
                Label = s != null ? StructureName(s.type) : "Structure",
            };
        }

        AimTarget FindPlayer(float px, float py, float pz, float fx, float fz)
        {
            var t = new AimTarget();
            if (entities == null) return t;
            var bestDist = float.PositiveInfinity;
            entities.GetPlayers(players);
            for (var i = 0; i < players.Count; i++)
            {
                var p = players[i];
                // Only players within 2.5 up or down are considered.
                if (p.Anim == "dead" || p.Hp == 0 || Math.Abs(p.Y - py) > MaxDy) continue;
                var dx = p.X - px;
                var dz = p.Z - pz;
                var dist = GameMath.Hypot(dx, dz);
                if (dist > reach || dist >= bestDist) continue;
                // Facing is tested on the cosine between the forward vector and the direction to
                // the target: 0.35 is roughly 70° to either side. A target within 0.05 has no
                // usable direction, so it counts as in front.
                if (dist > 0.05f && (dx * fx + dz * fz) / dist < FrontDot) continue;
                bestDist = dist;
                t = new AimTarget { Kind = AimKind.Player, Id = p.Id, Label = string.IsNullOrEmpty(p.Name) ? "player" : p.Name };
            }
            return t;
        }

        AimTarget FindCreature(float px, float py, float pz, float fx, float fz)
        {
            var t = new AimTarget();
            if (entities == null) return t;
            var bestDist = float.PositiveInfinity;
            entities.GetCreatures(creatures);
            for (var i = 0; i < creatures.Count; i++)
            {
                var c = creatures[i];
                if (c.Anim == "dead") continue;
                // The vertical gap to the body must be within reach too.
                var dv = Math.Max(0f, Math.Max(py - c.Y, c.Y - (py + GameConfig.PlayerHeight)));
                if (dv > reach) continue;
                // A creature whose species isn't configured can't be targeted, since it has no
                // display name.
                if (c.Species == null || !GameConfig.Creatures.TryGetValue(c.Species, out var spec)) continue;
                var dx = c.X - px;
                var dz = c.Z - pz;
                var dist = GameMath.Hypot(dx, dz);
                if (dist > reach || dist >= bestDist) continue;
                if (dist > 0.05f && (dx * fx + dz * fz) / dist < FrontDot) continue;
                bestDist = dist;
                t = new AimTarget { Kind = AimKind.Creature, Id = c.Id, Label = spec.DisplayName };
            }
            return t;
        }

        AimTarget FindAimedNode(float px, float py, float pz, StructureAim aim)
        {
            if (Nodes == null || aim.NodeId == null || !Nodes.InReach(aim.NodeId, "hit", px, py, pz)) return new AimTarget();
            return new AimTarget { Kind = AimKind.Node, Id = aim.NodeId, Label = NodeIndex.Name(Nodes.Get(aim.NodeId)) };
        }

        // The hittable node nearest in front, measured to its edge — so a swing at a rock doesn't
        // reach through it for a tree behind.
        AimTarget FindNodeInFront(float px, float py, float pz, float fx, float fz, out float reach)
        {
            reach = float.PositiveInfinity;
            if (Nodes == null) return new AimTarget();
            var n = Nodes.FindInFront("hit", px, py, pz, fx, fz, FrontDot, out reach);
            return n == null ? new AimTarget() : new AimTarget { Kind = AimKind.Node, Id = n.id, Label = NodeIndex.Name(n) };
        }

        // The standing tree nearest in front within chopping reach, measured from the trunk's edge.
        AimTarget FindTree(float px, float pz, float fx, float fz, out float bestDist)
        {
            var t = new AimTarget();
            bestDist = float.PositiveInfinity;
            if (trees == null) return t;
            // The query radius of 4.7 has to cover the 3.2 reach from the trunk's edge plus the
            // widest trunk.
            trees.QueryStandingNear(px, pz, 4.7f, near);
            for (var i = 0; i < near.Count; i++)
            {
                var tree = near[i];
                var dx = tree.x - px;
                var dz = tree.z - pz;
                var dist = GameMath.Hypot(dx, dz);
                var reachFromSurface = dist - TreeIndex.TrunkRadius(tree);
                // Reach counts from the trunk's edge, not its center.
                if (reachFromSurface > GameConfig.TreeHitRange) continue;
                if (reachFromSurface >= bestDist) continue;
                // A point-blank tree is underfoot (the radius fallback) — no facing to require there.
                if (dist > 0.05f && (dx * fx + dz * fz) / dist < FrontDot && reachFromSurface > 0.15f) continue;
                bestDist = reachFromSurface;
                t = new AimTarget { Kind = AimKind.Tree, Id = tree.id, Label = tree.species == "oak" ? "Oak" : TreeLabel };
            }
            return t;
        }
    }
    // Every resource node in the world, bucketed on a grid, with the state that changes in play:
    // depletion and the hp left after a blow.
    public sealed class NodeIndex
    {
        // Grid cell size, and the largest body radius a query has to look past its own range.
        private const float BucketSize = 8f;
        private const float MaxRadius = 1.5f;
        private readonly Dictionary<long, List<NodeDef>> buckets = new Dictionary<long, List<NodeDef>>();
        private readonly Dictionary<string, NodeDef> byId = new Dictionary<string, NodeDef>();
        private readonly HashSet<string> depleted = new HashSet<string>();
        private readonly Dictionary<string, int> hp = new Dictionary<string, int>();
        private readonly List<string> tmp = new List<string>();
        private readonly List<NodeDef> scan = new List<NodeDef>(8);

        private readonly INodeView view;

        public NodeIndex(IReadOnlyList<NodeDef> nodes, INodeView view)
        {
            this.view = view;
            if (nodes == null) return;
            for (var i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                // Null, empty and duplicate ids are skipped, and the first def with a given id
                // wins.
                if (n == null || string.IsNullOrEmpty(n.id) || byId.ContainsKey(n.id)) continue;
                byId.Add(n.id, n);
                var key = Key(Bucket(n.x), Bucket(n.z));
                List<NodeDef> list;
                if (!buckets.TryGetValue(key, out list))
                {
                    list = new List<NodeDef>();
                    buckets.Add(key, list);
                }
                list.Add(n);
            }
        }

        public int Count { get { return byId.Count; } }
        public NodeDef Get(string id) { NodeDef n; return id != null && byId.TryGetValue(id, out n) ? n : null; }
        public bool IsDepleted(string id) { return id != null && depleted.Contains(id); }
        public bool IsAvailable(string id) { return id != null && byId.ContainsKey(id) && !depleted.Contains(id); }

        // The last hp the server reported, or the kind's full hp for a node not yet touched.
        public int Hp(string id)
        {
            int h;
            if (id != null && hp.TryGetValue(id, out h)) return h;
            var n = Get(id);
            var k = n != null ? Nodes.Kind(n.kind) : null;
            // With no kind known, 1 stands in, so any reported hp below it still counts as damage.
            return k != null ? k.Hp : 1;
        }

        // What to tell the player it is — the kind's own name, or "Rock" when it has none.
        public static string Name(NodeDef n)
        {
            var k = n != null ? Nodes.Kind(n.kind) : null;
            return k != null && !string.IsNullOrEmpty(k.Name) ? k.Name : "Rock";
        }

        // Ground truth from the server.
        public void Apply(NodeState s, bool effect)
        {
            if (s == null || s.id == null || !byId.ContainsKey(s.id)) return;
            var wasDepleted = depleted.Contains(s.id);
            // Taken before hp is overwritten. For an untouched node this is the kind's full hp.
            var wasHp = Hp(s.id);
            if (s.depleted) depleted.Add(s.id); else depleted.Remove(s.id);
            hp[s.id] = s.hp;
            if (view == null) return;
            var broke = s.depleted && !wasDepleted;
            if (effect && broke) view.HitEffect(s.id);
            view.SetState(s.id, s.hp, s.depleted);
            // Read against the hp from before this update. A blow that lowers hp without breaking
            // the node still shows its effect, and a break shows one effect only, from the line
            // above.
            if (effect && !s.depleted && s.hp < wasHp) view.HitEffect(s.id); // the strike that cracked it
        }

        // Everything back where it started.
        public void ResetStates()
        {
            tmp.Clear();
            // Ids are copied before the clear, so the view can still be told about every node that
            // had changed.
            foreach (var id in hp.Keys) tmp.Add(id);
            foreach (var id in depleted) if (!hp.ContainsKey(id)) tmp.Add(id);
            hp.Clear();
            depleted.Clear();
            if (view == null) return;
            // Runs after the clear, so Hp returns each kind's full hp. Ids that were only depleted
            // are listed once, because of the ContainsKey check above.
            for (var i = 0; i < tmp.Count; i++) view.SetState(tmp[i], Hp(tmp[i]), false);
        }

        public static float EdgeDistance(float px, float py, float pz, NodeDef n)
        {
            // Both clamps keep the result at zero or more. Inside the body the distance is 0, and
            // a negative radius counts as 0.
            return Math.Max(0f, UseTargeting.BodyDistance(px, py, pz, n.x, n.y, n.z) - Math.Max(0f, n.radius));
        }

        // The node of `interaction`'s kind nearest by edge distance, within its kind's range and not
        // behind the facing.
        public NodeDef FindInFront(string interaction, float px, float py, float pz, float fx, float fz, float frontDot, out float reach)
        {
            reach = float.PositiveInfinity;
            NodeDef best = null;
            // This only sizes the bucket scan. It must stay at least as large as any kind's Range
            // plus its radius, or nodes in reach are skipped.
            const float scanRange = 5.5f; // the kind's interaction range caps actual reach.
            var ix0 = Bucket(px - scanRange);
            var ix1 = Bucket(px + scanRange);
            var iz0 = Bucket(pz - scanRange);
            var iz1 = Bucket(pz + scanRange);
            for (var iz = iz0; iz <= iz1; iz++)
            for (var ix = ix0; ix <= ix1; ix++)
            {
                List<NodeDef> list;
                if (!buckets.TryGetValue(Key(ix, iz), out list)) continue;
                for (var i = 0; i < list.Count; i++)
                {
                    var n = list[i];
                    if (depleted.Contains(n.id)) continue;
                    var k = Nodes.Kind(n.kind);
                    if (k == null || k.Interaction != interaction) continue;
                    var d = EdgeDistance(px, py, pz, n);
                    // Strict >= keeps the first of two nodes at an equal distance, in bucket scan
                    // order.
                    if (d > k.Range || d >= reach) continue;
                    var toNodeX = n.x - px;
                    var toNodeZ = n.z - pz;
                    var hd = GameMath.Hypot(toNodeX, toNodeZ);
                    // A node whose center is within its radius plus 0.6 is treated as underfoot
                    // and needs no facing. Past that, the player must face it.
                    if (hd > n.radius + 0.6f && (toNodeX * fx + toNodeZ * fz) / hd < frontDot) continue;
                    reach = d;
                    best = n;
                }
            }
            return best;
        }

        public bool InReach(string id, string interaction, float px, float py, float pz)
        {
            var n = Get(id);
            if (n == null || depleted.Contains(n.id)) return false;
            var k = Nodes.Kind(n.kind);
            return k != null && k.Interaction == interaction && EdgeDistance(px, py, pz, n) <= k.Range;
        }

        public void QuerySolidNear(float x, float z, float radius, List<NodeDef> results)
        {
            results.Clear();
            // Buckets hold nodes by center only. A node whose center sits up to MaxRadius outside
            // the query range can still reach in, so the scan widens by that much. A radius over
            // 1.5 could be missed near a cell edge.
            var maxR = radius + MaxRadius;
            var ix0 = Bucket(x - maxR);
            var ix1 = Bucket(x + maxR);
            var iz0 = Bucket(z - maxR);
            var iz1 = Bucket(z + maxR);
            for (var iz = iz0; iz <= iz1; iz++)
            for (var ix = ix0; ix <= ix1; ix++)
            {
                List<NodeDef> list;
                if (!buckets.TryGetValue(Key(ix, iz), out list)) continue;
                for (var i = 0; i < list.Count; i++)
                {
                    var n = list[i];
                    if (depleted.Contains(n.id) || !IsSolid(n)) continue;
                    // The gap is measured to the node's edge. A node 2.0 away with radius 1.5 is
                    // kept for a query radius of 0.5.
                    if (GameMath.Hypot(n.x - x, n.z - z) - n.radius > radius) continue;
                    results.Add(n);
                }
            }
        }

        // A node blocks only if its kind is solid and it has a size.
        static bool IsSolid(NodeDef n)
        {
            var k = Nodes.Kind(n.kind);
            return k != null && k.Solid && n.radius > 0f;
        }

        // The top of a solid node under the feet, or negative infinity when there is none.
        public float SurfaceAt(float x, float z, float feetY)
        {
            if (byId.Count == 0) return float.NegativeInfinity;
            QuerySolidNear(x, z, 0f, scan);
            return scan.Count == 0 ? float.NegativeInfinity : Nodes.SurfaceAt(scan, x, z, feetY);
        }

        // Pushes the body out of solid nodes and drops the share of its velocity that points into them.
        public void Collide(ref float x, ref float z, ref float velX, ref float velZ, float feetY, float radius, float height)
        {
            if (byId.Count == 0) return;
            // The 0.25 margin catches nodes the body is about to touch, not just ones it already
            // overlaps.
            QuerySolidNear(x, z, radius + 0.25f, scan);
            if (scan.Count == 0) return;
            float px = x, pz = z;
            Nodes.Collide(scan, ref x, ref z, feetY, radius, height);
            var dx = x - px;
            var dz = z - pz;
            var d = GameMath.Hypot(dx, dz);
            // The body wasn't moved, so there is no push direction to normalise by.
            if (d <= 1e-6f) return;
            var ex = dx / d;
            var ez = dz / d;
            // The push direction points away from the node. A negative component means the
            // velocity heads back into it, so only that part is removed and sliding along the
            // surface is kept.
            var into = velX * ex + velZ * ez;
            if (into < 0f)
            {
                velX -= into * ex;
                velZ -= into * ez;
            }
        }

        static int Bucket(float v)
        {
            // Floor, not truncation, so negatives land in their own cell: -0.5 / 8 goes to cell
            // -1, not 0, and never shares a cell with +0.5.
            return (int)Math.Floor(v / BucketSize);
        }

        static long Key(int ix, int iz)
        {
            // Packs the two cell indices into one key: ix fills the high 32 bits, and iz is cast
            // to uint so a negative z cell doesn't sign-extend over them. Cell (-1, -1) gives
            // 0xFFFFFFFF_FFFFFFFF, and cell (0, -1) gives 0x00000000_FFFFFFFF.
            return ((long)ix << 32) ^ (uint)iz;
        }
    }
}
