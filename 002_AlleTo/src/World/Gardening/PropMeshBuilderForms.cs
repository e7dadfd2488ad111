using System;
using UnityEngine;

namespace AlleTo.World.Gardening
{
    /// <summary>
    /// The short call forms of <see cref="PropMeshBuilder"/> that the held props are written in; each
    /// passes its named values on to the builder's own method.
    /// </summary>
    internal static class PropMeshBuilderForms
    {
        /// <summary>A cylinder without a seed of its own: its UVs start at seed 0.</summary>
        public static void Cylinder(this PropMeshBuilder builder, Vector3 a, Vector3 b, float r0, float r1,
                                    int segments, int rings, int layer, Color tint)
            => builder.Cylinder(a, b, r0, r1, segments, rings, layer, tint, 0f);

        /// <summary>
        /// A cylinder whose ends are lidded unless <paramref name="lit"/> is false (a segment stacked
        /// on another needs none), coloured by <paramref name="gradient"/>(t along, angle round) when
        /// given.
        /// </summary>
        public static void Cylinder(this PropMeshBuilder builder, Vector3 a, Vector3 b, float r0, float r1,
                                    int segments, int rings, int layer, Color tint, float seed,
                                    bool lit = true, Func<float, float, Color> gradient = null)
            => builder.Cylinder(a, b, r0, r1, segments, rings, layer, tint, seed, lit, gradient);

        /// <summary>
        /// A closed hull in colour <paramref name="c"/>, its grain along <paramref name="axis"/>, its
        /// texture shifted by <paramref name="dip"/> so neighbouring pieces differ, and worn by
        /// <paramref name="mat"/> (1 = a honed, bright edge).
        /// </summary>
        public static void Hull(this PropMeshBuilder builder, Vector3[] corners, Vector3 inside, int layer, Color c,
                                Vector3 axis, float dip, float mat = 0f)
            => builder.Hull(corners, inside, layer, c, mat, axis, dip);

        /// <summary>One polygon in colour <paramref name="c"/>, grain along <paramref name="axis"/>, texture shifted by <paramref name="seed"/>.</summary>
        public static void Poly(this PropMeshBuilder builder, Vector3[] pts, Vector3 inside, int layer, Color c,
                                Vector3 axis, float seed)
            => builder.Poly(pts, inside, layer, c, 0f, axis, seed);
    }
}
