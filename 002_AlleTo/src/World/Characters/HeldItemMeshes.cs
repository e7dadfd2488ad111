/*
 * Turns inventory item ids into held-prop kinds, turns kinds into grip anchor keys, and builds a
 * mesh for each kind from hulls, tubes, helices and surfaces. KindFor folds an item id into a kind
 * string, and GripClass folds that kind into the anchor key that tiered variants share. Build
 * passes each kind to kit.CachedMesh under a "held-" key; the bow and crossbow keys also carry a
 * quantized draw or cocking step. Every prop draws into a PropMeshBuilder made by Props. Iron and
 * steel tools have no geometry of their own: Build makes the copper prop and GrayMetal recolors a
 * copy of it.
 */
using System;
using AlleTo.World.Gardening;
using UnityEngine;

namespace AlleTo.World.Characters
{
    /// <summary>
    /// Procedural held tools: each tool is a small object made of hulls and thin tubes, gripped
    /// at the handle centre with +Y along the grip. Only the detail that reads at hand scale is
    /// modelled - the hatchet bit, the spear tip, the pickaxe head, the bundle band, the bow string.
    /// </summary>
    internal static class HeldItemMeshes
    {
        /// <summary>
        /// Kind strings that KindFor returns and Build matches. Some are also item ids, such as
        /// "fishing_rod" and "flint_knife", so KindFor hands those back unchanged.
        /// </summary>
        public const string Hatchet = "hatchet";
        public const string Spear = "spear";
        public const string FishingRod = "fishing_rod";
        public const string Sling = "sling";
        public const string Stone = "stone";
        public const string Bow = "bow";
        public const string Crossbow = "crossbow";
        public const string Arrow = "arrow";
        public const string Knife = "flint_knife";
        public const string Torch = "torch";
        public const string Waterskin = "waterskin";
        public const string StonePickaxe = "stone_pickaxe";
        public const string CopperPickaxe = "copper_pickaxe";
        public const string CopperHatchet = "copper_hatchet";
        public const string CopperSpear = "copper_spear";
        public const string Pickaxe = "pickaxe";

        /// <summary>
        /// Shared tints. Several props scale them (for example SinewCord * 0.9f or IronTint *
        /// 0.85f) to shade one part against another.
        /// </summary>
        private static readonly Color Hide = WorldPalette.Srgb(0x8A6A4A);
        private static readonly Color HandleTint = new Color(0.92f, 0.66f, 0.42f, 1f);
        private static readonly Color HandleDark = new Color(0.62f, 0.44f, 0.3f, 1f);
        private static readonly Color LeatherTint = new Color(0.42f, 0.25f, 0.15f, 1f);
        private static readonly Color IronTint = new Color(0.72f, 0.70f, 0.70f, 1f);
        private static readonly Color HonedEdge = WorldPalette.Srgb(0xA9ADB0);
        private static readonly Color StoneTint = new Color(0.95f, 0.95f, 0.98f, 1f);
        private static readonly Color CharTint = new Color(0.16f, 0.12f, 0.10f, 1f);
        private static readonly Color SinewCord = WorldPalette.Srgb(0xB59C74);
        private static readonly Color CopperF0 = new Color(0.97f, 0.48f, 0.27f, 1f);
        private static readonly Color CopperPolished = new Color(1f, 0.62f, 0.42f, 1f);

        /// <summary>Material layers: layer 1 wood haft, layer 2 forged metal, layer 3 bark,
        /// layer 6 flint and stone.</summary>
        private const int Plain = -1, WoodLayer = 1, IronLayer = 2, BarkLayer = 3, StoneLayer = 6;
        /// <summary>
        /// Height of the pickaxe head centre above the grip origin. Both pick props offset their
        /// head points by it through their local P helper.
        /// </summary>
        private const float PickYp = 0.5f;
        // Copper parts sit on layer 8; with the builder's layer offset they end up on layer 9,
        // which is what the iron and steel recolor looks for.
        internal const int CopperLayer = 8;
        /// <summary>
        /// Value of uv2.x that GrayMetal matches. It is CopperLayer after Props adds its offset of
        /// 1.
        /// </summary>
        internal const int ClothLayer = 9;

        /// <summary>
        /// The checks run in order, and the order matters. The pickaxe test comes before the
        /// hatchet test because "pickaxe" also ends with "axe". The iron and steel pass-through
        /// comes before the copper fallbacks. Examples: "copper_pickaxe" becomes CopperPickaxe,
        /// "stone_pickaxe" becomes StonePickaxe, "iron_pickaxe" stays as it is, and an unmatched id
        /// becomes "bundle".
        /// </summary>
        public static string KindFor(string itemId)
        {
            // A null id is treated as the plain hatchet.
            if (itemId == null) return Hatchet;
            // An empty id gives an empty kind. No branch in Build matches it, so Build returns
            // null and nothing is held.
            if (itemId.Length == 0) return "";
            // Every weapon has its own little held object - the blade or the cudgel - so a
            // weapon reads in the hand.
            if (itemId == "wooden_club" || itemId == "stone_mace" || itemId.EndsWith("_dagger") || itemId.EndsWith("_sword")) return itemId;
            // The javelin uses the iron spear's prop.
            if (itemId == "iron_javelin") return "iron_spear";
            // Needed because "iron_battle_axe" ends in "_axe", not "_hatchet". The iron test below
            // would miss it, and the "axe" fallback would give the plain stone Hatchet.
            if (itemId == "iron_battle_axe") return "iron_hatchet";
            // Items whose id is already their kind.
            if (itemId == FishingRod || itemId == Sling || itemId == Stone || itemId == Crossbow || itemId == Bow || itemId == Arrow || itemId == Knife || itemId == Waterskin || itemId == Torch)
                return itemId;
            if (itemId == "hammer") return "hammer";
            // Forged tool kinds keep their full id. Build later rebuilds them from the copper prop
            // with the same role.
            if ((itemId.StartsWith("iron_") || itemId.StartsWith("steel_")) && (itemId.EndsWith("_hatchet") || itemId.EndsWith("_pickaxe") || itemId.EndsWith("_spear")))
                return itemId;
            // Tests the bare "copper" prefix, so any id starting with "copper" picks the copper
            // variant of the fallback below.
            bool copper = itemId.StartsWith("copper");
            // Must run before the hatchet test. Otherwise "stone_pickaxe" would match
            // EndsWith("axe").
            if (itemId.EndsWith(Pickaxe)) return copper ? CopperPickaxe : StonePickaxe;
            // Catches any id ending in "axe", for example a non-iron battle axe, and gives it a
            // hatchet prop.
            if (itemId == Hatchet || itemId.EndsWith(Hatchet) || itemId.EndsWith("axe")) return copper ? CopperHatchet : Hatchet;
            if (itemId == Spear || itemId.EndsWith(Spear)) return copper ? CopperSpear : Spear;
            return "bundle";
        }

