/*
 * Draws the plant, food, building, clothing and metal-and-stone icons into a Painter, each as a
 * fixed sequence of Paint calls on signed-distance shapes in the 64-pixel icon space, where y
 * grows upward. Each Paint call blends over everything already painted, so order matters: a part
 * is usually painted first with an inflate value to lay a dark outline and then without it for the
 * fill, and later details land on top. Shapes are combined with Math.Min for union, Math.Max for
 * intersection, Math.Max with a negated shape for subtraction, and SmoothMin for rounded joins.
 * Adding a constant to a distance shrinks a shape, which is how strokes are clipped to stay inside
 * an outline. The clothing drawers take a flat flag that stops after one white silhouette, and the
 * copper pieces take their colour per pixel from CopperAt.
 */
using System;
using UnityEngine;

namespace AlleTo.UI {
    public static partial class ItemIcons {
        // --- plants and food ------------------------------------------------------------------

        /// <summary>A bundle of plant fibre: six bent stalks tied in the middle.</summary>
        private static void DrawFiber(Painter p) {
            // Two passes: every outline first, then every fill, so neighbouring stalks do not
            // cut into each other's fills.
            float[] lean = { -22f, -12f, -3f, 6f, 15f, 23f };
            // One colour per stalk, read with the same index as lean, so the two arrays must keep
            // the same length or the second pass indexes past the end of shade.
            Color[] shade = { Hex(0x8FAE4F), Hex(0xA9C062), Hex(0x7F9A44), Hex(0xB5C46E), Hex(0x8FAE4F), Hex(0x9BB35A) };
            for (int pass = 0; pass < 2; pass++) {
                for (int i = 0; i < lean.Length; i++) {
                    float l = lean[i];
                    // Each stalk bends at the tie point (32 + l*0.06, 26). The lower part splays
                    // only 28% of the lean at its base, and the upper part reaches the full lean
                    // at a head that sits lower the more the stalk leans: for l = -22 the head
                    // lands at x 10, y 52.5.
                    Func<float, float, float> lower = Seg(32 + l * 0.28f, 5, 32 + l * 0.06f, 26, 2.1f);
                    Func<float, float, float> upper = Seg(32 + l * 0.06f, 26, 32 + l, 58f - Mathf.Abs(l) * 0.25f, 2.1f);
                    // The union of the two segments lets the stalk outline and fill as one shape,
                    // with no seam at the bend.
                    Func<float, float, float> stem = (x, y) => Math.Min(lower(x, y), upper(x, y));
                    if (pass == 0) {
                        // The outline under every stroke.
                        p.Paint(stem, Hex(0x2F3A17), 1.4f);
                    } else {
                        p.Paint(stem, shade[i]);
                        // The seed head sits at the upper segment's end point and is tilted
                        // against the lean by -l*0.02 radians.
                        p.Paint(Ellipse(32 + l, 58 - Mathf.Abs(l) * 0.25f, 2.6f, 4.2f, -l * 0.02f), Hex(0xD8CF86));
                    }
                }
            }
            // Tied off in the middle, like a bundle, not a splayed bouquet.
            var tie = Box(32, 26, 8, 2.8f, 0f, 1.2f);
            // The tie is painted after both passes, so it covers every stalk at the bend.
            p.Paint(tie, Hex(0x3A2A12), 1.3f);
            p.Paint(tie, Hex(0xC8A060));
        }

        /// <summary>A cluster of berries with a stalk and a leaf.</summary>
        private static void DrawBerries(Painter p) {
            // The stalk and the leaf are painted before the berries, so the berries overlap the
            // stalk's lower end.
            p.Paint(Seg(33, 44, 40, 56, 1.4f), Hex(0x3D5A22));
            var leaf = Ellipse(44, 53, 11, 5, 0.45f);
            p.Paint(leaf, Hex(0x1F3311), 1.4f);
            p.Paint(leaf, Hex(0x5F9A3F));
            // A light vein line across the leaf.
            p.Paint(Seg(36, 49, 52, 57, 0.6f), Hex(0x86C063));
            // Each berry: outline, body, a darker patch, a highlight and a small dark speck.
            float[,] berry = {
                { 21, 38, 8.5f }, { 41, 37, 8.5f }, { 31, 42, 8.5f },
                { 23, 22, 9.5f }, { 41, 21, 9.5f }, { 32, 29, 9.5f }
            };
            // GetLength(0) is the number of berry rows, and each row holds centre x, centre y and
            // radius. The last three are larger and lower, and because they are painted later they
            // lie over the first three.
            for (int i = 0; i < berry.GetLength(0); i++) {
                float x = berry[i, 0], y = berry[i, 1], r = berry[i, 2];
                // The inflated circle leaves a 1.5-pixel outline after the body fill on the next
                // line.
                p.Paint(Circle(x, y, r), Hex(0x141A33), 1.5f);
                // Even and odd berries alternate between two blues, so neighbouring berries stay
                // distinct.
                p.Paint(Circle(x, y, r), i % 2 == 0 ? Hex(0x3B4F9E) : Hex(0x46589F));
                // The darker patch is shifted right and down. For r = 8.5 it is centred 1.3 right
                // and 1.7 below the berry's centre, with a radius of about 5.3.
                p.Paint(Circle(x + r * 0.15f, y - r * 0.2f, r * 0.62f), Hex(0x33448A));
                // The highlight sits toward the upper left, at about a quarter of the radius.
                p.Paint(Circle(x - r * 0.38f, y + r * 0.38f, r * 0.26f), Hex(0xB3C0F0));
                // The speck sits lower right, with a fixed 1.3-pixel radius whatever the berry
                // size.
                p.Paint(Circle(x + r * 0.3f, y + r * 0.42f, 1.3f), Hex(0x1D2550));
            }
        }

        // --- cooked meat and fish ------------------------------------------------------------
        // The cooked versions reuse the raw shapes in browned colours with sear lines across them.

