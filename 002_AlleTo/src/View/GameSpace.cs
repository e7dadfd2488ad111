using AlleTo.World.Characters;
using UnityEngine;

namespace AlleTo.View
{
    /// <summary>
    /// Converts native game-space data into Unity presentation-space helpers. The native authority stays
    /// right-handed and Y-up; only view transforms apply this basis mirror.
    /// </summary>
    public static class GameSpace
    {
        /// <summary>
        /// Negating z mirrors the basis between right-handed and Unity's left-handed space. For
        /// example, (1, 2, 3) becomes (1, 2, −3).
        /// </summary>
        public static Vector3 ToUnity(float x, float y, float z) { return new Vector3(x, y, -z); }

        public static void FromUnity(Vector3 v, out float x, out float y, out float z)
        {
            x = v.x;
            y = v.y;
            z = -v.z;
        }

        /// <summary>
        /// The mirror flips the sense of rotation about Y, so yaw changes sign. For example, π/2
        /// becomes −90°.
        /// </summary>
        public static float YawToUnityDegrees(float yaw) { return -yaw * Mathf.Rad2Deg; }
        public static float YawFromUnityDegrees(float degrees) { return -degrees * Mathf.Deg2Rad; }
        public static Quaternion YawToRotation(float yaw) { return Quaternion.Euler(0f, YawToUnityDegrees(yaw), 0f); }

        public static Quaternion VesselRotation(float yaw, float pitch, float roll)
        {
            // Yaw is applied outermost, and pitch and roll act in the yawed frame.
            return YawToRotation(yaw) * Quaternion.Euler(pitch * Mathf.Rad2Deg, 0f, roll * Mathf.Rad2Deg);
        }

        public static Color ColorFromRgb(int rgb)
        {
            // Reads 0xRRGGBB and ignores any higher bits; alpha is 1. For example, 0xFF8000 gives
            // (1, 0.502, 0).
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
        }
    }
}