        /// <summary>Grip anchor key. Tiers of the same tool share one grip anchor.</summary>
        public static string GripClass(string kind)
        {
            // Hand weapons and the hammer grip like the hatchet; tiered tools share their base
            // tool's grip; the crossbow grips like the bow.
            if (kind == "wooden_club" || kind == "stone_mace" || kind.EndsWith("_dagger") || kind.EndsWith("_sword")) return Hatchet;
            // Covers "iron_hatchet", "steel_hatchet" and "copper_hatchet", so every hatchet tier
            // uses one anchor.
            if (kind == "hammer" || kind.EndsWith("_hatchet")) return Hatchet;
            // Every tier ending in "_spear" shares the Spear anchor, including "iron_spear" used
            // by the javelin.
            if (kind.EndsWith("_spear")) return Spear;
            // Stone, copper, iron and steel picks all map to the "pickaxe" key, not to any tier's
            // own kind string.
            if (kind.EndsWith("_pickaxe")) return Pickaxe;
            // Kinds not caught above anchor under their own name, for example "torch" or "bundle".
            // The crossbow borrows the bow's anchor.
            switch (kind)
            {
                case Crossbow: return Bow;
                case CopperHatchet: return Hatchet;
                case CopperSpear: return Spear;
                case StonePickaxe:
                case CopperPickaxe: return Pickaxe;
                default: return kind;
            }
        }

        public static bool IsMetal(string kind) => false;
        /// <summary>
        /// True only for the three copper tool kinds. Copper blades such as "copper_dagger" and the
        /// iron or steel tools return false.
        /// </summary>
        public static bool IsCopper(string kind) => kind == CopperPickaxe || kind == CopperHatchet || kind == CopperSpear;

        /// <summary>
        /// Blades are tested first, so "iron_sword" gets the blade colour chosen here instead of
        /// being rebuilt from a copper prop. Each branch keys its cached mesh by kind, and a kind
        /// matching no branch returns null.
        /// </summary>
        public static Mesh Build(AvatarKit kit, string kind)
        {
            // Daggers and swords share one blade prop.
            if (kind.EndsWith("_dagger") || kind.EndsWith("_sword"))
            {
                // The key includes the full kind, so a dagger and a sword of each metal are cached
                // apart.
                return kit.CachedMesh("held-" + kind, () => Props(b =>
                {
                    // A "copper_" prefix takes CopperF0. A "steel_" prefix takes the first Srgb
                    // value. Every other prefix takes the second.
                    PropBlade(b, kind.EndsWith("_sword"), kind.StartsWith("copper_") ? CopperF0 : WorldPalette.Srgb(kind.StartsWith("steel_") ? 0xB4BDC5 : 0x858E98));
                }));
            }
            if (kind == "wooden_club" || kind == "stone_mace")
            {
                return kit.CachedMesh("held-" + kind, () => Props(b =>
                {
                    // The only difference between the club and mace hafts is the middle radius,
                    // 0.065 against 0.025, which gives the club its swollen cudgel body.
                    Haft(b, -0.14f, 0.60f, 0.025f, kind == "wooden_club" ? 0.065f : 0.025f, 0.030f, 17f);
                    GripWrap(b, -0.12f, 0.08f, 0.027f);
                    if (kind == "stone_mace")
                    {
                        // Stone head capping the top of the haft. The sinew helix next wraps it at
                        // radius 0.098, just outside the head's 0.095 base.
                        b.Cylinder(new Vector3(0, 0.43f, 0), new Vector3(0, 0.63f, 0), 0.095f, 0.075f, 10, 2, StoneLayer, StoneTint);
                        b.Helix(new Vector3(0, 0.44f, 0), new Vector3(0, 0.62f, 0), 0.098f, 0.006f, 3f, Plain, SinewCord, 0f, 0f);
                    }
                }));
            }
            // Forged iron and steel reuse the copper prop's geometry, recolored gray.
            if (kind.StartsWith("iron_") || kind.StartsWith("steel_"))
            {
                // The role is the text after the first underscore: "steel_pickaxe" gives
                // "pickaxe", and "iron_spear" gives "spear".
                string role = kind.Substring(kind.IndexOf('_') + 1);
                return kit.CachedMesh("held-" + kind, () =>
                {
                    // Recurses into the copper case of the switch, which has its own cache key.
                    Mesh copper = Build(kit, "copper_" + role);
                    // The copper mesh is never edited. GrayMetal works on an instantiated copy, so
                    // the copper prop and its iron and steel versions can coexist.
                    return GrayMetal(copper, steel: kind.StartsWith("steel_"));
                });
            }
            if (kind == "hammer")
            {
                return kit.CachedMesh("held-hammer", () => Props(b =>
                {
                    Haft(b, -0.13f, 0.40f, 0.018f, 0.014f, 0.017f, 13f);
                    // The hammer head is a short cylinder lying across z at the top of the haft.
                    b.Cylinder(new Vector3(0, 0.36f, -0.11f), new Vector3(0, 0.36f, 0.11f), 0.052f, 0.052f, 8, 1, Plain, WorldPalette.Srgb(0x89949E));
                }));
            }
            switch (kind)
            {
                case Hatchet:
                    return kit.CachedMesh("held-hatchet-props", () => Props(PropHatchet));
                case Knife:
                    return kit.CachedMesh("held-knife-props", () => Props(PropKnife));
                case Torch:
                    return kit.CachedMesh("held-torch-props", () => Props(PropTorch));
                case Waterskin:
                    return kit.CachedMesh("held-waterskin-props", () => Props(PropWaterskin));
                case Spear:
                    return kit.CachedMesh("held-spear-props", () => Props(PropSpear));
                case FishingRod:
                    return kit.CachedMesh("held-fishing-rod", () => Props(PropFishingRod));
                case Sling:
                    return kit.CachedMesh("held-sling-props", () => Props(PropSling));
                case Stone:
                    // A lone pebble centred on the grip, used when a stone is held without a
                    // sling.
                    return kit.CachedMesh("held-sling-stone", () => Props(b => PropPebble(b, Vector3.zero)));
                case Bow:
                    // Charge 0 lands on step 0, so this shares the "held-bow-0" mesh with
                    // BuildBow(kit, 0).
                    return BuildBow(kit, 0f);
                case Crossbow:
                    // An unloaded, uncocked crossbow uses key "held-crossbow-False-0", since a
                    // bool concatenates as "False".
                    return BuildCrossbow(kit, false, 0f);
                case Arrow:
                    return kit.CachedMesh("held-arrow-props", () => Props(PropArrow));
                case StonePickaxe:
                    return kit.CachedMesh("held-stone-pickaxe-props", () => Props(PropStonePickaxe));
                case CopperPickaxe:
                    return kit.CachedMesh("held-copper-pickaxe-props", () => Props(PropCopperPickaxe));
                case CopperHatchet:
                    return kit.CachedMesh("held-copper-hatchet-props", () => Props(PropCopperHatchet));
                case CopperSpear:
                    return kit.CachedMesh("held-copper-spear-props", () => Props(PropCopperSpear));
                case "bundle":
                    return kit.CachedMesh("held-bundle-props", () => Props(PropBundle));
            }
            // Reached for kinds no prop exists for, such as the empty kind from an empty item id.
            return null;
        }

