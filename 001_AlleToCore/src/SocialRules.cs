/*
 * Fixed voice frame sizes and the palettes for player appearance.
 */
using System;

namespace AlleTo.Core
{
    public static class SocialRules
    {
        public const int VoiceSampleRate = 16000;
        /// <summary>
        /// At 16000 samples per second, a 1600-sample frame lasts 0.1 s, and 3200 bytes is two
        /// bytes per sample.
        /// </summary>
        public const int VoiceFrameSamples = 1600;
        public const int VoiceFrameBytes = 3200;
        public const int VoiceEncodedLength = 4268;
        /// <summary>
        /// AppearanceIds, AppearanceNames and AppearanceColors are parallel arrays, read by the
        /// same index.
        /// </summary>
        public static readonly string[] AppearanceIds = { "african", "indian", "mexican", "arab", "italian", "german", "agartha" };
        public static readonly string[] AppearanceNames = { "Sub-Saharan African", "Indian", "Mexican", "Arab", "Italian", "German", "Agartha" };
        public static readonly int[] AppearanceColors = { 0x573827, 0x704527, 0x94633f, 0xb68258, 0xc99771, 0xe1b797, 0xf0d1b5 };
        // Natural hair palette, independent of skin tone: black, browns and blonde.
        public static readonly int[] HairColors = { 0x17100d, 0x171310, 0x241a14, 0x201610, 0x3b261b, 0x74512c, 0xffed77 };

        public static int AppearanceIndex(int color)
        {
            // Needs an exact colour match. A colour outside the palette gives -1.
            return Array.IndexOf(AppearanceColors, color);
        }
    }
}
