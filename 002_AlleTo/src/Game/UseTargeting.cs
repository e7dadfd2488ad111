/*
 * Runs once per frame for a grounded player and finds each kind of thing the player could use.
 * These are a door and a deployable along the aim ray, a bush and a node in the facing cone, water
 * within reach, and, with a knife, resin trees or dead boars. Each finder writes its own public
 * fields. Update then picks one winner by fixed priority into Use, which Hint turns into the
 * prompt text. Nodes, Trees and Entities are assigned after construction and may be null, and each
 * finder skips its part when its source is missing. Highlight calls reach the view only when a
 * highlighted id changes.
 */
using System;
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;

namespace AlleTo.Game
{
    public enum UseKind { None, Door, Fire, Resin, Skin, Node, Bush, Drink, Bag }

    /// <summary>
    /// Aim-based interactions: deployables, doors, nodes, bushes, campfires, boar skinning. Owns
    /// the single-winner resolution and the hint/highlight, so PlayerController stays about
    /// movement, combat, and build ghosts.
    /// </summary>
    public sealed class UseTargeting
    {
        /// <summary>
        /// Cosine limit for "in front" tests. 0.35 allows roughly 69 degrees either side of facing.
        /// </summary>
        private const float FrontDot = 0.35f;
        /// <summary>
        /// Largest perpendicular miss, in world units, between the aim ray and a door's centre that
        /// still counts as aiming at it.
        /// </summary>
        private const float DoorAimTolerance = 1.0f;
        /// <summary>
        /// The slack is added to the footprint half-size, so the aim score reaches 1 at half plus
        /// 0.45.
        /// </summary>
        private const float DeployAimSlack = 0.45f;      // aim is generous on tiny things
        /// <summary>
        /// Points tested on each drink ring, evenly spaced around the circle.
        /// </summary>
        private const int DrinkRingSamples = 8;

        private readonly StructureIndex _structures;
        private readonly BushIndex _bushes;
        private readonly DeployableIndex _deployables;
        private readonly TerrainSampler _terrain;
        private readonly IWorldView _view;

        public NodeIndex Nodes;
        public TreeIndex Trees;
        public RemoteEntities Entities;

        // The winner, readable by PlayerController for "does F loot a bag or pick it up?"
        public UseKind Use;
        /// <summary>
        /// These result fields are rewritten on every Update, each by the step that finds that kind
        /// of target.
        /// </summary>
        public string DoorId;          public bool DoorOpen;
        public string FireId;          public bool FireLit;           public string FireType;
        public string NodeId;          public string NodeKind;
        public string BushId;
        public string KnifeTargetId;
        public bool   CanDrink;        public bool FillSkin;
        public string ContainerId;     public string ContainerName;

        public UseTargeting(StructureIndex structures, BushIndex bushes, DeployableIndex deployables,
                            TerrainSampler terrain, IWorldView view)
        {
            _structures = structures; _bushes = bushes; _deployables = deployables;
            _terrain = terrain; _view = view;
        }