        /// <summary>The copper mesh recolored for iron or steel: vertices on layer 9 turn a cool
        /// gray, lighter for steel, and drop back to the plain layer.</summary>
        private static Mesh GrayMetal(Mesh source, bool steel)
        {
            // A null source passes through as null.
            if (source == null) return null;
            // Object.Instantiate makes a new Mesh, so the colour and uv2 writes below leave the
            // source untouched.
            Mesh m = UnityEngine.Object.Instantiate(source);
            Color[] colors = m.colors;
            Vector2[] uv2 = m.uv2;
            // Gray level per metal. Green and blue are raised 2% and 5% for a cool cast: steel
            // gives (0.8, 0.816, 0.84) and iron gives (0.56, 0.5712, 0.588). Alpha is kept.
            float step = steel ? 0.8f : 0.56f;
            for (int i = 0; i < colors.Length; i++)
            {
                // Only vertices whose uv2.x is exactly 9 are recolored. A mesh with fewer uv2
                // entries than colours leaves the extra vertices alone.
                if (i >= uv2.Length || uv2[i].x != ClothLayer) continue;
                colors[i] = new Color(step, step * 1.02f, step * 1.05f, colors[i].a);
                // Zeroing uv2 takes the vertex off layer 9.
                uv2[i] = Vector2.zero;
            }
            // Unity's Mesh.colors and Mesh.uv2 getters return arrays, so the edits take effect
            // only when they are assigned back.
            m.colors = colors;
            m.uv2 = uv2;
            return m;
        }

        /// <summary>Dagger or sword: a wrapped hilt, a crossguard, a pommel and a flat tapering blade.</summary>
        private static void PropBlade(PropMeshBuilder b, bool sword, Color metal)
        {
            // Short haft from -0.12 to 0.12 that forms the hilt under the wrap.
            Haft(b, -0.12f, 0.12f, 0.018f, 0.018f, 0.018f, 9f);
            GripWrap(b, -0.10f, 0.09f, 0.020f);
            // The blade runs from y 0.14 to the point: 0.80 long for a sword and 0.25 for a
            // dagger. It is 0.09 or 0.06 wide at the base.
            float point = sword ? 0.94f : 0.39f;
            float halfW = sword ? 0.045f : 0.03f;
            // Crossguard lying along x, 0.17 wide, at the top of the hilt.
            b.Cylinder(new Vector3(-0.085f, 0.12f, 0), new Vector3(0.085f, 0.12f, 0), 0.014f, 0.014f, 8, 1, Plain, metal);
            // Pommel just below the hilt's bottom end.
            b.Cylinder(new Vector3(0, -0.15f, 0), new Vector3(0, -0.12f, 0), 0.032f, 0.028f, 10, 1, Plain, metal);
            // Eight points: the base corners are 0.01 thick and 2*halfW wide, and they narrow to a
            // 0.004 by 0.004 tip at the point.
            b.Hull(new[] { new Vector3(-halfW, 0.14f, -0.005f), new Vector3(halfW, 0.14f, -0.005f),
                new Vector3(0.002f, point, -0.002f), new Vector3(-0.002f, point, -0.002f),
                new Vector3(-halfW, 0.14f, 0.005f), new Vector3(halfW, 0.14f, 0.005f),
                new Vector3(0.002f, point, 0.002f), new Vector3(-0.002f, point, 0.002f) }, new Vector3(0, 0.20f, 0), layer: Plain, c: metal, axis: Vector3.up, dip: 1f);
        }

        private static void PropFishingRod(PropMeshBuilder b)
        {
            // A slightly curved rod of stacked tube segments, tapering toward the tip.
            Vector3 Point(float t) => new Vector3(0f, -0.15f + t * 1.95f, 0.045f * t * t);
            const int splits = 20;
            for (int i = 0; i < splits; i++)
            {
                float t0 = i / (float)splits, t1 = (i + 1) / (float)splits;
                // Each segment starts at the lerped radius and ends 3% thinner, so the rod narrows
                // from 0.017 to 0.004 in small steps.
                float r0 = Mathf.Lerp(0.017f, 0.004f, t0);
                b.Cylinder(Point(t0), Point(t1), r0, r0 * 0.97f, 10, 1, WoodLayer, HandleTint, i * 0.7f);
            }
            // The wrapped grip and four line guides along the rod.
            GripWrap(b, -0.08f, 0.12f, 0.019f);
            // Guides at y 0.4, 0.8, 1.2 and 1.6, with radius shrinking 0.016, 0.014, 0.012, 0.010
            // as the rod thins.
            for (int i = 1; i <= 4; i++)
            {
                float y = i * 0.4f;
                b.Helix(new Vector3(0, y - 0.012f, 0), new Vector3(0, y + 0.012f, 0), 0.018f - i * 0.002f, 0.0015f, 4f, Plain, SinewCord, i);
            }
        }

        private static void PropPebble(PropMeshBuilder b, Vector3 center)
        {
            // A 16 by 10 sphere grid. Its radius is 0.037 with an ±8% lobed ripple, and y is
            // squashed to 0.8, so the stone reads as a flattened pebble. Normals point out from
            // the centre.
            b.Surface(16, 10, (u, v) =>
            {
                float ring = v * Mathf.PI;
                float meridian = u * Mathf.PI * 2f;
                float radius = 0.037f * (1f + 0.08f * Mathf.Sin(meridian * 3f + ring * 2f));
                return center + new Vector3(Mathf.Sin(ring) * Mathf.Cos(meridian) * radius, Mathf.Cos(ring) * radius * 0.8f,
                    Mathf.Sin(ring) * Mathf.Sin(meridian) * radius);
            }, p => p - center, StoneLayer, (u, v) => StoneTint, 1f, 1f, null, null);
        }

        private static void PropSling(PropMeshBuilder b)
        {
            // i takes only -1 and 1, giving two mirrored cords from beside the grip out to x =
            // ±0.083 at the pouch.
            for (int i = -1; i <= 1; i += 2)
            {
                // Each cord ends at the pouch rim, which the stitch ellipse below places at x =
                // ±0.083.
                Vector3 start = new Vector3(i * 0.012f, 0f, 0f), end = new Vector3(i * 0.083f, -0.31f, 0f);
                b.Cylinder(start, end, 0.0025f, 0.0025f, 8, 4, Plain, SinewCord, i);
                b.Helix(start, end, 0.003f, 0.001f, 24f, Plain, SinewCord, i, 0f);
            }
            Vector3 center = new Vector3(0f, -0.31f, 0f);
            // Pouch ellipsoid with half extents 0.09, 0.018 and 0.045, centred where the cords
            // end.
            b.Surface(24, 12, (u, v) =>
            {
                float ring = v * Mathf.PI, meridian = u * Mathf.PI * 2f;
                return center + new Vector3(Mathf.Sin(ring) * Mathf.Cos(meridian) * 0.09f, Mathf.Cos(ring) * 0.018f, Mathf.Sin(ring) * Mathf.Sin(meridian) * 0.045f);
            }, p => p - center, Plain, (u, v) => LeatherTint * (0.9f + 0.05f * Mathf.Sin(u * 35f)), 1f, 1f, null, null);
            // Twenty-four short upright stitches on an ellipse of 0.083 by 0.041, just inside the
            // pouch outline.
            for (int i = 0; i < 24; i++)
            {
                float angle = i / 24f * Mathf.PI * 2f;
                Vector3 p = center + new Vector3(Mathf.Cos(angle) * 0.083f, 0f, Mathf.Sin(angle) * 0.041f);
                b.Cylinder(p - Vector3.up * 0.004f, p + Vector3.up * 0.004f, 0.001f, 0.001f, 6, 1, Plain, SinewCord, i);
            }
            // A stone rests in the cup between the cords - the loaded-sling tell.
            PropPebble(b, center + Vector3.up * 0.022f);
        }

