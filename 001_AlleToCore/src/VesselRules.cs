/*
 * Simulates a raft as a 3 by 4 metre deck. It converts between world and deck-local coordinates,
 * checks that the water under the deck is deep and clear, and advances pose, speed and bobbing one
 * tick at a time. Step changes a copy and leaves the input state alone. The caller holds the
 * vertical velocity and passes it by ref between ticks.
 */
using System;

namespace AlleTo.Core
{
    public class VesselPose { public float x, y, z, yaw, pitch, roll; }

    // Server-authoritative raft state.
    public sealed class VesselState : VesselPose { public string id, type, owner, pilot; public float hp, speed, sail; public VesselState Copy() { return (VesselState)MemberwiseClone(); } }
    public sealed class VesselRider { public string vesselId; public float x, z, yaw; }
    // A point in deck-local coordinates.
    public struct DeckPoint
    {
        public float X, Z;
        public DeckPoint(float x, float z) { X = x; Z = z; }
    }
    public sealed class VesselDrive { public float sail; public float steer; public bool paddle; }

    public static class VesselRules
    {
        public const float Width = 3, Length = 4, Hp = 1000, LaunchRange = 4, MinDepth = .8f, DeckOffset = 0.35f;
        public const float MaxSpeed = 5f, TurnRate = 0.6f, PaddleSpeed = 1f, WalkSpeed = 3f, Drag = 0.55f, Buoyancy = 12f, VerticalDrag = 6f;
        // Deck-local (x, z, y) to world: yaw rotation plus roll/pitch tilt of the height.
        public static Vec3f ToWorld(VesselPose v, float x, float z, float y = 0)
        {
            float cos = (float)Math.Cos(v.yaw), sin = (float)Math.Sin(v.yaw);
            return new Vec3f(v.x + cos * x + sin * z, v.y + y + (float)Math.Sin(v.roll) * x + (float)Math.Sin(v.pitch) * z, v.z - sin * x + cos * z);
        }
        /// <summary>
        /// Undoes only ToWorld's yaw rotation about the raft centre; height and tilt are ignored.
        /// </summary>
        public static DeckPoint ToLocal(VesselPose v, float x, float z)
        {
            float dx = x - v.x, dz = z - v.z, cos = (float)Math.Cos(v.yaw), sin = (float)Math.Sin(v.yaw);
            return new DeckPoint(cos * dx - sin * dz, sin * dx + cos * dz);
        }
        public static bool OnDeck(float x, float z, float radius = 0)
        {
            // With Width 3 and Length 4, the object's edge must stay within 1.5 m sideways and 2 m
            // fore and aft of the centre.
            return Math.Abs(x) + radius <= Width / 2 && Math.Abs(z) + radius <= Length / 2;
        }
        public static bool WaterClear(TerrainSampler terrain, VesselPose v, Func<float, float, float, bool> blocked = null)
        {
            // Every half-metre deck sample must be in bounds, deep enough and unblocked.
            for (float x = -Width / 2; x <= Width / 2; x += .5f)
                for (float z = -Length / 2; z <= Length / 2; z += .5f)
                {
                    Vec3f p = ToWorld(v, x, z);
                    // The grid has 7 by 9 points. Each must keep a 0.1 m bounds margin, have at
                    // least 0.8 m of charted depth and be free of blockers within 0.36 m.
                    if (!terrain.InBounds(p.X, p.Z, .1f) || terrain.SeaLevel - terrain.HeightAt(p.X, p.Z) < MinDepth || (blocked != null && blocked(p.X, p.Z, .36f))) return false;
                }
            return true;
        }
        // Walks the deck path in 0.1-m steps; the mast or anything blocked stops it.
        public static bool DeckRouteClear(DeckPoint from, DeckPoint to, Func<float, float, float, bool> blocked)
        {
            const float MastZ = -0.6f;
            double length = Math.Sqrt(Math.Pow(to.X - from.X, 2) + Math.Pow(to.Z - from.Z, 2));
            // Checking starts at step 1, so the start point is never tested. A 0.25 m path checks
            // t = 1/3, 2/3 and 1, and a zero-length path still checks the end once.
            int steps = Math.Max(1, (int)Math.Ceiling(length / 0.1));
            for (int step = 1; step <= steps; step++)
            {
                float t = (float)step / steps, px = from.X + (to.X - from.X) * t, pz = from.Z + (to.Z - from.Z) * t;
                if (Math.Sqrt(px * px + (pz - MastZ) * (pz - MastZ)) < 0.43f ||
                    (blocked != null && blocked(px, pz, 0.3f))) return false;
            }
            return true;
        }
        public static float FloatHeight(TerrainSampler terrain, float x, float z, double now)
        {
            float charted = terrain.SeaLevel - terrain.HeightAt(x, z);
            return WaterRules.Height(x, z, now, terrain.SeaLevel, charted) + DeckOffset;
        }

        public static VesselState Step(VesselState v, ref float velocityY, VesselDrive input, float dt, double now, TerrainSampler terrain, Func<float, float, float, bool> blocked = null)
        {
            dt = Math.Max(0, Math.Min(.1f, dt));
            VesselState n = v.Copy();
            Func<float, float, float> sample = (x, z) => { Vec3f p = ToWorld(n, x, z); return FloatHeight(terrain, p.X, p.Z, now); };
            n.sail = Math.Max(0, Math.Min(1, v.sail + input.sail * dt));
            // Turn rate reaches full strength at 0.75 m/s. At rest the raft still turns at a
            // quarter of that rate.
            n.yaw = v.yaw - input.steer * TurnRate * dt * Math.Min(1, .25f + Math.Abs(v.speed));
            float forwardX = -(float)Math.Sin(n.yaw), forwardZ = -(float)Math.Cos(n.yaw);
            // Any raised sail sets the target speed. Otherwise paddling targets 1 m/s, going
            // backwards when the sail input is negative.
            float target = n.sail > 0 ? MaxSpeed * n.sail : input.paddle ? PaddleSpeed * (input.sail < 0 ? -1 : 1) : 0;
            // Speed eases toward the target. From rest at full sail with dt 0.1, it gains 5 × (1 −
            // e^−0.055) ≈ 0.27 m/s, then is clamped to [-1, 5].
            n.speed = Math.Max(-1, Math.Min(MaxSpeed, v.speed + (target - v.speed) * (1 - (float)Math.Exp(-Drag * dt))));
            n.x = v.x + forwardX * n.speed * dt;
            n.z = v.z + forwardZ * n.speed * dt;
            // A blocked move keeps the old position and heading and stops the raft, but the sail
            // change stays.
            if (!WaterClear(terrain, n, blocked)) { n.x = v.x; n.z = v.z; n.yaw = v.yaw; n.speed = 0; }
            float floatY = FloatHeight(terrain, n.x, n.z, now);
            velocityY += ((floatY - v.y) * Buoyancy - velocityY * VerticalDrag) * dt;
            n.y = v.y + velocityY * dt;
            // Pitch and roll follow the difference in float height between opposite deck edges.
            n.pitch = (float)Math.Atan2(sample(0, 2) - sample(0, -2), Length);
            n.roll = (float)Math.Atan2(sample(Width / 2, 0) - sample(-Width / 2, 0), Width);
            return n;
        }
    }
}
