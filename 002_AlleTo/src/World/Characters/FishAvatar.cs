/*
 * Builds a procedural fish from cached meshes and animates its tail and body each frame. The body
 * mesh is lofted along Z from keyed contour tables, with a vertex colour computed for each point.
 * Upper and Lower sample the same tables, so the fins sit on the body's outline. The constructor
 * parents the body, fins and eyes to a Body pivot and the forked tail to a Tail pivot at the rear.
 * OnAnimate then drives only those two pivots' rotations from a running phase, switching to a
 * belly-up roll for the dead animation.
 */
namespace AlleTo.World.Characters
{
    using Characters;
    using UnityEngine;

    /// <summary>
    ///     A lagoon fish: a lofted bream body (dark back over a silver belly, gill plate, gold rim
    ///     behind the eye) with dorsal and belly fins, eyes and a forked caudal fin.
    ///     <para>
    ///         The tail wags about Y, faster when walking and fastest when fleeing, with the body
    ///         yawing slightly behind it; a dead fish rolls belly-up.
    ///     </para>
    /// </summary>
    internal sealed class FishAvatar : AvatarBase
    {
        private static readonly Color Back = WorldPalette.Srgb(0x3D_4A_56);
        private static readonly Color Silver = WorldPalette.Srgb(0xAA_B3_BA);
        private static readonly Color BellyWhite = WorldPalette.Srgb(0xE9_E8_E1);
        private static readonly Color GillSpot = WorldPalette.Srgb(0x34_3A_42);
        private static readonly Color Gold = WorldPalette.Srgb(0xC2_9A_45);

        // Contour keys along the body as (t, value) pairs: half-height, half-width, centre offset.
        private static readonly float[] BodyH =
            { 0f, 0.035f, 0.15f, 0.06f, 0.45f, 0.145f, 0.68f, 0.155f, 0.86f, 0.115f, 0.95f, 0.065f, 1f, 0.018f };

        /// <summary>
        /// All tables share t from 0 at the tail (z -0.30) to 1 at the snout (z 0.33); width and
        /// height taper toward both ends and half-height peaks at 0.155 near t 0.68.
        /// </summary>
        private static readonly float[] BodyW =
            { 0f, 0.013f, 0.2f, 0.022f, 0.5f, 0.048f, 0.72f, 0.052f, 0.9f, 0.04f, 1f, 0.01f };

        /// <summary>
        /// The centre line rises to 0.012 mid-body and drops to -0.03 at the snout, lowering the
        /// head.
        /// </summary>
        private static readonly float[] BodyC = { 0f, 0f, 0.5f, 0.012f, 0.85f, 0.008f, 1f, -0.03f };
        private readonly Transform _body;
        private readonly Transform _tail;
        /// <summary>
        /// Running wave angle in radians; it advances by rate times dt and starts at a random value
        /// so fish do not swim in step.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Progress of the death roll from 0 to 1.
        /// </summary>
        private float _deadT;
        private float _tailY;
        private float _bodyYaw;

        /// <summary>
        /// Blends a to b with the cubic smoothstep weight 3t² - 2t³, so each segment starts and
        /// ends with zero slope.
        /// </summary>
        private static float Smooth(float a, float b, float t) => Mathf.Lerp(a, b, t * t * (3f - (2f * t)));

        /// <summary>Interpolation over (t, value) keys, smoothstep between keys.</summary>
        private static float Keys(float t, float[] k)
        {
            // Finds the first key whose t is at or past the input and eases between it and the
            // previous key; e.g. BodyH at t=0.3 lies between (0.15, 0.06) and (0.45, 0.145),
            // InverseLerp gives 0.5, smoothstep keeps 0.5, result 0.1025. Inputs before the first
            // key clamp to its value.
            for (int i = 0; i + 3 < k.Length; i += 2)
            {
                if (t <= k[i + 2])
                {
                    return Smooth(k[i + 1], k[i + 3], Mathf.InverseLerp(k[i], k[i + 2], t));
                }
            }

            // Inputs past the last key take the last value.
            return k[k.Length - 1];
        }

        /// <summary>
        /// Maps a body Z to the loft's t and returns the top edge at 96% of the half-height above
        /// the centre line, plus h; positive h moves the point further out, which gives the fin
        /// tips.
        /// </summary>
        internal static Vector3 Upper(float z, float h) => new Vector3(
            0f,
            Keys(Mathf.InverseLerp(-0.3f, 0.33f, z), BodyC) +
            (Keys(Mathf.InverseLerp(-0.3f, 0.33f, z), BodyH) * 0.96f) + h,
            z);

        /// <summary>
        /// Mirror of Upper: the bottom edge, with positive h moving further down.
        /// </summary>
        internal static Vector3 Lower(float z, float h) => new Vector3(
            0f,
            Keys(Mathf.InverseLerp(-0.3f, 0.33f, z), BodyC) -
            (Keys(Mathf.InverseLerp(-0.3f, 0.33f, z), BodyH) * 0.96f) - h,
            z);