        private static void PropTorch(PropMeshBuilder b)
        {
            // The haft tip at 0.39 ends inside the charred head wrap drawn next, which spans 0.32
            // to 0.43.
            Haft(b, -0.12f, 0.39f, 0.019f, 0.020f, 0.025f, 2f);
            b.Cylinder(new Vector3(0f, 0.32f, 0f), new Vector3(0f, 0.43f, 0f), 0.05f, 0.04f, 12, 2, Plain, WorldPalette.Srgb(0x30261B), 1f);
            b.Helix(new Vector3(0, 0.34f, 0), new Vector3(0, 0.42f, 0), 0.051f, 0.004f, 5f, Plain, SinewCord, 3f);
        }

        private static void PropWaterskin(PropMeshBuilder b)
        {
            // Leather body ellipsoid below the grip: half extents 0.11, 0.15 and 0.065, so its top
            // reaches y 0.03.
            Vector3 center = new Vector3(0f, -0.12f, 0f);
            b.Surface(24, 16, (u, v) =>
            {
                float ring = v * Mathf.PI, meridian = u * Mathf.PI * 2f;
                return center + new Vector3(Mathf.Sin(ring) * Mathf.Cos(meridian) * 0.11f, Mathf.Cos(ring) * 0.15f,
                    Mathf.Sin(ring) * Mathf.Sin(meridian) * 0.065f);
            }, p => p - center, Plain, (u, v) => LeatherTint * (0.86f + Mathf.Sin(u * 31f + v * 17f) * 0.08f), 1f, 1f, null, null);
            // Neck from 0.01 to 0.06, starting inside the body top, then a wooden stopper up to
            // 0.079.
            b.Cylinder(new Vector3(0, 0.01f, 0), new Vector3(0, 0.06f, 0), 0.021f, 0.016f, 12, 2, Plain, LeatherTint, 3f);
            b.Cylinder(new Vector3(0, 0.06f, 0), new Vector3(0, 0.079f, 0), 0.013f, 0.013f, 10, 1, WoodLayer, HandleTint, 3f);
            b.Helix(new Vector3(0, 0.02f, 0), new Vector3(0, 0.055f, 0), 0.022f, 0.002f, 5f, Plain, SinewCord, 3f);
            // Twenty stitches around the side seam in the xy plane. Each is a tube 0.014 long
            // along z that crosses the seam.
            for (int i = 0; i < 20; i++)
            {
                float angle = i / 20f * Mathf.PI * 2f;
                Vector3 p = center + new Vector3(Mathf.Cos(angle) * 0.11f, Mathf.Sin(angle) * 0.15f, 0f);
                b.Cylinder(p - Vector3.forward * 0.007f, p + Vector3.forward * 0.007f, 0.0015f, 0.0015f, 6, 1, Plain, SinewCord, i);
            }
        }

        private static void PropKnife(PropMeshBuilder b)
        {
            // The haft runs only to 0.09, and the blade's base at 0.07 overlaps it.
            Haft(b, -0.08f, 0.09f, 0.016f, 0.015f, 0.016f, 4f);
            GripWrap(b, -0.07f, 0.055f, 0.017f);
            // A leaf-shaped flint blade: wide shoulder tapering to the point.
            b.Hull(new[]
            {
                new Vector3(-0.032f, 0.070f, -0.006f), new Vector3(0.032f, 0.070f, -0.006f),
                new Vector3(0.002f, 0.31f, -0.001f), new Vector3(-0.002f, 0.31f, -0.001f),
                new Vector3(-0.032f, 0.070f, 0.006f), new Vector3(0.032f, 0.070f, 0.006f),
                new Vector3(0.002f, 0.31f, 0.001f), new Vector3(-0.002f, 0.31f, 0.001f)
            }, new Vector3(0, 0.130f, 0), c: StoneTint, layer: StoneLayer, axis: Vector3.up, dip: 0.47f);
        }

        /// <summary>The bow at a draw fraction, quantized to 16 steps so each step is built once;
        /// a drawn bow carries a nocked arrow.</summary>
        public static Mesh BuildBow(AvatarKit kit, float charge)
        {
            // charge is clamped to 0..1 and scaled to 16 steps, giving 17 meshes at most. For
            // example, 0.5 becomes step 8 and key "held-bow-8", and 0.03 rounds to step 0. PropBow
            // gets step/16, not the raw charge.
            int step = Mathf.RoundToInt(Mathf.Clamp01(charge) * 16f);
            return kit.CachedMesh("held-bow-" + step, () => Props(b => PropBow(b, step / 16f)));
        }

        private static void PropBow(PropMeshBuilder b, float charge)
        {
            // Limb curve: y spans the bow length, which shortens from 1.25 to 1.20 at full draw. z
            // sweeps both tips back by 0.2 through |2t-1|^1.7, with the grip at z 0.
            Vector3 Point(float t) => new Vector3(0f, (t - 0.5f) * (1.25f - charge * 0.05f), -0.20f * Mathf.Pow(Mathf.Abs(t * 2f - 1f), 1.7f));
            for (int i = 0; i < 24; i++)
            {
                float t0 = i / 24f;
                // Limb radius is 0.022 at the middle and tapers to 0.012 at the tips.
                float radius = 0.012f + 0.010f * (1f - Mathf.Abs(t0 * 2f - 1f));
                b.Cylinder(Point(t0), Point((i + 1) / 24f), radius, radius, 10, 1, WoodLayer, HandleTint, i * 0.3f);
            }
            b.Helix(new Vector3(0f, -0.08f, 0f), new Vector3(0f, 0.08f, 0f), 0.025f, 0.003f, 16f, Plain, LeatherTint, 3f);
            // At rest the nock's z of -0.20 equals the tips' z, so the string is straight. At full
            // draw it reaches -0.58.
            Vector3 nock = new Vector3(0f, 0f, -0.20f - charge * 0.38f);
            b.Cylinder(Point(0f), nock, 0.0015f, 0.0015f, 6, 1, Plain, SinewCord);
            b.Cylinder(nock, Point(1f), 0.0015f, 0.0015f, 6, 1, Plain, SinewCord);
            // Step 0 draws no arrow. At charge 0.5 the nock is at z -0.39, the shaft ends at 0.33
            // and the head at 0.41.
            if (charge > 0f)
            {
                // The nocked arrow: shaft and stone head.
                b.Cylinder(nock, nock + new Vector3(0, 0, 0.72f), 0.004f, 0.004f, 8, 2, WoodLayer, HandleTint, 7f);
                b.Cylinder(nock + new Vector3(0, 0, 0.72f), nock + new Vector3(0, 0, 0.80f), 0.015f, 0f, 4, 1, StoneLayer, StoneTint, 4f);
            }
        }

