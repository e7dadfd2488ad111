using System;
using UnityEngine;

namespace AlleTo.UI {
    public static partial class ItemIcons {
        private static Color PlankA => Hex(0xBD8A55);
        private static Color PlankB => Hex(0xA9763F);
        private static Color Seam => Hex(0x5E3D1D);
        private static Color Frame => Hex(0x34210F);

        /// <summary>
        /// Alternating plank colours along <paramref name="u"/>, with a faint grain wave and a dark
        /// seam where two planks meet.
        /// </summary>
        private static Color Planks(float u, float width) {
            // board is the plank index along u; even and odd planks alternate colour, which also
            // works for negative u because of the floor.
            float f = u / width;
            int board = Mathf.FloorToInt(f);
            float inBoard = (f - board) * width;
            Color c = (board & 1) == 0 ? PlankA : PlankB;
            // A sine along u, phase-shifted per board, darkens the grain by at most 12 percent.
            c = Color.Lerp(c, Hex(0x8C5F33), 0.12f * (0.5f + 0.5f * Mathf.Sin(u * 2.3f + board * 1.7f)));
            float edge = Mathf.Min(inBoard, width - inBoard);
            // Within 0.9 pixels of a board edge the colour pulls toward the seam, at most 40
            // percent of the board colour.
            if (edge < 0.9f) {
                return Color.Lerp(Seam, c, edge / 0.9f * 0.4f);
            }
            return c;
        }

        /// <summary>
        /// Foundation: a top-down slab, a plank floor with a dark inner border, studs along the
        /// sides and plates at the corners.
        /// </summary>
        private static void DrawFoundation(Painter p) {
            Func<float, float, float> slab = Box(32, 32, 25, 25, 0f, 3f);
            p.Paint(slab, Frame, 1.8f);
            // Boards 8.4 wide start at the slab's lower edge (y 7), so the studs below at y 11.2 +
            // 8.4i fall on the seams.
            p.Paint(slab, (x, y) => Planks(y - 7f, 8.4f));
            Func<float, float, float> inner = Box(32, 32, 21, 21, 0f, 1.5f);
            // Keeping the slab but cutting out the inner box leaves a border band.
            p.Paint((x, y) => Math.Max(slab(x, y), -inner(x, y)), Hex(0x7A5230));        // the sill
            for (int i = 1; i < 5; i++) {
                float seamY = 11.2f + i * 8.4f;
                p.Paint(Circle(15, seamY, 1.2f), Hex(0x3B2614));
                p.Paint(Circle(49, seamY, 1.2f), Hex(0x3B2614));
            }
            p.Paint(Box(10, 10, 3, 3, 0f, 1f), Hex(0x8E9298));
            p.Paint(Box(54, 10, 3, 3, 0f, 1f), Hex(0x8E9298));
            p.Paint(Box(10, 54, 3, 3, 0f, 1f), Hex(0x8E9298));
            p.Paint(Box(54, 54, 3, 3, 0f, 1f), Hex(0x8E9298));
        }

        /// <summary>
        /// Wall seen flat: an upright panel with horizontal rails, planks running up it and nail
        /// heads along the middle rail.
        /// </summary>
        private static void DrawWall(Painter p) {
            Func<float, float, float> panel = Box(32, 32, 16, 27, 0f, 2f);
            p.Paint(panel, Frame, 1.8f);
            p.Paint(panel, (x, y) => Planks(x - 16f, 8f));
            Func<float, float, float> middleRail = Box(32, 32, 16, 2.6f, 0f, 1f);
            p.Paint(middleRail, Hex(0x7A5230));                                             // middle rail
            p.Paint(Box(32, 52, 16, 2.6f, 0f, 1f), Hex(0x7A5230));                   // top rail
            p.Paint(Box(32, 12, 16, 2.6f, 0f, 1f), Hex(0x7A5230));                   // bottom rail
            for (int i = 0; i < 4; i++) {
                float x = 20 + i * 8;
                p.Paint(Circle(x, 32, 1f), Hex(0x3B2614));
            }
        }

        /// <summary>
        /// Ceiling: two joist ends below a slanted plank deck.
        /// </summary>
        private static void DrawCeiling(Painter p) {
            Func<float, float, float> left = Box(16, 13, 2.6f, 9, 0f, 1f);
            Func<float, float, float> right = Box(44, 13, 2.6f, 9, 0f, 1f);
            p.Paint(left, Frame, 1.6f);
            p.Paint(right, Frame, 1.6f);
            p.Paint(left, Hex(0x8A5A2B));
            p.Paint(right, Hex(0x8A5A2B));
            Func<float, float, float> deck = Poly(new Vector2(5, 22), new Vector2(45, 22), new Vector2(59, 46), new Vector2(19, 46));
            p.Paint(deck, Frame, 1.8f);
            // Shifting u by 0.58 per pixel of height shears the boards to follow the slanted sides
            // of the deck.
            p.Paint(deck, (x, y) => Planks(x - (y - 22f) * 0.58f - 5f, 8f));         // streaks run with the slant
            Func<float, float, float> edge = Poly(new Vector2(5, 22), new Vector2(45, 22), new Vector2(46.5f, 25f), new Vector2(6.5f, 25f));
            p.Paint(edge, Hex(0x7A5230));                                            // the deck's front edge
        }