        /// <summary>Run the whole pipeline for a grounded player. ox/oy/oz is the aim origin
        /// (camera when mouse-look is on), px/py/pz the body's feet.</summary>
        public void Update(float px, float py, float pz, bool swimming, float cameraYaw,
                           float ox, float oy, float oz, float dx, float dy, float dz,
                           string myId, bool hasBag, bool knife = false)
        {
            // Flat facing from yaw. Yaw 0 gives (0, -1), and yaw π/2 gives about (-1, 0).
            float fx = -(float)Math.Sin(cameraYaw), fz = -(float)Math.Cos(cameraYaw);
            // An eye-height point at the feet' x and z. Aimed uses it to reject targets behind the
            // body.
            float bodyX = px, bodyY = py + GameConfig.StandEyeHeight, bodyZ = pz;

            FindDoor(px, py, pz, ox, oy, oz, dx, dy, dz, bodyX, bodyY, bodyZ, myId);
            FindDeployable(px, py, pz, ox, oy, oz, dx, dy, dz, bodyX, bodyY, bodyZ);

            var bush = _bushes != null ? _bushes.FindHarvestable(px, py, pz, fx, fz, GameConfig.BushHarvestRange, FrontDot) : null;
            BushId = bush != null ? bush.id : null;

            float gatherDist;
            var gather = Nodes != null ? Nodes.FindInFront("use", px, py, pz, fx, fz, FrontDot, out gatherDist) : null;
            NodeId = gather != null ? gather.id : null;
            NodeKind = gather != null ? gather.kind : null;

            // Swimming always allows drinking. Otherwise the terrain around the feet decides.
            CanDrink = swimming || NearWater(px, py, pz);

            // Knife-in-hand: LMB uses the targeted source instead of swinging.
            KnifeTargetId = null;
            UseKind knifeUse = UseKind.None;
            if (knife)
            {
                // 3 units is the knife reach. Each accepted candidate lowers best to its own
                // distance, so the nearest one in the cone wins.
                float best = 3f;
                void Consider(string id, float x, float y, float z, UseKind kind)
                {
                    float rx = x - px, rz = z - pz;
                    float flat = (float)Math.Sqrt(rx * rx + rz * rz);
                    float dist = (float)Math.Sqrt(rx * rx + (y - py) * (y - py) + rz * rz);
                    // && binds tighter than ||, so this returns when the target is too far, or
                    // when it has a flat direction and lies outside the cone. Example: facing (0,
                    // -1) with a target at rx = 1, rz = -2 gives flat ≈ 2.236 and dot ≈ 0.894, so
                    // it is accepted. A target almost straight above or below skips the cone test.
                    if (dist > best || flat > 0.01f && (rx * fx + rz * fz) / flat < FrontDot) return;
                    best = dist; KnifeTargetId = id; knifeUse = kind;
                }
                if (Trees != null)
                {
                    // The query is cell-granular and may return trees beyond 3 units. Consider's
                    // distance test drops those.
                    Trees.QueryStandingNear(px, pz, 3f, _nearTrees);
                    foreach (var t in _nearTrees) if (t.species != "oak") Consider(t.id, t.x, t.y, t.z, UseKind.Resin);
                }
                if (Entities != null)
                {
                    // Only dead boars that have not been skinned become knife targets.
                    Entities.GetCreatures(_nearCreatures);
                    foreach (var c in _nearCreatures)
                        if (c.Species == "boar" && c.Anim == "dead" && !c.Skinned)
                            Consider(c.Id, c.X, c.Y, c.Z, UseKind.Skin);
                }
            }

            // Priority is door, then fire, then knife target, then node, bush, water and bag. A
            // non-fire container never becomes Use. It only shows up through ContainerId in the F
            // hint and the highlight.
            Use = UseKind.None;
            if (DoorId != null) Use = UseKind.Door;
            else if (FireId != null) Use = UseKind.Fire;
            else if (KnifeTargetId != null) Use = knifeUse;
            else if (NodeId != null) Use = UseKind.Node;
            else if (BushId != null) Use = UseKind.Bush;
            else if (CanDrink) Use = UseKind.Drink;
            else if (hasBag) Use = UseKind.Bag;

            // FindDeployable sets FireId only together with ContainerId to the same id, so the
            // deployable highlight is simply the targeted container.
            SetHighlights(DoorId, Use == UseKind.Bush ? BushId : null, FireId ?? ContainerId);
        }

        public void Reset()
        {
            Use = UseKind.None; KnifeTargetId = DoorId = FireId = FireType = NodeId = NodeKind = BushId = ContainerId = ContainerName = null;
            DoorOpen = FireLit = CanDrink = false;
            SetHighlights(null, null, null);
        }

        public string Hint(string bagLabel) { return Hint(bagLabel, null); }

        public string Hint(string bagLabel, string bagItemName)
        {
            // Both bag values present means the player stands on a dropped bag that can be picked
            // up.
            if (bagItemName != null && bagLabel != null)
            {
                // E on a bag means pick the bag up. Say THAT — not "loot the bag".
                string pickUp = "pick up " + bagItemName;
                if (Use == UseKind.Bag)
                    return ContainerId == null ? "E: " + pickUp : "E: " + pickUp + "   ·   F: open " + ContainerName;
                // E is whatever else is targeted (bush, door, node); the bag is F's job.
                string eText = Hint(null);
                // A targeted container takes F, so the pick-up part is left out.
                if (ContainerId != null) return eText;
                return eText == null ? "F: " + pickUp : eText + "   ·   F: " + pickUp;
            }

            string e = null, f = null;
            switch (Use)
            {
                // The door prompt also lists the chat commands for locks.
                case UseKind.Door:  e = (DoorOpen ? "E: close door" : "E: open door") + " | Chat: /lock 1234, /pin 1234, /unlock"; break;
                case UseKind.Fire:  string fn = FireType == "furnace" ? "furnace" : "campfire";
                                    e = FireLit ? "E: put out " + fn : "E: light " + fn; break;
                case UseKind.Node:  var def = AlleTo.Core.Nodes.Kind(NodeKind);
                                    // A pebble reads "pick up stone". Other kinds use their
                                    // definition name, or "it" when the kind is unknown.
                                    e = (NodeKind == "pebble") ? "E: pick up stone" : "E: gather " + (def != null ? def.Name : "it"); break;
                case UseKind.Bush:  e = "E: harvest bush"; break;
                case UseKind.Resin: e = "E: tap pine resin"; break;
                case UseKind.Skin:  e = "E: skin boar"; break;
                case UseKind.Drink: e = FillSkin ? "E: fill waterskin" : "E: drink"; break;
                case UseKind.Bag:   e = "E"; break;
            }
            if (ContainerId != null) f = "F: open " + ContainerName;
            else if (bagLabel != null) f = "F";
            // Example with Use = Bag, no container and label "Scout": f is "F", so the result is
            // "E / F: loot Scout's bag". With Use = Bush instead, the result is "E: harvest bush
            // ·   F: loot Scout's bag".
            string bagOwn = bagLabel != null ? ": loot " + bagLabel + "'s bag" : null;
            if (Use == UseKind.Bag && f == "F") return "E / F" + bagOwn;
            if (Use == UseKind.Bag) e += bagOwn;
            if (f == "F") f += bagOwn;
            if (e != null && f != null) return e + "   ·   " + f;
            return e ?? f;
        }