        /// <summary>The crossbow in the hand, quantized to 20 cocking steps: the strings draw
        /// back while it cocks, and a bolt lies on the deck once it is loaded or nearly cocked.</summary>
        internal static Mesh BuildCrossbow(AvatarKit kit, bool loaded, float progress)
        {
            // progress is clamped to 0..1 and scaled to 20 steps. With the loaded flag in the key,
            // at most 42 meshes exist, for example "held-crossbow-True-20".
            int step = Mathf.RoundToInt(Mathf.Clamp01(progress) * 20f);
            return kit.CachedMesh("held-crossbow-" + loaded + "-" + step, () => Props(b => PropCrossbow(b, loaded, step / 20f)));
        }

        private static void PropCrossbow(PropMeshBuilder b, bool loaded, float progress)
        {
            // Stock: a thick staff running along the forearm.
            b.Cylinder(new Vector3(0, 0, -0.22f), new Vector3(0, 0, 0.6f), 0.055f, 0.035f, 4, 3, WoodLayer, HandleTint);
            // Grip piece below the stock.
            b.Cylinder(new Vector3(0, -0.18f, 0), new Vector3(0, 0, 0), 0.035f, 0.040f, 6, 1, WoodLayer, HandleTint, 1f);
            // The prod: two iron limbs, each with its string running back toward the nut.
            for (int i = -1; i <= 1; i += 2)
            {
                // Limb tips at x = ±0.42 and z 0.38, swept back from the prod root at z 0.48.
                Vector3 tip = new Vector3(i * 0.42f, 0f, 0.38f);
                b.Cylinder(new Vector3(0, 0, 0.48f), tip, 0.023f, 0.010f, 6, 1, IronLayer, IronTint, 2f);
                // Each string's inner end moves from z 0.38 to 0.10 over the first 65% of progress
                // and then holds there. Loaded forces it fully back. At progress 0.325 it sits at
                // 0.24.
                b.Cylinder(tip, new Vector3(0, 0, Mathf.Lerp(0.38f, 0.10f, loaded ? 1f : Mathf.Clamp01(progress / 0.65f))), 0.002f, 0.002f, 6, 1, Plain, SinewCord);
            }
            // The bolt on the deck: lowered while cocking, level once loaded.
            if (loaded || progress > 0.65f)
            {
                // The offset is added to the bolt's y. At progress 0.8 it is 0.07, and it falls to
                // 0 at progress 1 or when loaded.
                float drop = loaded ? 0f : (1f - progress) * 0.35f;
                b.Cylinder(new Vector3(0, 0.055f + drop, 0.06f), new Vector3(0, 0.055f + drop, 0.68f), 0.005f, 0.004f, 8, 2, WoodLayer, HandleTint);
                b.Cylinder(new Vector3(0, 0.055f + drop, 0.68f), new Vector3(0, 0.055f + drop, 0.77f), 0.018f, 0f, 4, 1, StoneLayer, StoneTint);
            }
        }

        private static void PropArrow(PropMeshBuilder b)
        {
            // Shaft from -0.12 to 0.60, capped by a four-sided stone point up to 0.70.
            b.Cylinder(new Vector3(0, -0.12f, 0), new Vector3(0, 0.60f, 0), 0.0045f, 0.004f, 8, 4, WoodLayer, HandleTint, 7f);
            b.Cylinder(new Vector3(0, 0.60f, 0), new Vector3(0, 0.70f, 0), 0.020f, 0f, 4, 1, StoneLayer, StoneTint, 4f);
            // Three fletchings 120° apart near the tail, each 0.10 long at radius 0.02.
            for (int i = 0; i < 3; i++)
            {
                float angle = i * Mathf.PI * 2f / 3f;
                b.Cylinder(new Vector3(Mathf.Cos(angle) * 0.020f, -0.10f, Mathf.Sin(angle) * 0.020f),
                    new Vector3(Mathf.Cos(angle) * 0.020f, 0f, Mathf.Sin(angle) * 0.020f), 0.006f, 0.008f, 4, 1, Plain, SinewCord, i);
            }
        }

        private static Mesh Props(Action<PropMeshBuilder> build)
        {
            // Every layer passed to this builder is stored one higher. That is why GrayMetal looks
            // for 9, not CopperLayer.
            var b = new PropMeshBuilder { LayerOffset = 1f };
            build(b);
            return b.ToMesh("HeldProps");
        }

        /// <summary>Rounded wooden haft with a flared dark butt cap.</summary>
        private static void Haft(PropMeshBuilder b, float y0, float y1, float r0, float rMid, float r1, float seed)
        {
            // The taper's middle sits 45% up the haft. For the hatchet's -0.13..0.43 that is y
            // 0.122.
            float mid = Mathf.Lerp(y0, y1, 0.45f);
            // Wood grain shades HandleTint by ±10% from sines of angle and height. seed shifts the
            // pattern so hafts differ.
            Color WoodG(float t, float ang) => HandleTint * (0.9f + 0.1f * Mathf.Sin(ang * 2f + seed) * Mathf.Sin(t * 13f + seed));
            b.Cylinder(new Vector3(0, y0, 0), new Vector3(0, mid, 0), r0, rMid, 14, 6, WoodLayer, HandleTint, seed, lit: false, gradient: WoodG);
            b.Cylinder(new Vector3(0, mid, 0), new Vector3(0, y1, 0), rMid, r1, 14, 6, WoodLayer, HandleTint, seed + 3f, lit: false, gradient: WoodG);
            // Dark butt cap just below y0, flaring from 1.12·r0 to 1.3·r0.
            b.Cylinder(new Vector3(0, y0 - 0.022f, 0), new Vector3(0, y0 - 0.004f, 0), r0 * 1.12f, r0 * 1.3f, 14, 2, WoodLayer, HandleDark, seed + 5f);
            // Closes the flare back to r0 at y0 + 0.002, so the cap meets the haft.
            b.Cylinder(new Vector3(0, y0 - 0.004f, 0), new Vector3(0, y0 + 0.002f, 0), r0 * 1.3f, r0, 14, 1, WoodLayer, HandleDark, seed + 6f, lit: false);
        }

        /// <summary>Wrapped leather grip with an in-mesh seam spiral.</summary>
        private static void GripWrap(PropMeshBuilder b, float y0, float y1, float r)
        {
            // The literal layer 1 is the WoodLayer value. The gradient adds a ±15% banded leather
            // pattern.
            b.Cylinder(new Vector3(0, y0, 0), new Vector3(0, y1, 0), r, r, 14, 2, 1, LeatherTint, 1f,
                gradient: (t, ang) => LeatherTint * (0.85f + 0.15f * Mathf.Sin(ang * 5f + t * 40f)));
            // About one turn per 0.016 of grip: the hatchet's -0.11..0.03 wrap gets 8.75 turns.
            // The radius sits 0.0004 inside the wrap, so the seam lies in the surface.
            b.Helix(new Vector3(0, y0 + 0.003f, 0), new Vector3(0, y1 - 0.003f, 0), r - 0.0004f, 0.0016f,
                (y1 - y0) / 0.016f, 1, LeatherTint * 0.7f, 2f);
        }

