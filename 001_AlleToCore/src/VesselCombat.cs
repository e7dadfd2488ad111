using System;

namespace AlleTo.Core
{
    // Contact and ray tests against a vessel's hull, mast and raised sail,
    // as boxes in body-local metres.
    public static class VesselCombat
    {
        struct Box { public float X0, X1, Y0, Y1, Z0, Z1; public Box(float x0, float x1, float y0, float y1, float z0, float z1) { X0 = x0; X1 = x1; Y0 = y0; Y1 = y1; Z0 = z0; Z1 = z1; } }
        static readonly Box Hull = new Box(-1.5f, 1.5f, -0.45f, 0.05f, -2, 2);
        static readonly Box Mast = new Box(-0.1f, 0.1f, 0, 3.7f, -0.7f, -0.5f);
        static readonly Box Sail = new Box(-1.3f, 1.3f, 1.8f, 3.2f, -0.9f, -0.5f);

        static Vec3f Local(VesselState v, Vec3f p)
        {
            // Deck coordinates, with height measured from the tilted deck plane.
            DeckPoint q = VesselRules.ToLocal(v, p.X, p.Z);
            // Subtracts deck height and its roll/pitch tilt so the boxes stay upright in deck
            // space; uses the same tilt terms as ToWorld.
            return new Vec3f(q.X, p.Y - v.y - (float)Math.Sin(v.roll) * q.X - (float)Math.Sin(v.pitch) * q.Z, q.Z);
        }
        static bool Inside(Box b, Vec3f p, float r)
        {
            return p.X >= b.X0 - r && p.X <= b.X1 + r && p.Y >= b.Y0 - r && p.Y <= b.Y1 + r && p.Z >= b.Z0 - r && p.Z <= b.Z1 + r;
        }
        // Is p, dilated by radius, inside the hull, the mast or the raised sail?
        public static bool Contact(VesselState v, Vec3f p, float radius = 0)
        {
            Vec3f q = Local(v, p);
            // The sail counts only when raised above 0.02.
            return Inside(Hull, q, radius) || Inside(Mast, q, radius) || (v.sail > 0.02f && Inside(Sail, q, radius));
        }

        // Distance from a body of the given height standing at p to the hull.
        public static float BodyDistance(VesselState v, Vec3f p, float height)
        {
            DeckPoint q = VesselRules.ToLocal(v, p.X, p.Z);
            // The horizontal distance is measured to the nearest deck point, with x clamped to
            // ±1.5 and z clamped to ±2, the hull box edges.
            float cx = Math.Max(-1.5f, Math.Min(1.5f, q.X));
            float cz = Math.Max(-2, Math.Min(2f, q.Z));
            float deck = v.y + (float)Math.Sin(v.roll) * cx + (float)Math.Sin(v.pitch) * cz;
            // Zero when the body spans the hull's vertical band, which runs from 0.45 below the
            // deck to 0.05 above it.
            float vertical = Math.Max(0, Math.Max(deck - .45f - p.Y - height, p.Y - deck - .05f));
            return (float)Math.Sqrt(Math.Pow(q.X - cx, 2) + Math.Pow(q.Z - cz, 2) + vertical * vertical);
        }

        // Box/ray intersection (slab method).
        static bool Slab(float origin, float dir, float min, float max, ref float lo, ref float hi)
        {
            // A ray parallel to a slab hits only if its origin lies between the slab's faces.
            if (Math.Abs(dir) < 1e-8f) return origin >= min && origin <= max;
            float a = (min - origin) / dir, b = (max - origin) / dir;
            if (a > b) { float s = a; a = b; b = s; }
            lo = Math.Max(lo, a);
            hi = Math.Min(hi, b);
            return hi >= lo;
        }
        static float Hit(Box b, Vec3f o, Vec3f d, float max)
        {
            // lo starts at 0, so an origin inside a box hits at distance 0.
            float lo = 0, hi = max;
            if (!Slab(o.X, d.X, b.X0, b.X1, ref lo, ref hi) || !Slab(o.Y, d.Y, b.Y0, b.Y1, ref lo, ref hi) || !Slab(o.Z, d.Z, b.Z0, b.Z1, ref lo, ref hi)) return float.PositiveInfinity;
            return lo;
        }
        // Distance along the ray to the first vessel part hit within max; null on a miss.
        public static float? Ray(VesselState v, Vec3f origin, Vec3f dir, float max)
        {
            Vec3f o = Local(v, origin);
            // The direction is found by transforming a second point, so yaw and tilt apply to it
            // as well.
            Vec3f target = Local(v, new Vec3f(origin.X + dir.X, origin.Y + dir.Y, origin.Z + dir.Z));
            Vec3f d = new Vec3f((target.X - o.X), target.Y - o.Y, target.Z - o.Z);
            float best = Math.Min(Hit(Hull, o, d, max), Hit(Mast, o, d, max));
            if (v.sail > 0.02f) best = Math.Min(best, Hit(Sail, o, d, max));
            // Distances are in multiples of dir's length; a unit dir gives metres.
            return best <= max ? (float?)best : null;
        }
    }
}
