/*
 * Holds the map's per-frame data container and the shared UI colour palette with its two colour
 * helpers. MapFrame only carries data: public player coordinates and heading plus readonly lists
 * that callers fill. UiTheme's colours are static fields built once, several of them through Hex.
 */
using System.Collections.Generic;
using AlleTo.Game;
using AlleTo.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AlleTo.UI
{
    /// <summary>One frame of map data: the player's position and heading plus the
    /// structures, trees, bags and deployables to draw.</summary>
    public sealed class MapFrame
    {
        public float PlayerX, PlayerZ, PlayerYaw;
        public readonly List<MapStructure> Structures = new List<MapStructure>();
        /// <summary>
        /// Trees and bags are kept only as 2D map points.
        /// </summary>
        public readonly List<Vector2> Trees = new List<Vector2>(), Bags = new List<Vector2>();
        public readonly List<MapDeployable> Deployables = new List<MapDeployable>();
    }

    public static class UiTheme
    {
        /// <summary>
        /// Unpacks 0xRRGGBB: Hex(0x336699) gives red 51/255 = 0.2, green 102/255 = 0.4 and blue
        /// 153/255 = 0.6, with alpha a.
        /// </summary>
        public static Color Hex(int rgb, float a = 1f)
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, a);
        }

        /// <summary>
        /// Color is a struct, so this changes and returns a copy; the caller's value stays as it
        /// was.
        /// </summary>
        public static Color WithAlpha(Color c, float a)
        {
            c.a = a;
            return c;
        }

        public static readonly Color Text = new Color(0.93f, 0.95f, 0.97f, 1f);
        public static readonly Color Muted = new Color(0.66f, 0.72f, 0.78f, 1f);
        public static readonly Color Accent = Hex(0xF2B544, 1f);
        public static readonly Color Accent2 = Hex(0x4FB0C6, 1f);
        public static readonly Color Danger = Hex(0xE5675C, 1f);
        public static readonly Color SystemText = Hex(0x7FD1E6, 1f);
        public static readonly Color Panel = new Color(0.06f, 0.09f, 0.13f, 0.72f);
        public static readonly Color PanelStrong = new Color(0.07f, 0.10f, 0.15f, 0.94f);
        public static readonly Color Field = new Color(0.03f, 0.05f, 0.08f, 0.85f);
        public static readonly Color Backdrop = new Color(0.025f, 0.04f, 0.06f, 1f);
        public static readonly Color BannerInfo = new Color(0.10f, 0.16f, 0.24f, 0.88f);
        public static readonly Color BannerWarn = new Color(120 / 255f, 82 / 255f, 20 / 255f, 0.88f);
        public static readonly Color BannerError = new Color(130 / 255f, 36 / 255f, 30 / 255f, 0.90f);
    }
}
