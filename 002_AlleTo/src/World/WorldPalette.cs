/*
 * Holds the world's authored sRGB colours as packed hex integers, grouped into sky and light,
 * terrain and material tints. It converts them to Unity colours. Srgb hands the unpacking to
 * GameSpace.ColorFromRgb. Vertex and ToVertex also linearise the colour when the project renders
 * in linear space, so vertex tints are in the same space as the lighting.
 */
using AlleTo.View;
using UnityEngine;

namespace AlleTo.World
{
    public static class WorldPalette
    {
        // === Sky and light ===

        public const int SkyZenith = 0x3F78B8;
        public const int SkyHorizon = 0xD9DFE0;
        public const int SunGlow = 0xFFD9A0;
        /// <summary>
        /// Holds the same value as SkyHorizon, but the two are separate constants, so changing one
        /// leaves the other as it is.
        /// </summary>
        public const int Fog = 0xD9DFE0;
        public const int Sun = 0xFFE3BD;
        public const int AmbientSky = 0xBDD4EA;
        public const int AmbientEquator = 0xB3B5A6;
        public const int AmbientGround = 0x8A7350;

        // === Terrain tint constants ===

        public const int SandWet = 0xA89A7E;
        public const int SandDry = 0xD8C79F;
        public const int Pebbles = 0x9B9285;
        public const int GrassDry = 0xA59A52;
        public const int GrassGreen = 0x7D8A3F;
        public const int Forest = 0x4F5F2C;
        public const int Rock = 0x857A6C;
        public const int RockDark = 0x6A6158;
        public const int SeaFloorShallow = 0x9C8F6E;
        public const int SeaFloorDeep = 0x4D5A5C;

        // === Material tint constants ===

        public const int PineTrunk = 0x6B5D50;
        public const int PineCanopy = 0x4A5A2A;
        public const int PineCanopyLight = 0x5F7034;
        public const int StumpTop = 0xD9B98A;
        public const int Mastic = 0x4E6230;
        public const int Broom = 0x6F7D36;
        public const int BroomFlower = 0xF2C81E;
        public const int GrassBase = 0x6F7032;
        public const int GrassTip = 0xCDBB6C;
        public const int GrassGreenTint = 0x9FB05A;
        public const int GrassGoldenTint = 0xE3CF86;
        public const int WoodChip = 0xC9A46C;
        public const int WaterDeep = 0x0D4A63;
        public const int WaterShallow = 0x2FA3A3;
        public const int Foam = 0xEBF2F2;
        public const int BoundaryGlow = 0xBFE6FF;

        /// <summary>
        /// For code that takes sRGB colours directly; unlike Vertex, the result is never
        /// linearised.
        /// </summary>
        public static Color Srgb(int hex)
        {
            return GameSpace.ColorFromRgb(hex);
        }

        /// <summary>A palette colour as vertex-colour data (see <see cref="ToVertex"/>).</summary>
        public static Color Vertex(int hex)
        {
            return ToVertex(Srgb(hex));
        }

        /// <summary>
        /// Convert an authored sRGB colour for a <b>surface tint</b>: linearised when the project renders
        /// in linear colour space, passed through otherwise.
        /// </summary>
        public static Color ToVertex(Color srgb)
        {
            // The colour space is read on every call rather than cached, so results follow the
            // current project setting.
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? srgb.linear : srgb;
        }
    }
}
