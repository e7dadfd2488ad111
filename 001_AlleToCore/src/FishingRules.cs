namespace AlleTo.Core
{
    /// <summary>Fishing rod cast state (spec §4.27b): where the bob landed, its phase and expiry.</summary>
    public sealed class FishingCast
    {
        public float x;
        public float y;
        public float z;
        public string phase;
        public double expiresAt;
    }

    /// <summary>3-vector for the cast endpoint; <c>Core</c> stays engine-free.</summary>
    public struct FishingPoint
    {
        public float X;
        public float Y;
        public float Z;

        public FishingPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public static class FishingRules
    {
        /// <summary>The eye ray's first hit on the waterline plane <c>y = sea</c>. Null refuses the cast.</summary>
        public static FishingPoint? Aim(FishingPoint eye, FishingPoint dir, float sea)
        {
            // Any NaN or infinity, including in sea, refuses the cast instead of yielding a NaN
            // point.
            if (!Finite(eye.X) || !Finite(eye.Y) || !Finite(eye.Z)
                || !Finite(dir.X) || !Finite(dir.Y) || !Finite(dir.Z) || !Finite(sea))
            {
                return null;
            }
            // Must look down with the eye above the plane; anything else is a cast at the sky and
            // we refuse before dividing by a near-zero direction.
            if (dir.Y >= -1e-6f || eye.Y <= sea)
            {
                return null;
            }
            // Both sea − eye.Y and dir.Y are negative here, so t > 0. With a unit dir, t is the
            // ray length: eye 1.6 above sea with dir.Y −0.2 gives t = 8. Aim itself applies no
            // reach limit.
            float t = (sea - eye.Y) / dir.Y;
            // Y is set to sea directly rather than eye.Y + dir.Y·t, so float rounding cannot lift
            // the point off the plane.
            return new FishingPoint(eye.X + dir.X * t, sea, eye.Z + dir.Z * t);
        }

        private static bool Finite(float n)
        {
            return !(float.IsNaN(n) || float.IsInfinity(n));
        }
    }
}
