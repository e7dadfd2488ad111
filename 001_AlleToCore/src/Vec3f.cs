/*
 * Holds three float components as a mutable value type, and ToString formats them as "(X, Y, Z)".
 */
namespace AlleTo.Core
{
    /// <summary>
    /// Plain float triple.
    /// </summary>
    public struct Vec3f
    {
        public float X;
        public float Y;
        public float Z;

        public Vec3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
