/*
 * Produces a slimmed copy of a skinned body mesh, working in bind space so the renderer's existing
 * bones and bind poses still deform it. Segment ends come from the bind poses of bones found
 * through the Animator. Each vertex receives the summed inward offset of every segment whose start
 * region it is weighted to. The source mesh is left unchanged.
 */
using System;
using UnityEngine;

namespace AlleTo.World.Characters
{
    // Slims a skinned body mesh: each vertex is pulled toward the axis of the segments it is skinned to, by a
    // factor interpolated from K0 at the segment's start to K1 at its end and scaled by the vertex's weight on
    // the segment's first bone.
    internal static class BodyShape
    {
        /// <summary>
        /// K0 and K1 are radius factors at the From and To ends; a value below 1 pulls vertices
        /// inward.
        /// </summary>
        private struct Limb { public HumanBodyBones From, To; public float K0, K1; }

        private static readonly Limb[] Limbs = {
            new Limb { From = HumanBodyBones.LeftUpperArm, To = HumanBodyBones.LeftLowerArm, K0 = 0.9f, K1 = 0.84f },
            new Limb { From = HumanBodyBones.RightUpperArm, To = HumanBodyBones.RightLowerArm, K0 = 0.9f, K1 = 0.84f },
            new Limb { From = HumanBodyBones.LeftLowerArm, To = HumanBodyBones.LeftHand, K0 = 0.88f, K1 = 0.95f },
            new Limb { From = HumanBodyBones.RightLowerArm, To = HumanBodyBones.RightHand, K0 = 0.88f, K1 = 0.95f },
            new Limb { From = HumanBodyBones.LeftUpperLeg, To = HumanBodyBones.LeftLowerLeg, K0 = 0.95f, K1 = 0.92f },
            new Limb { From = HumanBodyBones.RightUpperLeg, To = HumanBodyBones.RightLowerLeg, K0 = 0.95f, K1 = 0.92f },
            new Limb { From = HumanBodyBones.Neck, To = HumanBodyBones.Head, K0 = 0.86f, K1 = 0.93f },
        };

        // Returns null when there is nothing to morph against or the mesh has no CPU copy.
        public static Mesh Slim(SkinnedMeshRenderer body, Animator animator)
        {
            Mesh src = body != null ? body.sharedMesh : null;
            // isReadable is required because vertices and weights are read on the CPU.
            if (src == null || !src.isReadable || animator == null) return null;
            Transform[] bones = body.bones;
            Matrix4x4[] binds = src.bindposes;
            BoneWeight[] weights = src.boneWeights;
            Vector3[] v = src.vertices;
            // The indexing below needs a weight for every vertex and a bind pose for every bone.
            if (weights.Length != v.Length || binds.Length != bones.Length) return null;
            // regions is indexed by bone index; RegionWeight skips any index beyond its length.
            HumanBodyBones[] regions = ClothingBuilder.MapBones(animator, bones);

            int BoneIndex(HumanBodyBones b)
            {
                Transform hit = animator.GetBoneTransform(b);
                // Returns -1 when the Animator lacks the bone or the renderer's bones don't
                // include it, which disables that segment.
                return hit == null ? -1 : Array.IndexOf(bones, hit);
            }
            float RegionWeight(BoneWeight w, HumanBodyBones target)
            {
                float s = 0f;
                if (w.weight0 > 0f && w.boneIndex0 < regions.Length && regions[w.boneIndex0] == target) s += w.weight0;
                if (w.weight1 > 0f && w.boneIndex1 < regions.Length && regions[w.boneIndex1] == target) s += w.weight1;
                if (w.weight2 > 0f && w.boneIndex2 < regions.Length && regions[w.boneIndex2] == target) s += w.weight2;
                if (w.weight3 > 0f && w.boneIndex3 < regions.Length && regions[w.boneIndex3] == target) s += w.weight3;
                return s;
            }

            // Each segment in bind space.
            var from = new Vector3[Limbs.Length];
            var edge = new Vector3[Limbs.Length];
            var ok = new bool[Limbs.Length];
            for (int i = 0; i < Limbs.Length; i++)
            {
                int a = BoneIndex(Limbs[i].From), b = BoneIndex(Limbs[i].To);
                if (a < 0 || b < 0) continue;
                // The inverse bind pose maps bone space to mesh space, so its origin is the bone's
                // bind position.
                from[i] = binds[a].inverse.MultiplyPoint3x4(Vector3.zero);
                edge[i] = binds[b].inverse.MultiplyPoint3x4(Vector3.zero) - from[i];
                // Leaving out zero-length segments keeps the division by s2 finite.
                ok[i] = edge[i].sqrMagnitude > 1e-8f;
            }

            var relaxed = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 bind = v[i], offset = Vector3.zero;
                for (int k = 0; k < Limbs.Length; k++)
                {
                    if (!ok[k]) continue;
                    float influence = RegionWeight(weights[i], Limbs[k].From);
                    if (influence <= 0f) continue;
                    float s2 = edge[k].sqrMagnitude;
                    // The projection is clamped to 0..1, so vertices beyond either end use the
                    // nearest endpoint.
                    float u = Mathf.Clamp01(Vector3.Dot(bind - from[k], edge[k]) / s2);
                    Vector3 axis = from[k] + edge[k] * u;
                    float target = Mathf.Lerp(Limbs[k].K0, Limbs[k].K1, u);
                    // Example: on the upper arm at u = 0 with full influence, the target is 0.9,
                    // so the vertex moves 10% of the way toward the axis; at influence 0.5 it
                    // moves 5%.
                    offset += (bind - axis) * ((target - 1f) * influence);
                }
                relaxed[i] = bind + offset;
            }
            // Instantiate copies the mesh, so the shared source keeps its shape.
            Mesh mesh = UnityEngine.Object.Instantiate(src);
            mesh.name = src.name + "-lean";
            mesh.vertices = relaxed; // tangents, weights and bones carry over; the pose re-deforms the result
            // Bounds are rebuilt because the vertices moved.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
