/*
 * Builds the boar's body, head and leg meshes by passing FurMesh.Loft a section function of t plus
 * two per-vertex functions: one gives a colour and the other a scalar. Section sizes and placement
 * come from key tables read through Keys, which eases between keys. When textured is true, every
 * colour goes through Rel. HeadSurface evaluates the head's sections as a superellipse for callers
 * that need points on the head.
 */
using UnityEngine;

namespace AlleTo.World.Characters
{
    // Procedural boar meshes: body, head and legs are lofted from keyed profiles and vertex-coloured.
    internal static class BoarMeshes
    {
        // With textured set, the colour is written relative to the flank so a texture can supply the base tone.
        private static Color Rel(Color c, bool textured)
        {
            // Each channel is divided by the matching Flank channel and capped at 1.6, so Flank
            // itself becomes white and darker tones fall below 1; alpha is forced to 1.
            return textured ? new Color(Mathf.Min(1.6f, c.r / Flank.r), Mathf.Min(1.6f, c.g / Flank.g), Mathf.Min(1.6f, c.b / Flank.b), 1f) : c;
        }

        public static readonly Color Spine = WorldPalette.Srgb(0x1D1915);
        public static readonly Color Flank = WorldPalette.Srgb(0x4F463D);
        public static readonly Color Belly = WorldPalette.Srgb(0x37302A);
        public static readonly Color LegDark = WorldPalette.Srgb(0x1A1613);
        public static readonly Color Snout = WorldPalette.Srgb(0x2B2420);
        public static readonly Color Cheek = WorldPalette.Srgb(0x766C61);

        /// <summary>
        /// SnoutZ and SnoutY equal the head profile's final Z and C key values.
        /// </summary>
        public const float SnoutZ = 0.46f, SnoutY = -0.082f, SnoutRadius = 0.052f;
        public const float UpperLength = 0.22f, LowerLength = 0.17f;

        // Profiles are (t, value) key pairs, eased between keys.
        private static float Smooth(float a, float b, float t) { return Mathf.Lerp(a, b, t * t * (3f - 2f * t)); }
        /// <summary>
        /// Finds the first key whose t is at or above the input, then smoothsteps from the previous
        /// key's value. For example, BodyW at t = 0.40 lies between .25 (.225) and .55 (.25),
        /// InverseLerp gives 0.5, and the result is 0.2375. Past the last key, the last value is
        /// returned.
        /// </summary>
        private static float Keys(float t, float[] k)
        {
            for (var i = 0; i + 3 < k.Length; i += 2)
                if (t <= k[i + 2]) return Smooth(k[i + 1], k[i + 3], Mathf.InverseLerp(k[i], k[i + 2], t));
            return k[k.Length - 1];
        }

        private static readonly float[] BodyZ = { 0f, -0.58f, 1f, 0.46f };
        private static readonly float[] BodyW = { 0f, .035f, .10f, .17f, .25f, .225f, .55f, .25f, .78f, .27f, .92f, .25f, 1f, .20f };
        private static readonly float[] BodyH = { 0f, .04f, .10f, .18f, .25f, .235f, .55f, .27f, .78f, .31f, .92f, .30f, 1f, .245f };
        private static readonly float[] BodyC = { 0f, .62f, .25f, .60f, .55f, .625f, .80f, .665f, 1f, .645f };
        private static readonly float[] BodyRidge = { 0f, 0f, .30f, .015f, .60f, .045f, .82f, .085f, 1f, .060f };

        private static readonly float[] HeadZ = { 0f, -0.16f, 1f, 0.46f };
        private static readonly float[] HeadW = { 0f, .15f, .25f, .148f, .5f, .105f, .75f, .068f, .92f, .055f, 1f, .05f };
        private static readonly float[] HeadH = { 0f, .21f, .25f, .19f, .5f, .13f, .75f, .083f, .92f, .062f, 1f, .056f };
        private static readonly float[] HeadC = { 0f, 0f, .3f, -.02f, .6f, -.055f, 1f, -.082f };