        private static void DrawCookedMeat(Painter p) {
            // The bone and knob geometry matches DrawMeat exactly, so the raw and cooked icons
            // line up.
            Func<float, float, float> bone = Seg(40, 38, 51, 50, 3.4f);
            // The knob is the union of two circles, which forms the split end of the bone.
            Func<float, float, float> knob = (x, y) => Math.Min(Circle(49.5f, 55, 3.8f)(x, y), Circle(56, 48.5f, 3.8f)(x, y));
            // Both outlines go down before both fills, so the knob's outline never crosses the
            // bone's fill.
            p.Paint(bone, Hex(0x5B5246), 1.6f);
            p.Paint(knob, Hex(0x5B5246), 1.6f);
            p.Paint(bone, Hex(0xF1EADB));
            p.Paint(knob, Hex(0xF1EADB));
            // The ground colour, a little larger than the crust, gives the crust its outline.
            Func<float, float, float> crust = Ellipse(28, 29, 21, 17, 0.35f);
            // The crust is painted after the bone, so it covers the bone's inner end.
            p.Paint(crust, Hex(0x2E1206), 1.8f);
            p.Paint(crust, Hex(0xB5652C));
            // This ellipse shares its centre and rotation with the crust and is 4 pixels smaller
            // on each radius, leaving a crust band of that width.
            Func<float, float, float> pink = Ellipse(28, 29, 17, 13, 0.35f);
            p.Paint(pink, Hex(0x8D4520));
            // A lighter patch offset toward the lower left of the meat.
            p.Paint(Ellipse(25, 32, 9, 5, 0.35f), Hex(0xC77A3C));
            // The crust shrunk by 2 pixels. The sear lines are intersected with it, so they stop
            // short of the outline.
            Func<float, float, float> inCrust = (x, y) => crust(x, y) + 2f;
            for (int i = 0; i < 3; i++) {
                float o = i * 9;
                p.Paint((x, y) => Math.Max(Seg(10 + o, 22, 24 + o, 42, 1.2f)(x, y), inCrust(x, y)), Hex(0x4A2410));
            }
            // A pale highlight near the top right of the crust, painted last so it sits over a
            // sear line.
            p.Paint(Circle(37, 22, 2.4f), Hex(0xE8C49A));
        }

        /// <summary>
        /// The geometry is identical to DrawFish, with browned colours, so the raw and cooked fish
        /// cover the same pixels.
        /// </summary>
        private static void DrawCookedFish(Painter p) {
            Func<float, float, float> body = Ellipse(27, 32, 19, 11.5f, 0f);
            Func<float, float, float> tailTop = Tri(42, 32, 59, 46, 54, 32);
            Func<float, float, float> tailBottom = Tri(42, 32, 54, 32, 59, 18);
            Func<float, float, float> tail = (x, y) => Math.Min(tailTop(x, y), tailBottom(x, y));
            Func<float, float, float> fin = Tri(20, 41, 34, 41, 30, 50);
            // All three outlines come before any fill, so where fin, tail and body overlap, only
            // the outer silhouette keeps a dark edge.
            p.Paint(fin, Hex(0x3D2410), 1.8f);
            p.Paint(tail, Hex(0x3D2410), 1.8f);
            p.Paint(body, Hex(0x3D2410), 1.8f);
            p.Paint(fin, Hex(0x9A6228));
            p.Paint(tail, Hex(0x9A6228));
            p.Paint(body, Hex(0xC98A3C));
            // A pale band along the back, clipped to stay 1 pixel inside the body.
            p.Paint((x, y) => Math.Max(Ellipse(27, 26.5f, 15, 5, 0f)(x, y), body(x, y) + 1f), Hex(0xE8B86A));
            Func<float, float, float> inBody = (x, y) => body(x, y) + 2f;
            for (int i = 0; i < 3; i++) {
                float o = i * 8;
                // The sear lines are offset by 0, 8 and 16 and kept 2 pixels inside the body.
                p.Paint((x, y) => Math.Max(Seg(16 + o, 22, 26 + o, 42, 1.1f)(x, y), inBody(x, y)), Hex(0x5A3416));
            }
            // The eye is a pale disc with a dark pupil nudged slightly left.
            p.Paint(Circle(15, 35, 3f), Hex(0xD8D2C4));
            p.Paint(Circle(14.6f, 35, 1.5f), Hex(0x6B6458));
        }

        // --- buildings ------------------------------------------------------------------------

        /// <summary>A doorway: the wall panel with a dark opening and a plank door set in it.</summary>
        private static void DrawDoorway(Painter p) {
            // The panel, planks and top rail use the same calls as DrawWall, so a doorway matches
            // a wall piece.
            Func<float, float, float> frame = Box(32, 32, 16, 27, 0f, 2f);
            p.Paint(frame, Frame, 1.8f);
            p.Paint(frame, (x, y) => Planks(x - 16f, 8f));
            p.Paint(Box(32, 52, 16, 2.6f, 0f, 1f), Hex(0x7A5230));
            // The dark opening is painted before the door leaf and is about 1.9 pixels wider on
            // each side, so a margin of it shows around the leaf.
            p.Paint(Box(32, 22.5f, 10.5f, 18, 0f, 1f), Hex(0x2A190B));
            // Door leaf in alternating boards.
            Func<float, float, float> leaf = Box(32, 22, 8.6f, 16.5f, 0f, 0.8f);
            // The board bands are 5.8 pixels wide and start at the leaf's left edge (32 - 8.6 =
            // 23.4). Odd bands are pulled 60% toward the darker brown. For x = 30, (30 - 23.4) /
            // 5.8 is 1.14, which is band 1, so that pixel is darkened.
            p.Paint(leaf, (x, y) => Color.Lerp(Hex(0x8A5A2B), Hex(0x744A22),
                (Mathf.FloorToInt((x - 23.4f) / 5.8f) & 1) * 0.6f));
            // Two cross battens near the top and bottom of the leaf.
            p.Paint(Box(32, 31, 8.6f, 1.4f, 0f, 0.5f), Hex(0x5A3A1C));
            p.Paint(Box(32, 13, 8.6f, 1.4f, 0f, 0.5f), Hex(0x5A3A1C));
            // The handle disc on the right side of the leaf.
            p.Paint(Circle(37.5f, 22, 1.7f), Hex(0xD9B26A));
            // The lintel crosses just above the opening's top edge at y 40.5.
            p.Paint(Box(32, 41.5f, 12f, 1.8f, 0f, 0.6f), Hex(0x5E3D1D));
        }

        /// <summary>One flame. The body is a teardrop — the smooth union of a circle lower down
        /// with a triangle up top — with a smaller hot core and a bright centre.</summary>
        private static void PaintFlame(Painter p, float cx, float by, float s) {
            // The teardrop is a circle of radius 11s centred 12s above the base, blended with a
            // triangle whose tip is 40s up and 2s to the right. The blend radius 4s rounds the
            // join. At s = 1 the flame spans roughly by + 1 to by + 40.
            Func<float, float, float> flame = (x, y) => SmoothMin(
                Circle(cx, by + 12 * s, 11f * s)(x, y),
                Tri(cx - 10.5f * s, by + 15 * s, cx + 10.5f * s, by + 15 * s, cx + 2 * s, by + 40 * s)(x, y), 4f * s);
            // The hot core is a smaller teardrop of the same shape inside the outer one.
            Func<float, float, float> core = (x, y) => SmoothMin(
                Circle(cx, by + 10 * s, 6.5f * s)(x, y),
                Tri(cx - 6 * s, by + 12 * s, cx + 6 * s, by + 12 * s, cx - 1 * s, by + 28 * s)(x, y), 3f * s);
            // Outline, outer fill, core and centre are painted in that order, each inside the
            // last.
            p.Paint(flame, Hex(0x5A1A06), 1.5f);
            p.Paint(flame, Hex(0xE8742A));
            p.Paint(core, Hex(0xF7C548));
            // The bright centre sits 8.5s above the base, inside the core's circle.
            p.Paint(Circle(cx, by + 8.5f * s, 3.4f * s), Hex(0xFFF1B0));
        }