        /// <summary>Hatchet: wooden haft, wrapped grip, and a wedge iron bit with a honed blade.</summary>
        private static void PropHatchet(PropMeshBuilder b)
        {
            // Shifts head points up to y 0.36, the head's height on the haft.
            Vector3 P(float x, float y, float z) => new Vector3(x, 0.36f + y, z);
            Haft(b, -0.13f, 0.43f, 0.0175f, 0.0145f, 0.0165f, 11f);
            GripWrap(b, -0.11f, 0.03f, 0.0182f);
            var headCenter = new Vector3(0, 0.36f, 0.020f);
            // Rear side tapers toward the front edge, so the wedge leans like a hewn blade.
            b.Hull(new[]
            {
                P(-0.021f, -0.033f, -0.038f), P(0.021f, -0.033f, -0.038f), P(0.021f, 0.033f, -0.038f), P(-0.021f, 0.033f, -0.038f),
                P(-0.024f, -0.036f, 0.022f), P(0.024f, -0.036f, 0.022f), P(0.024f, 0.036f, 0.022f), P(-0.024f, 0.036f, 0.022f)
            }, headCenter, layer: IronLayer, c: IronTint, axis: Vector3.forward, dip: 0.30f);
            // The eye: a darker slab at the back of the head.
            b.Hull(new[]
            {
                P(-0.018f, -0.030f, -0.046f), P(0.018f, -0.030f, -0.046f), P(0.018f, 0.030f, -0.046f), P(-0.018f, 0.030f, -0.046f),
                P(-0.021f, -0.033f, -0.038f), P(0.021f, -0.033f, -0.038f), P(0.021f, 0.033f, -0.038f), P(-0.021f, 0.033f, -0.038f)
            }, new Vector3(0, 0.36f, -0.030f), layer: IronLayer, c: IronTint * 0.85f, axis: Vector3.forward, dip: 0.50f);
            // The cheek: the face flaring out toward the edge.
            b.Hull(new[]
            {
                P(-0.024f, -0.036f, 0.022f), P(0.024f, -0.036f, 0.022f), P(0.024f, 0.036f, 0.022f), P(-0.024f, 0.036f, 0.022f),
                P(-0.0055f, -0.070f, 0.104f), P(0.0055f, -0.070f, 0.104f), P(0.0055f, 0.050f, 0.110f), P(-0.0055f, 0.050f, 0.110f)
            }, new Vector3(0, 0.355f, 0.060f), layer: IronLayer, c: IronTint, axis: Vector3.forward, dip: 0.70f);
            // The honed edge along the front of the cheek.
            b.Hull(new[]
            {
                P(-0.0055f, -0.070f, 0.104f), P(0.0055f, -0.070f, 0.104f), P(0.0055f, 0.050f, 0.110f), P(-0.0055f, 0.050f, 0.110f),
                P(-0.0006f, -0.078f, 0.123f), P(0.0006f, -0.078f, 0.123f), P(0.0006f, 0.057f, 0.128f), P(-0.0006f, 0.057f, 0.128f)
            }, new Vector3(0, 0.350f, 0.112f), layer: Plain, c: HonedEdge, mat: 1f, axis: Vector3.up, dip: 0f);
            // A dark collar on the haft at the head.
            b.Cylinder(new Vector3(0, 0.393f, 0), new Vector3(0, 0.405f, 0), 0.0155f, 0.0125f, 12, 1, WoodLayer, HandleDark, 7f);
            // A thin iron wedge in the top of the eye.
            b.Box(new Vector3(0, 0.4f, 0), new Vector3(0.004f, 0.012f, 0.030f), Quaternion.identity, PropMeshBuilder.BoxStyle.Of(IronLayer, IronTint * 0.7f, 0.001f, 3f, -1));
        }

        /// <summary>Stone pick: a haft, a short wrapped grip and a stone head with a point and a poll.</summary>
        private static void PropStonePickaxe(PropMeshBuilder b)
        {
            Vector3 P(float x, float y, float z) => new Vector3(x, PickYp + y, z);
            // A longer haft than the hatchet's, running up past the head at PickYp.
            Haft(b, -0.175f, 0.56f, 0.0185f, 0.0158f, 0.0175f, 21f);
            GripWrap(b, -0.16f, -0.02f, 0.0192f);
            // Central block of the head. The pick, point and poll hulls below start from its
            // faces.
            b.Hull(new[]
            {
                P(-0.027f, -0.030f, -0.036f), P(0.027f, -0.030f, -0.036f), P(0.024f, 0.036f, -0.034f), P(-0.025f, 0.035f, -0.035f),
                P(-0.026f, -0.031f, 0.036f), P(0.027f, -0.029f, 0.035f), P(0.023f, 0.034f, 0.036f), P(-0.024f, 0.036f, 0.034f)
            }, new Vector3(0, PickYp, 0), layer: StoneLayer, c: StoneTint, axis: Vector3.forward, dip: 0.21f);
            // The pick tapers forward to a point in two wedges; a shorter blunt poll sits behind.
            b.Hull(new[]
            {
                P(-0.026f, -0.031f, 0.036f), P(0.027f, -0.029f, 0.035f), P(0.023f, 0.034f, 0.036f), P(-0.024f, 0.036f, 0.034f),
                P(-0.015f, -0.030f, 0.105f), P(0.016f, -0.028f, 0.103f), P(0.012f, 0.012f, 0.108f), P(-0.013f, 0.014f, 0.106f)
            }, new Vector3(0, PickYp, 0.070f), layer: StoneLayer, c: StoneTint, axis: Vector3.forward, dip: 0.43f);
            // Second pick wedge, ending in a point at z ≈ 0.172. It is tinted 5% lighter.
            b.Hull(new[]
            {
                P(-0.015f, -0.030f, 0.105f), P(0.016f, -0.028f, 0.103f), P(0.012f, 0.012f, 0.108f), P(-0.013f, 0.014f, 0.106f),
                P(-0.003f, -0.030f, 0.172f), P(0.003f, -0.029f, 0.171f), P(0.002f, -0.021f, 0.174f), P(-0.002f, -0.020f, 0.173f)
            }, new Vector3(0, 0.488f, 0.130f), layer: StoneLayer, c: StoneTint * 1.05f, axis: Vector3.forward, dip: 0.61f);
            // Blunt poll behind, reaching z ≈ -0.096 and tinted 8% darker.
            b.Hull(new[]
            {
                P(-0.027f, -0.030f, -0.036f), P(0.027f, -0.030f, -0.036f), P(0.024f, 0.036f, -0.034f), P(-0.025f, 0.035f, -0.035f),
                P(-0.017f, -0.017f, -0.094f), P(0.016f, -0.015f, -0.096f), P(0.014f, 0.019f, -0.098f), P(-0.015f, 0.018f, -0.096f)
            }, new Vector3(0, PickYp, -0.060f), layer: StoneLayer, c: StoneTint * 0.92f, axis: Vector3.forward, dip: 0.83f);
            // A cord binding on the haft under the head.
            b.Helix(new Vector3(0f, PickYp - 0.085f, 0f), new Vector3(0f, PickYp - 0.032f, 0f), 0.0185f, 0.0026f, 4.5f, Plain, SinewCord, 4f);
            // Four crossed lashings tie the head to the haft, and one runs across its top.
            for (int i = -1; i <= 1; i += 2)
                for (int j = -1; j <= 1; j += 2)
                {
                    // Each cord runs from the lower corner at z = -j·0.026 to the upper corner at
                    // z = +j·0.026. The two cords on each side therefore cross over the head.
                    Vector3 a = new Vector3(i * 0.0285f, PickYp - 0.045f, -j * 0.026f);
                    Vector3 c = new Vector3(i * 0.0285f, PickYp + 0.030f, j * 0.026f);
                    b.Cylinder(a, c, 0.0028f, 0.0028f, 5, 2, Plain, SinewCord * 0.92f, i * 3f + j, lit: false);
                }
            // Across the top of the head along x, just outside its ±0.027 width.
            b.Cylinder(new Vector3(-0.029f, PickYp + 0.034f, 0), new Vector3(0.029f, PickYp + 0.034f, 0), 0.0028f, 0.0028f, 5, 1, Plain, SinewCord * 0.85f, 9f, lit: false);
        }