        /// <summary>
        /// Ring radii as fractions of SurvivalDrinkRange.
        /// </summary>
        private static readonly float[] DrinkRings = new float[] { 0.5f, 1.0f };

        private void FindDoor(float px, float py, float pz, float ox, float oy, float oz,
                              float dx, float dy, float dz, float ex, float ey, float ez, string myId)
        {
            DoorId = null; DoorOpen = false;
            // With no player id no door is offered, because doors are only searched for a known
            // player.
            if (_structures == null || _structures.Count == 0 || myId == null) return;
            float best = float.PositiveInfinity;
            // The 6-unit flat pre-filter gathers candidates, and the body-range check below
            // narrows them.
            _structures.NearInto(px, pz, 6d, _nearStructures);
            for (int i = 0; i < _nearStructures.Count; i++)
            {
                var s = _nearStructures[i];
                if (s.type != "doorframe") continue;
                var c = Building.Center(s);
                float bodyDist = BodyDistance(px, py, pz, c.X, c.Y, c.Z);
                if (bodyDist > GameConfig.DoorUseRange) continue;

                float ty = s.y + 1.15f;   // the slab's middle
                // Among doorframes within range and tolerance, the one whose centre lies closest
                // to the aim ray wins.
                if (Aimed(ox, oy, oz, dx, dy, dz, ex, ey, ez, c.X, ty, c.Z, out float perp)
                    && perp <= DoorAimTolerance && perp < best)
                {
                    best = perp; DoorId = s.id; DoorOpen = s.open;
                }
            }
        }

        // Scratch, allocated once; FindDeployable runs every aim frame.
        private readonly List<TreeDef> _nearTrees = new List<TreeDef>();
        private readonly List<CreatureInfo> _nearCreatures = new List<CreatureInfo>();
        private readonly List<StructureState> _nearStructures = new List<StructureState>(32);
        private readonly List<DeployableState> _nearDeployables = new List<DeployableState>(16);

        private void FindDeployable(float px, float py, float pz, float ox, float oy, float oz,
                                    float dx, float dy, float dz, float ex, float ey, float ez)
        {
            // Container and fire fields are cleared first, so a frame with no hit leaves them
            // null.
            FireId = FireType = ContainerId = ContainerName = null; FireLit = false;
            if (_deployables == null || _deployables.Count == 0) return;
            float best = float.PositiveInfinity;
            DeployableState bestItem = null;

            // The search radius works out to 5 units, which covers the per-type use ranges before
            // the exact body-distance check.
            _deployables.NearInto(px, pz, Math.Max(3f, 4f) + 1f, _nearDeployables);
            for (int i = 0; i < _nearDeployables.Count; i++)
            {
                var d = _nearDeployables[i];
                // Only types with a definition and at least one slot are considered.
                if (!IsAccessible(d.type)) continue;
                if (BodyDistance(px, py, pz, d.x, d.y, d.z) > (Deployables.Get(d.type)?.UseRange ?? GameConfig.DeployUseRange)) continue;

                DeployableIndex.Footprint(d.type, out float half, out float height);
                // The aim point is half the footprint height above the base, using at least 0.3 so
                // flat items are aimed about 0.15 up.
                float aimY = d.y + Math.Max(height, 0.3f) * 0.5f;
                if (!Aimed(ox, oy, oz, dx, dy, dz, ex, ey, ez, d.x, aimY, d.z, out float perp)) continue;
                // The miss is normalised by size. With half = 0.5 the limit is 0.95, so perp 0.5
                // scores about 0.53. The lowest score wins.
                float score = perp / (half + DeployAimSlack);
                if (score > 1f || score >= best) continue;
                best = score; bestItem = d;
            }
            if (bestItem == null) return;

            ContainerId = bestItem.id; ContainerName = DisplayName(bestItem.type);
            // A campfire or furnace also fills the fire fields, which lets it win Use ahead of
            // lower kinds.
            if (IsFire(bestItem.type)) { FireId = bestItem.id; FireType = bestItem.type; FireLit = bestItem.lit; }
        }