        /// <summary>A campfire: two crossed logs over a row of stones, with a flame above.</summary>
        private static void DrawCampfire(Painter p) {
            // The flame is painted first, so the logs cross over its base.
            PaintFlame(p, 32, 14, 1.05f);
            // Two crossing logs. Their cut ends are the circles painted at the segments' end
            // points, (48, 24) and (16, 24).
            var log = Seg(12, 10, 48, 24, 4.4f);
            var other = Seg(52, 10, 16, 24, 4.4f);
            // Each log's outline and fill go down together, so the second log's outline cuts
            // across the first log.
            p.Paint(log, Hex(0x2A190B), 1.5f); p.Paint(log, Hex(0x6B4423));
            p.Paint(Circle(48, 24, 3.4f), Hex(0xDCAB6B)); // the cut end
            p.Paint(other, Hex(0x2A190B), 1.5f); p.Paint(other, Hex(0x7A4F29));
            p.Paint(Circle(16, 24, 3.4f), Hex(0xDCAB6B));
            // The stone centres are read in pairs from ex and ey, which must have the same length.
            // The outer stones sit at y 9, higher than the middle ones, which curves the row.
            float[] ex = { 7, 18, 32, 46, 57 }, ey = { 9, 5, 4, 5, 9 };
            for (int i = 0; i < ex.Length; i++) {
                // a ring of stones along the bottom
                var stone = Ellipse(ex[i], ey[i], 6f, 4.4f, 0f);
                p.Paint(stone, Hex(0x24272B), 1.3f);
                // Alternate stones get two greys so they separate visually.
                p.Paint(stone, i % 2 == 0 ? Hex(0x7B8188) : Hex(0x6A7077));
                // The highlight is offset up and left inside each stone.
                p.Paint(Ellipse(ex[i] - 1.5f, ey[i] + 1.6f, 2.6f, 1.4f, 0f), Hex(0x9AA1A8));
            }
        }

        /// <summary>A wooden chest with a lid.</summary>
        private static void DrawStorageBox(Painter p) {
            // The chest spans y 9 to 41 and the lid y 38.5 to 53.5, so the lid overlaps the
            // chest's top edge.
            Func<float, float, float> chest = Box(32, 25, 26, 16, 0f, 2f);
            Func<float, float, float> lid = Box(32, 46, 27, 7.5f, 0f, 2.5f);
            p.Paint(chest, Frame, 1.8f); p.Paint(lid, Frame, 1.8f);
            // Planks(y - 9, 8) counts boards from the chest's bottom edge, so the boards run
            // horizontally and each is 8 pixels tall.
            p.Paint(chest, (x, y) => Planks(y - 9f, 8f));
            // The lid fill comes after the chest fill, so it covers the overlap band.
            p.Paint(lid, Hex(0x9C6B3A));
            p.Paint(Box(32, 51, 25, 1.6f, 0f, 0.8f), Hex(0xBD8A55));   // the lid's lit far lip
            p.Paint(Box(32, 39, 26, 1.2f, 0f, 0.6f), Hex(0x3B2614));   // seam it sits down on
            // four corner nails
            foreach (var n in new[] { new Vector2(9, 12), new Vector2(55, 12), new Vector2(9, 36), new Vector2(55, 36) }) {
                // Each nail is a small square plate near a corner of the chest body.
                p.Paint(Box(n.x, n.y, 3.2f, 3.2f, 0f, 1f), Hex(0x8E9298));
            }
            // the clasp on the lid
            Func<float, float, float> hasp = Box(32, 39, 4, 5, 0f, 1.2f);
            // The hasp straddles the seam at y 39, with its own outline so it reads over both lid
            // and chest.
            p.Paint(hasp, Hex(0x2A1F0A), 1.0f);
            p.Paint(hasp, Hex(0xD1A94A));
            // A dark dot on the hasp.
            p.Paint(Circle(32, 38, 1.2f), Hex(0x2A1F0A));
        }

        /// <summary>A quilted sleeping bag with a folded flap at the head.</summary>
        private static void DrawSleepingBag(Painter p) {
            // The corner radius of 8 against a 17-pixel half-width gives the bag soft, rounded
            // ends.
            Func<float, float, float> bag = Box(32, 30, 17, 26, 0f, 8f);
            p.Paint(bag, Hex(0x1D2616), 1.8f);
            p.Paint(bag, Hex(0x5F7A4A));
            // The bag shrunk by 1.5 pixels. The quilting seams and the side line are intersected
            // with it, so they stay inside the outline.
            Func<float, float, float> inBag = (x, y) => bag(x, y) + 1.5f;
            for (int i = 0; i < 4; i++) {
                // Quilting seams at y 10, 18, 26 and 34.
                float y0 = 10 + i * 8;
                p.Paint((x, y) => Math.Max(Seg(16, y0, 48, y0, 0.7f)(x, y), inBag(x, y)), Hex(0x4A6139));
            }
            // The flap covers the top of the bag, from y 35 to 55, and has a thinner outline than
            // the bag.
            Func<float, float, float> flap = Box(32, 45, 17, 10, 0f, 8f);
            p.Paint(flap, Hex(0x1D2616), 1.2f);
            p.Paint(flap, Hex(0x7D9A62));
            Func<float, float, float> clasp = Ellipse(32, 51, 11, 5.2f, 0f);
            p.Paint(clasp, Hex(0x5C5240), 1.2f);
            p.Paint(clasp, Hex(0xEEE3C8));
            // A vertical line down the right side, clipped like the seams.
            p.Paint((x, y) => Math.Max(Seg(47, 8, 47, 36, 0.9f)(x, y), inBag(x, y)), Hex(0xD9C27A));
        }

        // --- clothing -------------------------------------------------------------------------
        // Shared leather and stitching colours.

        private static Color LeatherA => Hex(0xA57A4C);
        private static Color LeatherB => Hex(0x8A6238);
        private static Color LeatherLine => Hex(0x3A2410);
        private static Color Stitch => Hex(0xE2C79A);

        // Garments are composed of rounded boxes, ellipses and segments joined with SmoothMin.
        // Stitching is clipped inside the outline so it does not read as a second seam.

