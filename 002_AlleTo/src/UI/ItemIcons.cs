/*
 * Hands out item and HUD sprites, drawing each one on first request and caching it for later
 * calls. Get maps an item id to inline Paint calls or to one of the Draw methods, greys ids that
 * start with iron_ or steel_, converts the Painter to a sprite and stores it under the id in
 * Cache. The named HUD icons go through Cached with ui: keys in the same dictionary, while the map
 * arrow, dot, health cross, bag and damage vignette keep their own static fields. Every drawer
 * paints into a fresh Painter, 64 pixels square unless another size is passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.UI {
    /// <summary>
    /// Procedural item and HUD icons. Every icon is drawn from signed-distance shapes with a
    /// soft one-pixel edge into a texture on first use and handed out as a cached sprite.
    /// </summary>
    public static partial class ItemIcons {
        /// <summary>
        /// The side length of item and most HUD icons. The drawers' coordinates assume it.
        /// </summary>
        private const int Size = 64;
        /// <summary>
        /// Keys are compared ordinally, so ids must match exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new(StringComparer.Ordinal);
        /// <summary>
        /// These sprites and the vignette are built lazily in their getters and are not stored in
        /// Cache.
        /// </summary>
        private static Sprite _arrow;
        private static Sprite _dot;
        private static Sprite _cross;
        private static Sprite _bag;
        private static Texture2D _vignette;

        public static Sprite Get(string id) {
            // A null id is looked up and cached as the empty string. It falls to the default case
            // and gets the unknown diamond.
            id ??= "";
            // The != null test is Unity's comparison, which also treats a destroyed sprite as
            // missing, so it is redrawn and its entry replaced.
            if (Cache.TryGetValue(id, out var cached) && cached != null) {
                return cached;
            }
            // A miss always builds a new 64-pixel painter, and nothing from earlier icons carries
            // over.
            var p = new Painter(Size);
            switch (id) {
                case "wooden_club" or "stone_mace":
                    p.Paint(Seg(20, 9, 39, 52, 4.0f), Hex(0x795638));
                    // The mace head is grey. The club head shares the handle's brown.
                    p.Paint(Ellipse(39, 49, 9, 13, -0.4f), Hex(id == "stone_mace" ? 0x93918A : 0x795638));
                    break;
                case "iron_dagger" or "steel_sword" or "iron_sword" or "copper_dagger":
                    p.Paint(Seg(15, 10, 23, 21, 3.0f), Hex(0x795638));                   // handle
                    p.Paint(Seg(17, 25, 29, 16, 2.0f), Hex(0xC78B53));                   // guard
                    // Ids ending in "sword" get a blade reaching y 57. The daggers stop at y 46.
                    p.Paint(Seg(25, 24, 49, id.EndsWith("sword") ? 57 : 46, 4.0f), Hex(0xC78B53));
                    break;
                // iron_battle_axe is drawn with the copper hatchet colours. Its iron_ prefix then
                // sends it through MetalTint below, which turns the whole icon grey.
                case "iron_battle_axe": DrawHatchet(p, CuLine, Hex(0x9A5226), Hex(0xCF8048), Hex(0xF8CFA4)); break;
                case "iron_javelin": DrawSpear(p); break;
                case "leather_cap": DrawHood(p, flat: false); break;
                case "leather_tunic": DrawShirt(p, flat: false); break;
                case "leather_trousers" or "woven_trousers": DrawPants(p, flat: false); break;
                case "leather_shoes" or "leather_sandals": DrawBoots(p, flat: false); break;
                // The copper helmet drawing, greyed afterwards by the iron_ prefix check.
                case "iron_helmet": DrawCopperHelmet(p); break;
                case "mail_shirt":
                    DrawShirt(p, flat: false);
                    // Rows at y 19 to 44 and columns at x 22 to 42, 5 pixels apart, give 6 × 5 =
                    // 30 rings over the shirt. The id has no iron_ or steel_ prefix, so the rings
                    // keep their colour.
                    for (int y = 19; y < 48; y += 5) {
                        for (int x = 22; x < 43; x += 5) {
                            p.Paint(Ellipse(x, y, 2.1f, 2.6f, 0f), Hex(0xA0A6AC));
                        }
                    }
                    break;
                case "wooden_plank":
                    p.Paint(Box(32, 32, 18, 49, -0.4f, 1f), Hex(0xB18B55));
                    p.Paint(Seg(25, 12, 41, 53, 0.7f), Hex(0x725331));
                    break;
                case "wooden_peg" or "iron_rivet" or "iron_nail":
                    // The rivet gets a thicker shank. The peg gets wood brown and the two metal
                    // items grey.
                    p.Paint(Seg(18, 12, 43, 51, id == "iron_rivet" ? 5f : 3f), Hex(id == "wooden_peg" ? 0xA47B46 : 0x959EA6));
                    // The peg stops here. The rivet and nail go on to get a head stroke at the top
                    // end.
                    if (id == "wooden_peg") { break; }
                    p.Paint(Seg(36, 55, 49, 47, 3f), Hex(0xC0C6CC));
                    break;
                case "woven_cloth":
                    p.Paint(Box(32, 32, 42, 37, 0.1f, 2f), Hex(0xCBBD91));
                    // Six threads, at x 16, 22, 28, 34, 40 and 46.
                    for (int x = 16; x < 51; x += 6) {
                        p.Paint(Seg(x, 17, x, 48, 0.6f), Hex(0x958460));
                    }
                    break;
                case "raw_pork_skewer" or "cooked_pork_skewer":
                    p.Paint(Seg(8, 9, 55, 54, 2.0f), Hex(0x997345));
                    // The skewer is painted first, so the meat covers its middle. The raw or
                    // cooked drawer is chosen by the id's prefix.
                    if (id.StartsWith("raw")) { DrawMeat(p); } else { DrawCookedMeat(p); }
                    break;
                case "raw_fish_skewer" or "cooked_fish_skewer":
                    p.Paint(Seg(8, 9, 55, 54, 2.0f), Hex(0x997345));
                    if (id.StartsWith("raw")) { DrawFish(p); } else { DrawCookedFish(p); }
                    break;
                case "raft":
                    // Four horizontal logs at y 12, 16, 20 and 24, then the mast, the sail box and
                    // two thin lines above and below.
                    for (int row = 0; row < 4; row++) {
                        p.Paint(Seg(10, 12 + row * 4, 54, 12 + row * 4, 2.4f), Hex(0x916C44));
                    }
                    p.Paint(Seg(32, 22, 32, 57, 1.8f), Hex(0x62432B));
                    p.Paint(Box(32, 43, 19, 11, 0f, 1f), Hex(0xE5D4AE));
                    p.Paint(Seg(11, 55, 53, 55, 1.4f), Hex(0x62432B));
                    p.Paint(Seg(12, 7, 53, 7, 1.1f), Hex(0x5197BF));
                    break;
                case "hammer":
                    p.Paint(Seg(27, 10, 33, 47, 3f), Hex(0x795638));
                    // The head box is painted over the top of the handle.
                    p.Paint(Box(34, 49, 30, 13, 0f, 2f), Hex(0x97A3AE));
                    break;
                case "hatchet": DrawHatchet(p); break;
                case "flint_knife": DrawKnife(p); break;
                case "flint": DrawStone(p); break;
                case "bark": DrawWood(p); break;
                // Cordage and sinew share the coil shape and differ only in tint.
                case "cordage": DrawCordage(p, Hex(0xB69A64)); break;
                case "sinew": DrawCordage(p, Hex(0xD9B99D)); break;
                case "bone": DrawBone(p); break;
                // Resin, fat and bladder share one lump shape with different tints.
                case "resin": DrawLump(p, Hex(0xCE8C2D)); break;
                case "fat": DrawLump(p, Hex(0xE5DBC4)); break;
                case "bladder": DrawLump(p, Hex(0xBC9076)); break;
                case "waterskin":
                    // The lump with a box at the top and a strap line across it.
                    DrawLump(p, Hex(0x98724E));
                    p.Paint(Box(31, 54, 6, 6, 0f, 1f), Hex(0x6E4A2B));
                    p.Paint(Seg(17, 34, 46, 36, 1.3f), Hex(0xCCB892));
                    break;
                case "torch":
                    p.Paint(Seg(26, 8, 32, 48, 3f), Hex(0x795638));
                    // A wrap box over the top of the handle, then a tall ellipse above it.
                    p.Paint(Box(32, 47, 13, 10, -0.1f, 1f), Hex(0x302419));
                    p.Paint(Ellipse(33, 55, 7, 11, -0.15f), Hex(0xF8B94B));
                    break;
                case "pine_wood" or "wood" or "oak_wood": DrawWood(p); break;
                case "hide" or "leather": DrawHide(p); break;
                case "workbench":
                    // The bench top overlaps the tops of its two legs.
                    p.Paint(Box(32, 39, 47, 9, 0f, 1f), Hex(0xB89561));
                    p.Paint(Seg(14, 8, 14, 35, 3.0f), Hex(0x79522F));
                    p.Paint(Seg(50, 8, 50, 35, 3.0f), Hex(0x79522F));
                    break;
                case "meat": DrawMeat(p); break;
                case "fish": DrawFish(p); break;
                case "wood_foundation": DrawFoundation(p); break;
                // The stone building parts are the wood drawings passed through StoneTint, which
                // replaces every colour with its grey luminance.
                case "stone_foundation": DrawFoundation(p); p.StoneTint(); break;
                case "wood_wall": DrawWall(p); break;
                case "stone_wall": DrawWall(p); p.StoneTint(); break;
                case "wood_ceiling": DrawCeiling(p); break;
                case "stone_ceiling": DrawCeiling(p); p.StoneTint(); break;
                case "spear": DrawSpear(p); break;
                case "arrow": DrawSpear(p); break;
                case "fishing_rod": DrawFishingRod(p); break;
                case "sling": DrawSling(p); break;
                case "bow" or "crossbow": DrawBow(p); break;
                case "fiber": DrawFiber(p); break;
                case "berries": DrawBerries(p); break;
                case "cooked_meat": DrawCookedMeat(p); break;
                case "cooked_fish": DrawCookedFish(p); break;
                case "wood_doorframe": DrawDoorway(p); break;
                case "stone_doorframe": DrawDoorway(p); p.StoneTint(); break;
                case "campfire": DrawCampfire(p); break;
                case "storage_box" or "tanning_rack" or "large_storage_box": DrawStorageBox(p); break;
                case "sleeping_bag": DrawSleepingBag(p); break;
                case "hide_helmet": DrawHood(p, flat: false); break;
                case "hide_shirt": DrawShirt(p, flat: false); break;
                case "hide_pants": DrawPants(p, flat: false); break;
                case "hide_boots": DrawBoots(p, flat: false); break;
                case "stone": DrawStone(p); break;
                // Both ores use the copper ore drawing. The iron_ one is greyed by the prefix
                // check below.
                case "copper_ore" or "iron_ore": DrawCopperOre(p); break;
                case "steel_ingot" or "iron_ingot" or "copper_ingot": DrawIngot(p); break;
                case "stone_pickaxe": DrawPickaxe(p, copper: false); break;
                // All three pickaxes take the copper branch. The iron and steel ones are then
                // greyed.
                case "steel_pickaxe" or "iron_pickaxe" or "copper_pickaxe": DrawPickaxe(p, copper: true); break;
                case "steel_hatchet" or "iron_hatchet" or "copper_hatchet": DrawHatchet(p, CuLine, Hex(0x9A5226), Hex(0xCF8048), Hex(0xF8CFA4)); break;
                // The metal spears pass copper colours to the shared spear drawer.
                case "steel_spear" or "iron_spear" or "copper_spear": DrawSpear(p, CuLine, Hex(0xC77B43), Hex(0xF6C49A), Hex(0x6B4423)); break;
                case "furnace": DrawFurnace(p); break;
                case "copper_helmet" or "steel_helmet": DrawCopperHelmet(p); break;
                case "steel_chest" or "copper_chest": DrawCopperChest(p); break;
                case "steel_pants" or "copper_pants": DrawCopperPants(p); break;
                case "steel_boots" or "copper_boots": DrawCopperBoots(p); break;
                // Any unlisted id gets the hashed diamond, so every id yields a sprite.
                default: DrawUnknown(p, id); break;
            }
            // This runs after drawing, so it greys every part of the icon, wooden handles
            // included. steel_ ids get the brighter factor.
            if (id.StartsWith("iron_") || id.StartsWith("steel_")) {
                p.MetalTint(steel: id.StartsWith("steel_"));
            }
            // The texture and sprite are named after the id.
            var sprite = p.ToSprite("Icon_" + id);
            // Assignment rather than Add, so a destroyed entry found above is overwritten.
            Cache[id] = sprite;
            return sprite;
        }

        // --- items --------------------------------------------------------------------------

        /// <summary>A flint knife: a short blade and a wooden grip.</summary>
        private static void DrawKnife(Painter p) {
            // A thick capsule at the lower left and a long grey triangle toward the upper right,
            // each outlined in Frame before its fill.
            var blade = Seg(15, 13, 29, 28, 5f);
            p.Paint(blade, Frame, 1.6f);
            p.Paint(blade, Hex(0x876347));
            var grip = Tri(25, 32, 39, 24, 53, 57);
            p.Paint(grip, Frame, 1.5f);
            p.Paint(grip, Hex(0xAAA59B));
            // A darker inner triangle laid on the grey one as a second face.
            p.Paint(Tri(31, 34, 39, 28, 50, 52), Hex(0x777972));
            // Three short strokes across the capsule, each shifted 4 pixels along it.
            for (int i = 0; i < 3; i++) {
                p.Paint(Seg(14 + i * 4, 20 + i * 4, 21 + i * 4, 14 + i * 4, 1.0f), Hex(0xC6AD7F));
            }
        }

        /// <summary>Coiled cordage — three successive windings of plant fibre or sinew.</summary>
        private static void DrawCordage(Painter p, Color tint) {
            // Three windings stacked 7 pixels apart. Each later, higher one is painted over the
            // one below.
            for (int r = 0; r < 3; r++) {
                var outer = Ellipse(32, 29 + r * 7, 22, 12, 0f);
                var inner = Ellipse(32, 29 + r * 7, 16, 7, 0f);
                // The band between the outer and inner ellipses, with a 6-pixel gap at the sides
                // and 5 at the top and bottom.
                Func<float, float, float> ring = (x, y) => Math.Max(outer(x, y), -inner(x, y));
                p.Paint(ring, Frame, 1.0f);
                p.Paint(ring, tint);
            }
            // The loose end leaves the coil at the right, painted without an outline.
            p.Paint(Seg(48, 24, 56, 12, 2.4f), tint); // free end
        }

        /// <summary>A long bone with a knob at each end.</summary>
        private static void DrawBone(Painter p) {
            // The shaft runs diagonally, with two knobs at each end.
            var shaft = Seg(18, 18, 47, 47, 5f);
            p.Paint(shaft, Frame, 1.5f);
            p.Paint(shaft, Hex(0xE6DDC4));
            foreach (var k in new[] { new Vector2(14, 21), new Vector2(21, 14), new Vector2(44, 51), new Vector2(51, 44) }) {
                // Each knob is outlined and filled before the next one, so later knobs cover the
                // outline of the earlier knob at the same end.
                p.Paint(Circle(k.x, k.y, 6f), Frame, 1.0f);
                p.Paint(Circle(k.x, k.y, 6f), Hex(0xEFE6CE));
            }
        }

        /// <summary>A roundish lump with a highlight to read as 3D.</summary>
        private static void DrawLump(Painter p, Color tint) {
            var lump = Ellipse(32, 30, 20, 22, -0.2f);
            p.Paint(lump, Frame, 1.6f);
            p.Paint(lump, tint);
            // The highlight is the tint pulled 35% toward white, placed up and to the left.
            p.Paint(Ellipse(25, 37, 7, 10, -0.3f), Color.Lerp(tint, Color.white, 0.35f));
        }

        /// <summary>A pelt: a body with four legs, a tail and a head, with a lighter middle and a few spots.</summary>
        private static void DrawHide(Painter p) {
            // The body ellipse is unioned with four leg circles, the tail and the head. The union
            // is then smooth-joined with the body ellipse again at radius 3, which rounds where
            // the limbs meet it.
            Func<float, float, float> hide = (x, y) => SmoothMin(Math.Min(Math.Min(Math.Min(Math.Min(Math.Min(Math.Min(
                Ellipse(32, 31, 16, 19, 0f)(x, y), Circle(15, 46, 6.5f)(x, y)), Circle(49, 46, 6.5f)(x, y)),
                Circle(16, 15, 6.5f)(x, y)), Circle(48, 15, 6.5f)(x, y)), Circle(32, 54, 6.5f)(x, y)), Circle(32, 9, 4.5f)(x, y)),
                Ellipse(32, 31, 16, 19, 0f)(x, y), 3f);
            p.Paint(hide, Hex(0x4A3219), 1.8f);
            p.Paint(hide, Hex(0xB58D5C));
            // A lighter middle on the pelt.
            p.Paint(Ellipse(32, 31, 10, 13, 0f), Hex(0xC9A172));
            p.Paint(Ellipse(26, 37, 3.2f, 2.4f, 0.4f), Hex(0x96703F));
            p.Paint(Ellipse(38, 26, 2.8f, 2.2f, -0.3f), Hex(0x96703F));
            p.Paint(Ellipse(35, 40, 2f, 1.6f, 0f), Hex(0x96703F));
            p.Paint(Seg(32, 15, 32, 47, 0.7f), Hex(0xA27A4A)); // spine line
        }

        /// <summary>Raw meat on the bone: a pale fat rim around red flesh with marbling.</summary>
        private static void DrawMeat(Painter p) {
            // The same bone and knob as DrawCookedMeat.
            Func<float, float, float> bone = Seg(40, 38, 51, 50, 3.4f);
            Func<float, float, float> knob = (x, y) => Math.Min(Circle(49.5f, 55, 3.8f)(x, y), Circle(56, 48.5f, 3.8f)(x, y));
            p.Paint(bone, Hex(0x5B5246), 1.6f);
            p.Paint(knob, Hex(0x5B5246), 1.6f);
            p.Paint(bone, Hex(0xF1EADB));
            p.Paint(knob, Hex(0xF1EADB));
            Func<float, float, float> rim = Ellipse(28, 29, 21, 17, 0.35f);
            // The fat rim is outlined and filled, then the red ellipse leaves a 3.5-pixel pale
            // band around it.
            p.Paint(rim, Hex(0x4E1410), 1.8f);
            p.Paint(rim, Hex(0xF2E2D2));
            Func<float, float, float> red = Ellipse(28, 29, 17.5f, 13.5f, 0.35f);
            p.Paint(red, Hex(0xC23B32));
            p.Paint(Ellipse(26, 27, 10, 7, 0.35f), Hex(0xA52A24));
            // The red flesh shrunk by 1 pixel, used to keep the marbling streaks off the fat rim.
            Func<float, float, float> inRed = (x, y) => red(x, y) + 1f;
            p.Paint((x, y) => Math.Max(Seg(16, 26, 30, 36, 0.8f)(x, y), inRed(x, y)), Hex(0xE58F86));
            p.Paint((x, y) => Math.Max(Seg(26, 20, 40, 30, 0.8f)(x, y), inRed(x, y)), Hex(0xE58F86));
            // A small pale patch near the top right.
            p.Paint(Circle(37, 22, 2.6f), Hex(0xF6E9DF));
        }

        /// <summary>A raw fish: body, forked tail, fin, gill line and eye.</summary>
        private static void DrawFish(Painter p) {
            Func<float, float, float> body = Ellipse(27, 32, 19, 11.5f, 0f);
            Func<float, float, float> tailTop = Tri(42, 32, 59, 46, 54, 32);
            Func<float, float, float> tailBottom = Tri(42, 32, 54, 32, 59, 18);
            Func<float, float, float> tail = (x, y) => Math.Min(tailTop(x, y), tailBottom(x, y));
            Func<float, float, float> fin = Tri(20, 41, 34, 41, 30, 50);
            p.Paint(fin, Hex(0x123540), 1.8f);
            p.Paint(tail, Hex(0x123540), 1.8f);
            p.Paint(body, Hex(0x123540), 1.8f);
            p.Paint(fin, Hex(0x3B8FA3));
            p.Paint(tail, Hex(0x3B8FA3));
            p.Paint(body, Hex(0x4FB0C6));
            p.Paint((x, y) => Math.Max(Ellipse(27, 26.5f, 15, 5, 0f)(x, y), body(x, y) + 1f), Hex(0xA6DCE7));
            // Max with 19 - x keeps only the part of the ring right of x 19, a short arc behind
            // the eye.
            p.Paint((x, y) => Math.Max(Ring(12, 32, 9.5f, 1.3f)(x, y), 19f - x), Hex(0x2F7F93)); // gill
            p.Paint(Circle(15, 35, 3f), Color.white);
            // The pupil is nudged slightly left of the eye's centre.
            p.Paint(Circle(14.6f, 35, 1.7f), Hex(0x0E1A1E));
            p.Paint(Seg(28, 36, 38, 35, 0.6f), Hex(0x6CC3D6));
        }

        /// <summary>An unknown item: a diamond tinted by a hash of its id.</summary>
        private static void DrawUnknown(Painter p, string id) {
            // A polynomial string hash with seed 17 and multiplier 31. The same id always gives
            // the same tint.
            int hash = 17;
            foreach (char ch in id) {
                hash = hash * 31 + ch;
            }
            // The mask clears the sign bit, so the modulo gives a hue from 0 to 359. For id "a",
            // the hash is 17*31 + 97 = 624, which gives hue 264/360.
            Color tint = Color.HSVToRGB((hash & int.MaxValue) % 360 / 360f, 0.45f, 0.85f);
            // A diamond touching x 6 to 58 and y 6 to 58, with a 2-pixel dark outline.
            Func<float, float, float> diamond = Poly(new Vector2(32, 58), new Vector2(58, 32), new Vector2(32, 6), new Vector2(6, 32));
            p.Paint(diamond, Hex(0x111820), 2f);
            p.Paint(diamond, tint);
            // A smaller, lighter diamond inside gives a raised look.
            p.Paint(Poly(new Vector2(32, 50), new Vector2(50, 32), new Vector2(32, 14), new Vector2(14, 32)), Color.Lerp(tint, Color.white, 0.35f));
        }

        // --- shared icons for the HUD, minimap and stomach ----------------------------------

        private static Sprite Cached(string key, int size, Action<Painter> draw) {
            // Shares Cache with Get, and its keys carry a ui: prefix. Like Get, a destroyed sprite
            // is rebuilt.
            if (Cache.TryGetValue(key, out var cached) && cached != null) {
                return cached;
            }
            var p = new Painter(size);
            draw(p);
            // The texture and sprite name uses '_' in place of ':', so "ui:food" becomes
            // "ui_food".
            var sprite = p.ToSprite(key.Replace(':', '_'));
            Cache[key] = sprite;
            return sprite;
        }

        /// <summary>Meat on the bone.</summary>
        public static Sprite Food => Cached("ui:food", Size, p => {
            // The bone and its split knob sit at the upper right, painted before the meat so the
            // meat covers the bone's inner end.
            Func<float, float, float> bone = Seg(38, 38, 49, 49, 3.6f);
            Func<float, float, float> knob = (x, y) => Math.Min(Circle(48, 54.5f, 4.2f)(x, y), Circle(54.5f, 48, 4.2f)(x, y));
            p.Paint(bone, Hex(0x3D1D08), 1.8f);
            p.Paint(knob, Hex(0x3D1D08), 1.8f);
            p.Paint(bone, Hex(0xF1EADB));
            p.Paint(knob, Hex(0xF1EADB));
            Func<float, float, float> meat = Ellipse(26, 26, 19, 15.5f, 0.75f);
            p.Paint(meat, Hex(0x3D1D08), 1.8f);
            p.Paint(meat, Hex(0xE8913A));
            // A darker patch clipped 2 pixels inside the meat.
            p.Paint((x, y) => Math.Max(Ellipse(22, 22, 12, 8, 0.75f)(x, y), meat(x, y) + 2f), Hex(0xC96D24));
            p.Paint(Ellipse(30, 32, 6, 3.2f, 0.75f), Hex(0xF7C07A));
        });

        /// <summary>A water drop.</summary>
        public static Sprite Water => Cached("ui:water", Size, p => {
            // A circle blended with a triangle whose tip reaches y 61, at blend radius 2.
            Func<float, float, float> drop = (x, y) => SmoothMin(Circle(32, 24, 17)(x, y), Tri(32, 61, 16.5f, 29, 47.5f, 29)(x, y), 2f);
            p.Paint(drop, Hex(0x0E2A40), 1.8f);
            p.Paint(drop, Hex(0x4FA3E0));
            // A darker shading circle clipped 2 pixels inside the drop.
            p.Paint((x, y) => Math.Max(Circle(36, 20, 12)(x, y), drop(x, y) + 2f), Hex(0x3A86C4));
            p.Paint(Ellipse(25, 26, 3.6f, 6.5f, 0.35f), Hex(0xC4E6FB));
        });

        /// <summary>A lightning bolt.</summary>
        public static Sprite Stamina => Cached("ui:stamina", Size, p => {
            // Two triangles meet along the band from y 27 to 37 and form the zigzag.
            Func<float, float, float> bolt = (x, y) => Math.Min(
                Tri(44, 62, 16, 27, 37, 27)(x, y), Tri(20, 2, 48, 37, 27, 37)(x, y));
            p.Paint(bolt, Hex(0x3A2E06), 2f);
            p.Paint(bolt, Hex(0xF0D24A));
            // The upper triangle shrunk by 2.5 is the highlight. The Max with -1 only caps the
            // depth, and coverage is already full below -0.5, so it does not change which pixels
            // are painted.
            p.Paint((x, y) => Math.Max(Tri(44, 62, 16, 27, 37, 27)(x, y) + 2.5f, -1f), Hex(0xFBE98E));
        });

        public static Sprite Sun => Cached("ui:sun", Size, p => {
            // Eight rays 45 degrees apart, each running from radius 20 to 28 around the centre.
            for (int i = 0; i < 8; i++) {
                float a = i * Mathf.PI / 4f;
                float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                Func<float, float, float> ray = Seg(32 + cs * 20, 32 + sn * 20, 32 + cs * 28, 32 + sn * 28, 2.6f);
                p.Paint(ray, Hex(0x4A3206), 1.4f);
                p.Paint(ray, Hex(0xF6B13A));
            }
            // The disc's outline reaches radius 15.6, leaving a gap before the rays start at 20.
            p.Paint(Circle(32, 32, 14), Hex(0x4A3206), 1.6f);
            p.Paint(Circle(32, 32, 14), Hex(0xF6C544));
            // A pale highlight up and left inside the disc.
            p.Paint(Circle(28, 36, 5), Hex(0xFDE7A0));
        });

        public static Sprite Moon => Cached("ui:moon", Size, p => {
            // A circle with a second, offset circle cut from its upper right leaves a crescent.
            Func<float, float, float> crescent = (x, y) => Math.Max(Circle(30, 32, 23)(x, y), -Circle(42, 41, 19)(x, y));
            p.Paint(crescent, Hex(0x1C2433), 1.8f);
            p.Paint(crescent, Hex(0xDFE7F5));
            // Two small craters on the lit part.
            p.Paint(Circle(18, 24, 3), Hex(0xBFCADB));
            p.Paint(Circle(24, 14, 2), Hex(0xBFCADB));
        });

        public static Sprite Flame => Cached("ui:flame", Size, p => {
            // The shared flame at scale 1.35 from y 6, reaching about y 60.
            PaintFlame(p, 32, 6, 1.35f);
        });

        /// <summary>A featureless garment shape for an armour slot.</summary>
        public static Sprite Silhouette(string armorSlot) => armorSlot switch {
            "head" => Cached("ui:sil_head", Size, p => DrawHood(p, flat: true)),
            "chest" => Cached("ui:sil_chest", Size, p => DrawShirt(p, flat: true)),
            "legs" => Cached("ui:sil_legs", Size, p => DrawPants(p, flat: true)),
            "feet" => Cached("ui:sil_feet", Size, p => DrawBoots(p, flat: true)),
            _ => Dot,
        };

        /// <summary>A generic humanoid body.</summary>
        public static Sprite Body => Cached("ui:body", 128, p => {
            // On a 128-pixel canvas: a head at y 110 with radius 11, a neck, a torso, two arms
            // tilted 0.14 radians outward and two legs. Each part is smooth-joined onto the
            // previous union at radius 3 or 4.
            Func<float, float, float> fig = (x, y) => SmoothMin(
                SmoothMin(SmoothMin(SmoothMin(SmoothMin(SmoothMin(Circle(64, 110, 11)(x, y), Box(64, 97, 5, 5, 0f, 2f)(x, y), 3f),
                    Box(64, 72, 18, 24, 0f, 7f)(x, y), 4f),
                    Box(38, 70, 5.5f, 23, -0.14f, 5f)(x, y), 4f),
                    Box(90, 70, 5.5f, 23, 0.14f, 5f)(x, y), 4f),
                    Box(55, 29, 7.5f, 27, -0.05f, 5f)(x, y), 3f),
                    Box(73, 29, 7.5f, 27, 0.05f, 5f)(x, y), 3f);
            // Painted plain white with no outline.
            p.Paint(fig, Color.white);
        });

        public static Sprite Arrow {
            get {
                // Built on first access and rebuilt if Unity has destroyed the sprite.
                if (_arrow == null) {
                    var p = new Painter(Size);
                    // The head and tail triangles share the centre edge from (32, 60) to (32, 20),
                    // which splits the arrow into two halves.
                    Func<float, float, float> head = Tri(32, 60, 52, 8, 32, 20);
                    Func<float, float, float> tail = Tri(32, 60, 32, 20, 12, 8); // notched nock
                    Func<float, float, float> shape = (x, y) => Math.Min(head(x, y), tail(x, y));
                    // A thick 3.2-pixel outline so the arrow reads at minimap size.
                    p.Paint(shape, Hex(0x1A1206), 3.2f);
                    p.Paint(shape, Hex(0xF2B544));
                    // The tail half is repainted darker. Capping the distance at -1 does not
                    // change coverage, which is already full below -0.5.
                    p.Paint((x, y) => Math.Max(tail(x, y), -1f), Hex(0xD18F22));
                    _arrow = p.ToSprite("MapArrow");
                }
                return _arrow;
            }
        }

        public static Sprite Dot {
            get {
                if (_dot == null) {
                    // A 32-pixel dot. Radius 15 leaves room for the half-pixel soft edge inside
                    // the 16-pixel half-size.
                    var p = new Painter(32);
                    p.Paint(Circle(16, 16, 15), Color.white);
                    _dot = p.ToSprite("MapDot");
                }
                return _dot;
            }
        }

        public static Sprite HealthCross {
            get {
                if (_cross == null) {
                    var p = new Painter(32);
                    // Two crossing rounded bars, one tall and one wide.
                    Func<float, float, float> cross = (x, y) => Math.Min(Box(16, 16, 4.5f, 12, 0f, 1.5f)(x, y), Box(16, 16, 12, 4.5f, 0f, 1.5f)(x, y));
                    p.Paint(cross, Hex(0x3A0D0A), 1.6f);
                    p.Paint(cross, Hex(0xE5675C));
                    _cross = p.ToSprite("HealthCross");
                }
                return _cross;
            }
        }

        public static Sprite Bag {
            get {
                if (_bag == null) {
                    var p = new Painter(Size);
                    Func<float, float, float> body = Ellipse(32, 26, 20, 19, 0f);
                    Func<float, float, float> strap = Box(32, 47, 7, 5, 0f, 2f);
                    Func<float, float, float> knot = Tri(20, 60, 44, 60, 32, 48);
                    // All three outlines go down first, so the parts' fills hide the outlines
                    // where they overlap.
                    p.Paint(body, Hex(0x2A1A0C), 2.5f);
                    p.Paint(strap, Hex(0x2A1A0C), 2.5f);
                    p.Paint(knot, Hex(0x2A1A0C), 2.5f);
                    // The fills go in the order knot, body, strap, so the strap covers where the
                    // knot and body meet.
                    p.Paint(knot, Hex(0x9C7445));
                    p.Paint(body, Hex(0x9C7445));
                    p.Paint(strap, Hex(0x7A5532));
                    // A pale band across the strap.
                    p.Paint(Box(32, 45, 9, 1.6f, 0f, 0.8f), Hex(0xD9B26A));
                    _bag = p.ToSprite("MapBag");
                }
                return _bag;
            }
        }

        /// <summary>
        /// Damage vignette: fully clear through the middle, fading to opaque toward the corners.
        /// </summary>
        public static Texture2D Vignette {
            get {
                if (_vignette == null) {
                    // 128 pixels with no mipmaps, since it is a full-screen overlay.
                    const int n = 128;
                    var tex = new Texture2D(n, n, TextureFormat.RGBA32, mipChain: false) {
                        name = "DamageVignette",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear,
                        hideFlags = HideFlags.DontSave,
                    };
                    var pixels = new Color32[n * n];
                    for (int y = 0; y < n; y++) {
                        for (int x = 0; x < n; x++) {
                            // Radius 1 is a corner; SmoothStep keeps the transition slow at both
                            // ends so the edge of the sprite has no visible boundary.
                            float dx = (x + 0.5f) / n * 2f - 1f;
                            float dy = (y + 0.5f) / n * 2f - 1f;
                            // dx and dy run from -1 to 1. Dividing by about √2 makes r close to 1
                            // at a corner.
                            float r = Mathf.Sqrt(dx * dx + dy * dy) / 1.4142f;
                            // Alpha is 0 within r 0.32 of the centre. At the middle of a side, r
                            // is 0.707 and the InverseLerp is 0.569, which SmoothStep turns into
                            // 0.603, or alpha 154. At a corner pixel, alpha is about 255.
                            float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.32f, 1f, r));
                            // The colour is white and only alpha varies.
                            pixels[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                        }
                    }
                    tex.SetPixels32(pixels);
                    // makeNoLongerReadable frees the CPU copy, so the pixels cannot be read back
                    // afterwards.
                    tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                    _vignette = tex;
                }
                return _vignette;
            }
        }

        // --- icon drawing ---------------------------------------------------------------------

        /// <summary>
        /// A diagonal haft with a stone hatchet head lashed across its top.
        /// </summary>
        private static void DrawHatchet(Painter p) {
            // Grey stone colours for the plain hatchet. The metal hatchets pass copper colours
            // instead.
            DrawHatchet(p, Hex(0x1F2428), Hex(0x6F7A84), Hex(0x98A3AD), Hex(0xE4EAEF));
        }

        private static void DrawHatchet(Painter p, Color headLine, Color buttCol, Color headCol, Color edgeCol) {
            var butt = new Vector2(20, 6);
            var top = new Vector2(40, 50);
            var along = (top - butt).normalized;
            var across = new Vector2(-along.y, along.x);
            Func<float, float, float> haft = Seg(butt.x, butt.y, top.x, top.y, 3.6f);
            // The head's centre lies on the haft, at 87.5% of its length from the butt.
            var centre = new Vector2(37.5f, 44.5f);
            var front = centre + along * 5f;
            var back = centre - along * 5f;
            // The blade reaches 16 across the haft at its cutting edge and is 19 long there. The
            // poll reaches 6 the other way.
            var edgeLo = centre - along * 9.5f + across * 16f;
            var edgeHi = centre + along * 9.5f + across * 16f;
            var pollHi = centre + along * 4f - across * 6f;
            var pollLo = centre - along * 4f - across * 6f;
            // Poly accepts these points in either winding.
            Func<float, float, float> blade = Poly(front, edgeHi, edgeLo, back);
            Func<float, float, float> poll = Poly(front, back, pollLo, pollHi);
            // All outlines first, so the haft fill, poll and blade cover the outline seams where
            // they meet.
            p.Paint(haft, Hex(0x2E1C0E), 1.8f);
            p.Paint(blade, headLine, 1.8f);
            p.Paint(poll, headLine, 1.8f);
            p.Paint(haft, Hex(0x8A5A2B));
            var gripLo = butt + across * 1.2f;
            var gripHi = top + across * 1.2f;
            p.Paint(Seg(gripLo.x, gripLo.y, gripHi.x, gripHi.y, 1.1f), Hex(0xB07A42));
            p.Paint(poll, buttCol);
            p.Paint(blade, headCol);
            // A thick bright stroke along the blade's outer edge.
            p.Paint(Seg(edgeLo.x, edgeLo.y, edgeHi.x, edgeHi.y, 2.2f), edgeCol);       // the cutting edge
            for (int i = 0; i < 2; i++) {
                // Two grip wraps at 20% and 28% of the way from butt to top.
                var wrap = Vector2.Lerp(butt, top, 0.2f + i * 0.08f);
                var lo = wrap - across * 2.6f;
                var hi = wrap + across * 2.6f;
                p.Paint(Seg(lo.x, lo.y, hi.x, hi.y, 1.5f), Hex(0x4A2F17));            // grip wraps
            }
        }

        /// <summary>
        /// A log lying diagonally, its cut end toward the viewer showing the growth rings.
        /// </summary>
        private static void DrawWood(Painter p) {
            // A capsule of radius 14 between the two end points forms the log's body.
            Func<float, float, float> body = Seg(22, 23, 46, 45, 14f);
            p.Paint(body, Hex(0x2A190B), 1.8f);
            p.Paint(body, Hex(0x6B4423));
            Func<float, float, float> bodyIn = (x, y) => body(x, y) + 1.5f;
            // Two darker bark lines and one lighter one, each clipped 1.5 pixels inside the log.
            p.Paint((x, y) => Math.Max(Seg(28, 15, 52, 37, 1.1f)(x, y), bodyIn(x, y)), Hex(0x4F3018));
            p.Paint((x, y) => Math.Max(Seg(18, 31, 40, 52, 1.1f)(x, y), bodyIn(x, y)), Hex(0x4F3018));
            p.Paint((x, y) => Math.Max(Seg(24, 22, 49, 45, 0.9f)(x, y), bodyIn(x, y)), Hex(0x86572E));
            // The end disc sits on the lower-left end of the capsule and covers its round cap,
            // with its own outline.
            p.Paint(Circle(22, 23, 14), Hex(0x2A190B), 1.4f);
            p.Paint(Circle(22, 23, 14), Hex(0x6B4423));
            // The pale end grain leaves a 2.5-pixel band of bark around it.
            p.Paint(Circle(22, 23, 11.5f), Hex(0xDCAB6B));
            // Growth rings at radii 8 and 4.3, with a dark pith dot at the centre.
            p.Paint(Ring(22, 23, 8f, 1.4f), Hex(0xA8773F));
            p.Paint(Ring(22, 23, 4.3f, 1.2f), Hex(0xA8773F));
            p.Paint(Circle(22, 23, 1.4f), Hex(0x7D5427));
            p.Paint(Seg(22, 23, 28, 31, 0.6f), Hex(0x9A6A36));                        // a crack in the end grain
        }

    }
}