        public static Mesh Body(bool textured)
        {
            return FurMesh.Loft("boar-body2", t => new FurMesh.Section {
                Z = Keys(t, BodyZ), W = Keys(t, BodyW), H = Keys(t, BodyH), C = Keys(t, BodyC),
                Ridge = Keys(t, BodyRidge), Exp = 2.25f, Belly = .10f
            }, 34, 30, (t, a, p) =>
            {
                // Dark along the spine, lighter on the belly, darker toward the rear, with a noise grain.
                float d = Mathf.Sin(a);
                // Positive sin(a) is the upper half. There the fifth power darkens toward Spine
                // only near the top, while the lower half shades linearly to Belly. The rear blend
                // starts at t = .70 and reaches 0.264 at t = 1.
                Color c = Color.Lerp(d > 0 ? Color.Lerp(Flank, Spine, Mathf.Pow(d, 5f))
                                           : Color.Lerp(Flank, Belly, -d),
                                     Spine, Mathf.Clamp01((t - .70f) * 2.2f) * .40f);
                // For noise between 0 and 1, brightness is scaled by 0.82 to 1.18.
                float n = Mathf.PerlinNoise(p.x * 7f + 3.1f, p.z * 7f + p.y * 5f);
                return Rel(c * (0.82f + 0.36f * n), textured);
            }, (t, a) =>
            {
                // The crest term on top (ninth power of sin a) fades in after t = .12 and grows
                // after t = .55. At the top of t = 1 the scalar is 0.85 + 2.1 + 0.20 = 3.15.
                float ridge = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(a)), 9f) * Mathf.Clamp01((t - .12f) * 2.2f) * (1.2f + .9f * Mathf.Clamp01((t - .55f) * 3f));
                float belly = Mathf.Max(0f, -Mathf.Sin(a)) * .35f;
                return 0.85f + ridge - belly + Mathf.Clamp01((t - .75f) * 3f) * .20f;
            }, true, true);
        }

        private static FurMesh.Section HeadSection(float t)
        {
            // Ridge falls linearly from 0.035 at t = 0 to zero at t = 0.35.
            return new FurMesh.Section {
                Z = Keys(t, HeadZ), W = Keys(t, HeadW), H = Keys(t, HeadH), C = Keys(t, HeadC),
                Ridge = t < 0.35f ? 0.035f * (1f - t / 0.35f) : 0f,
                Exp = 2.2f, Belly = 0f
            };
        }

        // A point on the head's superellipse cross-section at t and angle a, optionally pushed outward by lift.
        public static Vector3 HeadSurface(float t, float a, float lift = 0f)
        {
            FurMesh.Section s = HeadSection(t);
            float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            // Raising cos and sin to 2/Exp, with their signs kept, traces a superellipse; Exp 2
            // would be an ellipse, and 2.2 squares it slightly.
            float e = 2f / s.Exp;
            float x = Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), e) * (s.W + lift);
            float y = Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), e) * (s.H + lift);
            // Example: at t = 1 and a = 0 this returns (0.05 + lift, -0.082, 0.46).
            return new Vector3(x, s.C + y, s.Z);
        }

        public static Mesh Head(bool textured)
        {
            // The scalar falls from 0.85 to 0.10 between t = .30 and .75, with extra amounts on
            // top before t = .30 and underneath between t = .15 and .45.
            return FurMesh.Loft("boar-head2", HeadSection, 24, 22, (t, a, p) =>
            {
                Color c = Color.Lerp(Color.Lerp(Flank, Spine, .4f), Snout, Mathf.Clamp01((t - .5f) * 2.2f));
                float s = Mathf.Sin(a);
                if (s > 0f) c = Color.Lerp(c, Spine, Mathf.Pow(s, 3f) * .55f);
                // A lighter cheek on each side.
                float cheek = Mathf.Clamp01(1f - Mathf.Abs(t - .32f) / .20f)
                            * Mathf.Clamp01((-s + .35f) * 2f) * Mathf.Clamp01(Mathf.Abs(Mathf.Cos(a)) * 1.5f);
                // The cheek weight is a tent in t centred on .32, limited to the lower side (full
                // where sin a ≤ -0.15) and to the flanks by |cos a|. At t = .32 and a = 0 it is
                // 0.7, so the blend toward Cheek is 0.385.
                c = Color.Lerp(c, Cheek, cheek * .55f);
                return Rel(c, textured);
            }, (t, a) => Mathf.Lerp(0.85f, 0.10f, Mathf.Clamp01((t - .30f) / .45f))
                       + (Mathf.Sin(a) > .6f && t < .30f ? .35f : 0f)
                       + (Mathf.Sin(a) < -.3f && t > .15f && t < .45f ? .2f : 0f),
                false, false);
        }

        public static Mesh UpperLeg(bool textured, bool front)
        {
            // Back legs start wider and deeper than front legs and taper to nearly the same tip.
            // Sections run from z 0.10 to -0.23.
            return FurMesh.Loft(front ? "boar-uleg-front" : "boar-uleg-back", t => new FurMesh.Section {
                Z = Mathf.Lerp(0.10f, -0.23f, t),
                W = Keys(t, front ? new[] { 0f, .085f, .40f, .060f, 1f, .036f } : new[] { 0f, .110f, .40f, .070f, 1f, .036f }),
                H = Keys(t, front ? new[] { 0f, .100f, .40f, .070f, 1f, .040f } : new[] { 0f, .140f, .40f, .085f, 1f, .042f }),
                C = 0f, Exp = 2f
            }, 10, 12, (t, a, p) => Rel(Color.Lerp(Flank * .75f, LegDark, Mathf.Clamp01(t * 1.4f)), textured),
               (t, a) => Mathf.Lerp(0.60f, 0.20f, t),
               false, false);
        }

        public static Mesh LowerLeg(bool textured, bool front)
        {
            return FurMesh.Loft(front ? "boar-lleg-front" : "boar-lleg-back", t => new FurMesh.Section {
                Z = Mathf.Lerp(0.012f, -0.17f, t), W = Keys(t, new[] { 0f, .034f, .6f, .025f, 1f, .028f }),
                H = Keys(t, new[] { 0f, .040f, .6f, .029f, 1f, .030f }), C = 0f, Exp = 2f
            }, 7, 10, (t, a, p) => Rel(LegDark, textured), (t, a) => 0.12f, false, true);
        }

        /// <summary>
        /// A -90 degree turn about X maps the -Z axis, along which the leg sections run, onto -Y.
        /// </summary>
        public static readonly Quaternion LegRotation = Quaternion.Euler(-90f, 0f, 0f);
    }
}
