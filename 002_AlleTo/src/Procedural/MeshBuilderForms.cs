using UnityEngine;
using AlleTo.World;

namespace AlleTo.Procedural
{
    /// <summary>The call forms of <see cref="MeshBuilder"/> that the foliage meshes are written in.</summary>
    internal static class MeshBuilderForms
    {
        /// <summary>
        /// An open-ended frustum wall; with <paramref name="closeTop"/> the top alone gets a lid, a fan
        /// from the axis coloured like the wall (the bottom stays open, it sits in the ground).
        /// </summary>
        public static void Cylinder(this MeshBuilder builder, float radiusBottom, float radiusTop, float height,
                                    int segments, int rings, Color color, MeshBuilder.ColorFn fn = null, bool closeTop = false)
        {
            builder.Cylinder(radiusBottom, radiusTop, height, segments, rings, color, fn, null, false);
            if (!closeTop || radiusTop <= 1e-4f) return;
            // The same ring as the wall's: at least 3 segments, starting at angle 0.
            segments = Mathf.Max(3, segments);
            float step = Mathf.PI * 2f / segments;
            Vector3 Ring(float a) => new Vector3(Mathf.Cos(a) * radiusTop, height, Mathf.Sin(a) * radiusTop);
            Vector3 apex = new Vector3(0f, height, 0f), middle = new Vector3(0f, height * 0.5f, 0f);
            for (int i = 0; i < segments; i++)
                builder.TriOutward(apex, Ring(i * step), Ring((i + 1) * step), middle, color, fn);
        }

        /// <summary>The mesh, with its normals recalculated from the triangles when asked.</summary>
        public static Mesh ToMesh(this MeshBuilder builder, string name, bool recalcNormals)
        {
            Mesh mesh = builder.ToMesh(name);
            if (recalcNormals) mesh.RecalculateNormals();
            return mesh;
        }
    }
}
