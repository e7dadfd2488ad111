using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;

namespace AlleTo.Game {
    /// <summary>
    /// Keeps deployed things and looks them up by id and by place.
    /// </summary>
    public sealed class DeployableIndex {
        /// <summary>
        /// Keyed by id, so one id holds at most one deployable; the last one added wins.
        /// </summary>
        readonly Dictionary<string, DeployableState> _byId = new Dictionary<string, DeployableState>();
        public int Count { get { return _byId.Count; } }

        /// <summary>
        /// A number that goes up whenever any deployable changes, no matter how
        /// many. A reader just notes the number moved and redoes what it depends on once.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Every deployable.
        /// </summary>
        public IEnumerable<DeployableState> All { get { return _byId.Values; } }

        public DeployableState Get(string id) {
            DeployableState d;
            // A null id or an unknown one gives null rather than throwing.
            return id != null && _byId.TryGetValue(id, out d) ? d : null;
        }

        /// <summary>
        /// Takes one in, or replaces the same id since an update and a new one
        /// are handled alike, so a copy applied twice is not doubled.
        /// </summary>
        public void Add(DeployableState d) {
            // One with no id could never be looked up or removed again, so it is dropped.
            if (d == null || string.IsNullOrEmpty(d.id)) return;
            _byId[d.id] = d;
            Version++;
        }

        /// <summary>
        /// Brings the deployables carried on vessels in line with the given list:
        /// each one in the list is added or updated, here and in the view, and
        /// any attached one missing from it is removed from both.
        /// </summary>
        public void SyncAttached(IReadOnlyList<DeployableState> list, IDeployableView view) {
            var keep = new HashSet<string>();
            if (list != null)
                foreach (DeployableState d in list) {
                    // Every id in the list is kept even if Add drops it, which is harmless since
                    // such an id is never in the index.
                    keep.Add(d.id);
                    Add(d);
                    view.Add(d);
                }
            // Ids are gathered first because removing from the dictionary while walking its values
            // would break the enumeration.
            var gone = new List<string>();
            foreach (DeployableState d in _byId.Values)
                if (d.attachment != null && !keep.Contains(d.id)) gone.Add(d.id);
            foreach (string id in gone) {
                Remove(id);
                view.Remove(id);
            }
        }

        /// <summary>
        /// Puts each deployable attached to a vessel where that vessel is now,
        /// turned with it, and passes the new pose on to the view. One whose
        /// vessel is not known here is left where it is.
        /// </summary>
        public void MoveAttached(IVesselView vessels, IDeployableView view) {
            foreach (DeployableState d in _byId.Values) {
                var a = d.attachment;
                // Vessel pose is only fetched when there is an attachment to place.
                VesselState v = a == null ? null : vessels.Pose(a.vesselId);
                if (a == null || v == null) continue;
                // The attachment's offsets are passed as x, z, y in that order.
                Vec3f at = VesselRules.ToWorld(v, a.x, a.z, a.y);
                d.x = at.X; d.y = at.Y; d.z = at.Z;
                // The stored heading is the sum; the view gets the vessel's full turn and the
                // attachment's own yaw apart, so pitch and roll carry through.
                d.yaw = v.yaw + a.yaw;
                view.SetPose(d.id, d.x, d.y, d.z, v.yaw, v.pitch, v.roll, a.yaw);
            }
        }

        public bool Remove(string id) {
            // Version moves only when something was actually removed.
            if (id == null || !_byId.Remove(id)) return false;
            Version++;
            return true;
        }

        public void Clear() {
            // Clearing an empty index leaves Version alone so readers redo nothing.
            if (_byId.Count == 0) return;
            _byId.Clear();
            Version++;
        }

        /// <summary>
        /// Fills <paramref name="into"/> with everything within <paramref name="radius"/>
        /// of a spot across, ignoring height.
        /// </summary>
        public void NearInto(float x, float z, float radius, List<DeployableState> into) {
            // The list is emptied first, so a caller can reuse one list each frame without it
            // growing.
            into.Clear();
            // Squared distances avoid a square root per item; a radius of 2 compares against 4.
            float r2 = radius * radius;
            foreach (DeployableState d in _byId.Values) {
                float dx = d.x - x;
                float dz = d.z - z;
                if (dx * dx + dz * dz <= r2) into.Add(d);
            }
        }

        /// <summary>What a deployable's rules say it stands on, a flat guess for a name nobody has defined.</summary>
        public static void Footprint(string type, out float radius, out float height) {
            // An unknown type stands on a 0.5 radius with no height, and so is skipped by Collide.
            DeployableDef def = Deployables.Get(type);
            radius = def != null ? def.Radius : 0.5f;
            height = def != null ? def.Height : 0f;
        }

        /// <summary>
        /// Keeps a body standing clear of what is deployed: a body overlapping
        /// a thing is pushed out to its edge and loses the part of its velocity
        /// heading into it. A thing whose top is less than a small step above
        /// the feet, or which lies wholly above the body, is ignored.
        /// </summary>
        public void Collide(ref float x, ref float z, ref float velX, ref float velZ,
                            float feetY, float radius, float height) {
            // Nothing deployed means nothing to push against.
            if (_byId.Count == 0) return;
            foreach (DeployableState d in _byId.Values) {
                float thingRadius, thingHeight;
                Footprint(d.type, out thingRadius, out thingHeight);
                if (thingHeight <= 0f) continue;
                // A top less than 0.05 above the feet is stepped over: feet at 1.0 ignore a thing
                // whose top is at 1.04.
                if (feetY >= d.y + thingHeight - 0.05f) continue;
                // The body's head is at or below the thing's base, so they cannot touch.
                if (feetY + height <= d.y) continue;
                float want = thingRadius + radius;
                float dx = x - d.x, dz = z - d.z;
                float d2 = dx * dx + dz * dz;
                // Distance at or beyond the two radii summed means no overlap; a 0.5 thing and a
                // 0.3 body need 0.8 apart.
                if (d2 >= want * want) continue;
                float d1 = (float)System.Math.Sqrt(d2);
                // Dead centre gives no direction to push along, so the body is put out along +x.
                if (d1 < 0.0001f) { x = d.x + want; continue; }
                // Unit direction from the thing's centre to the body.
                float nx = dx / d1, nz = dz / d1;
                x = d.x + nx * want;
                z = d.z + nz * want;
                float v = velX * nx + velZ * nz;
                // Only velocity heading into the thing is removed; moving away or sliding past is
                // kept.
                if (v < 0f) { velX -= v * nx; velZ -= v * nz; }
            }
        }
    }
}