        private static void DrawHood(Painter p, bool flat) {
            // The silhouette is a tall ellipse for the crown, smooth-joined with a box for the
            // shoulders at blend radius 4.
            Func<float, float, float> outer = (x, y) => SmoothMin(Ellipse(32, 37, 19, 21, 0f)(x, y),
                Box(32, 15, 19, 9, 0f, 4f)(x, y), 4f);
            Func<float, float, float> face = Ellipse(32, 30, 10f, 12.5f, 0f);
            // Only the flat silhouette subtracts the face. The full icon paints the face dark
            // instead.
            Func<float, float, float> cap = (x, y) => Math.Max(outer(x, y), -face(x, y));
            // Flat mode paints one white shape and returns, giving a plain silhouette with no
            // outline or detail.
            if (flat) {
                p.Paint(cap, Color.white);
                return;
            }
            p.Paint(outer, LeatherLine, 1.8f);
            p.Paint(outer, LeatherA);
            p.Paint(face, Hex(0x24160B));
            // A circle ring of radius 11.6 sits just outside the face's 10-pixel half-width and
            // trims the opening.
            p.Paint(Ring(32, 30, 11.6f, 1.6f), LeatherB);
            // The stitch strokes are clipped 1.5 pixels inside the outer shape.
            p.Paint((x, y) => Math.Max(Seg(32, 44, 32, 57, 0.7f)(x, y), outer(x, y) + 1.5f), Stitch); // crown seam
            p.Paint((x, y) => Math.Max(Seg(14, 10, 50, 10, 0.7f)(x, y), outer(x, y) + 1.5f), Stitch); // hem
        }

        private static void DrawShirt(Painter p, bool flat) {
            Func<float, float, float> torso = Box(32, 27, 13.5f, 20, 0f, 3f);
            // The sleeves are rotated by -0.55 and 0.55 radians, so they angle out from the
            // shoulders.
            Func<float, float, float> sleeveL = Box(14, 36, 5.5f, 12.5f, -0.55f, 2.5f);
            Func<float, float, float> sleeveR = Box(50, 36, 5.5f, 12.5f, 0.55f, 2.5f);
            Func<float, float, float> neck = Ellipse(32, 48, 6.5f, 4.5f, 0f);
            // The torso and both sleeves are blended with radius 3, then the neck ellipse is cut
            // out.
            Func<float, float, float> body = (x, y) => Math.Max(SmoothMin(SmoothMin(torso(x, y), sleeveL(x, y), 3f),
                sleeveR(x, y), 3f), -neck(x, y));
            if (flat) {
                p.Paint(body, Color.white);
                return;
            }
            p.Paint(body, LeatherLine, 1.8f);
            p.Paint(body, LeatherA);
            // The sleeve shading is intersected with the whole garment, so it follows the blended
            // armholes.
            p.Paint((x, y) => Math.Max(sleeveL(x, y), body(x, y)), LeatherB);
            p.Paint((x, y) => Math.Max(sleeveR(x, y), body(x, y)), LeatherB);
            p.Paint(Seg(32, 43, 32, 30, 0.8f), LeatherLine); // front seam
            for (int i = 0; i < 3; i++) {
                // The stitches slope across the seam at heights 41, 37 and 33 on the left, each
                // ending 2 pixels lower on the right.
                p.Paint(Seg(29.5f, 41f - i * 4f, 34.5f, 39f - i * 4f, 0.6f), Stitch); // stitches across the seam
            }
            // The hem is clipped 1 pixel inside the garment.
            p.Paint((x, y) => Math.Max(Seg(20, 10, 44, 10, 0.6f)(x, y), body(x, y) + 1f), Stitch); // hem
        }

        private static void DrawPants(Painter p, bool flat) {
            Func<float, float, float> waist = Box(32, 51, 15f, 5f, 0f, 1.5f);
            Func<float, float, float> legL = Box(24.5f, 28, 7.5f, 22f, -0.07f, 2f);
            Func<float, float, float> legR = Box(39.5f, 28, 7.5f, 22f, 0.07f, 2f);
            // Each leg is rounded into the waist on its own, and the two results are joined with a
            // plain min, so no fillet is added between the legs.
            Func<float, float, float> pants = (x, y) => Math.Min(SmoothMin(waist(x, y), legL(x, y), 2f),
                SmoothMin(waist(x, y), legR(x, y), 2f));
            if (flat) {
                p.Paint(pants, Color.white);
                return;
            }
            p.Paint(pants, LeatherLine, 1.8f);
            p.Paint(pants, LeatherA);
            // The waistband is repainted darker over the leg fill.
            p.Paint(waist, LeatherB);
            p.Paint(Box(32, 51, 3f, 3.2f, 0f, 1f), Hex(0x5A3A1C));     // the tie at the front
            // Two side seams, clipped 1 pixel inside the outline.
            p.Paint((x, y) => Math.Max(Seg(22, 44, 21, 9, 0.6f)(x, y), pants(x, y) + 1f), Stitch);
            p.Paint((x, y) => Math.Max(Seg(42, 44, 43, 9, 0.6f)(x, y), pants(x, y) + 1f), Stitch);
        }

        private static void DrawBoots(Painter p, bool flat) {
            Func<float, float, float> shaft = Box(26, 37, 9.5f, 16f, 0f, 2.5f);
            Func<float, float, float> foot = Box(34, 15, 18f, 8, 0f, 4.5f);
            // The shaft and foot are blended with radius 3, so the heel and instep round smoothly.
            Func<float, float, float> boot = (x, y) => SmoothMin(shaft(x, y), foot(x, y), 3f);
            if (flat) {
                p.Paint(boot, Color.white);
                return;
            }
            p.Paint(boot, LeatherLine, 1.8f);
            p.Paint(boot, LeatherA);
            // The sole band is intersected with the boot, so it only colours the bottom few pixels
            // of the foot, from y 7 to about 11.8.
            p.Paint((x, y) => Math.Max(Box(34, 9, 19, 2.8f, 0f, 1.2f)(x, y), boot(x, y)), Hex(0x4A2E14)); // sole
            // The turned-down cuff sits over the shaft's top edge at y 53, with its own outline.
            Func<float, float, float> turn = Box(26, 51, 11, 4, 0f, 2f);
            p.Paint(turn, LeatherLine, 1.2f);
            p.Paint(turn, Hex(0xD9C4A0));
            for (int i = 0; i < 3; i++) {
                // Three short diagonal stitches up the shaft, 6 pixels apart.
                p.Paint(Seg(22, 40f - i * 6f, 30, 42f - i * 6f, 0.7f), Stitch); // stitch column up the shaft
            }
        }

        // --- metal and stone drawings -----------------------------------------------------

