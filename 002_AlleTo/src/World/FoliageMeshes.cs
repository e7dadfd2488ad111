/*
 * Builds tree and shrub meshes from seeded random streams, so a given variant always yields the
 * same geometry. Pine picks a parameter set, meshes a trunk, recursive limbs with side twigs and a
 * few buds into three bark LODs, and records every twig and limb tip as an anchor. It then fits a
 * crown ellipsoid around the anchors and places shaded needle tufts on them for three needle LODs;
 * the stone pine uses OakCrown's card shells instead. The helpers IrregularTube, Branch, Card and
 * NeedleCard append into a shared Geo buffer that ToMesh turns into a Unity mesh. Stump uses
 * MeshBuilder, and Lentisk and Broom reuse Branch and Card for shrubs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AlleTo.Procedural;

namespace AlleTo.World
{
    /// <summary>
    /// Procedural pine, stone pine, stump and evergreen-brush foliage.
    ///
    /// Pines are a twisting tapered trunk, golden-angle limbs that carry side twigs and fork once or
    /// twice, an optional leader and a few low trunk buds. Every twig tip becomes an anchor for needle
    /// tufts, shaded by how deep the anchor sits inside the crown ellipsoid. Each tree ships three
    /// mesh LODs of the same structure.
    /// </summary>
    public static class FoliageMeshes
    {
        // Foliage cards run 18% larger than their nominal size.
        private const float TreeFoliageScale = 1.18f;

        public const float TrunkHeight = 6.4f;               // above the ground surface
        /// <summary>
        /// Pine treats any variant at or above this value as the stone pine, so only 0 to 3 reach
        /// the parameter sets in Variant.
        /// </summary>
        public const int PineVariants = 4;                   // pinus-style 0..3

        /// <summary>
        /// Parallel vertex streams plus one triangle list. Helpers read Pos.Count before appending
        /// and add to every stream together, so several helpers can share one Geo; Card is the only
        /// helper that writes no Uv1.
        /// </summary>
        private sealed class Geo
        {
            public readonly List<Vector3> Pos = new List<Vector3>();
            public readonly List<Vector3> Nor = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<Color> Col = new List<Color>();
            public readonly List<Vector2> Uv1 = new List<Vector2>();
            public readonly List<int> Idx = new List<int>();

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                // 16-bit indices address at most 65535 vertices, so larger buffers switch to
                // 32-bit indices.
                if (Pos.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(Pos); m.SetNormals(Nor); m.SetUVs(0, Uv); m.SetColors(Col);
                // UV1 is applied only when each vertex has an entry; card-only buffers such as the
                // bush leaves therefore get no second UV set.
                if (Uv1.Count == Pos.Count) m.SetUVs(1, Uv1);
                // The third argument recalculates bounds from the triangles; RecalculateTangents
                // reads the normals and UV0 already set, so it must come after them.
                m.SetTriangles(Idx, 0, true);
                m.RecalculateTangents();
                return m;
            }
        }

        /// <summary>
        /// Heights are in metres, LimbStart and LimbEnd are fractions of Height, the limb
        /// elevations are degrees, Spread is the base limb length and CrownThick scales the leader
        /// length.
        /// </summary>
        private struct PineParams
        {
            public float Height, Lean, Curve, Wobble, BaseRadius, TopRadius,
                         LimbStart, LimbEnd, LimbElevMin, LimbElevMax, Spread, CrownThick;
            public int Limbs;
            public bool Leader;
        }

        /// <summary>
        /// Index 0 is the most detailed LOD in both arrays; Bounds merges the LOD0 bark and needle
        /// bounds.
        /// </summary>
        public sealed class PineModel
        {
            public readonly Mesh[] Bark = new Mesh[3];
            public readonly Mesh[] Needles = new Mesh[3];
            public Bounds Bounds;
        }

        // ---------------------------------------------------------------------- simple pieces

        /// <summary>Tapered tube along a quadratic bezier.</summary>
        private static void Branch(Geo g, Vector3 a, Vector3 b, float lift,
            float r0, float r1, int segments, int rings, float aoBase,
            float w0=0f, float w1=1f, float phase=0f, Color? tint=null)
        {
            // Lifting the control point above the chord midpoint arches the tube upward; rings+1
            // samples give rings sections along the curve.
            Vector3 ctrl = (a + b) * 0.5f + Vector3.up * lift;
            var path = new List<Vector3>(rings + 1);
            var rs = new List<float>(rings + 1);
            for (int j = 0; j <= rings; j++)
            {
                // rings must be at least 1; with 0 the first sample divides zero by zero.
                float t = (float)j / rings;
                float om = 1f - t;
                path.Add(om * om * a + 2f * om * t * ctrl + t * t * b);
                rs.Add(Mathf.Lerp(r0, r1, t));
            }
            // U wraps once around, V runs 1.2 per metre, shade climbs from aoBase to 1 at the tip,
            // wind weight runs from w0 to w1, and phase fills UV1.
            IrregularTube(g, path, rs, segments, 1f, 1.2f, aoBase, 1f, w0, w1, phase, null, tint);
        }

        /// <summary>
        /// Single quad card standing on basePos along `up`, its width across up x facing. The UV picks
        /// one page of a cols x rows atlas grid by `tile`; the normal is the shared crown normal.
        /// </summary>
        private static void Card(Geo g, Vector3 basePos, Vector3 up, Vector3 facing,
            float width, float height, Vector3 crownNormal,
            float ao, float flutter, float phase, int cols, int rows, int tile)
        {
            up.Normalize();
            // right lies across the card; when facing is parallel to up the cross product vanishes
            // and world right is crossed instead.
            Vector3 right = Vector3.Cross(up, facing);
            if (right.sqrMagnitude < 1e-6f) right = Vector3.Cross(up, Vector3.right);
            right.Normalize();

            int v0 = g.Pos.Count;
            float h = width * 0.5f;
            Vector3 p0 = basePos - right * h;
            Vector3 p1 = basePos + right * h;
            Vector3 p2 = p1 + up * height;
            Vector3 p3 = p0 + up * height;

            // Wraps tile into 0..cols*rows-1, negatives included: on a 2x2 atlas tile -1 becomes
            // 3, giving u = 0.5 and v = 0.5. With a 1x1 atlas every tile maps to 0.
            cols = Mathf.Max(1, cols); rows = Mathf.Max(1, rows);
            tile = ((tile % (cols * rows)) + cols * rows) % (cols * rows);
            float u = (float)(tile % cols) / cols, v = (float)(tile / cols) / rows;
            float du = 1f / cols, dv = 1f / rows;

            g.Pos.Add(p0); g.Pos.Add(p1); g.Pos.Add(p2); g.Pos.Add(p3);
            g.Uv.Add(new Vector2(u, v)); g.Uv.Add(new Vector2(u + du, v));
            g.Uv.Add(new Vector2(u + du, v + dv)); g.Uv.Add(new Vector2(u, v + dv));
            // Bottom vertices get 85% of the shade, a quarter of the flutter and alpha 0.6, top
            // vertices the full values, so both ramp up the card; blue carries the phase on all
            // four.
            var cHidden = new Color(ao * 0.85f, flutter * 0.25f, phase, 0.6f);
            var cEdge = new Color(ao, flutter, phase, 1f);
            g.Col.Add(cHidden); g.Col.Add(cHidden); g.Col.Add(cEdge); g.Col.Add(cEdge);
            Vector3 n = crownNormal.normalized;
            g.Nor.Add(n); g.Nor.Add(n); g.Nor.Add(n); g.Nor.Add(n);

            // The two triangles split the quad along its p0 to p2 diagonal.
            g.Idx.Add(v0);     g.Idx.Add(v0 + 2); g.Idx.Add(v0 + 1);
            g.Idx.Add(v0);     g.Idx.Add(v0 + 3); g.Idx.Add(v0 + 2);
        }

        private static Vector3 RandomUnit(ref WorldNoise.Mulberry32 r)
        {
            // A uniform z in [-1, 1] with a uniform azimuth samples the sphere evenly by area; k
            // is the circle radius at that z. Each call consumes two draws.
            float z = r.NextFloat() * 2f - 1f;
            float a = r.NextFloat() * Mathf.PI * 2f;
            float k = Mathf.Sqrt(1f - z * z);
            return new Vector3(Mathf.Cos(a) * k, z, Mathf.Sin(a) * k);
        }

        // ---------------------------------------------------------------------- pines

        private static PineParams Variant(int v)
        {
            // The double modulo maps any integer into 0..3, negatives included: -1 selects set D.
            switch (((v % 4) + 4) % 4)
            {
                // A reads a young pine: one dominant stem, a full conical skirt, a leader tip.
                case 0: return new PineParams { Height = 6.9f, Lean = 0.06f, Curve = 0.55f, Wobble = 0.18f,
                    BaseRadius = 0.30f, TopRadius = 0.085f, LimbStart = 0.62f, LimbEnd = 0.95f,
                    LimbElevMin = 22, LimbElevMax = 46, Spread = 3.4f, CrownThick = 2.0f, Limbs = 7, Leader = true };
                // B is taller, with a high, flat crown and no leader.
                case 1: return new PineParams { Height = 7.6f, Lean = 0.035f, Curve = 0.30f, Wobble = 0.10f,
                    BaseRadius = 0.32f, TopRadius = 0.10f, LimbStart = 0.74f, LimbEnd = 0.97f,
                    LimbElevMin = 14, LimbElevMax = 30, Spread = 4.0f, CrownThick = 1.5f, Limbs = 8, Leader = false };
                // C is the tallest, with a strongly curved, wobbling stem and steep limbs.
                case 2: return new PineParams { Height = 8.2f, Lean = 0.05f, Curve = 0.70f, Wobble = 0.22f,
                    BaseRadius = 0.29f, TopRadius = 0.080f, LimbStart = 0.60f, LimbEnd = 0.95f,
                    LimbElevMin = 30, LimbElevMax = 55, Spread = 3.0f, CrownThick = 2.6f, Limbs = 6, Leader = true };
                // D is a stockier candidate with sparser open skirt.
                default: return new PineParams { Height = 5.8f, Lean = 0.045f, Curve = 0.35f, Wobble = 0.15f,
                    BaseRadius = 0.26f, TopRadius = 0.080f, LimbStart = 0.48f, LimbEnd = 0.94f,
                    LimbElevMin = 22, LimbElevMax = 44, Spread = 2.9f, CrownThick = 2.3f, Limbs = 8, Leader = true };
            }
        }

        public static PineModel Pine(int variant)
        {
            // Every later step draws from trng in a fixed order, so adding or removing one draw
            // anywhere reshapes everything after it for that variant.
            bool stone = variant >= 4;
            PineParams P = stone
                ? new PineParams { Height = 6.3f, Lean = 0.015f, Curve = 0.20f, Wobble = 0.12f,
                    BaseRadius = 0.38f, TopRadius = 0.10f, LimbStart = 0.36f, LimbEnd = 0.96f,
                    LimbElevMin = 24, LimbElevMax = 56, Spread = 3.6f, CrownThick = 3.3f, Limbs = 12, Leader = false }
                : Variant(variant);

            // Seeds differ by 7919 per variant: variant 0 seeds 388817, variant 1 seeds 396736.
            var trng = new WorldNoise.Mulberry32((uint)(388817 + variant * 7919));

            var bark = new[] { new Geo(), new Geo(), new Geo() };
            var anchors = new List<Anchor>();

            float H = P.Height;
            float wobPhase = trng.NextFloat() * 6.283f;
            float wobPhase2 = trng.NextFloat() * 6.283f;

            // The centreline bends in x by a linear lean, a quadratic curve and a sine wobble that
            // grows with height, and in z by a second sine. At y of 0 or below, t clamps to 0 and
            // every term vanishes, so the buried part stands on the axis.
            Vector3 TrunkAtY(float y)
            {
                float t = Mathf.Clamp01(y / H);
                float lean = P.Lean * Mathf.Max(y, 0f) + P.Curve * t * t
                             + P.Wobble * Mathf.Sin(t * 5.1f + wobPhase) * t;
                float off = P.Wobble * 0.8f * Mathf.Sin(t * 3.7f + wobPhase2) * t;
                return new Vector3(lean, y, off);
            }
            // Clamped t keeps BaseRadius below ground and TopRadius above H. The exponent 0.85
            // thins the trunk faster low down: for variant 0 at mid height 0.5^0.85 ≈ 0.555,
            // giving 0.30 − 0.215×0.555 ≈ 0.18.
            float TrunkRadius(float y)
            {
                float t = Mathf.Clamp01(y / H);
                return Mathf.Lerp(P.BaseRadius, P.TopRadius, Mathf.Pow(t, 0.85f));
            }

            // The stem steps past the nominal height, so the crown wraps the terminal growth.
            float stemEnd = H + (P.Leader ? 0.6f : 0.2f);

            // ---- 1. trunk: tapered tubes following a gently twisting centreline ----
            int[] trunkSegs = { 22, 10, 5 };
            // trunkSegs sets the samples along the stem (23, 11 and 6 points) and trunkRings the
            // sides around each ring, per LOD.
            int[] trunkRings = { 14, 8, 5 };
            float twist = trng.NextFloat() * 6.283f;
            // `twist` sets the phase of the stem's cross-section lobes, shared by all three LODs.
            for (int L = 0; L < 3; L++)
            {
                var path = new List<Vector3>();
                var tr = new List<float>();
                for (int k = 0; k <= trunkSegs[L]; k++)
                {
                    float f = (float)k / trunkSegs[L];
                    // The path starts 0.35 below ground. LOD0 spaces samples by f^1.25, which
                    // crowds them toward the foot where the flare changes fastest; f = 0.5 lands
                    // at 0.42 of the run.
                    float y = Mathf.Lerp(-0.35f, stemEnd, L == 0 ? Mathf.Pow(f, 1.25f) : f);
                    path.Add(TrunkAtY(y));
                    // Past H the radius tapers further, to 30% at stemEnd: variant 0 (H 6.9,
                    // leader, stemEnd 7.5) ends at 0.085×0.30 ≈ 0.026.
                    tr.Add(TrunkRadius(y) * (y > H ? Mathf.Lerp(1f, 0.30f, (y - H) / (stemEnd - H)) : 1f));
                }
                // The trunk's wind weight is 0 at both ends, its shade ramps from 0.55 at the foot
                // to 1 at the top, and U wraps twice around.
                IrregularTube(bark[L], path, tr, trunkRings[L], 2f, 0.85f, 0.55f, 1f, 0f, 0f, 0f,
                    // stem profile: root flare with lobes at the foot, gentle bulges higher up
                    (y, a) => { float tt = Mathf.Exp(-Mathf.Max(y, 0f) * 3.2f);
                        // tt is 1 at ground and about 0.04 at 1 m, so the flare of up to 80% extra
                        // radius fades within the first metre; the clamped, squared cosine gives
                        // it five lobes.
                        float lobe = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(a * 5f + twist)), 2f);
                        // The two sine terms add up to ±11% radius along the whole stem, drifting
                        // with height.
                        return 1f + 0.07f * Mathf.Sin(a * 3f + y * 1.3f + twist)
                                  + 0.04f * Mathf.Sin(a * 7f - y * 2.1f) + tt * (0.35f + 0.45f * lobe); });
            }

            // ---- 2. structural limbs: golden-angle azimuths + jittered elevations ----
            const float golden = 2.39996f;
            // Golden-angle steps of about 137.5° keep successive limbs from stacking over each
            // other; limbA0 turns the whole pattern per variant.
            float limbA0 = trng.NextFloat() * 6.283f;
            for (int i = 0; i < P.Limbs; i++)
            {
                // t runs 0 at the lowest limb to 1 at the highest; a single limb takes 0.5,
                // avoiding a division by zero.
                float t = P.Limbs == 1 ? 0.5f : (float)i / (P.Limbs - 1);
                // For variant 0 the first limb sits at 0.62×6.9 ≈ 4.28 m, give or take 0.2.
                float ht = Mathf.Lerp(P.LimbStart, P.LimbEnd, t) * H
                           + (trng.NextFloat() - 0.5f) * 0.4f;
                float az = limbA0 + i * golden + (trng.NextFloat() - 0.5f) * 0.5f;
                float elev = Mathf.Lerp(P.LimbElevMin, P.LimbElevMax, trng.NextFloat()) * Mathf.Deg2Rad;
                // Youngest/top limbs are short.
                float len = P.Spread * Mathf.Lerp(1.05f, 0.6f, t) * (0.85f + trng.NextFloat() * 0.3f);
                Vector3 dir = new Vector3(Mathf.Cos(az) * Mathf.Cos(elev), Mathf.Sin(elev),
                                          Mathf.Sin(az) * Mathf.Cos(elev));
                // Limbs pointing toward +x are lengthened by up to 15%.
                if (dir.x > 0f) len *= 1f + 0.15f * dir.x;
                // Dividing by cos(elev) keeps the horizontal reach near len: at 30° a length of
                // 3.4 becomes 3.93. The 0.35 floor caps the stretch at about 2.9 times for steep
                // limbs.
                float targetR = len / Mathf.Max(Mathf.Cos(elev), 0.35f);
                // The root starts half a trunk radius back from the centreline, inside the bark
                // rather than on its surface.
                Vector3 a = TrunkAtY(ht) - dir * TrunkRadius(ht) * 0.5f;
                // Limb radius is 62% of the trunk radius at that height, at least 0.07; wind
                // weight runs from 0 to 0.55, and depth 0 lets the limb fork.
                Limb(bark, anchors, ref trng, a, dir, targetR,
                     Mathf.Max(TrunkRadius(ht) * 0.62f, 0.07f), trng.NextFloat(), 0f, 0.55f, 0);
            }

            // ---- 3. conifer leader (the polar-axis read) ----
            if (P.Leader)
            {
                // The leader grows from the trunk at height H, started 0.3 back along its
                // direction so its base is buried in the stem; variant 0 gets length 2.0×0.7 =
                // 1.4.
                Vector3 col = TrunkAtY(H);
                Vector3 dir = (new Vector3(0.15f, 1f, 0.05f)).normalized;   // mostly vertical
                Limb(bark, anchors, ref trng, col - dir * 0.3f, dir, P.CrownThick * 0.7f,
                     P.TopRadius * 1.1f, trng.NextFloat(), 0.1f, 0.5f, 0);
            }

            // ---- 4. low trunk-surface buds (read as bark texture, breaking the clean stem) ----
            for (int b = 0; b < 4; b++)
            {
                // Buds sit at 25%, 34%, 43% and 52% of H plus up to 0.3 m, so variant 0 starts at
                // 1.73 m. They go only into LOD0 bark and add no anchors, so no tufts grow on
                // them.
                float ht = H * (0.25f + b * 0.09f) + trng.NextFloat() * 0.3f;
                float az = trng.NextFloat() * 6.283f;
                Vector3 root = TrunkAtY(ht);
                Vector3 tip = root + new Vector3(Mathf.Cos(az) * 0.5f, 0.12f, Mathf.Sin(az) * 0.5f);
                Branch(bark[0], root, tip, 0.02f, 0.05f, 0.015f, 5, 2, 0.75f, 0f, 0.1f);
            }

            // ---- 5. crown ellipsoid from the anchor extents (inside = dark) ----
            Vector3 cMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), cMax = -cMin;
            // Each Limb call adds at least its tip anchor, and every parameter set has six or more
            // limbs, so the box is always finite here.
            foreach (var an in anchors) { cMin = Vector3.Min(cMin, an.Pos); cMax = Vector3.Max(cMax, an.Pos); }
            Vector3 crownC = (cMin + cMax) * 0.5f;
            // The centre drops by 15% of the box height, so anchors high in the crown count as
            // near the surface and shade brighter.
            crownC.y -= (cMax.y - cMin.y) * 0.15f;
            // Padding and the 1, 0.8, 1 floor keep a narrow crown from shrinking the radii; tiny
            // radii would push every depth in Tuft to 1.
            Vector3 crownR = (cMax - cMin) * 0.5f + new Vector3(0.6f, 0.5f, 0.6f);
            crownR = Vector3.Max(crownR, new Vector3(1f, 0.8f, 1f));

            // ---- 6. three needle LOD meshes of the same structure ----
            // LOD0 takes every anchor, LOD1 three of four, LOD2 one of three.
            var lodGeo = new[] { new Geo(), new Geo(), new Geo() };
            // Tufts for all three LODs draw from the shared trng in anchor order, so one anchor's
            // cards differ between LODs; only the anchor itself is shared.
            for (int i = 0; i < anchors.Count; i++)
            {
                var an = anchors[i];
                Tuft(lodGeo[0], ref trng, an, crownC, crownR, 0);
                // LOD1 drops every fourth anchor and LOD2 keeps every third, so 12 anchors give
                // 12, 9 and 4 tufts.
                if (i % 4 != 3) Tuft(lodGeo[1], ref trng, an, crownC, crownR, 1);
                if (i % 3 == 0) Tuft(lodGeo[2], ref trng, an, crownC, crownR, 2);
            }

            var model = new PineModel();
            for (int L = 0; L < 3; L++)
            {
                model.Bark[L] = bark[L].ToMesh("PineBark" + variant + "_LOD" + L);
                // The stone pine's needle LODs come from OakCrown, which reads the anchors but
                // draws from its own seed.
                model.Needles[L] = stone ? OakCrown(L, anchors)
                                         : lodGeo[L].ToMesh("PineNeedles" + variant + "_LOD" + L);
            }
            var bounds = model.Bark[0].bounds;
            bounds.Encapsulate(model.Needles[0].bounds);
            model.Bounds = bounds;
            return model;
        }

        /// <summary>
        /// Rounded crown for the stone pine: one large central shell and four offset smaller shells
        /// of outward-facing 2x2-atlas cards (thinned for the far LODs, larger cards further out),
        /// plus termination cards at every limb anchor.
        /// </summary>
        private static Mesh OakCrown(int lod, List<Anchor> anchors)
        {
            // The fixed seed gives every stone-pine crown the same shells; only the limb-tip cards
            // follow the tree's anchors.
            var geo = new Geo();
            var rng = new WorldNoise.Mulberry32(0xA4C123u);
            // Card size per LOD: 1.18×1.05 ≈ 1.24, 1.18×1.4 ≈ 1.65 and 1.18×1.85 ≈ 2.18.
            float scaleMul = TreeFoliageScale * (lod == 0 ? 1.05f : lod == 1 ? 1.4f : 1.85f);
            // far LODs keep every 2nd / 4th shell card
            int trim = lod == 0 ? 1 : lod == 1 ? 2 : 4;

            // One central shell at 5.2 m and four smaller ones offset 1.5 to 1.6 m sideways, all
            // in model space.
            Vector3[] shells = { new Vector3(0f, 5.2f, 0f), new Vector3(1.6f, 4.4f, 0f),
                                 new Vector3(-1.5f, 4.7f, 0.5f), new Vector3(0f, 4.6f, 1.5f),
                                 new Vector3(0f, 4.6f, -1.5f) };
            for (int s = 0; s < shells.Length; s++)
            {
                float R = (s == 0) ? 2.45f : 1.65f;
                // Each shell samples 120 cards; a trim of 2 or 4 keeps 60 or 30 of them.
                for (int k = 0; k < 120; k++)
                {
                    Vector3 dir = RandomUnit(ref rng);
                    // The cube root of a uniform value in [0.25, 1] spreads points evenly by
                    // volume over the outer part of the ball, from 63% to 100% of R.
                    float rr = Mathf.Pow(0.25f + rng.NextFloat() * 0.75f, 1f / 3f);
                    Vector3 p = shells[s] + dir * (R * rr);
                    // cards stand roughly upright, turned to a random facing
                    Vector3 udir = (Vector3.up + RandomUnit(ref rng) * 0.65f).normalized;
                    Vector3 basis = RandomUnit(ref rng);
                    float jj = rng.NextFloat();
                    int tl = (int)(rng.NextFloat() * 4f);
                    // All draws happen before the skip, so every LOD consumes the same sequence
                    // and the kept cards sit in the same places on each LOD.
                    if (k % trim != 0) continue;
                    Vector3 nrm = (dir + Vector3.up * 0.25f).normalized;
                    // The base is moved back half a card along udir so the card centres on p;
                    // shade runs from 0.5 at the inner edge to 1 at the rim.
                    Card(geo, p - udir * (scaleMul * 0.5f), udir, basis, scaleMul, scaleMul, nrm,
                         UnityEngine.Mathf.Lerp(0.5f, 1f, rr), 0.65f, jj, 2, 2, tl);
                }
            }
            // limb-tip termination cells
            for (int i = 0; i < anchors.Count; i++)
            {
                var an = anchors[i];
                // Limb-tip cards lean halfway between the limb direction and up, with normals
                // pointing out from (0, 4.5, 0).
                Vector3 udir = (an.Dir + Vector3.up).normalized;
                Vector3 nrm = (an.Pos - new Vector3(0f, 4.5f, 0f)).normalized;
                // LOD0 crosses two plates facing forward and right, the other LODs use one; the
                // atlas cell cycles with i % 4.
                int plates = lod == 0 ? 2 : 1;
                for (int pl = 0; pl < plates; pl++)
                {
                    Vector3 facing = pl == 0 ? Vector3.forward : Vector3.right;
                    Card(geo, an.Pos - udir * (scaleMul * 0.22f), udir, facing, scaleMul, scaleMul, nrm,
                         0.9f, an.Weight, an.Phase, 2, 2, i % 4);
                }
            }
            return geo.ToMesh("OakCrown_LOD" + lod);
        }

        /// <summary>
        /// Pos is a twig or limb tip, Dir the growth direction there, Weight the wind weight capped
        /// at 1, Phase a wind phase in [0, 1) and Size a card-size multiplier read by Tuft.
        /// </summary>
        private struct Anchor { public Vector3 Pos; public Vector3 Dir; public float Weight, Phase, Size; }

        /// <summary>
        /// Curved, tapering limb meshed into all three bark LODs (the coarsest keeps only thick
        /// first-order limbs). First-order limbs fork once or twice; every side twig and the limb tip
        /// add a foliage anchor.
        /// </summary>
        private static void Limb(Geo[] bark, List<Anchor> anchors, ref WorldNoise.Mulberry32 rnd,
            Vector3 a, Vector3 dir, float length, float r0, float phase, float w0, float w1, int depth)
        {
            Vector3 b = a + dir * length;
            // The control point lifts the midpoint by 12% of the length, with up to 6% random
            // jitter.
            Vector3 ctrl = (a + b) * 0.5f + Vector3.up * (length * 0.12f) + RandomUnit(ref rnd) * (length * 0.06f);
            // The tip radius is a quarter of the base, at least 0.025.
            float r1 = Mathf.Max(r0 * 0.25f, 0.025f);
            // segs counts sides around and rings counts sections along, per LOD; first-order limbs
            // get more of both.
            int[] segs = { depth == 0 ? 9 : 6, depth == 0 ? 6 : 4, 4 };
            int[] rings = { depth == 0 ? 8 : 5, 4, 2 };

            for (int L = 0; L < 3; L++)
            {
                // LOD2 keeps only first-order limbs at least 0.06 thick; forks and thinner limbs
                // are missing there.
                if (L == 2 && (depth > 0 || r0 < 0.06f)) continue;
                var path = new List<Vector3>();
                var rs = new List<float>();
                for (int k = 0; k <= rings[L]; k++)
                {
                    float t = (float)k / rings[L];
                    path.Add(Bezier(a, ctrl, b, t));
                    rs.Add(Mathf.Lerp(r0, r1, t));
                }
                IrregularTube(bark[L], path, rs, segs[L], 1f, 1.1f, 0.7f, 0.9f, w0, w1, phase, null);
            }

            // forks to alternating sides
            if (depth == 0)
            {
                // One or two forks, with equal odds.
                int forks = 1 + (rnd.NextFloat() < 0.5f ? 1 : 0);
                for (int o = 0; o < forks; o++)
                {
                    float ft = 0.45f + rnd.NextFloat() * 0.25f;
                    Vector3 from = Bezier(a, ctrl, b, ft);
                    Vector3 side = Vector3.Cross(dir, Vector3.up);
                    // The second fork takes the mirrored side; for a near-vertical direction the
                    // cross product vanishes and both forks use world right.
                    side = side.sqrMagnitude > 1e-4f ? side.normalized * (o == 0 ? 1f : -1f) : Vector3.right;
                    Vector3 forkDir = (dir + side * (0.5f + rnd.NextFloat() * 0.4f)
                                       + Vector3.up * (0.2f + rnd.NextFloat() * 0.3f)).normalized;
                    // Each fork is 45–65% of the parent's length and 75% of its radius at the fork
                    // point. Its phase shifts by 0.1–0.25, wrapped into [0, 1), and its weight
                    // runs on to 0.25 above the parent's tip weight, capped at 1. Depth 1 stops
                    // further forking, and the fork's anchors land before the parent's twig
                    // anchors.
                    Limb(bark, anchors, ref rnd, from, forkDir, length * (0.45f + rnd.NextFloat() * 0.2f),
                         Mathf.Lerp(r0, r1, ft) * 0.75f, Mathf.Repeat(phase + 0.1f + rnd.NextFloat() * 0.15f, 1f),
                         Mathf.Lerp(w0, w1, ft), Mathf.Min(1f, w1 + 0.25f), 1);
                }
            }

            // side twigs along the outer part of the limb, each ending in an anchor
            int twigs = depth == 0 ? 7 + (int)(length * 1.8f) : 4 + (int)(length * 2f);
            // First-order limbs get 7 + floor(1.8×length) twigs, so a 3.93 limb gets 14; forks get
            // 4 + floor(2×length).
            for (int u = 0; u < twigs; u++)
            {
                // Each twig gets its own slot between 35% and 97% of the limb, jittered within 80%
                // of the slot, so twigs stay in order along it.
                float t = Mathf.Lerp(0.35f, 0.97f, (u + rnd.NextFloat() * 0.8f) / twigs);
                Vector3 root = Bezier(a, ctrl, b, t);
                // A central difference of ±0.02 gives the tangent, clamped at the curve's ends.
                Vector3 tangent = (Bezier(a, ctrl, b, Mathf.Min(1f, t + 0.02f))
                                   - Bezier(a, ctrl, b, Mathf.Max(0f, t - 0.02f))).normalized;
                Vector3 jitter = RandomUnit(ref rnd);
                // Flattening the vertical jitter keeps twigs spreading sideways rather than
                // shooting up or down.
                jitter.y *= 0.35f;
                Vector3 twigDir = (tangent * 0.8f + jitter + Vector3.up * 0.22f).normalized;
                float twigLen = (0.45f + rnd.NextFloat() * 0.6f) * (depth == 0 ? 1f : 0.8f);
                Vector3 tip = root + twigDir * twigLen;
                float weight = Mathf.Lerp(w0, w1, t);
                float twigPhase = Mathf.Repeat(phase + rnd.NextFloat() * 0.1f, 1f);
                // Twigs start at 45% of the limb radius there, at least 0.018, and taper to 0.008.
                float twigR = Mathf.Max(Mathf.Lerp(r0, r1, t) * 0.45f, 0.018f);
                Branch(bark[0], root, tip, twigLen * 0.08f, twigR, 0.008f, 4, 2, 0.8f,
                       weight, Mathf.Min(1f, weight + 0.3f), twigPhase);
                // LOD1 keeps only twigs longer than 0.7; LOD2 has none.
                if (twigLen > 0.7f)
                    Branch(bark[1], root, tip, twigLen * 0.08f, twigR, 0.01f, 3, 1, 0.8f,
                           weight, Mathf.Min(1f, weight + 0.3f), twigPhase);
                // A twig's anchor weight is 0.3 above the limb's weight at its root, capped at 1.
                anchors.Add(new Anchor { Pos = tip, Dir = twigDir, Weight = Mathf.Min(1f, weight + 0.3f),
                                         Phase = twigPhase, Size = 0.85f + rnd.NextFloat() * 0.35f });
            }
            // The control-to-tip vector is the end tangent of the quadratic curve; tip anchors get
            // larger sizes, 1.1 to 1.4.
            anchors.Add(new Anchor { Pos = b, Dir = (b - ctrl).normalized, Weight = w1, Phase = phase,
                                     Size = 1.1f + rnd.NextFloat() * 0.3f });
        }

        private static Vector3 Bezier(Vector3 a, Vector3 m, Vector3 b, float t)
        {
            // Same quadratic form as in Branch: t = 0 gives a and t = 1 gives b.
            float om = 1f - t;
            return om * om * a + 2f * om * t * m + t * t * b;
        }

        /// <summary>
        /// Needle tuft at one anchor: hanging cards plus one centred top card, darkened by how deep the
        /// anchor sits inside the crown ellipsoid. Far LODs use fewer, larger cards.
        /// </summary>
        private static void Tuft(Geo g, ref WorldNoise.Mulberry32 rnd, Anchor an, Vector3 crownC, Vector3 crownR, int lod)
        {
            Vector3 d = an.Pos - crownC;
            // The anchor in ellipsoid units, where a magnitude of 1 lies on the crown surface.
            Vector3 local = new Vector3(d.x / crownR.x, d.y / crownR.y, d.z / crownR.z);
            float depth = Mathf.Clamp01(local.magnitude);
            float height = Mathf.Clamp01(local.y * 0.5f + 0.5f);
            // Depth weighs 75% and height 25%. At the centre (depth 0, height 0.5) ao = lerp(0.3,
            // 1, 0.125) ≈ 0.39; at the top surface (depth 1, height 1) it is 1.
            float ao = Mathf.Lerp(0.3f, 1f, Mathf.SmoothStep(0.15f, 1f, depth) * 0.75f + height * 0.25f);
            // The normal points out from the crown centre, tilted up; an anchor exactly at the
            // centre gets straight up.
            Vector3 crownN = (local.normalized + Vector3.up * 0.35f).normalized;
            // LOD1 and LOD2 scale cards by 1.4 and 2.1 to cover the gaps left by fewer anchors.
            float size = TreeFoliageScale * an.Size * (lod == 0 ? 1f : lod == 1 ? 1.4f : 2.1f);

            // LOD0 places 2 cards, or 3 with 35% chance; the far LODs place 1.
            int cards = lod == 0 ? 2 + (rnd.NextFloat() < 0.35f ? 1 : 0) : 1;
            for (int k = 0; k < cards; k++)
            {
                Vector3 up = (an.Dir * 0.55f + Vector3.up * 0.8f + RandomUnit(ref rnd) * 0.35f).normalized;
                Vector3 facing = (RandomUnit(ref rnd) + crownN * 0.6f).normalized;
                // LOD2 always uses cell 3; the others pick 0 or 1, and on LOD0 later cards switch
                // to cell 3 with 40% chance.
                int cell = lod == 2 ? 3 : (rnd.NextFloat() < 0.5f ? 0 : 1);
                if (lod == 0 && k >= 1 && rnd.NextFloat() < 0.4f) cell = 3;
                float w = size * (0.85f + rnd.NextFloat() * 0.3f);
                // The base drops 12% of the width along up so the tuft overlaps the twig tip.
                NeedleCard(g, an.Pos - up * (w * 0.12f), up, facing, w, w, cell, false, crownN, ao, an);
            }

            // The top card always appears on LOD0 and LOD1; the 70% roll, and its draw, happen
            // only on LOD2.
            if (lod < 2 || rnd.NextFloat() < 0.7f)
            {
                Vector3 n = (Vector3.up * 1.4f + an.Dir * 0.3f + RandomUnit(ref rnd) * 0.3f).normalized;
                // up is perpendicular to n, so the card's plane faces along n and lies nearly
                // flat, facing upward.
                Vector3 up = Vector3.Cross(n, RandomUnit(ref rnd)).normalized;
                float w = size * (0.8f + rnd.NextFloat() * 0.3f);
                // Cell 2, centred on the anchor, shaded 8% brighter and capped at 1.
                NeedleCard(g, an.Pos + Vector3.up * 0.05f, up, n, w, w, 2, true,
                           crownN, Mathf.Min(1f, ao * 1.08f), an);
            }
        }

        /// <summary>
        /// Quad on one cell of a 2x2 needle atlas, optionally centred on basePos. Colours carry shade,
        /// flutter, the anchor's wind phase and weight; UV1 repeats the phase.
        /// </summary>
        private static void NeedleCard(Geo g, Vector3 basePos, Vector3 up, Vector3 facing,
            float width, float height, int cell, bool centred, Vector3 crownNormal, float ao, Anchor an)
        {
            up.Normalize();
            Vector3 right = Vector3.Cross(up, facing);
            if (right.sqrMagnitude < 1e-6f) right = Vector3.Cross(up, Vector3.right);
            right.Normalize();

            float h = width * 0.5f;
            // Centred cards span basePos by half their height in each direction along up.
            Vector3 origin = centred ? basePos - up * (height * 0.5f) : basePos;
            Vector3 p0 = origin - right * h;
            Vector3 p1 = origin + right * h;
            Vector3 p2 = p1 + up * height;
            Vector3 p3 = p0 + up * height;

            // cells 0/1 on the upper atlas row, 2/3 on the lower
            float u = cell % 2 * 0.5f;
            // Cell 0 maps to (0, 0.5), 1 to (0.5, 0.5), 2 to (0, 0) and 3 to (0.5, 0).
            float v = cell < 2 ? 0.5f : 0f;

            int v0 = g.Pos.Count;
            g.Pos.Add(p0); g.Pos.Add(p1); g.Pos.Add(p2); g.Pos.Add(p3);
            g.Uv.Add(new Vector2(u, v)); g.Uv.Add(new Vector2(u + 0.5f, v));
            g.Uv.Add(new Vector2(u + 0.5f, v + 0.5f)); g.Uv.Add(new Vector2(u, v + 0.5f));

            // Red holds shade (80% at the base), green 0 at the base and 1 at the tip, blue the
            // phase, and alpha the weight, raised 0.15 at the tip. Centred cards use one uniform
            // colour with green 1.
            float tipWeight = Mathf.Min(1f, an.Weight + 0.15f);
            var cBase = new Color(ao * 0.8f, 0f, an.Phase, an.Weight);
            var cTip = new Color(ao, 1f, an.Phase, tipWeight);
            if (centred)
            {
                cBase = new Color(ao * 0.9f, 1f, an.Phase, tipWeight);
                cTip = cBase;
            }
            g.Col.Add(cBase); g.Col.Add(cBase); g.Col.Add(cTip); g.Col.Add(cTip);
            Vector3 n = crownNormal.normalized;
            g.Nor.Add(n); g.Nor.Add(n); g.Nor.Add(n); g.Nor.Add(n);
            // UV1.x repeats the phase on every vertex, matching what IrregularTube writes.
            for (int k = 0; k < 4; k++) g.Uv1.Add(new Vector2(an.Phase, 0f));

            g.Idx.Add(v0);     g.Idx.Add(v0 + 2); g.Idx.Add(v0 + 1);
            g.Idx.Add(v0);     g.Idx.Add(v0 + 3); g.Idx.Add(v0 + 2);
        }

        /// <summary>
        /// One irregular axis with a centre path and a tapering radius; shape(height, angle) optionally
        /// modulates each ring's cross-section. Reused by the pine trunk, limbs and twigs. tint optionally
        /// multiplies the shade colour; the wind weight in alpha is left untouched.
        /// </summary>
        private static void IrregularTube(Geo g, IReadOnlyList<Vector3> path, IReadOnlyList<float> radius,
            int segments, float uRepeat, float vPerMetre, float aoBase, float aoTop,
            float w0, float w1, float phase, Func<float, float, float> shape, Color? tint = null)
        {
            // path needs at least two points (the first tangent reads path[1]), radius needs an
            // entry per point, and segments must be at least 1. A null tint means white.
            Color tc = tint ?? Color.white;
            int n = path.Count, baseVert = g.Pos.Count; float travel = 0f;
            Vector3 frame = Vector3.zero;
            for (int j = 0; j < n; j++)
            {
                // One-sided differences at the ends, central differences inside.
                Vector3 fwd = j == 0 ? path[1] - path[0]
                            : j == n - 1 ? path[j] - path[j - 1] : path[j + 1] - path[j - 1];
                fwd.Normalize();
                if (j == 0)
                {
                    // The first frame is any perpendicular: fwd crossed with world forward, or
                    // world right when fwd is within about 25° of forward (|dot| ≥ 0.9).
                    Vector3 up0 = Mathf.Abs(Vector3.Dot(fwd, Vector3.forward)) < 0.9f ? Vector3.forward : Vector3.right;
                    frame = Vector3.Cross(fwd, up0).normalized;
                }
                else frame = (frame - fwd * Vector3.Dot(frame, fwd)).normalized;   // parallel transport
                Vector3 other = Vector3.Cross(frame, fwd);
                // V follows arc length, so bark texture keeps its scale however unevenly the rings
                // are spaced.
                if (j > 0) travel += Vector3.Distance(path[j], path[j - 1]);
                float t = n > 1 ? (float)j / (n - 1) : 1f;
                float ao = Mathf.Lerp(aoBase, aoTop, t), sw = Mathf.Lerp(w0, w1, t);
                // Each ring has segments+1 vertices; the last repeats the first position with U =
                // uRepeat, so the texture wraps without a shared seam vertex.
                for (int s = 0; s <= segments; s++)
                {
                    float a = (float)s / segments * Mathf.PI * 2f;
                    Vector3 rad = frame * Mathf.Cos(a) + other * Mathf.Sin(a);
                    float rr = radius[j] * (shape != null ? shape(path[j].y, a) : 1f);
                    g.Pos.Add(path[j] + rad * rr);
                    // Normals are the unit radial direction, ignoring both the taper and the shape
                    // factor.
                    g.Nor.Add(rad);   // radial normals
                    g.Uv.Add(new Vector2((float)s / segments * uRepeat, travel * vPerMetre));
                    g.Uv1.Add(new Vector2(phase, 0f));
                    g.Col.Add(new Color(ao * tc.r, ao * tc.g, ao * tc.b, sw));
                }
            }
            int cols = segments + 1;
            for (int j = 0; j < n - 1; j++)
                for (int s = 0; s < segments; s++)
                {
                    // a and b sit on the current ring, c and d on the next; each quad becomes
                    // triangles (a, c, b) and (b, c, d).
                    int a = baseVert + j * cols + s, b = a + 1, c = a + cols, d = c + 1;
                    g.Idx.Add(a); g.Idx.Add(c); g.Idx.Add(b); g.Idx.Add(b); g.Idx.Add(c); g.Idx.Add(d);
                }
        }

        // ---------------------------------------------------------------------- stump

        /// <summary>Felled stump: a tapered cylinder with a bright cut top, plus a small tilted snag.</summary>
        public static Mesh Stump()
        {
            // No separate disc cap: the cylinder's upward-facing top faces get the bright cut colour.
            var mb = new MeshBuilder { UvScale = 1.1f };
            var rings = new Color(1f, 1f, 1f, 1f);
            // Components above 1 make the cut face brighter than the plain bark colour.
            var bright = new Color(1.9f, 1.6f, 1.2f, 1f);
            // Lowers the whole stump body by 0.075.
            mb.Matrix = Matrix4x4.Translate(new Vector3(0f, -0.075f, 0f));
            // Only faces whose normal points almost straight up (y > 0.9) and that lie above 0.4
            // take the bright cut colour.
            mb.Cylinder(0.36f, 0.27f, 0.55f, 9, 1, rings,
                        (p, n) => n.y > 0.9f && p.y > 0.4f ? bright : rings, closeTop: true);
            // The right-hand translation applies first, then an 11.459156° tilt about z (0.2 rad),
            // then the move to (0.12, 0.6, −0.05).
            mb.Matrix = Matrix4x4.TRS(new Vector3(0.12f, 0.6f, -0.05f),
                                      Quaternion.Euler(0f, 0f, 11.459156f), Vector3.one)
                      * Matrix4x4.Translate(new Vector3(0f, -0.175f, 0f));
            mb.Cylinder(0.12f, 0.06f, 0.35f, 5, 1, bright, closeTop: true);
            // Normals are recalculated from the final faces.
            return mb.ToMesh("PineStump", recalcNormals: true);
        }

        // ---------------------------------------------------------------------- bushes

        public sealed class BushMeshes
        {
            /// <summary>
            /// Extra holds the berries for Lentisk and the flowers for Broom.
            /// </summary>
            public Mesh Twigs, Leaves, Extra;
        }

        /// <summary>Pistacia lentiscus: radiating stems with forks, a leaflet shell, a ground skirt and bunches of red drupes.</summary>
        public static BushMeshes Lentisk(int leafCols = 1, int leafRows = 1, int berryCols = 1, int berryRows = 1)
        {
            // The fixed seed makes every Lentisk identical; the atlas arguments only choose tiles.
            var rng = new WorldNoise.Mulberry32(5021u);
            var twigs = new Geo();
            var leaves = new Geo();
            var berries = new Geo();
            Vector3 center = new Vector3(0f, 0.50f, 0f);
            var rmax = new Vector3(0.8f, 0.56f, 0.8f);   // shell radii

            // One stem per azimuth; every second stem forks outward near its middle.
            for (int i = 0; i < 14; i++)
            {
                // Stems step evenly in azimuth, with up to 0.4 rad of jitter each.
                float az = i / 14f * Mathf.PI * 2f + rng.NextFloat() * 0.4f;
                float rad = 0.40f + rng.NextFloat() * 0.35f;
                Vector3 tip = new Vector3(Mathf.Cos(az) * rad,
                                          0.35f + rng.NextFloat() * 0.6f,
                                          Mathf.Sin(az) * rad);
                // Stems start 5 cm off-centre, just below ground, taper from 0.035 to 0.008 and
                // take wind weight from 0 to 1.
                Branch(twigs, new Vector3(Mathf.Cos(az) * 0.05f, -0.05f, Mathf.Sin(az) * 0.05f),
                       tip, 0.14f, 0.035f, 0.008f, 5, 4, 0.55f, 0f, 1f, rng.NextFloat());
                // Even indices fork, so 7 of the 14 stems.
                if (i % 2 == 0)
                {
                    // fork outward, roughly level, instead of leaning back towards the centre
                    Vector3 from = Vector3.Lerp(new Vector3(Mathf.Cos(az) * 0.05f, -0.05f, Mathf.Sin(az) * 0.05f), tip, 0.55f) + Vector3.up * 0.06f;
                    Vector3 to = tip + RandomUnit(ref rng) * 0.25f + Vector3.up * 0.10f;
                    Branch(twigs, from, to, 0.05f, 0.018f, 0.006f, 4, 3, 0.7f, 0.5f, 1f, rng.NextFloat());
                }
            }

            // leaflet cloud: small cards tiling the upper half of an oblate shell
            for (int i = 0; i < 96; i++)
            {
                Vector3 dir = RandomUnit(ref rng);
                // Folding y to positive, at least 0.05, keeps leaflets on the upper half of the
                // shell.
                dir.y = Mathf.Abs(dir.y) * 0.9f + 0.05f;
                // The square root biases cards outward: rr spans 0.55 to 1, with a median near
                // 0.87.
                float rr = 0.55f + Mathf.Sqrt(rng.NextFloat()) * 0.45f;
                // Scaling by rmax squashes the sphere into the oblate shell.
                Vector3 offset = Vector3.Scale(dir.normalized, rmax) * rr;
                Vector3 s = offset.normalized;
                Vector3 p = center + offset;
                Vector3 n = (s * 0.75f + Vector3.up * 0.55f + RandomUnit(ref rng) * 0.35f).normalized;
                Vector3 fac = (RandomUnit(ref rng) * 0.6f + s).normalized;
                float size = 0.32f + rng.NextFloat() * 0.18f;
                // Shade mixes 60% outwardness (a smoothstep of rr from 0.5) with 40% height, where
                // height is the card's y over the shell top at 1.06. Card wraps the tile index
                // into the atlas.
                Card(leaves, p - n * size * 0.3f, n, fac, size, size, (s + Vector3.up * 0.30f).normalized,
                     Mathf.Lerp(0.35f, 1f, Mathf.SmoothStep(0.5f, 1f, rr) * 0.6f +
                                           Mathf.Clamp01((offset.y + center.y) / (center.y + rmax.y)) * 0.4f),
                     0.6f, rng.NextFloat(), leafCols, leafRows, (int)(rng.NextFloat() * 64f));
            }

            // skirt: a belt of cards lying right at ground level (no bare-branch feet)
            for (int i = 0; i < 14; i++)
            {
                float az = i / 14f * Mathf.PI * 2f + rng.NextFloat() * 0.3f;
                Vector3 dir = new Vector3(Mathf.Cos(az), 0f, Mathf.Sin(az));
                // The skirt ring sits 0.45–0.70 out and 2 cm above ground, with a fixed shade of
                // 0.5.
                Vector3 p = dir * (0.45f + rng.NextFloat() * 0.25f) + Vector3.up * 0.02f;
                Vector3 n = (dir + Vector3.up * 0.6f).normalized;
                float size = 0.36f + rng.NextFloat() * 0.12f;
                Card(leaves, p, n, dir, size, size, (dir + Vector3.up * 0.5f).normalized, 0.5f, 0.4f, rng.NextFloat(), leafCols, leafRows, (int)(rng.NextFloat() * 64f));
            }

            // red berry bunches on the outer surface of the shell
            for (int i = 0; i < 18; i++)
            {
                Vector3 dir = RandomUnit(ref rng);
                // Berries keep y at least 0.15, above the shell's equator.
                dir.y = Mathf.Abs(dir.y) * 0.7f + 0.15f;
                // Berries sit at 90–100% of the shell radius, on its outer surface.
                Vector3 offset = Vector3.Scale(dir.normalized, rmax) * (0.9f + rng.NextFloat() * 0.1f);
                Vector3 p = center + offset;
                Vector3 n = offset.normalized;
                float size = 0.17f + rng.NextFloat() * 0.06f;
                // The up vector tilts 0.3 toward the outward normal; Card normalizes it.
                Card(berries, p - Vector3.up * size * 0.4f, Vector3.up + n * 0.3f, n, size, size, n, 1f,
                     0.4f, rng.NextFloat(), berryCols, berryRows, (int)(rng.NextFloat() * 64f));
            }

            return new BushMeshes
            {
                Twigs = twigs.ToMesh("LentiskTwigs"),
                Leaves = leaves.ToMesh("LentiskLeaves"),
                Extra = berries.ToMesh("LentiskBerries"),
            };
        }

        /// <summary>
        /// Spanish broom: whip-like green stems with few small leaflets and long golden racemes.
        /// </summary>
        public static BushMeshes Broom(int leafCols = 1, int leafRows = 1, int flowerCols = 1, int flowerRows = 1)
        {
            // The fixed seed makes every Broom identical.
            var rng = new WorldNoise.Mulberry32(7717u);
            var stems = new Geo();
            var leaves = new Geo();
            var flowers = new Geo();

            // Both pools are indexed like the whips: coordPool holds each tip and anchorPool the
            // midpoint of the straight line from root to tip.
            var coordPool = new List<Vector3>();
            var anchorPool = new List<Vector3>();

            Color stemColor = new Color(0.62f, 0.80f, 0.42f);

            // whips: green-tinted stems from the centre, their tips and midpoints kept for leaves and flowers
            for (int i = 0; i < 24; i++)
            {
                float az = rng.NextFloat() * Mathf.PI * 2f;
                float rad = 0.12f + rng.NextFloat() * 0.45f;
                Vector3 tip = new Vector3(Mathf.Cos(az) * rad,
                                          0.85f + rng.NextFloat() * 0.6f,
                                          Mathf.Sin(az) * rad);
                // The tint multiplies the stem shade green; wind weight runs from 0 at the root to
                // 1 at the tip.
                Branch(stems, new Vector3(Mathf.Cos(az) * 0.04f, -0.03f, Mathf.Sin(az) * 0.04f),
                       tip, 0.06f, 0.020f, 0.005f, 4, 4, 0.6f, 0f, 1f, rng.NextFloat(), stemColor);
                coordPool.Add(tip);
                anchorPool.Add(Vector3.Lerp(new Vector3(Mathf.Cos(az) * 0.04f, -0.03f, Mathf.Sin(az) * 0.04f), tip, 0.5f));
            }

            // leaflets along the lower part of the whips
            for (int i = 0; i < 22; i++)
            {
                // With 22 leaflets over 24 whips, i % 24 equals i, so the first 22 whips get one
                // leaflet each and the last two get none.
                int idx = i % coordPool.Count;
                // Leaflets fall between 60% of the midpoint and 60% of the way to the tip, on the
                // lower part of the whip.
                Vector3 p = Vector3.Lerp(anchorPool[idx] * 0.6f, coordPool[idx], rng.NextFloat() * 0.6f);
                Vector3 n = new Vector3(p.x, 0f, p.z).normalized;
                // A point on the vertical axis has no horizontal direction, so world right stands
                // in.
                if (n.sqrMagnitude < 1e-4f) n = Vector3.right;
                Vector3 nrm = (Vector3.up * 1.2f + n * 0.35f + RandomUnit(ref rng) * 0.2f).normalized;
                float size = 0.24f + rng.NextFloat() * 0.10f;
                // Leaflets are 1.6 times as tall as wide; Lerp clamps, so anything above 1.3 m
                // gets full shade.
                Card(leaves, p - nrm * 0.2f, nrm, RandomUnit(ref rng), size, size * 1.6f, (n + Vector3.up * 0.5f).normalized,
                     Mathf.Lerp(0.5f, 1f, p.y / 1.3f),
                     0.7f, rng.NextFloat(), leafCols, leafRows, (int)(rng.NextFloat() * 64f));
            }

            // racemes dense enough to read at distance
            // With 48 racemes over 24 whips, each whip carries exactly two.
            for (int i = 0; i < 48; i++)
            {
                int idx = i % coordPool.Count;
                // Racemes fall 40–100% of the way from the whip's midpoint to its tip.
                Vector3 p = Vector3.Lerp(anchorPool[idx], coordPool[idx], 0.4f + rng.NextFloat() * 0.6f);
                // The fixed 0.4 in y tilts every flower normal upward by the same amount, whatever
                // the card's height.
                Vector3 n = new Vector3(p.x, 0.4f, p.z).normalized;
                float size = 0.20f + rng.NextFloat() * 0.12f;
                Card(flowers, p - Vector3.up * size * 0.4f, Vector3.up + RandomUnit(ref rng) * 0.3f,
                     RandomUnit(ref rng), size, size * 1.2f, n, 1f,
                     0.8f, rng.NextFloat(), flowerCols, flowerRows, (int)(rng.NextFloat() * 64f));
            }

            return new BushMeshes
            {
                Twigs = stems.ToMesh("BroomTwigs"),
                Leaves = leaves.ToMesh("BroomLeaves"),
                Extra = flowers.ToMesh("BroomFlowers"),
            };
        }
    }
}