        private static Mesh BodyMesh()
        {
            Mesh m = FurMesh.Loft("bream-body",
                t => new FurMesh.Section
                {
                    Z = Mathf.Lerp(-0.30f, 0.33f, t),
                    W = Keys(t, BodyW),
                    H = Keys(t, BodyH),
                    C = Keys(t, BodyC),
                    Exp = 2.1f
                },
                28, 24,
                (t, a, p) =>
                {
                    // sin(a) acts as how far up the section the vertex lies: positive values blend
                    // toward the dark back, negative toward the white belly.
                    float up = Mathf.Sin(a);
                    Color c = up > 0f
                        ? Color.Lerp(Silver, Back, Mathf.Clamp01((up * 1.6f) - 0.15f))
                        : Color.Lerp(Silver, BellyWhite, Mathf.Clamp01(-up * 1.6f));
                    // Scale rows: soft banding across the flank, no per-vertex noise.
                    float phase = Mathf.Abs(Mathf.Sin(up * 9f * Mathf.PI * 0.5f));
                    // Banding is limited to the flanks, with up between -0.5 and 0.7.
                    if (up > -0.5f && up < 0.7f)
                    {
                        c *= Mathf.Lerp(0.78f, 1f, Mathf.SmoothStep(0f, 0.35f, phase));
                    }

                    // Gill plate (operculum) shading, gold rim behind the eye.
                    Vector2 q = new Vector2((t - 0.83f) / 0.045f, (up - 0.35f) / 0.3f);
                    // An elliptical spot centred at t 0.83, up 0.35, with radii 0.045 along t and
                    // 0.3 in up, fading linearly to nothing at its edge.
                    float gill = Mathf.Clamp01(1f - q.magnitude);
                    c = Color.Lerp(c, GillSpot, gill * 0.85f);
                    // A band 0.025 wide in t around 0.93, present only above up 0.2 and at full
                    // strength from up 0.7.
                    float rim = Mathf.Clamp01(1f - (Mathf.Abs(t - 0.93f) / 0.025f)) *
                                Mathf.Clamp01((up - 0.2f) * 2f);
                    c = Color.Lerp(c, Gold, rim * 0.8f);
                    // Darkens the tail end: factor 0.8 at t=0, rising to 1 from t=0.25 onward.
                    c *= Mathf.Lerp(0.8f, 1f, Mathf.Clamp01(t * 4f));
                    c.a = 1f;
                    return c;
                },
                (t, a) => 0f,
                true, true);
            m.RecalculateTangents();
            return m;
        }

        public FishAvatar(AvatarKit kit) : base(kit, "Fish")
        {
            (Color fin, Color finDark) = (WorldPalette.Srgb(0x6C_75_7C), WorldPalette.Srgb(0x3E_45_4C));
            this._phase = Random.value * 10f;
            // When the kit has no Characters set, the skin is null and the body gets no skin
            // material.
            Material skin = kit.Characters != null ? kit.Characters.FishSkin : null;
            this._body = AvatarBase.Pivot(this.Go.transform, "Body", 0f, 0f, 0f);
            Part(this._body, kit.CachedMesh("bream-body2", BodyMesh), Color.white, 0.8f, false, skin);

            // Fins: a dorsal sail along the back, two fins under the belly and a gill-cover
            // blade on each side.
            Part(this._body, kit.Cached("bream-fins", (MeshBuilder b) =>
                {
                    for (int s = 0; s < 8; s++) // dorsal fin: a sail above the spine
                    {
                        // Eight strips run from z 0.18 back to -0.17; each tip is set 0.012
                        // further back than its base, so the sail leans toward the tail.
                        float z0 = Mathf.Lerp(0.18f, -0.17f, s / 8f);
                        float z1 = Mathf.Lerp(0.18f, -0.17f, (s + 1) / 8f);
                        // Heights drop 0.006 per strip over the first four and 0.008 after; each
                        // strip's top height equals the next strip's base, e.g. s=3 ends at 0.05
                        // where s=4 starts, so the edge is continuous down to 0.018.
                        float hB = s < 4 ? 0.075f - (s * 0.006f) : 0.05f - ((s - 4) * 0.008f);
                        float hT = s < 3 ? 0.075f - ((s + 1) * 0.006f) : 0.05f - ((s - 3) * 0.008f);
                        b.TriTwoSided(Upper(z0, -0.005f), Upper(z1, -0.005f), Upper(z0 - 0.012f, hB), fin);
                        b.TriTwoSided(Upper(z1, -0.005f), Upper(z1 - 0.012f, hT), Upper(z0 - 0.012f, hB), fin);
                    }

                    // Two belly fins on the lower outline: a rear one hanging 0.05 below and a
                    // smaller front one hanging 0.045 below.
                    b.TriTwoSided(Lower(-0.02f, 0f), Lower(-0.17f, 0f), Lower(-0.06f, 0.05f), fin);
                    b.TriTwoSided(Lower(0.14f, 0f), Lower(0.06f, 0f), Lower(0.1f, 0.045f), fin);
                    // side takes -1 then +1, mirroring each blade across the midline.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // gill cover (opercular blade) pointing back along the cheek
                        Vector3 o = new Vector3(side * 0.045f, -0.02f, 0.17f);
                        b.TriTwoSided(o, o + new Vector3(side * 0.012f, 0.012f, -0.10f),
                            o + new Vector3(side * 0.02f, -0.03f, -0.085f), fin);
                    }
                }), Color.white, 0.25f, false, null);