        // Metal and stone: a thick dark outline, then the form in flat colours, a small
        // highlight patch and one bold rim.

        private static Color StoneLine => Hex(0x24272B);
        /// <summary>
        /// The copper pieces use this warm outline instead of StoneLine.
        /// </summary>
        private static Color CuLine => Hex(0x3A1A08);     // warm outline for the copper set
        private static Color CuDark => Hex(0x8A4520);
        private static Color CuLight => Hex(0xE0965A);
        private static Color CuShine => Hex(0xFFE0C0);
        private static Color CuRivet => Hex(0x5A2A10);

        /// <summary>
        /// Copper shading: dark below, light above, with a diagonal band of shine.
        /// </summary>
        private static Color CopperAt(float x, float y) {
            // v is 0 at y 6 and 1 at y 58. It is mapped to 20% to 85% of the way from CuDark to
            // CuLight, so even the bottom is not pure dark.
            float v = Mathf.Clamp01((y - 6f) / 52f);
            Color c = Color.Lerp(CuDark, CuLight, 0.2f + 0.65f * v);
            // t measures distance across the line x + y ≈ 74.3 in steps of 5.5, and exp(-t*t) puts
            // up to 60% shine on that band. At (37, 37), t is about -0.04 and the pixel gets
            // almost the full 0.6. At (20, 20), t is about -4.4 and it gets none.
            float t = (x * 0.7f + y * 0.7f - 52f) / 5.5f;
            return Color.Lerp(c, CuShine, Mathf.Exp(-t * t) * 0.6f);
        }

        /// <summary>
        /// A rivet is a dark disc with a shine dot up and to the left. r defaults to 1.5.
        /// </summary>
        private static void Rivet(Painter p, float x, float y, float r = 1.5f) {
            p.Paint(Circle(x, y, r), CuRivet);
            p.Paint(Circle(x - r * 0.3f, y + r * 0.3f, r * 0.45f), CuShine);
        }

        /// <summary>A pebble: outline, a mid fill, a shadow patch and a smaller highlight patch.</summary>
        private static void Pebble(Painter p, float cx, float cy, float rx, float ry, float rot, Color fill) {
            // The ellipse is the outline, the fill and the clip for the shadow patch.
            Func<float, float, float> shape = Ellipse(cx, cy, rx, ry, rot);
            p.Paint(shape, StoneLine, 1.6f);
            p.Paint(shape, fill);
            // The shadow patch is kept inside the outline.
            p.Paint((x, y) => Math.Max(Ellipse(cx + rx * 0.15f, cy - ry * 0.35f, rx * 0.95f, ry * 0.7f, rot)(x, y), shape(x, y) + 1.2f),
                Color.Lerp(fill, Hex(0x3A3E43), 0.35f));
            // The highlight is small enough to sit inside the shape without clipping.
            p.Paint(Ellipse(cx - rx * 0.35f, cy + ry * 0.35f, rx * 0.35f, ry * 0.22f, rot), Color.Lerp(fill, Color.white, 0.35f));
        }

        private static void DrawStone(Painter p) {
            // Three pebbles are painted back to front, so each later one, with its own outline,
            // covers those before it.
            Pebble(p, 24, 22, 17f, 12.5f, 0.12f, Hex(0x7B8188));
            Pebble(p, 46, 19, 12, 9, -0.25f, Hex(0x8E949A));
            Pebble(p, 36, 38, 13, 10, 0.3f, Hex(0x6D737A));
        }

        /// <summary>Copper ore: a faceted rock with veins of ore and a few green flecks.</summary>
        private static void DrawCopperOre(Painter p) {
            // The six points form a convex outline, which Poly requires. This blob is the clip
            // shape for all the later detail.
            Func<float, float, float> blob = Poly(new Vector2(8, 24), new Vector2(18, 48),
                new Vector2(38, 57), new Vector2(56, 42), new Vector2(54, 14), new Vector2(30, 7));
            p.Paint(blob, StoneLine, 1.8f);
            p.Paint(blob, Hex(0x6F6A64));
            // The two facets share the inner vertex (34, 36) and are each clipped to the blob. The
            // part they leave uncovered keeps the base grey as a third face.
            Func<float, float, float> top = Poly(new Vector2(18, 48), new Vector2(38, 57), new Vector2(56, 42), new Vector2(34, 36));
            Func<float, float, float> left = Poly(new Vector2(8, 24), new Vector2(18, 48), new Vector2(34, 36), new Vector2(30, 7));
            p.Paint((x, y) => Math.Max(top(x, y), blob(x, y)), Hex(0x8A847C));
            p.Paint((x, y) => Math.Max(left(x, y), blob(x, y)), Hex(0x5B5651));
            // The ridge strokes between facets, kept inside the outline.
            p.Paint((x, y) => Math.Max(Seg(34, 36, 18, 48, 0.6f)(x, y), blob(x, y) + 1f), Hex(0x9C968E));
            p.Paint((x, y) => Math.Max(Seg(34, 36, 56, 42, 0.6f)(x, y), blob(x, y) + 1f), Hex(0x9C968E));
            // The veins are ovals clipped inside the rock, each with its own dark rim.
            float[,] vein = { { 40, 46, 4.2f, 0.4f }, { 26, 24, 3.6f, -0.5f }, { 44, 24, 3.2f, 0.9f }, { 18, 34, 2.4f, 0.2f },
                { 31, 45, 2.2f, 0f }, { 36, 15, 2.6f, -0.3f }, { 50, 33, 2.0f, 0.6f } };
            // Each vein row holds centre x, centre y, radius and rotation. The oval is 0.65 as
            // tall as it is wide.
            for (int i = 0; i < vein.GetLength(0); i++) {
                float x = vein[i, 0], y = vein[i, 1], r = vein[i, 2], rot = vein[i, 3];
                Func<float, float, float> v = Ellipse(x, y, r, r * 0.65f, rot);
                // Paint subtracts the 0.8 inflate from the whole Max, so the rim's clip also moves
                // outward and the rim stops 0.7 pixels inside the rock edge instead of 1.5.
                p.Paint((px, py) => Math.Max(v(px, py), blob(px, py) + 1.5f), Hex(0x4A220C), 0.8f);
                p.Paint((px, py) => Math.Max(v(px, py), blob(px, py) + 1.5f), Hex(0xD9803F));
                // The highlight is not clipped. It sits within each vein's own oval.
                p.Paint(Circle(x - r * 0.3f, y + r * 0.2f, r * 0.35f), Hex(0xF8C08A));
            }
            // Two green flecks, painted last and not clipped.
            p.Paint(Circle(22, 16, 1.6f), Hex(0x3F9A6E));                              // a fleck of the green
            p.Paint(Circle(48, 18, 1.4f), Hex(0x3F9A6E));
        }