        public static bool IsFire(string type) { return type == "campfire" || type == "furnace"; }

        public static bool IsAccessible(string type)
        {
            var def = Deployables.Get(type);
            return def != null && def.Slots > 0;
        }

        private bool NearWater(float px, float py, float pz)
        {
            if (_terrain == null) return false;
            float sea = _terrain.SeaLevel;
            float reach = GameConfig.SurvivalDrinkRange;
            // Feet higher than sea level plus reach cannot get down to the water.
            if (py > sea + reach) return false;   // you'd be walking, not reaching

            // You must be standing on the bank — in the water you're already swimming.
            // Sample rings of ground around the feet, not an eye-level ray.
            if (_terrain.HeightAt(px, pz) < sea) return true;
            for (int r = 0; r < DrinkRings.Length; r++)
            {
                float d = reach * DrinkRings[r];
                for (int k = 0; k < DrinkRingSamples; k++)
                {
                    // k = 0…7 gives angles of 0°, 45°, … 315°. At most 1 + 2×8 height samples are
                    // taken before giving up.
                    double a = (double)k / DrinkRingSamples * Math.PI * 2d;
                    if (_terrain.HeightAt(px + d * (float)Math.Cos(a), pz + d * (float)Math.Sin(a)) < sea) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ids currently highlighted in the view, so a repeated id triggers no view call.
        /// </summary>
        private string _hlDoor, _hlBush, _hlDeployable;
        private void SetHighlights(string door, string bush, string deployable)
        {
            if (_view == null) return;
            if (door != _hlDoor) { _hlDoor = door; if (_view.Structures != null) _view.Structures.SetHighlighted(door); }
            if (bush != _hlBush) { _hlBush = bush; if (_view.Bushes != null) _view.Bushes.SetHighlighted(bush); }
            if (deployable != _hlDeployable) { _hlDeployable = deployable; if (_view.Deployables != null) _view.Deployables.SetHighlighted(deployable); }
        }

        /// <summary>
        /// Requires a unit-length direction. Otherwise along is not a distance and perp is not the
        /// true miss distance.
        /// </summary>
        private static bool Aimed(float ox, float oy, float oz, float dx, float dy, float dz,
                                  float ex, float ey, float ez, float tx, float ty, float tz, out float perp)
        {
            perp = float.PositiveInfinity;
            float vx = tx - ox, vy = ty - oy, vz = tz - oz;
            float along = vx * dx + vy * dy + vz * dz;
            // Targets at or behind the aim origin never count.
            if (along <= 0f) return false;
            // Not behind the body, even when the aim origin sits behind it.
            if ((tx - ex) * dx + (ty - ey) * dy + (tz - ez) * dz < -0.5f) return false;
            // The part of the origin-to-target vector across the ray, whose length is the
            // perpendicular miss.
            float qx = vx - dx * along, qy = vy - dy * along, qz = vz - dz * along;
            perp = (float)Math.Sqrt(qx * qx + qy * qy + qz * qz);
            return true;
        }

        /// <summary>Distance between the player's body and a point, treating "at my height" as
        /// zero rather than a flat distance to my feet.</summary>
        public static float BodyDistance(float px, float py, float pz, float x, float y, float z)
        {
            // The gap is zero while y lies between the feet and feet plus PlayerHeight. A point 1
            // unit below the feet gives a gap of 1.
            float gap = Math.Max(0f, Math.Max(y - (py + GameConfig.PlayerHeight), py - y));
            float rx = x - px, rz = z - pz;
            return (float)Math.Sqrt(rx * rx + rz * rz + gap * gap);
        }

        public static string DisplayName(string deployableType)
        {
            var def = Deployables.Get(deployableType);
            if (def != null && !string.IsNullOrEmpty(def.Name)) return def.Name;
            if (deployableType == "large_storage_box") return "Large Storage Chest";
            if (deployableType == "storage_box")       return "Small Storage Box";
            if (deployableType == "campfire")          return "Campfire";
            if (deployableType == "furnace")           return "Furnace";
            // Any type without a named definition that is not listed above is labelled Sleeping
            // Bag.
            return "Sleeping Bag";
        }
    }
}
