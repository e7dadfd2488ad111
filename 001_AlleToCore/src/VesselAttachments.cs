/*
 * Decides whether a deployable fits on a raft at a deck-local spot, and computes its world pose
 * and durable attachment. The checks run in order, and the first failure sets Reason. Once the
 * finiteness check passes, the result already carries HasSpec, the world pose and the attachment;
 * Ok stays false until every check passes.
 */
using System;
using System.Collections.Generic;

namespace AlleTo.Core
{
    // A deployable's local deck position and yaw. World x/y/z/yaw move with the
    // vessel; this is the durable authority that survives anchoring and save.
    [Serializable]
    public sealed class VesselAttachment
    {
        public string vesselId;
        public float x;
        public float y;
        public float z;
        public float yaw;
    }

    public static class VesselAttachments
    {
        public static DeployResult Resolve(VesselState v, IEnumerable<DeployableState> nearby,
            string type, float x, float z, float yaw, Vec3f player, IEnumerable<VesselRider> riders)
        {
            bool finite(float p) { return !float.IsNaN(p) && !float.IsInfinity(p); }
            // Non-finite input returns a bare result with no HasSpec and no attachment.
            if (!finite(x) || !finite(z) || !finite(yaw)) return new DeployResult { Reason = "Invalid position" };
            Vec3f world = VesselRules.ToWorld(v, x, z, 0);
            var r = new DeployResult { HasSpec = true, X = world.X, Y = world.Y, Z = world.Z, Yaw = v.yaw + yaw,
                Attachment = new VesselAttachment { vesselId = v.id, x = x, y = 0, z = z, yaw = yaw } };
            DeployResult fail(string reason) { r.Reason = reason; return r; }
            if (type != "campfire" && type != "furnace" && type != "storage_box" && type != "large_storage_box")
                return fail("Only campfires, furnaces and storage boxes fit on rafts");
            var def = Deployables.Get(type);
            if (!VesselRules.OnDeck(x, z, def.Radius)) return fail("Keep the whole object on deck");
            // Reach is a 3D distance from the deck-level world point to the player.
            if (Math.Sqrt(Math.Pow(world.X - player.X, 2) + Math.Pow(world.Y - player.Y, 2) + Math.Pow(world.Z - player.Z, 2)) > GameConfig.DeployReach)
                return fail("Too far away");
            double hypot(float a, float b) { return Math.Sqrt((double)a * a + (double)b * b); }
            // The mast stands at deck (0, -0.6). For example, with a radius of 0.5 the centre must
            // stay at least 0.63 m from it.
            if (hypot(x, z + 0.6f) < def.Radius + 0.13f) return fail("The mast is in the way");
            foreach (var rider in riders) if (rider.vesselId == v.id && hypot(x - rider.x, z - rider.z) < def.Radius + 0.3f)
                return fail("A passenger is in the way");
            foreach (var item in nearby)
            {
                var a = item.attachment;
                // Only items attached to this same vessel are checked, and unattached ones are
                // skipped. The 0.9 factor lets neighbouring items overlap slightly.
                if (a?.vesselId != v.id) continue;
                var other = Deployables.Get(item.type);
                if (hypot(a.x - x, a.z - z) < (def.Radius + other.Radius) * 0.9f) return fail("Too close to another item");
            }
            r.Ok = true;
            return r;
        }
    }
}