        /// <summary>A copper ingot: a tapered bar with a stamp on its front face.</summary>
        private static void DrawIngot(Painter p) {
            // The bar is built from three faces: a front, a top receding upward, and a side on the
            // right. Each is a convex quad.
            Func<float, float, float> front = Poly(new Vector2(6, 18), new Vector2(50, 18), new Vector2(44, 32), new Vector2(12, 32));
            Func<float, float, float> top = Poly(new Vector2(12, 32), new Vector2(44, 32), new Vector2(52, 42), new Vector2(20, 42));
            Func<float, float, float> side = Poly(new Vector2(50, 18), new Vector2(58, 28), new Vector2(52, 42), new Vector2(44, 32));
            // The union gives one outline around the whole bar.
            Func<float, float, float> bar = (x, y) => Math.Min(Math.Min(front(x, y), top(x, y)), side(x, y));
            p.Paint(bar, CuLine, 1.8f);
            // The front gradient runs from 0 at its bottom edge (y 18) to 1 at its top edge (y
            // 32).
            p.Paint(front, (x, y) => Color.Lerp(Hex(0xA8592A), Hex(0xC8743A), (y - 18f) / 14f));
            p.Paint(side, Hex(0x7E3D1A));
            // The shine band lies where x - 0.8y is near 6, with a width scale of 4. At (38, 40),
            // t is 0 and the pixel gets 70% shine.
            p.Paint(top, (x, y) => { float t = (x - y * 0.8f - 6f) / 4f; return Color.Lerp(Hex(0xE39A5E), CuShine, Mathf.Exp(-t * t) * 0.7f); });
            p.Paint(Seg(13, 32, 43, 32, 0.6f), Hex(0xF6C49A));                         // rim light along the front edge
            Func<float, float, float> stamp = Box(28, 25, 7, 3.2f, 0f, 1.2f);
            // Taking Abs of a distance and subtracting 0.5 turns the box into a 1-pixel-wide ring
            // along its edge, an engraved rectangle rather than a filled one.
            p.Paint((x, y) => Math.Abs(stamp(x, y)) - 0.5f, Hex(0x7E3D1A));            // the foundry mark
        }

        /// <summary>
        /// Pickaxe: a haft from the lower left with a two-pointed head across its top, lashed at
        /// the eye.
        /// </summary>
        private static void DrawPickaxe(Painter p, bool copper) {
            var butt = new Vector2(16, 6);
            var top = new Vector2(39, 48);
            var along = (top - butt).normalized;
            var across = new Vector2(-along.y, along.x);
            // at(d, a) maps head coordinates to icon space: d runs along the haft from its top
            // point and a runs across it. at(0, 0) is (39, 48).
            Func<float, float, Vector2> at = (d, a) => top + along * d + across * a;
            // The haft extends 3 pixels past top, under where the head is painted.
            var stick = Seg(butt.x, butt.y, (top + along * 3f).x, (top + along * 3f).y, 3.4f);
            // Each arm is 9 units thick along the haft and reaches 11 across. The tips continue to
            // 25 across and bend 9 back toward the butt, which curves the points.
            var armR = Poly(at(4.5f, 0), at(3.5f, 11), at(-3.5f, 11), at(-4.5f, 0));
            var armL = Poly(at(4.5f, 0), at(3.5f, -11), at(-3.5f, -11), at(-4.5f, 0));
            var tipR = Poly(at(3.5f, 11), at(-9, 25), at(-3.5f, 11));
            var tipL = Poly(at(3.5f, -11), at(-9, -25), at(-3.5f, -11));
            Func<float, float, float> head = (x, y) => Math.Min(Math.Min(armR(x, y), armL(x, y)),
                Math.Min(tipR(x, y), tipL(x, y)));
            Func<float, float, float> eye = Poly(at(6, -4.5f), at(6, 4.5f), at(-6.5f, 4.5f), at(-6.5f, -4.5f));
            // The head outline and binding outline switch between the copper and stone palettes.
            var line = copper ? CuLine : StoneLine;

            // Both outlines go down before either fill, so the haft fill covers the head outline
            // where they cross, and the head fill then covers the haft.
            p.Paint(stick, Hex(0x2E1C0E), 1.8f);
            p.Paint(head, line, 1.8f);
            p.Paint(stick, Hex(0x8A5A2B));
            var gripOut = butt + across * 1.2f;
            var gripTop = top + across * 1.2f;
            // A lighter grip stripe offset 1.2 pixels to one side of the haft's centre line.
            p.Paint(Seg(gripOut.x, gripOut.y, gripTop.x, gripTop.y, 1.1f), Hex(0xB07A42));

            if (copper) {
                // Copper heads are shaded per pixel by CopperAt.
                p.Paint(head, (x, y) => CopperAt(x, y));
            } else {
                // Stone heads get a vertical gradient from 0 at y 26 to 1 at y 56.
                p.Paint(head, (x, y) => Color.Lerp(Hex(0x6D737A), Hex(0x9AA0A6), Mathf.Clamp01((y - 26f) / 30f)));
            }

            // Highlights: one run across the top of the head and one along each point.
            var topA = at(3.4f, -10);
            var topB = at(3.4f, 10);
            var pointRA = at(3.2f, 11);
            var pointRB = at(-8, 23.5f);
            var pointLA = at(3.2f, -11);
            var pointLB = at(-8, -23.5f);
            // The shine strokes follow the head's top edge and each point, 0.2 to 1 unit inside
            // the outline.
            var shine = copper ? Hex(0xF8CFA4) : Hex(0xC4C9CE);
            p.Paint(Seg(topA.x, topA.y, topB.x, topB.y, 0.9f), shine);
            p.Paint(Seg(pointRA.x, pointRA.y, pointRB.x, pointRB.y, 0.8f), shine);
            p.Paint(Seg(pointLA.x, pointLA.y, pointLB.x, pointLB.y, 0.8f), shine);

            // Binding
            p.Paint(eye, line, 0.8f);
            // The eye is painted over the head and haft where they meet, as the binding block.
            p.Paint(eye, copper ? Hex(0x6B4423) : Hex(0xD2BD7C));
            for (int i = 0; i < 2; i++) {
                // Two wraps at d = -2.5 and 1.5, each spanning the full width of the eye.
                var lo = at(-2.5f + i * 4f, -4.5f);
                var hi = at(-2.5f + i * 4f, 4.5f);
                p.Paint(Seg(lo.x, lo.y, hi.x, hi.y, 0.55f), copper ? Hex(0x3A2410) : Hex(0x8A7440));
            }
        }

