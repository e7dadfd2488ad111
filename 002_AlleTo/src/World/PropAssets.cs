using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// Prop meshes and materials loaded from Resources, shared by the tree, the terrain scatter
    /// and the projectiles. Missing assets are not an error: the loaders return null.
    /// </summary>
    public static class PropAssets
    {
        public const string Folder = "AlleToProps/";

        /// <summary>The mesh inside a prop model wrapper, not the wrapper's own mesh.</summary>
        public static Mesh Model(string name)
        {
            // A prefab is tried first, and a bare Mesh asset under the same path is the fallback.
            var go = Resources.Load<GameObject>(Folder + "Models/" + name);
            if (go == null)
            {
                // Some props ship as a bare Mesh.
                return Resources.Load<Mesh>(Folder + "Models/" + name);
            }
            // Takes the first MeshFilter found on the prefab or its children.
            var mf = go.GetComponentInChildren<MeshFilter>();
            return mf != null ? mf.sharedMesh : null;
        }

        public static Material Material(string name, List<UnityEngine.Object> owned)
        {
            var proto = Resources.Load<Material>(Folder + name);
            if (proto == null) return null;
            // Never the shared asset: the copy goes on the caller's owned list.
            var m = new Material(proto);
            m.name = proto.name + " (world)";
            m.enableInstancing = true;
            if (owned != null) owned.Add(m);
            return m;
        }

        /// <summary>
        /// Bake a scale, a height shift and a spin about Y into a COPY of the mesh. Shared
        /// meshes are never edited.
        ///
        /// The larger horizontal extent is scaled to the diameter. Pivot is the base centre,
        /// shifted up by baseY. uv2 carries the layer in x, the clamped dirt value in y and 1
        /// in z.
        /// </summary>
        public static Mesh Fit(Mesh src, float diameter, float baseY, float yawDeg, int layer,
            string name, Func<Vector3, float> dirt = null)
        {
            if (src == null) return null;
            Bounds b = src.bounds;
            // The larger horizontal extent is scaled to the diameter. Example: bounds of 2 x 4
            // with diameter 1 gives s = 0.25. The 0.01 floor avoids a divide by zero on flat or
            // empty meshes.
            float s = diameter / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.z));
            Quaternion rot = Quaternion.Euler(0f, yawDeg, 0f);

            Vector3[] verts = src.vertices;
            Vector3[] nrms = src.normals;
            Vector4[] tans = src.tangents;
            for (int i = 0; i < verts.Length; i++)
            {
                // The origin moves to the centre of the bottom face, so baseY measures from the
                // mesh's lowest point.
                Vector3 local = verts[i] - new Vector3(b.center.x, b.min.y, b.center.z);
                verts[i] = rot * (local * s) + new Vector3(0f, baseY, 0f);
                // A spin plus a uniform scale keeps normals valid with rotation alone. Normals and
                // tangents missing from the source are left as they are.
                if (i < nrms.Length) nrms[i] = rot * nrms[i];
                if (i < tans.Length)
                {
                    Vector3 t = rot * new Vector3(tans[i].x, tans[i].y, tans[i].z);
                    tans[i] = new Vector4(t.x, t.y, t.z, tans[i].w);
                }
            }

            var copy = new Mesh { name = name, indexFormat = src.indexFormat };
            copy.vertices = verts;
            copy.normals = nrms;
            if (tans.Length == verts.Length) copy.tangents = tans;
            copy.uv = src.uv;
            var u2 = new List<Vector4>(verts.Length);
            for (int i = 0; i < verts.Length; i++)
                u2.Add(new Vector4(layer, dirt != null ? Mathf.Clamp01(dirt(verts[i])) : 0f, 1f, 0f));
            copy.SetUVs(1, u2);

            // White per-vertex colour, so a colour multiply leaves the albedo as it is.
            var white = new Color[verts.Length];
            for (int i = 0; i < white.Length; i++) white[i] = Color.white;
            copy.colors = white;

            // Triangles are set after the vertices, so the indices always point into a filled
            // vertex array. This needs a single-submesh source.
            copy.triangles = src.triangles;
            copy.RecalculateBounds();
            return copy;
        }
    }
}