            // Eyes: a pale ball with a dark pupil on each side of the head.
            Mesh eye = kit.Cached("bream-eye", (MeshBuilder b) =>
                b.Polyhedron(MeshBuilder.Solid.Icosahedron, 1, u => u * 0.017f, Vector3.zero, Color.white));
            Mesh pupil = kit.Cached("bream-pupil", (MeshBuilder b) =>
                b.Polyhedron(MeshBuilder.Solid.Icosahedron, 1, u => u * 0.010f, Vector3.zero, Color.white));
            for (int side = -1; side <= 1; side += 2)
            {
                // Pupils sit further out and slightly forward of the eye centres, so they show on
                // the eye's outer surface.
                Part(this._body, eye, WorldPalette.Srgb(0xB7_AE_8F), gloss: 1.2f).localPosition =
                    new Vector3(side * 0.026f, 0.045f, 0.27f);
                Part(this._body, pupil, WorldPalette.Srgb(0x05_05_05), gloss: 1.6f).localPosition =
                    new Vector3(side * 0.036f, 0.046f, 0.275f);
            }

            // Forked caudal fin: two blades sweeping back, a notch between.
            this._tail = AvatarBase.Pivot(this._body, "Tail", 0f, 0f, -0.29f);
            // The fork is built around the pivot origin, so turning the Tail pivot about Y swings
            // the whole fin.
            Part(this._tail, kit.Cached("bream-tail", (MeshBuilder b) =>
                {
                    Vector3 n = Vector3.zero;
                    Vector3 up = new Vector3(0f, 0.13f, -0.17f);
                    Vector3 lo = new Vector3(0f, -0.13f, -0.17f);
                    Vector3 mid = new Vector3(0f, 0f, -0.10f);
                    b.TriTwoSided(n + new Vector3(0, 0.03f, 0), up, mid, fin);
                    b.TriTwoSided(n + new Vector3(0, -0.03f, 0), mid, lo, fin);
                    b.TriTwoSided(n + new Vector3(0, 0.03f, 0), mid, n + new Vector3(0, -0.03f, 0), fin);
                    // Thin dark slivers along the outer edge of each blade.
                    b.TriTwoSided(up, up + new Vector3(0, -0.012f, 0.012f), mid, finDark);
                    b.TriTwoSided(lo, mid, lo + new Vector3(0, 0.012f, 0.012f), finDark);
                }), Color.white, 0.25f, false, null);
        }

        protected override void OnAnimate(string anim, float dt)
        {
            // While dead, the body rolls about Z to 180 degrees (belly up) and the tail eases back
            // to straight.
            if (anim == "dead")
            {
                // The roll grows 2 per second, so it completes in 0.5 s and then holds.
                this._deadT = Mathf.Min(1f, this._deadT + (dt * 2f));
                this._body.localRotation = Quaternion.Euler(0f, 0f, this._deadT * 180f);
                this._tailY = AvatarBase.Damp(this._tailY, 0f, 4f, dt);
                this._tail.localRotation = Quaternion.Euler(0f, -this._tailY * AvatarBase.RadToDeg, 0f);
                return;
            }

            // Any other animation resets the roll, so a revived fish snaps upright at once.
            this._deadT = 0f;
            // The phase rate in radians per second is 22 when fleeing, 11 when walking and 5
            // otherwise.
            float rate = anim == "flee" ? 22f : anim == "walk" ? 11f : 5f;
            this._phase += dt * rate;
            float amp = anim == "flee" ? 0.6f : 0.4f;
            this._tailY = Mathf.Sin(this._phase) * amp;
            // The body yaw trails the tail by 1.2 rad at 15% of its amplitude, e.g. ±0.06 rad for
            // a ±0.4 rad tail.
            this._bodyYaw = Mathf.Sin(this._phase - 1.2f) * amp * 0.15f;
            this._tail.localRotation = Quaternion.Euler(0f, -this._tailY * AvatarBase.RadToDeg, 0f);
            // A slow roll of ±3 degrees at 0.31 times the tail phase.
            this._body.localRotation = Quaternion.Euler(0f, -this._bodyYaw * AvatarBase.RadToDeg,
                Mathf.Sin(this._phase * 0.31f) * 3f);
        }
    }
}