        /// <summary>Running-bond stone bricks, each brick a slightly different grey.</summary>
        private static Color FurnaceBricks(float x, float y) {
            // Running bond: rows are 8 pixels tall, bricks are 12 pixels wide, and odd rows are
            // shifted by half a brick (6 pixels).
            int row = Mathf.FloorToInt(y / 8f);
            float offset = (row & 1) * 12f * 0.5f;
            float f = (x + offset) / 12f;
            int col = Mathf.FloorToInt(f);
            // u and v are the pixel's position inside its brick. For (20, 10): row 1, shifted x
            // 26, column 2, u 2, v 2.
            float u = (f - col) * 12f;
            float v = y - row * 8f;
            // Row and column are mixed into a value from 0 to 0.99, so every pixel of one brick
            // gets the same shade and neighbours differ. The mask drops the sign bit before the
            // modulo.
            float shade = ((row * 73856093 ^ col * 19349663) & int.MaxValue) % 100 / 100f;
            Color c = Color.Lerp(Hex(0x6A7077), Hex(0x8E949A), shade);
            // The top 2.5 pixels of each brick are lightened as a lit upper edge.
            if (v > 5.5f) {
                c = Color.Lerp(c, Color.white, 0.12f);
            }
            float edge = Mathf.Min(Mathf.Min(u, 12f - u), Mathf.Min(v, 8f - v));
            // Within 0.9 pixels of a joint the colour ramps up from mortar to at most half the
            // brick colour, then jumps to the full brick colour beyond it.
            if (edge < 0.9f) {
                return Color.Lerp(Hex(0x34373B), c, edge / 0.9f * 0.5f);
            }
            return c;
        }

        /// <summary>A stone furnace: a brick dome with a chimney, a glowing mouth and a small flame.</summary>
        private static void DrawFurnace(Painter p) {
            // The chimney is painted before the body, so the body's outline and bricks cover its
            // base.
            Func<float, float, float> chimney = Box(43, 51, 5.5f, 9, 0f, 1.5f);
            Func<float, float, float> body = (x, y) => SmoothMin(Box(32, 22, 24, 17, 0f, 4f)(x, y), Ellipse(32, 36, 21, 12, 0f)(x, y), 3f);
            Func<float, float, float> mouthBox = Box(32, 17, 8.5f, 7.5f, 0f, 1f);
            Func<float, float, float> mouthArch = Circle(32, 23, 8.5f);
            // The mouth is a box with a round arch on top.
            Func<float, float, float> mouth = (x, y) => Math.Min(mouthBox(x, y), mouthArch(x, y));
            p.Paint(chimney, StoneLine, 1.6f);
            // The +3 shift moves the chimney's brick joints so they do not line up with the
            // body's.
            p.Paint(chimney, (x, y) => FurnaceBricks(x + 3f, y));
            // A cap slab across the chimney's top.
            p.Paint(Box(43, 59, 6.5f, 1.8f, 0f, 0.8f), Hex(0x4A4E53));
            p.Paint(body, StoneLine, 1.8f);
            p.Paint(body, (x, y) => FurnaceBricks(x, y));
            // The plinth is painted over the bottom of the body.
            Func<float, float, float> plinth = Box(32, 6.5f, 26, 3.2f, 0f, 1.2f);
            p.Paint(plinth, StoneLine, 1.2f);
            p.Paint(plinth, Hex(0x575C62));
            p.Paint(mouth, Hex(0x1C120C), 1.8f);
            p.Paint(mouth, Hex(0x2A1208));
            Func<float, float, float> ember = Ellipse(32, 13, 8, 5, 0f);
            Func<float, float, float> emberHot = Ellipse(32, 12.5f, 5.5f, 3, 0f);
            // Both ember layers are intersected with the mouth, so they never spill onto the
            // bricks.
            p.Paint((x, y) => Math.Max(ember(x, y), mouth(x, y)), Hex(0xC4471C));
            p.Paint((x, y) => Math.Max(emberHot(x, y), mouth(x, y)), Hex(0xF2A03A));
            // A small flame at scale 0.42, about 17 pixels tall from y 12, inside the mouth.
            PaintFlame(p, 32, 12, 0.42f);
            Func<float, float, float> arch = Ring(32, 23, 10.2f, 2.4f);
            // Max with 22 - y keeps only the part of the ring above y 22, the stone arch over the
            // mouth.
            p.Paint((x, y) => Math.Max(arch(x, y), 22f - y), Hex(0x5B6066));
        }

        /// <summary>A copper helmet: a dome with a brim, a nose guard and cheek plates.</summary>
        private static void DrawCopperHelmet(Painter p) {
            // The circle is cut off below y 23 to give a half dome.
            Func<float, float, float> dome = (x, y) => Math.Max(Circle(32, 25, 22)(x, y), 23f - y);
            Func<float, float, float> brim = Box(32, 24, 25, 3.6f, 0f, 1.8f);
            Func<float, float, float> nose = Box(32, 15, 3, 8.5f, 0f, 1.5f);
            Func<float, float, float> cheekL = Poly(new Vector2(10, 23), new Vector2(21, 23), new Vector2(19, 9), new Vector2(12, 11));
            Func<float, float, float> cheekR = Poly(new Vector2(54, 23), new Vector2(43, 23), new Vector2(45, 9), new Vector2(52, 11));
            // The union of all five pieces gives one outline and one copper fill.
            Func<float, float, float> helm = (x, y) => Math.Min(Math.Min(Math.Min(dome(x, y), brim(x, y)), nose(x, y)),
                Math.Min(cheekL(x, y), cheekR(x, y)));
            p.Paint(helm, CuLine, 1.8f);
            p.Paint(helm, (x, y) => CopperAt(x, y));
            // The cheek plates are darkened and clipped 0.8 pixels inside the helm, so the outline
            // stays intact.
            p.Paint((x, y) => Math.Max(cheekL(x, y), helm(x, y) + 0.8f), (x, y) => Color.Lerp(CopperAt(x, y), CuDark, 0.35f));
            p.Paint((x, y) => Math.Max(cheekR(x, y), helm(x, y) + 0.8f), (x, y) => Color.Lerp(CopperAt(x, y), CuDark, 0.35f));
            p.Paint(brim, (x, y) => Color.Lerp(CopperAt(x, y), CuDark, 0.3f));
            // A highlight ridge up the crown, with a thin dark line beside it on the right.
            p.Paint(Seg(32, 28, 32, 46, 1.4f), Hex(0xF6C49A));                         // the ridge over the crown
            p.Paint(Seg(33.4f, 28, 33.4f, 45, 0.5f), CuDark);
            // Four rivets along the brim at y 24.
            foreach (float x in new[] { 13f, 22f, 42f, 51f }) {
                Rivet(p, x, 24, 1.5f);
            }
        }

