using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World.Characters
{
    /// <summary>
    /// Static helpers that turn a skinned body mesh into a garment mesh sharing its bones and bind
    /// poses, so the result can be skinned by the same skeleton.
    /// </summary>
    internal static class ClothingBuilder
    {
        public enum Garment { Shirt, Pants, Boots, Hood, Helmet, Cuirass, Greaves }

        const float MinClearance = 0.45f;

        /// <summary>
        /// Gives, for each entry of a renderer's bone array, the humanoid bone of that transform or
        /// of its nearest humanoid ancestor. Helper and twist bones therefore count as their parent
        /// limb. Entries with no humanoid ancestor get LastBone, which the rest of this class
        /// treats as "no region".
        /// </summary>
        public static HumanBodyBones[] MapBones(Animator animator, Transform[] bones)
        {
            var humanByBone = new Dictionary<Transform, HumanBodyBones>();
            for (int h = 0; h < (int)HumanBodyBones.LastBone; h++)
            {
                Transform t = animator.GetBoneTransform((HumanBodyBones)h);
                // If one transform serves several humanoid bones, the lowest enum value keeps it.
                if (t != null && !humanByBone.ContainsKey(t)) humanByBone[t] = (HumanBodyBones)h;
            }
            var mapped = new HumanBodyBones[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                mapped[i] = HumanBodyBones.LastBone;
                Transform t = bones[i];
                while (t != null)
                {
                    HumanBodyBones hb;
                    if (humanByBone.TryGetValue(t, out hb)) { mapped[i] = hb; break; }
                    t = t.parent;
                }
            }
            return mapped;
        }

        /// <summary>
        /// Which humanoid bones a garment is made from. Hood has no case of its own and takes the
        /// default branch: head, neck and jaw.
        /// </summary>
        static bool InGarment(Garment g, HumanBodyBones b)
        {
            switch (g)
            {
                case Garment.Shirt:
                    return b == HumanBodyBones.Spine || b == HumanBodyBones.Chest || b == HumanBodyBones.UpperChest
                        || b == HumanBodyBones.LeftShoulder || b == HumanBodyBones.RightShoulder || b == HumanBodyBones.LeftUpperArm
                        || b == HumanBodyBones.RightUpperArm || b == HumanBodyBones.LeftLowerArm || b == HumanBodyBones.RightLowerArm;
                case Garment.Pants:
                    return b == HumanBodyBones.Hips || b == HumanBodyBones.LeftUpperLeg || b == HumanBodyBones.RightUpperLeg
                        || b == HumanBodyBones.LeftLowerLeg || b == HumanBodyBones.RightLowerLeg;
                case Garment.Boots:
                    return b == HumanBodyBones.LeftFoot || b == HumanBodyBones.RightFoot
                        || b == HumanBodyBones.LeftToes || b == HumanBodyBones.RightToes;
                case Garment.Helmet:
                    return b == HumanBodyBones.Head;
                case Garment.Cuirass:
                    return b == HumanBodyBones.Spine || b == HumanBodyBones.Chest || b == HumanBodyBones.UpperChest
                        || b == HumanBodyBones.LeftShoulder || b == HumanBodyBones.RightShoulder;
                case Garment.Greaves:
                    return b == HumanBodyBones.LeftLowerLeg || b == HumanBodyBones.RightLowerLeg;
                default:
                    return b == HumanBodyBones.Head || b == HumanBodyBones.Neck || b == HumanBodyBones.Jaw;
            }
        }

        /// <summary>
        /// Bind-pose position of the first bone index mapped to the wanted region. Inverting the
        /// bind pose takes the bone's origin into mesh space. Returns null if no index maps to it,
        /// or if the region array is longer than the bind poses.
        /// </summary>
        static Vector3? BonePos(Mesh mesh, HumanBodyBones[] regions, HumanBodyBones wanted)
        {
            var bp = mesh.bindposes;
            for (int i = 0; i < regions.Length && i < bp.Length; i++)
                if (regions[i] == wanted) return bp[i].inverse.MultiplyPoint3x4(Vector3.zero);
            return null;
        }

        /// <summary>The cloned body submesh: vertices the garment's bone regions dominate,
        /// pushed out along their normals by a clearance that tracks local curvature
        /// ("outer offset surface"), then smoothed.</summary>
        public static Mesh Build(Mesh body, HumanBodyBones[] boneRegions, Garment g, float thickness)
        {
            string info;
            return Build(body, boneRegions, g, thickness, out info);
        }

        /// <summary>
        /// Body axes in mesh space: feet and head are points; up, fwd and side are unit axes.
        /// unitsPerMetre turns metres into mesh units. headMin and headH are the head's height
        /// range. lameTop and lameLen set the cuirass plate bands. knee is the left lower-leg
        /// position.
        /// </summary>
        struct BodyFrame { public Vector3 feet, up, head, fwd, side; public float unitsPerMetre, headMin, headH, lameTop, lameLen; public Vector3 knee; }
        struct HeadFrame { public float hHead; }

        /// <summary>Like <see cref="Build"/>, but also reports — through <paramref name="info"/> — the mesh-unit offset it actually used and why a null result was produced (unreadable source mesh, no bind poses, not enough selected triangles…), so a silent fallback to the unlayered clone is visible in the log.</summary>
        public static Mesh Build(Mesh body, HumanBodyBones[] boneRegions, Garment g, float thickness, out string info)
        {
            if (body == null || boneRegions == null) { info = "no body mesh / bone regions"; return null; }
            if (!body.isReadable)
            {
                info = "body mesh '" + body.name + "' is not readable (enable Read/Write in its import settings)";
                return null;
            }
            var vertices = body.vertices;
            var normals = body.normals;
            var weights = body.boneWeights;
            if (vertices.Length == 0 || normals.Length != vertices.Length || weights.Length != vertices.Length)
            {
                info = "body mesh lacks data: " + vertices.Length + " vertices, " + normals.Length + " normals, " + weights.Length + " bone weights";
                return null;
            }
            // Anatomical frame, so fit rules mean the same limb on any rig. In the default
            // pose the bones' bind-pose positions are where the limbs actually are, and the
            // height along the feet->head axis is the same on every rig. Falls
            // back to bounding-box estimates only if a region is missing.
            var a = default(BodyFrame);
            Vector3? p = BonePos(body, boneRegions, HumanBodyBones.Head);
            a.head = p ?? body.bounds.center + Vector3.up * body.bounds.extents.y * 0.8f;
            p = BonePos(body, boneRegions, HumanBodyBones.LeftFoot);
            Vector3 leftFoot = p ?? body.bounds.center - Vector3.up * body.bounds.extents.y;
            p = BonePos(body, boneRegions, HumanBodyBones.RightFoot);
            Vector3 rightFoot = p ?? leftFoot;
            p = BonePos(body, boneRegions, HumanBodyBones.LeftToes);
            Vector3 toeProbe = p ?? leftFoot + Vector3.forward * 0.1f;
            p = BonePos(body, boneRegions, HumanBodyBones.LeftLowerLeg);
            a.knee = p ?? Vector3.Lerp(leftFoot, a.head, 0.3f);
            a.feet = (leftFoot + rightFoot) * 0.5f;
            a.up = (a.head - a.feet).normalized;
            // Head and feet at one point give a zero axis; world up is used instead, so later dot
            // products still mean height.
            if (a.up.sqrMagnitude < 0.5f) a.up = Vector3.up;
            a.fwd = Vector3.ProjectOnPlane(toeProbe - leftFoot, a.up).normalized;
            if (a.fwd.sqrMagnitude < 0.5f) a.fwd = Vector3.forward;
            // Assumes the head bone sits 1.55 m above the feet, so every fit distance below is
            // given in metres. Example: head 155 units above the feet gives 100 units per metre,
            // and a thickness of 0.01 m becomes an offset of 1 unit.
            a.unitsPerMetre = Vector3.Distance(a.head, a.feet) / 1.55f;
            float offset = thickness * a.unitsPerMetre;
            // Top of the boot shaft: halfway up from the left foot to the left knee, measured as
            // heights.
            float lowerLegTop = Height(leftFoot, ref a) + (Height(a.knee, ref a) - Height(leftFoot, ref a)) * 0.5f;
            a.side = Vector3.Cross(a.up, a.fwd).normalized;
            p = BonePos(body, boneRegions, HumanBodyBones.Chest);
            Vector3? chestPos = p ?? BonePos(body, boneRegions, HumanBodyBones.Spine);
            // Without a chest or spine bone, the top plate band is put at 72% of the head's
            // height.
            a.lameTop = chestPos != null ? Height(chestPos.Value, ref a) : Height(a.head, ref a) * 0.72f;
            a.lameLen = 0.065f * a.unitsPerMetre;
            p = BonePos(body, boneRegions, HumanBodyBones.Hips);
            float pelvisHeight = p != null ? Height(p.Value, ref a) : Height(a.head, ref a) * 0.55f;
            float shoulderHeight = a.lameTop;
            // Head's vertical extent, so a helmet can be fitted to the cranium rather than to the bone.
            a.headMin = float.MaxValue;
            float headMax = float.MinValue;
            if (g == Garment.Hood || g == Garment.Helmet)
                for (int v = 0; v < vertices.Length; v++)
                {
                    if (RegionWeight(weights[v], boneRegions, HumanBodyBones.Head) < 0.5f) continue;
                    float h = Height(vertices[v], ref a);
                    a.headMin = Mathf.Min(a.headMin, h); headMax = Mathf.Max(headMax, h);
                }
            a.headH = headMax - a.headMin;
            var selected = new bool[vertices.Length];
            int dominant = 0;
            for (int v = 0; v < vertices.Length; v++)
            {
                // Shirt and trousers take vertices with at least 35% weight in their region, so
                // they reach into blended joints. Other garments need a majority of 50%.
                bool on = GarmentWeight(weights[v], boneRegions, g) >= (g == Garment.Shirt || g == Garment.Pants ? 0.35f : 0.5f);
                if (g == Garment.Boots && !on)
                    // Boots are often modelled in one piece with the shin, so the shaft is
                    // taken up the leg to halfway between foot and knee.
                    on = Height(vertices[v], ref a) < lowerLegTop
                        && GarmentWeight(weights[v], boneRegions, Garment.Pants) > 0.3f;
                if (g == Garment.Greaves)
                {
                    // Shin: the lower-leg surface taken up to just above the knee,
                    // but keep the foot and ankle out.
                    float h = Height(vertices[v], ref a);
                    if (!on)
                        on = h < Height(a.knee, ref a) + 0.07f * a.unitsPerMetre
                            && GarmentWeight(weights[v], boneRegions, Garment.Pants) > 0.5f;
                    // Applied after the knee extension, so even leg-weighted vertices near the
                    // foot stay out. The cut is 4 cm above the left foot.
                    if (h < Height(leftFoot, ref a) + 0.04f * a.unitsPerMetre) on = false;
                }
                // A helmet covers only what lies above the visor line. Below it, the face and the
                // nape stay bare.
                if (g == Garment.Helmet && on && a.headH > 0f
                    && Height(vertices[v], ref a) < VisorLevel(vertices[v], ref a)) on = false;
                if (g == Garment.Hood && on && a.headH > 0f)
                {
                    // Leave the face open: the front of the head between the chin and the brow is not covered.
                    float h = Height(vertices[v], ref a);
                    // Fwd is measured from the head bone, so this is roughly the front half of the
                    // head. The band from 5% to 82% of the head's height is cut away there.
                    bool onHead = Forward(vertices[v], ref a) > -0.01f * a.unitsPerMetre;
                    if (onHead && h < a.headMin + a.headH * 0.82f && h > a.headMin + a.headH * 0.05f) on = false;
                }
                selected[v] = on;
                if (on) dominant++;
            }
            // Clothing is a shell: whole faces that are *entirely* inside it are copied, and
            // the boundary is not cut — a plane slicing a triangle in two is a creased hem,
            // however well the plane is aimed.
            int[] tris = body.triangles;
            var remap = new Dictionary<int, int>();
            var garmentTris = new List<int>(tris.Length / 3);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int ia = tris[i], ib = tris[i + 1], ic = tris[i + 2];
                // Only triangles with all three vertices selected are kept. A vertex selected only
                // in dropped triangles never enters remap, so it costs nothing.
                if (!selected[ia] || !selected[ib] || !selected[ic]) continue;
                garmentTris.Add(Remap(remap, ia)); garmentTris.Add(Remap(remap, ib)); garmentTris.Add(Remap(remap, ic));
            }
            string placement = "offset " + offset.ToString("0.#####") + " mesh units (" + a.unitsPerMetre.ToString("0.###") + "/m)";
            // 90 indices is 30 triangles. With fewer, no mesh is built and the log says why.
            if (garmentTris.Count < 90)
            {
                info = "skipped: " + dominant + "/" + vertices.Length + " vertices, " + (garmentTris.Count / 3)
                    + " triangles selected (need 30); " + placement + "; " + DescribeRegions(body, boneRegions);
                return null;
            }
            var tangents = body.tangents;
            var uv = body.uv;
            int n = remap.Count;
            var nv = new Vector3[n];
            var nn = new Vector3[n];
            var nt = tangents.Length == vertices.Length ? new Vector4[n] : null;
            var nu = uv.Length == vertices.Length ? new Vector2[n] : null;
            var nb = new BoneWeight[n];
            var nc = new Color[n];
            var nu2 = new Vector2[n];
            var origin = new int[n];
            // origin is the inverse of remap: garment vertex index to body vertex index.
            foreach (var kv in remap) origin[kv.Value] = kv.Key;
            // Shells by welding: one shell vertex per unique body *position*. Boundary
            // triangles duplicate body vertices on either side of a seam with different
            // normals, so keying by source index builds two shells sheared apart at it;
            // keying by position gives every source duplicate the same offset.
            var srcShell = new int[n];
            // Positions are matched exactly as Vector3 keys. Duplicates must therefore be
            // bit-equal to weld; vertices that are merely close stay separate shells.
            var weldIndex = new Dictionary<Vector3, int>(n);
            var weldPos = new List<Vector3>(n);
            var weldNormal = new List<Vector3>(n);
            var weldOffset = new List<float>(n);
            var weldAlpha = new List<float>(n);
            for (int k = 0; k < n; k++)
            {
                int src = origin[k];
                int shell;
                if (!weldIndex.TryGetValue(vertices[src], out shell))
                {
                    shell = weldPos.Count;
                    weldIndex[vertices[src]] = shell;
                    weldPos.Add(vertices[src]);
                    weldNormal.Add(Vector3.zero);
                    // Each shell's offset is worked out once, from the first source duplicate
                    // reached. All duplicates at that position then share it.
                    float off = offset;
                    if (g == Garment.Hood)
                    {
                        // A hood stands further off towards the crown and the back of the head.
                        float dome = Mathf.Clamp01((Height(vertices[src], ref a) - a.headMin) / Mathf.Max(a.headH, 1e-5f));
                        // Bulge grows by 1 for every 12 cm behind the head bone. Vertices in front
                        // of it get none.
                        float bulge = Mathf.Max(0f, -Forward(vertices[src], ref a) / Mathf.Max(0.12f * a.unitsPerMetre, 1e-5f));
                        off *= 1f + 1.4f * dome + bulge * 0.6f;
                    }
                    // A shirt hangs looser towards the waist than at the shoulders.
                    if (g == Garment.Shirt && pelvisHeight < shoulderHeight)
                    {
                        float torsoW = RegionWeight(weights[src], boneRegions, HumanBodyBones.Spine)
                            + RegionWeight(weights[src], boneRegions, HumanBodyBones.Chest)
                            + RegionWeight(weights[src], boneRegions, HumanBodyBones.Hips);
                        // t is 1 at or below the pelvis and 0 at or above the shoulder line.
                        // Example: halfway up the torso with full spine weight, the offset grows
                        // by 1 + 2.2 × 0.5 = 2.1 times.
                        float t = Mathf.Clamp01(1f - (Height(vertices[src], ref a) - pelvisHeight) / (shoulderHeight - pelvisHeight));
                        off *= 1f + 2.2f * t * Mathf.Clamp01(torsoW) + 0.6f * Mathf.Clamp01(RegionWeight(weights[src], boneRegions, HumanBodyBones.UpperChest));
                    }
                    float alpha = 1f;
                    if (IsPlate(g)) PlateFit(g, vertices[src], ref off, out alpha, ref a);
                    weldOffset.Add(off);
                    weldAlpha.Add(alpha);
                }
                srcShell[k] = shell;
                // Normals of all duplicates are summed here and normalised below. A position where
                // they cancel falls back to world up.
                weldNormal[shell] += normals[src];
            }
            // One shell normal per position shared by its shells, so no crease follows the seam.
            int m = weldPos.Count;
            for (int s = 0; s < m; s++)
            {
                var v = weldNormal[s];
                weldNormal[s] = v.sqrMagnitude > 1e-12f ? v.normalized : Vector3.up;
            }
            // Smoothing runs on the welded positions. Shells still share one point afterwards.
            var smoothed = Smooth(weldPos, srcShell, garmentTris, SmoothIterations(g));
            var shellPos = new Vector3[m];
            for (int s = 0; s < m; s++)
            {
                // Keep the smoothing's shift along the surface, then push out along the normal,
                // never by less than MinClearance of the vertex's offset.
                var delta = smoothed[s] - weldPos[s];
                var nrm = weldNormal[s];
                float along = Vector3.Dot(delta, nrm);
                float shellOffset = weldOffset[s];
                // Inward smoothing may eat into the offset, but at least 45% of it always remains.
                // Example: offset 1 and smoothing shifted −0.8 along the normal gives max(0.2,
                // 0.45) = 0.45.
                float push = Mathf.Max(along + shellOffset, shellOffset * MinClearance);
                shellPos[s] = weldPos[s] + (delta - nrm * along) + nrm * push;
            }
            // Normals recomputed from the final shell positions, oriented like the body normals.
            var faceSum = new Vector3[m];
            for (int i = 0; i + 2 < garmentTris.Count; i += 3)
            {
                int ca = srcShell[garmentTris[i]], cb = srcShell[garmentTris[i + 1]], cc = srcShell[garmentTris[i + 2]];
                var fn = Vector3.Cross(shellPos[cb] - shellPos[ca], shellPos[cc] - shellPos[ca]);
                faceSum[ca] += fn; faceSum[cb] += fn; faceSum[cc] += fn;
            }
            for (int s = 0; s < m; s++)
            {
                var fn = faceSum[s];
                // A shell whose faces collapsed to zero area keeps the averaged body normal.
                // Otherwise the face-based normal is flipped if needed to face the same way as the
                // body normal.
                if (fn.sqrMagnitude < 1e-20f) fn = weldNormal[s];
                else if (Vector3.Dot(fn, weldNormal[s]) < 0f) fn = -fn;
                faceSum[s] = fn.normalized;
            }
            for (int k = 0; k < n; k++)
            {
                int src = origin[k];
                int shell = srcShell[k];
                nv[k] = shellPos[shell];
                nn[k] = faceSum[shell];
                if (nt != null) nt[k] = tangents[src];
                if (nu != null) nu[k] = uv[src];
                nb[k] = weights[src];                 // every shell vertex moves with its bone
                // Vertex alpha carries the plate fit's opacity; every non-plate vertex has 1.
                nc[k] = new Color(1f, 1f, 1f, weldAlpha[shell]);
                // uv2.x is the vertex's height above the feet in metres, taken from the body's
                // unoffset position.
                nu2[k] = new Vector2(Height(vertices[src], ref a) / a.unitsPerMetre, 0f);
            }
            // Helmet: add a brow piece across the top of the face opening and a small bar over each eye.
            if (g == Garment.Helmet && a.headH > 0f)
            {
                var extra = new Extra();
                // The brow and bars are skinned entirely to the head bone index that carries most
                // of the head weight. With no such bone they are skipped.
                int core = DominantBone(weights, boneRegions, HumanBodyBones.Head);
                if (core >= 0)
                {
                    float u = a.unitsPerMetre;
                    float hFore = a.headMin + a.headH * 0.6f;   // just below the brow
                    // Sample this head's own brow and the face below it.
                    float zEnd = float.MinValue, zBack = float.MinValue;
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        if (RegionWeight(weights[v], boneRegions, HumanBodyBones.Head) < 0.5f) continue;
                        float hv = Height(vertices[v], ref a), sv = Sideways(vertices[v], ref a), fv = Forward(vertices[v], ref a);
                        // zEnd is the furthest-forward point in a thin strip at mid-face, up to 4
                        // cm above hFore. zBack is the furthest-forward point in the band 4% to
                        // 30% of the head's height below hFore. The brow's front and lower edges
                        // are placed from these.
                        if (Mathf.Abs(sv) < 0.02f * u && hv > hFore && hv < hFore + 0.04f * u) zEnd = Mathf.Max(zEnd, fv);
                        if (Mathf.Abs(sv) < 0.015f * u && hv > hFore - 0.3f * a.headH && hv < hFore - 0.04f * a.headH) zBack = Mathf.Max(zBack, fv);
                    }
                    if (zEnd > float.MinValue)
                    {
                        // With nothing sampled below the brow, the lower edge falls back to the
                        // brow's own depth.
                        if (zBack == float.MinValue) zBack = zEnd;
                        var hf = default(HeadFrame);
                        hf.hHead = Height(a.head, ref a);
                        float yStart = hFore + 0.022f * u;
                        float yEnd = hFore - 0.27f * a.headH;
                        float z0 = zEnd + offset * 1.6f;
                        // The lower edge stands at least one offset in front of the brow sample,
                        // so it never sinks behind the shell.
                        float zf1 = Mathf.Max(zBack + 0.007f * u, zEnd + offset);
                        float sBand = 0.017f * u, lYS = 0.012f * u, lYE = 0.0055f * u;
                        // Corner order must match the face table in Extra.Hull. Indices 0–3 are
                        // the back ring and 4–7 the front ring, each going left-top, right-top,
                        // right-bottom, left-bottom.
                        var frame = new[] {
                            FramePoint(-sBand, yStart, z0 - lYE, ref a, ref hf),       FramePoint(sBand, yStart, z0 - lYE, ref a, ref hf),
                            FramePoint(lYS, yEnd, zf1 - lYE, ref a, ref hf),           FramePoint(-lYS, yEnd, zf1 - lYE, ref a, ref hf),
                            FramePoint(-sBand, yStart, z0, ref a, ref hf),             FramePoint(sBand, yStart, z0, ref a, ref hf),
                            FramePoint(lYS, yEnd, zf1, ref a, ref hf),                 FramePoint(-lYS, yEnd, zf1, ref a, ref hf) };
                        extra.Hull(frame, core, 1f, u);
                        // Two small bars, one over each eye, narrower at the front.
                        for (int side = -1; side <= 1; side += 2)
                        {
                            float sx = side * 0.034f * u;
                            // Bars sit 3.4 cm to each side of centre. Their depth is pulled back
                            // by a quarter of that side distance, following the curve of the brow.
                            Vector3 ridge = FramePoint(sx, hFore + 0.008f * u, zEnd + offset * 1.35f - Mathf.Abs(sx) * 0.25f, ref a, ref hf);
                            float b = 0.0045f * u;
                            Vector3 e0 = (-a.side - a.up) * b, e1 = (a.side - a.up) * b, e2 = (a.side + a.up) * b, e3 = (-a.side + a.up) * b;
                            var bar = new[] {
                                ridge + e0 - a.fwd * b, ridge + e1 - a.fwd * b, ridge + e2 - a.fwd * b, ridge + e3 - a.fwd * b,
                                ridge + e0 * 0.6f + a.fwd * b, ridge + e1 * 0.6f + a.fwd * b, ridge + e2 * 0.6f + a.fwd * b, ridge + e3 * 0.6f + a.fwd * b };
                            // Alpha 0.35 draws the eye bars fainter than the brow, which uses 1.
                            extra.Hull(bar, core, 0.35f, u);
                        }
                    }
                }
                if (extra.Pos.Count > 0)
                {
                    // Extra vertices are appended after the shell vertices. Extra.Tris counts from
                    // 0, so each index is shifted by vbase.
                    int vbase = n;
                    n += extra.Pos.Count;
                    System.Array.Resize(ref nv, n); System.Array.Resize(ref nn, n); System.Array.Resize(ref nb, n);
                    System.Array.Resize(ref nc, n); System.Array.Resize(ref nu2, n);
                    if (nt != null) System.Array.Resize(ref nt, n);
                    if (nu != null) System.Array.Resize(ref nu, n);
                    for (int k = 0; k < extra.Pos.Count; k++)
                    {
                        int q = vbase + k;
                        nv[q] = extra.Pos[k]; nn[q] = extra.Nor[k]; nb[q] = extra.Weights[k]; nc[q] = extra.Col[k];
                        nu2[q] = new Vector2(Height(extra.Pos[k], ref a) / a.unitsPerMetre, 0f);
                        if (nt != null)
                        {
                            // Tangent runs sideways across each face. For faces whose normal lies
                            // along the side axis, it runs up instead, so it never has zero
                            // length.
                            Vector3 dir = Vector3.ProjectOnPlane(a.side, extra.Nor[k]);
                            if (dir.sqrMagnitude < 1e-8f) dir = Vector3.ProjectOnPlane(a.up, extra.Nor[k]);
                            dir.Normalize();
                            nt[q] = new Vector4(dir.x, dir.y, dir.z, 1f);
                        }
                        if (nu != null) nu[q] = extra.Uv[k];
                    }
                    foreach (int idx in extra.Tris) garmentTris.Add(vbase + idx);
                }
            }
            // Sub-mesh geometry longer than 65535 vertices needs the 32-bit index format;
            // raising it unconditionally would allocate doubled indices for every vanilla mesh.
            var mesh = new Mesh { name = body.name + "-" + g };
            // This tests the total vertex count n, so the appended helmet parts are included.
            if (n > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = nv;
            mesh.normals = nn;
            if (nt != null) mesh.tangents = nt;
            if (nu != null) mesh.uv = nu;
            mesh.uv2 = nu2;
            mesh.colors = nc;
            mesh.boneWeights = nb;
            // Bind poses are reused unchanged. Garment bone weights keep the body's bone indices,
            // so the garment must be skinned with the same bone array as the body.
            mesh.bindposes = body.bindposes;
            mesh.SetTriangles(garmentTris, 0);
            mesh.RecalculateBounds();
            info = n + " vertices, " + (garmentTris.Count / 3) + " triangles; " + placement;
            return mesh;
        }

        /// <summary>
        /// Collects hand-built box pieces, skinned rigidly to one bone. Each face gets its own four
        /// vertices, so edges stay hard.
        /// </summary>
        sealed class Extra
        {
            public readonly List<Vector3> Pos = new List<Vector3>();
            public readonly List<Vector3> Nor = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<Color> Col = new List<Color>();
            public readonly List<BoneWeight> Weights = new List<BoneWeight>();
            public readonly List<int> Tris = new List<int>();
            public void Hull(Vector3[] c, int bone, float alpha, float unitsPerMetre)
            {
                var cen = Vector3.zero; foreach (var p in c) cen += p; cen /= c.Length;
                // Six quads of an eight-corner box: back ring, front ring, then the four sides.
                foreach (var q in new[] { new[] { 0, 1, 2, 3 }, new[] { 7, 6, 5, 4 }, new[] { 0, 4, 5, 1 }, new[] { 1, 5, 6, 2 }, new[] { 2, 6, 7, 3 }, new[] { 3, 7, 4, 0 } })
                {
                    var p0 = c[q[0]]; var p1 = c[q[1]]; var p2 = c[q[2]]; var p3 = c[q[3]];
                    var nn = Vector3.Cross(p1 - p0, p2 - p0) + Vector3.Cross(p2 - p0, p3 - p0);
                    // A face whose normal points toward the box's centre is flipped, and its
                    // winding is reversed to match. This keeps faces outward even if the corners
                    // come in mirrored order.
                    bool inward = Vector3.Dot(nn, (p0 + p1 + p2 + p3) * 0.25f - cen) < 0f;
                    if (inward) nn = -nn; nn = nn.sqrMagnitude > 1e-20f ? nn.normalized : Vector3.up;
                    int i = Pos.Count;
                    foreach (Vector3 p in new[] { p0, p1, p2, p3 })
                    {
                        Pos.Add(p); Nor.Add(nn);
                        // Planar UVs, in metres, from x + z and y.
                        Uv.Add(new Vector2(p.x + p.z, p.y) / Mathf.Max(unitsPerMetre, 1e-6f));
                        Col.Add(new Color(1f, 1f, 1f, alpha));
                        Weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
                    }
                    if (!inward) { Tris.Add(i); Tris.Add(i + 1); Tris.Add(i + 2); Tris.Add(i); Tris.Add(i + 2); Tris.Add(i + 3); }
                    else { Tris.Add(i); Tris.Add(i + 2); Tris.Add(i + 1); Tris.Add(i); Tris.Add(i + 3); Tris.Add(i + 2); }
                }
            }
        }

        public static bool IsPlate(Garment g) { return g == Garment.Helmet || g == Garment.Cuirass || g == Garment.Greaves; }

        /// <summary>
        /// Log text: how many vertices have each region as their first bone slot. Unmapped or
        /// out-of-range indices are counted as "none".
        /// </summary>
        public static string DescribeRegions(Mesh body, HumanBodyBones[] boneRegions)
        {
            if (body == null || !body.isReadable || boneRegions == null) return "regions: n/a";
            var bw = body.boneWeights;
            var by = new Dictionary<HumanBodyBones, int>();
            foreach (var w in bw)
            {
                int idx = w.boneIndex0;
                var h = idx >= 0 && idx < boneRegions.Length ? boneRegions[idx] : HumanBodyBones.LastBone;
                int c; by.TryGetValue(h, out c); by[h] = c + 1;
            }
            var sb = new StringBuilder("dominant regions (" + bw.Length + " verts, " + boneRegions.Length + " bones):");
            foreach (var kv in by) sb.Append(' ').Append(kv.Key == HumanBodyBones.LastBone ? "none" : kv.Key.ToString()).Append(':').Append(kv.Value);
            return sb.ToString();
        }

        /// <summary>
        /// Among the bone indices mapped to the region, the one with the most weight from vertices
        /// whose first slot holds over half the weight. Returns −1 if there is none.
        /// </summary>
        static int DominantBone(BoneWeight[] bw, HumanBodyBones[] regions, HumanBodyBones region)
        {
            var weight = new Dictionary<int, float>();
            foreach (var w in bw)
            {
                if (w.weight0 <= 0.5f || !Is(regions, w.boneIndex0, region)) continue;
                float t; weight.TryGetValue(w.boneIndex0, out t); weight[w.boneIndex0] = t + w.weight0;
            }
            int best = -1; float bestW = 0f;
            foreach (var kv in weight) if (kv.Value > bestW) { bestW = kv.Value; best = kv.Key; }
            return best;
        }
        /// <summary>
        /// Number of Taubin pairs per garment. Each one is two passes in Smooth.
        /// </summary>
        static int SmoothIterations(Garment g)
        {
            switch (g)
            {
                case Garment.Boots: return 40;    // the toe spike rounds off fully
                case Garment.Cuirass: return 12;  // wide surfaces, tight contours
                case Garment.Greaves: return 10;
                case Garment.Helmet: return 6;    // keep the skull's shape
                case Garment.Shirt: return 34;    // a soft shirt settled over the chest: contours soften gradually, wrinkles relax, but the silhouette stays put
                case Garment.Pants: return 9;
                default: return 3;                 // hood
            }
        }

        /// <summary>Taubin smoothing over the welded shell's mesh edges. Only shared mesh edges
        /// link neighbours, and vertices on an open rim do not move, so hems and cuffs stay
        /// exactly where the body put them.</summary>
        static Vector3[] Smooth(List<Vector3> verts, int[] weldOf, List<int> tris, int iterations)
        {
            int n = verts.Count;
            var current = verts.ToArray();
            if (iterations <= 0) return current;
            // Adjacency from the triangles' edges between welded vertices; an edge used by a
            // single triangle lies on an open rim.
            var edges = new Dictionary<long, int>(tris.Count);
            for (int i = 0; i + 2 < tris.Count; i += 3)
                for (int e = 0; e < 3; e++)
                {
                    int ia = weldOf[tris[i + e]], ib = weldOf[tris[i + (e + 1) % 3]];
                    if (ia == ib) continue;
                    // Undirected edge key: the smaller index goes in the high 32 bits, so both
                    // directions of an edge meet in one entry.
                    long key = ia < ib ? ((long)ia << 32) | (uint)ib : ((long)ib << 32) | (uint)ia;
                    int c; edges.TryGetValue(key, out c); edges[key] = c + 1;
                }
            var adj = new List<int>[n];
            var boundary = new bool[n];
            foreach (var kv in edges)
            {
                int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xffffffff);
                (adj[a] ?? (adj[a] = new List<int>(6))).Add(b);
                (adj[b] ?? (adj[b] = new List<int>(6))).Add(a);
                // An edge with only one triangle lies on an open rim. Both its ends are pinned
                // during smoothing.
                if (kv.Value == 1) boundary[a] = boundary[b] = true;
            }
            var next = new Vector3[n];
            for (int pass = 0; pass < iterations * 2; pass++)
            {
                // Taubin smoothing alternates a shrinking pass (0.5) with a slightly stronger
                // inflating one (−0.53). This cancels most of the volume loss that plain averaging
                // causes.
                float lambda = (pass & 1) == 0 ? 0.5f : -0.53f;   // Taubin: smooth, do not shrink
                for (int v = 0; v < n; v++)
                {
                    var nb = adj[v];
                    if (boundary[v] || nb == null || nb.Count == 0) { next[v] = current[v]; continue; }
                    var c = Vector3.zero;
                    foreach (int j in nb) c += current[j];
                    c /= nb.Count;
                    next[v] = current[v] + (c - current[v]) * lambda;
                }
                // Swapping the buffers keeps every pass reading the previous pass's positions
                // only.
                var swap = next; next = current; current = swap;
            }
            return current;
        }

        /// <summary>
        /// Hands out new indices in first-seen order, so the garment's vertex order follows its
        /// triangle order.
        /// </summary>
        static int Remap(Dictionary<int, int> remap, int i)
        {
            int k;
            if (!remap.TryGetValue(i, out k)) { k = remap.Count; remap[i] = k; }
            return k;
        }

        /// <summary>
        /// Sum of the bone weights of this vertex that fall in the garment's regions, from 0 to 1.
        /// </summary>
        static float GarmentWeight(BoneWeight w, HumanBodyBones[] regions, Garment g)
        {
            float t = 0f;
            if (w.weight0 > 0f && InRegion(regions, w.boneIndex0, g)) t += w.weight0;
            if (w.weight1 > 0f && InRegion(regions, w.boneIndex1, g)) t += w.weight1;
            if (w.weight2 > 0f && InRegion(regions, w.boneIndex2, g)) t += w.weight2;
            if (w.weight3 > 0f && InRegion(regions, w.boneIndex3, g)) t += w.weight3;
            return t;
        }

        static bool InRegion(HumanBodyBones[] regions, int bone, Garment g)
        {
            return bone >= 0 && bone < regions.Length && InGarment(g, regions[bone]);
        }

        static float RegionWeight(BoneWeight w, HumanBodyBones[] regions, HumanBodyBones bone)
        {
            float t = 0f;
            if (Is(regions, w.boneIndex0, bone)) t += w.weight0;
            if (Is(regions, w.boneIndex1, bone)) t += w.weight1;
            if (Is(regions, w.boneIndex2, bone)) t += w.weight2;
            if (Is(regions, w.boneIndex3, bone)) t += w.weight3;
            return t;
        }
        static bool Is(HumanBodyBones[] regions, int i, HumanBodyBones b) { return i >= 0 && i < regions.Length && regions[i] == b; }

        /// <summary>
        /// Height above the feet midpoint along up. Forward and sideways are measured from the head
        /// bone, not from the feet.
        /// </summary>
        static float Height(Vector3 p, ref BodyFrame a) { return Vector3.Dot(p - a.feet, a.up); }
        static float Forward(Vector3 p, ref BodyFrame a) { return Vector3.Dot(p - a.head, a.fwd); }
        static float Sideways(Vector3 p, ref BodyFrame a) { return Vector3.Dot(p - a.head, a.side); }
        static float VisorLevel(Vector3 p, ref BodyFrame a)
        {
            // The visor line sits at 60% of the head's height at the face and drops smoothly
            // to 30% towards the back of the head.
            float f = Mathf.Clamp01(-Forward(p, ref a) / (0.05f * a.unitsPerMetre));
            return a.headMin + a.headH * Mathf.Lerp(0.6f, 0.3f, f * f * (3f - 2f * f));
        }

        /// <summary>Plate fitting: scales a vertex's offset and sets its opacity by where it lies
        /// on the wearer's own anatomy (visor line, chest top, knee), in rig-independent units.</summary>
        static void PlateFit(Garment gg, Vector3 p, ref float o, out float alpha, ref BodyFrame a)
        {
            alpha = 1f;
            float height = Height(p, ref a);
            switch (gg)
            {
                case Garment.Helmet:
                {
                    // At or just above the visor line, the plate gets 30% more offset for its
                    // first 1.6 cm. From there up to 3 cm it is drawn at 15% alpha, which makes
                    // the rim read as a step.
                    float above = (height - VisorLevel(p, ref a)) / a.unitsPerMetre;      // metres above the visor line
                    // Lift the crown a touch with height: the top of the head gets a little more air.
                    float t = a.headH > 0f ? Mathf.Clamp01((height - a.headMin) / a.headH) : 0f;
                    o *= 1f + 0.35f * t;
                    if (above < 0.016f) { o *= 1.3f; return; }                   // close to the visor line: a touch more clearance
                    if (above < 0.03f) { alpha = 0.15f; }   // just above the visor line: only faintly visible
                    return;
                }
                case Garment.Cuirass:
                {
                    if (height >= a.lameTop) { o *= 1.45f; return; }                     // shoulder tops and the yoke
                    // Bands repeat every lameLen (6.5 cm) downward from lameTop. Example: 10 cm
                    // below lameTop is 1.54 bands, so f = 0.54 and the offset is scaled by 1.12.
                    // Each band's top 28% fades in from alpha 0.1.
                    float f = Mathf.Repeat((a.lameTop - height) / a.lameLen, 1f);        // 0 at a lame top, 1 just above the next one down
                    o *= 0.8f + 0.6f * f;
                    if (f < 0.28f) alpha = 0.1f + f * 2f;
                    return;
                }
                case Garment.Greaves:
                {
                    // Knee means the left lower-leg bone's height; both legs are measured against
                    // it.
                    float dm = Mathf.Abs(height - Height(a.knee, ref a)) / a.unitsPerMetre;   // distance from the knee, m
                    if (dm < 0.05f) { o *= 1.35f; return; }     // stood proud over the kneecap
                    if (dm < 0.065f) alpha = 0.2f;              // over the cap rim: only faintly visible
                    break;
                }
                default:
                    return;
            }
        }

        /// <summary>One point, from frame coordinates: sx to the wearer's side, h up, f forward of their face.</summary>
        static Vector3 FramePoint(float sx, float h, float f, ref BodyFrame a, ref HeadFrame hf)
        {
            return a.head + a.side * sx + a.up * (h - hf.hHead) + a.fwd * f;
        }
    }
}