        /// <summary>Spear: a wooden shaft with wrapped bindings and a fire-charred, sharpened tip.</summary>
        private static void PropSpear(PropMeshBuilder b)
        {
            Color Grain(float t, float ang) => HandleTint * (0.88f + 0.12f * Mathf.Sin(t * 41f + ang * 2f));
            // The shaft spans -0.75 to 1.25 in four pieces, with the radius easing from 0.0168
            // toward the point.
            b.Cylinder(new Vector3(0, -0.75f, 0), new Vector3(0, 0.20f, 0), 0.0168f, 0.0162f, 12, 10, WoodLayer, HandleTint, 31f, gradient: Grain);
            b.Cylinder(new Vector3(0, 0.20f, 0), new Vector3(0, 0.80f, 0), 0.0162f, 0.0158f, 12, 6, WoodLayer, HandleTint, 33f, lit: false, gradient: Grain);
            // Shades from 80% wood at t=0 to CharTint at t=1 along t², so the charring grows
            // sharply toward the tip.
            b.Cylinder(new Vector3(0, 0.80f, 0), new Vector3(0, 1.00f, 0), 0.0158f, 0.0142f, 12, 5, WoodLayer, HandleTint, 35f, lit: false, gradient: (t, ang) => Color.Lerp(HandleTint * 0.8f, CharTint, t * t));
            // The sharpened point closes to radius 0.0008 at 1.25. The literal layer 3 is the
            // BarkLayer value.
            b.Cylinder(new Vector3(0, 1.00f, 0), new Vector3(0, 1.25f, 0), 0.0142f, 0.0008f, 12, 6, 3, CharTint, 37f, lit: false, gradient: (t, ang) => Color.Lerp(CharTint, CharTint * 1.7f, t));
            // Grip binding centred on the grip origin.
            b.Helix(new Vector3(0, -0.075f, 0), new Vector3(0, 0.075f, 0), 0.0175f, 0.0027f, 11f, Plain, SinewCord, 6f);
            b.Helix(new Vector3(0, 0.735f, 0), new Vector3(0, 0.790f, 0), 0.0167f, 0.0025f, 4.5f, Plain, SinewCord * 0.9f, 8f);
        }

        /// <summary>Gathered bundle: sticks held together by a hide band.</summary>
        private static void PropBundle(PropMeshBuilder b)
        {
            // Six sticks 1.047 rad apart, about 60°, on a ring of radius 0.022 shifted 0.02 in z.
            for (int i = 0; i < 6; i++)
            {
                float angle = i * 1.047f;
                Vector3 bottom = new Vector3(Mathf.Cos(angle) * 0.022f, -0.13f, Mathf.Sin(angle) * 0.022f + 0.02f);
                // Per-stick sine offsets lean each top slightly and vary its length by ±0.03
                // around 0.3, so the sticks look unevenly gathered.
                Vector3 top = bottom + new Vector3(Mathf.Sin(angle * 3f) * 0.01f, 0.3f + 0.03f * Mathf.Sin(angle * 5f), Mathf.Cos(angle * 2f) * 0.01f);
                b.Cylinder(bottom, top, 0.011f, 0.009f, 8, 2, BarkLayer, new Color(0.8f, 0.75f, 0.7f, 1f), i * 2.3f);
            }
            // The band's radius of 0.043 clears the outer stick surface at 0.022 + 0.011.
            b.Cylinder(new Vector3(0, -0.03f, 0.02f), new Vector3(0, 0.08f, 0.02f), 0.043f, 0.041f, 14, 3, Plain, Hide,
                3f, gradient: (t, ang) => Hide * (0.85f + 0.15f * Mathf.Sin(ang * 3f + t * 5f)));
            b.Helix(new Vector3(0, 0.012f, 0.02f), new Vector3(0, 0.036f, 0.02f), 0.044f, 0.003f, 2f, Plain, SinewCord, 5f);
        }

        /// <summary>Copper hatchet: the hatchet's haft and grip with a copper head and a polished
        /// cutting edge.</summary>
        private static void PropCopperHatchet(PropMeshBuilder b)
        {
            // Same head height as the iron hatchet, so both hatchet tiers line up on the shared
            // anchor.
            Vector3 P(float x, float y, float z) => new Vector3(x, 0.36f + y, z);
            Haft(b, -0.13f, 0.43f, 0.0175f, 0.0145f, 0.0165f, 13f);
            GripWrap(b, -0.11f, 0.03f, 0.0182f);
            // Every head part, the polished edge included, is on CopperLayer, so GrayMetal turns
            // all of it gray for iron and steel. The dark wooden collar keeps its colour.
            b.Hull(new[]
            {
                P(-0.022f, -0.034f, -0.032f), P(0.022f, -0.034f, -0.032f), P(0.022f, 0.034f, -0.032f), P(-0.022f, 0.034f, -0.032f),
                P(-0.025f, -0.037f, 0.022f), P(0.025f, -0.037f, 0.022f), P(0.025f, 0.037f, 0.022f), P(-0.025f, 0.037f, 0.022f)
            }, new Vector3(0, 0.36f, 0f), layer: CopperLayer, c: CopperF0, axis: Vector3.forward, dip: 0.20f);
            b.Hull(new[]
            {
                P(-0.025f, -0.037f, 0.022f), P(0.025f, -0.037f, 0.022f), P(0.025f, 0.037f, 0.022f), P(-0.025f, 0.037f, 0.022f),
                P(-0.007f, -0.072f, 0.100f), P(0.007f, -0.072f, 0.100f), P(0.007f, 0.054f, 0.106f), P(-0.007f, 0.054f, 0.106f)
            }, new Vector3(0, 0.356f, 0.06f), layer: CopperLayer, c: CopperF0, axis: Vector3.forward, dip: 0.40f);
            // The polished cutting edge.
            b.Hull(new[]
            {
                P(-0.007f, -0.072f, 0.100f), P(0.007f, -0.072f, 0.100f), P(0.007f, 0.054f, 0.106f), P(-0.007f, 0.054f, 0.106f),
                P(-0.0008f, -0.080f, 0.121f), P(0.0008f, -0.080f, 0.121f), P(0.0008f, 0.060f, 0.126f), P(-0.0008f, 0.060f, 0.126f)
            }, new Vector3(0, 0.350f, 0.110f), layer: CopperLayer, c: CopperPolished, mat: 1f, axis: Vector3.up, dip: 0.6f);
            // Same collar as the iron hatchet, shifted up 0.001.
            b.Cylinder(new Vector3(0, 0.394f, 0), new Vector3(0, 0.406f, 0), 0.0155f, 0.0125f, 12, 1, WoodLayer, HandleDark, 7f);
        }