        /// <summary>A spear: a long diagonal shaft with a stone head at one end and a lashing
        /// below the head.</summary>
        private static void DrawSpear(Painter p) {
            DrawSpear(p, Hex(0x1F2428), Hex(0x8C969F), Hex(0xD5DCE2), Hex(0xD2BD7C));
        }

        private static void DrawFishingRod(Painter p) {
            p.Paint(Seg(12, 8, 44, 55, 1.8f), Hex(0x896039));
            p.Paint(Seg(44, 55, 53, 19, 0.5f), Hex(0xD2C09A));
            p.Paint(Seg(53, 19, 50, 14, 0.8f), Hex(0xE6DCC1));
            p.Paint(Seg(50, 14, 47, 19, 0.8f), Hex(0xE6DCC1));
        }

        private static void DrawSling(Painter p) {
            p.Paint(Seg(28, 54, 17, 18, 1.6f), Hex(0xB69A64));
            p.Paint(Seg(35, 54, 45, 18, 1.6f), Hex(0xB69A64));
            p.Paint(Ellipse(31, 17, 16, 7, 0f), Hex(0x684025));
            p.Paint(Ellipse(31, 21, 7, 6, 0f), Hex(0x99978A));
        }

        /// <summary>A bow: an arc of stave, its string, and an arrow nocked across it.</summary>
        private static void DrawBow(Painter p) {
            // The stave arc is made of 24 short segments spanning about ±1.35 radians around a
            // centre at x 16.
            const float r = 24f, ry = 25f, cy = 32f;
            for (int i = 0; i < 24; i++) {
                float a = -1.35f + i * 2.7f / 24f;
                float b = -1.35f + (i + 1) * 2.7f / 24f;
                var stave = Seg(16 + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * ry,
                    16 + Mathf.Cos(b) * r, cy + Mathf.Sin(b) * ry, 1.7f);
                p.Paint(stave, Hex(0x382516), 1f);
                p.Paint(stave, Hex(0xA67741));
            }
            p.Paint(Seg(21, 8, 21, 56, 0.55f), Hex(0xD8C7A3));                        // the string
            p.Paint(Seg(8, 32, 57, 32, 0.8f), Hex(0xA67741));                         // the nocked arrow
            p.Paint(Tri(58, 32, 51, 28, 51, 36), Hex(0xB0AAA0));                      // its stone point
        }

        private static void DrawSpear(Painter p, Color headLine, Color headCol, Color edgeCol, Color lashCol) {
            var butt = new Vector2(7, 7);
            var tip = new Vector2(45, 45);
            var along = (tip - butt).normalized;
            var n = new Vector2(-along.y, along.x);
            Func<float, float, float> shaft = Seg(butt.x, butt.y, tip.x, tip.y, 2.5f);
            var point = new Vector2(60, 60);
            var mid = tip + along * 3f;
            // The blade runs from just below the tip out to the fixed point (60, 60), 6.5 pixels
            // wide either side.
            Func<float, float, float> blade = Poly(point, mid + n * 6.5f, tip - along * 3f, mid - n * 6.5f);
            p.Paint(shaft, Hex(0x2E1C0E), 1.7f);
            p.Paint(blade, headLine, 1.7f);
            p.Paint(shaft, Hex(0x9A6A36));
            var gripOut = butt + n * 1f;
            var gripTip = tip + n * 1f;
            p.Paint(Seg(gripOut.x, gripOut.y, gripTip.x, gripTip.y, 0.9f), Hex(0xC08A50));
            p.Paint(blade, headCol);
            // The edge highlight runs from the point to one shoulder, kept 1.6 pixels inside the
            // blade.
            p.Paint((x, y) => Math.Max(blade(x, y) + 1.6f, Seg(point.x, point.y, (mid + n * 6.5f).x, (mid + n * 6.5f).y, 1.4f)(x, y)), edgeCol);
            for (int i = 0; i < 3; i++) {
                var a = tip - along * (1.5f + i * 2.6f);
                var lo = a - n * 3.6f;
                var hi = a + n * 3.6f;
                p.Paint(Seg(lo.x, lo.y, hi.x, hi.y, 1.05f), lashCol);
            }
        }
    }
}