        /// <summary>A copper breastplate with shoulder guards.</summary>
        private static void DrawCopperChest(Painter p) {
            Func<float, float, float> torso = Box(32, 27, 15, 21, 0f, 4.5f);
            Func<float, float, float> padL = Ellipse(14, 43, 9, 6.5f, 0.45f);
            Func<float, float, float> padR = Ellipse(50, 43, 9, 6.5f, -0.45f);
            Func<float, float, float> neck = Ellipse(32, 49, 7, 5, 0f);
            // Each shoulder pad is smooth-joined to the torso separately, the two results are
            // unioned, and the neck is cut out.
            Func<float, float, float> plate = (x, y) => Math.Max(Math.Min(SmoothMin(torso(x, y), padL(x, y), 2f),
                SmoothMin(torso(x, y), padR(x, y), 2f)), -neck(x, y));
            p.Paint(plate, CuLine, 1.8f);
            p.Paint(plate, (x, y) => CopperAt(x, y));
            // The pads are darkened and clipped 0.8 pixels inside the plate.
            p.Paint((x, y) => Math.Max(padL(x, y), plate(x, y) + 0.8f), (x, y) => Color.Lerp(CopperAt(x, y), CuDark, 0.3f));
            p.Paint((x, y) => Math.Max(padR(x, y), plate(x, y) + 0.8f), (x, y) => Color.Lerp(CopperAt(x, y), CuDark, 0.3f));
            Func<float, float, float> inPlate = (x, y) => plate(x, y) + 1.5f;
            // A highlight down the centre, two dark lines meeting it at (32, 29), and two
            // horizontal bands, all kept 1.5 pixels inside the plate.
            p.Paint((x, y) => Math.Max(Seg(32, 43, 32, 8, 0.8f)(x, y), inPlate(x, y)), Hex(0xF6C49A));
            p.Paint((x, y) => Math.Max(Seg(19, 34, 32, 29, 0.7f)(x, y), inPlate(x, y)), CuDark);
            p.Paint((x, y) => Math.Max(Seg(45, 34, 32, 29, 0.7f)(x, y), inPlate(x, y)), CuDark);
            p.Paint((x, y) => Math.Max(Seg(17, 20, 47, 20, 0.7f)(x, y), inPlate(x, y)), CuDark);
            p.Paint((x, y) => Math.Max(Seg(17, 13, 47, 13, 0.7f)(x, y), inPlate(x, y)), CuDark);
            // Rivets on each shoulder pad and near the lower corners.
            Rivet(p, 12, 43, 1.5f);
            Rivet(p, 52, 43, 1.5f);
            Rivet(p, 21, 9, 1.3f);
            Rivet(p, 43, 9, 1.3f);
        }

        /// <summary>Copper greaves with knee plates.</summary>
        private static void DrawCopperPants(Painter p) {
            // The same shape as DrawPants, so the copper legs fill the same outline.
            Func<float, float, float> waist = Box(32, 51, 15f, 5f, 0f, 1.5f);
            Func<float, float, float> legL = Box(24.5f, 28, 7.5f, 22f, -0.07f, 2f);
            Func<float, float, float> legR = Box(39.5f, 28, 7.5f, 22f, 0.07f, 2f);
            Func<float, float, float> greaves = (x, y) => Math.Min(SmoothMin(waist(x, y), legL(x, y), 2f),
                SmoothMin(waist(x, y), legR(x, y), 2f));
            p.Paint(greaves, CuLine, 1.8f);
            p.Paint(greaves, (x, y) => CopperAt(x, y));
            // The waistband is painted brown over the copper fill.
            p.Paint(waist, Hex(0x6B4423));
            p.Paint(Box(32, 51, 3.2f, 3.4f, 0f, 1f), Hex(0xD1A94A));                   // buckle
            // Knee plates on both legs at x 24 and 40, each with its own outline, a lighter fill
            // and a centre rivet.
            foreach (float kx in new[] { 24f, 40f }) {
                Func<float, float, float> knee = Ellipse(kx, 27, 6.2f, 4.6f, 0f);
                p.Paint(knee, CuLine, 0.9f);
                p.Paint(knee, (x, y) => Color.Lerp(CopperAt(x, y), CuShine, 0.25f));
                Rivet(p, kx, 27, 1.3f);
            }
            // The greaves shrunk by 1.2 pixels, used to clip the two horizontal bands.
            Func<float, float, float> inG = (x, y) => greaves(x, y) + 1.2f;
            p.Paint((x, y) => Math.Max(Seg(16, 40, 48, 40, 0.6f)(x, y), inG(x, y)), CuDark);
            p.Paint((x, y) => Math.Max(Seg(16, 14, 48, 14, 0.6f)(x, y), inG(x, y)), CuDark);
        }

        /// <summary>A copper boot with a toe cap and a riveted cuff.</summary>
        private static void DrawCopperBoots(Painter p) {
            // The same boot shape as DrawBoots.
            Func<float, float, float> shaft = Box(26, 37, 9.5f, 16f, 0f, 2.5f);
            Func<float, float, float> foot = Box(34, 15, 18f, 8, 0f, 4.5f);
            Func<float, float, float> boot = (x, y) => SmoothMin(shaft(x, y), foot(x, y), 3f);
            p.Paint(boot, CuLine, 1.8f);
            p.Paint(boot, (x, y) => CopperAt(x, y));
            p.Paint((x, y) => Math.Max(Box(34, 9, 19, 2.8f, 0f, 1.2f)(x, y), boot(x, y)), Hex(0x4A2E14)); // sole
            Func<float, float, float> toe = Ellipse(46, 15, 7, 6, 0f);
            // The toe cap is lightened and clipped 1 pixel inside the boot.
            p.Paint((x, y) => Math.Max(toe(x, y), boot(x, y) + 1f), (x, y) => Color.Lerp(CopperAt(x, y), CuShine, 0.25f));
            Func<float, float, float> cuff = Box(26, 51, 11, 4, 0f, 2f);
            p.Paint(cuff, CuLine, 1.2f);
            // The cuff is darkened copper with its own outline.
            p.Paint(cuff, (x, y) => Color.Lerp(CopperAt(x, y), CuDark, 0.3f));
            Func<float, float, float> inB = (x, y) => boot(x, y) + 1.2f;
            // Two bands across the shaft at y 36 and 27, kept 1.2 pixels inside the boot.
            p.Paint((x, y) => Math.Max(Seg(17, 36, 35, 36, 0.6f)(x, y), inB(x, y)), CuDark);
            p.Paint((x, y) => Math.Max(Seg(17, 27, 35, 27, 0.6f)(x, y), inB(x, y)), CuDark);
            // Two rivets on the cuff.
            Rivet(p, 20, 51, 1.3f);
            Rivet(p, 32, 51, 1.3f);
        }
    }
}