        /// <summary>Copper pick: the stone pick's haft and grip with a banded copper socket, a long
        /// pointed pick in front and a broad flat blade behind.</summary>
        private static void PropCopperPickaxe(PropMeshBuilder b)
        {
            // Same haft and grip dimensions as the stone pick, so both sit on the shared Pickaxe
            // anchor.
            Vector3 P(float x, float y, float z) => new Vector3(x, PickYp + y, z);
            Haft(b, -0.175f, 0.56f, 0.0185f, 0.0158f, 0.0175f, 23f);
            GripWrap(b, -0.16f, -0.02f, 0.0192f);
            // The copper socket with a ring at each end.
            b.Cylinder(new Vector3(0, 0.455f, 0), new Vector3(0, 0.540f, 0), 0.026f, 0.024f, 16, 3, CopperLayer, CopperF0, 3f);
            // The two rings are darker at 0.8 and slightly wider than the socket, bounding it at
            // each end.
            b.Cylinder(new Vector3(0, 0.448f, 0), new Vector3(0, 0.460f, 0), 0.0295f, 0.0295f, 16, 1, CopperLayer, CopperF0 * 0.8f, 4f);
            b.Cylinder(new Vector3(0, 0.535f, 0), new Vector3(0, 0.545f, 0), 0.028f, 0.028f, 16, 1, CopperLayer, CopperF0 * 0.8f, 5f);
            // The pick forward and the flat blade behind.
            b.Hull(new[]
            {
                P(-0.017f, -0.024f, 0.018f), P(0.017f, -0.024f, 0.018f), P(0.017f, 0.022f, 0.018f), P(-0.017f, 0.022f, 0.018f),
                P(-0.0025f, -0.034f, 0.190f), P(0.0025f, -0.034f, 0.190f), P(0.0025f, -0.029f, 0.190f), P(-0.0025f, -0.029f, 0.190f)
            }, new Vector3(0, 0.496f, 0.090f), layer: CopperLayer, c: CopperF0, axis: Vector3.forward, dip: 0.30f);
            // Flat blade backward to z -0.13, widening to 0.06 across x.
            b.Hull(new[]
            {
                P(-0.017f, -0.024f, -0.018f), P(0.017f, -0.024f, -0.018f), P(0.017f, 0.022f, -0.018f), P(-0.017f, 0.022f, -0.018f),
                P(-0.030f, -0.024f, -0.130f), P(0.030f, -0.024f, -0.130f), P(0.030f, -0.019f, -0.130f), P(-0.030f, -0.019f, -0.130f)
            }, new Vector3(0, 0.494f, -0.06f), layer: CopperLayer, c: CopperF0, axis: Vector3.forward, dip: 0.50f);
            // A dark wooden cap on top of the socket.
            b.Cylinder(new Vector3(0, 0.545f, 0), new Vector3(0, 0.555f, 0), 0.016f, 0.012f, 10, 1, WoodLayer, HandleDark, 9f);
        }

        /// <summary>Copper spear: a long shaft with a wrapped grip, a copper socket and a four-sided
        /// leaf blade.</summary>
        private static void PropCopperSpear(PropMeshBuilder b)
        {
            Color Grain(float t, float ang) => HandleTint * (0.88f + 0.12f * Mathf.Sin(t * 41f + ang * 2f));
            // A single shaft piece up to 0.97, ending inside the copper socket that spans 0.93 to
            // 1.07.
            b.Cylinder(new Vector3(0, -0.75f, 0), new Vector3(0, 0.97f, 0), 0.0166f, 0.0158f, 12, 14, WoodLayer, HandleTint, 41f, gradient: Grain);
            b.Helix(new Vector3(0f, -0.075f, 0f), new Vector3(0f, 0.075f, 0f), 0.0175f, 0.0027f, 11f, Plain, SinewCord, 6f);
            b.Cylinder(new Vector3(0, 0.93f, 0), new Vector3(0, 1.07f, 0), 0.0195f, 0.0145f, 12, 3, CopperLayer, CopperF0, 43f);
            b.Helix(new Vector3(0, 0.905f, 0), new Vector3(0, 0.94f, 0), 0.0198f, 0.0026f, 3.5f, Plain, SinewCord * 0.9f, 8f);
            // Four-sided leaf blade, widest near its base and closing to a point.
            float[] ys = { 1.06f, 1.10f, 1.15f, 1.20f, 1.26f, 1.31f, 1.350f };
            float[] ws = { 0.0120f, 0.0300f, 0.0380f, 0.0340f, 0.0220f, 0.0090f, 0f };
            float[] ts = { 0.0110f, 0.0085f, 0.0075f, 0.0065f, 0.0055f, 0.0040f, 0f };
            // Six bands, each joining section k to k+1 with four side faces.
            for (int k = 0; k + 1 < ys.Length; k++)
            {
                var cap = SpearSection(ys[k], ws[k], ts[k]);
                var next = SpearSection(ys[k + 1], ws[k + 1], ts[k + 1]);
                var c = new Vector3(0, (ys[k] + ys[k + 1]) * 0.5f, 0);
                for (int i = 0; i < 4; i++)
                {
                    // Wraps the last corner back to the first, so the four faces close around the
                    // blade.
                    int j = (i + 1) % 4;
                    // The last band's upper section collapses to one point, so it is drawn as
                    // triangles, not degenerate quads.
                    var face = k + 2 < ys.Length?new[] { cap[i], cap[j], next[j], next[i] }: new[] { cap[i], cap[j], next[i] };
                    b.Poly(face, c, layer: CopperLayer, c: CopperF0, axis: Vector3.up, seed: k * 0.17f);
                }
            }
        }

        /// <summary>
        /// A diamond cross-section: ±t along x for thickness and ±w along z for width.
        /// </summary>
        private static Vector3[] SpearSection(float y, float w, float t)
            => new[] { new Vector3(t, y, 0), new Vector3(0, y, w), new Vector3(-t, y, 0), new Vector3(0, y, -w) };
    }
}
