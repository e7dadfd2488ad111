/*
 * Keeps the client's side of vessels. Sync stores the latest server states and keeps a locally
 * predicted rider unless the server's one is clearly different. Tick runs each frame. It turns
 * input into helm drive values or a deck walk step, then pins the player to the rider's world
 * spot. SendControl then reports whichever applies to the server. Nearby, Interact and Hint share
 * one choice of vessel, and Pick picks a vessel along a ray. ShowGhost computes the launch pose
 * that Launch sends, so Launch does nothing until a ShowGhost call has found a clear spot.
 */
using System;
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.View;
using UnityEngine;

namespace AlleTo.Game
{
    /// <summary>Client half of vessels: boarding, walking the deck, helm input, and the launch
    /// ghost.</summary>
    public sealed class VesselClient
    {
        private readonly IVesselView _view;
        private readonly TerrainSampler _terrain;   // the wave rule lives in Core; this feeds it heights
        private readonly NetClient _net;
        // Whether a launch spot is blocked by props. Injected; null = no fence.
        private readonly Func<float, float, float, bool> _blocked;
        /// <summary>
        /// Tests an object at deck x and z with a radius on the given vessel. When null, deck
        /// objects never block walking.
        /// </summary>
        private readonly Func<string, float, float, float, bool> _objectBlocked;
        public IReadOnlyList<VesselRider> Occupants = Array.Empty<VesselRider>();
        /// <summary>
        /// Latest server states by id. A repeated id in one Sync keeps the last entry.
        /// </summary>
        private readonly Dictionary<string, VesselState> _states = new Dictionary<string, VesselState>();
        /// <summary>
        /// The locally predicted deck position and relative yaw. Tick moves it, and Sync or Correct
        /// replace it.
        /// </summary>
        private VesselRider _rider;
        private VesselDrive _drive = new VesselDrive();
        private VesselPose _launch;
        /// <summary>
        /// Jump state from the last tick, so leaving fires only on a new press.
        /// </summary>
        private bool _jumping;
        private float _autoNext;

        public VesselClient(IVesselView view, TerrainSampler terrain, NetClient net,
                            Func<float, float, float, bool> blocked = null,
                            Func<string, float, float, float, bool> objectBlocked = null)
        { _view = view; _terrain = terrain; _net = net; _blocked = blocked; _objectBlocked = objectBlocked; }

        public void Sync(IReadOnlyList<VesselState> states, VesselRider rider)
        {
            _states.Clear();
            if (states != null) foreach (var state in states) _states[state.id] = state;
            _view.Sync(states);
            // The server rider replaces the local one only when either side is null, the vessel
            // changed, or the drift exceeds 1 unit. Local (2, 0) against server (2.6, 0.5) is
            // about 0.78 apart, so the prediction is kept.
            if (rider == null || _rider == null || _rider.vesselId != rider.vesselId
                || Math.Sqrt(Math.Pow(_rider.x - rider.x, 2) + Math.Pow(_rider.z - rider.z, 2)) > 1.0)
                _rider = rider;
        }

        public VesselRider Rider { get { return _rider; } }
        public VesselState Pose(string id) { return _view.Pose(id); }
        /// <summary>
        /// Replaces the prediction unconditionally, unlike Sync.
        /// </summary>
        public void Correct(VesselRider rider) { _rider = rider; }

        public void Clear()
        {
            _rider = null; _states.Clear(); _view.Clear(); HideGhost();
        }

        /// <summary>Apply local deck motion. True means vessel physics replaces foot movement.</summary>
        public bool Tick(float dt, PlayerController p, float yaw, MoveInput input, bool enabled)
        {
            // Dev-only soak: with autoplay, board and take the helm unattended, then sail ahead.
            if (DevOptions.AutoPlay && DevOptions.AutoRaft && Time.unscaledTime >= _autoNext)
            {
                // Autoplay sends at most one board or helm request every half second of unscaled
                // time.
                _autoNext = Time.unscaledTime + 0.5f;
                var auto = Nearby(p);
                if (auto != null && (_rider == null || auto.pilot == null))
                    _net.Send(new UseVesselMsg { id = auto.id, action = _rider == null ? "board" : "helm" });
            }
            if (DevOptions.AutoPlay && DevOptions.AutoRaft && _rider != null)
            {
                // input is a struct copy, so forcing it here does not affect the caller's value.
                input.Forward = 1f; input.Right = 0.1f; enabled = true;
            }
            _view.Tick(dt);
            var r = _rider; var v = r != null ? _view.Pose(r.vesselId) : null;
            // Jump is still tracked while not aboard, so a jump held during boarding does not
            // trigger an immediate leave.
            if (r == null || v == null) { _jumping = input.Jump; return false; }
            if (enabled && input.Jump && !_jumping) _net.Send(new UseVesselMsg { id = v.id, action = "leave" });
            _jumping = input.Jump;
            bool helm = v.pilot == _net.PlayerId;
            // The helmsman always faces the bow.
            if (helm) r.yaw = 0f;
            // Sprint blocks raising the sail. Forward 1 with Sprint gives 0, while Forward -1 with
            // Sprint gives -1.
            _drive.sail = (enabled && helm) ? (input.Sprint ? Math.Min(0f, input.Forward) : input.Forward) : 0f;
            _drive.steer = (enabled && helm) ? input.Right : 0f;
            // Sprint with W/S paddles, and only while the sail is at rest.
            _drive.paddle = (enabled && helm && input.Sprint && v.sail < 0.02f
                && input.Forward != 0f);
            if (enabled && !helm)
            {
                // rel is the camera yaw relative to the hull. Its sine and cosine rotate the input
                // into deck axes.
                float rel = yaw - v.yaw, s = Mathf.Sin(rel), c = Mathf.Cos(rel);
                // The length is at least 1, so partial input is never scaled up and a full
                // diagonal (1, 1) is divided by √2.
                float len = Mathf.Max(1f, Mathf.Sqrt(input.Forward * input.Forward + input.Right * input.Right));
                // Normalize first, then apply the shared multiplier; diagonal speed must stay bounded.
                float nextX = r.x + (c * input.Right - s * input.Forward) / len * VesselRules.WalkSpeed * p.SpeedMultiplier * dt;
                float nextZ = r.z + (-s * input.Right - c * input.Forward) / len * VesselRules.WalkSpeed * p.SpeedMultiplier * dt;
                // Objects on deck are solid: only step when the route to the next spot is clear.
                if (VesselRules.OnDeck(nextX, nextZ, 0.3f)
                    && VesselRules.DeckRouteClear(new DeckPoint(r.x, r.z), new DeckPoint(nextX, nextZ),
                        (x, z, radius) => _objectBlocked != null && _objectBlocked(v.id, x, z, radius)))
                { r.x = nextX; r.z = nextZ; }
                r.yaw = rel;
            }
            // The player's world position comes from the rider at deck height 0. Foot physics
            // state is overwritten below every aboard tick.
            Vec3f o = VesselRules.ToWorld(v, r.x, r.z, 0f);
            p.X = o.X;
            p.Y = o.Y;
            p.Z = o.Z;
            p.Yaw = v.yaw + r.yaw;
            p.Swimming = false;
            p.SetStance("stand");
            p.OnGround = true;
            p.VelX = p.VelY = p.VelZ = 0f;
            p.Anim = (enabled && !helm && (input.Forward != 0f || input.Right != 0f)) ? "walk" : "idle";
            return true;
        }

        public bool SendControl()
        {
            // Returns false when not aboard. The pilot check uses the stored server state rather
            // than the view pose.
            if (_rider == null) return false;
            var r = _rider;
            _states.TryGetValue(r.vesselId, out VesselState v);
            if ((v != null ? v.pilot : null) == _net.PlayerId)
                _net.Send(new DriveVesselMsg { sail = _drive.sail, steer = _drive.steer, paddle = _drive.paddle });
            else _net.Send(new MoveOnVesselMsg { x = r.x, z = r.z, yaw = r.yaw });
            return true;
        }

        public VesselState Pick(Vec3f origin, Vec3f dir, float max, PlayerController p)
        {
            VesselState best = null;
            foreach (var known in _states.Values)
            {
                var v = _view.Pose(known.id);
                if (v == null) continue;
                // max drops to each accepted hit's distance before the next vessel is tested, and
                // a hit also needs the body within 2.9 units.
                float? d = VesselCombat.Ray(v, origin, dir, max);
                if (d.HasValue && VesselCombat.BodyDistance(v, new Vec3f(p.X, p.Y, p.Z), GameConfig.PlayerHeight) <= 2.8999999f) { best = v; max = d.Value; }
            }
            return best;
        }

        private VesselState Nearby(PlayerController p)
        {
            // When aboard, the rider's own vessel is returned at any distance, or null if it is
            // missing from the states.
            if (_rider != null) { _states.TryGetValue(_rider.vesselId, out VesselState mine); return mine; }
            VesselState best = null; float bd = 4f;
            foreach (var v in _states.Values)
            {
                // Board range is a body distance, like every other prompt, so a raft level with
                // your body counts as close.
                float floorDy = Math.Max(0f, Math.Max(v.y - p.Y - GameConfig.PlayerHeight, p.Y - v.y));
                float d = Mathf.Sqrt((v.x - p.X) * (v.x - p.X) + (v.z - p.Z) * (v.z - p.Z) + floorDy * floorDy);
                if (d < bd) { bd = d; best = v; }
            }
            return best;
        }

        public bool Interact(PlayerController p)
        {
            var v = Nearby(p); if (v == null) return false;
            // Not aboard boards. Aboard and piloting releases the helm. Aboard without piloting
            // takes the helm.
            _net.Send(new UseVesselMsg { id = v.id, action = _rider != null ? (v.pilot == _net.PlayerId ? "release" : "helm") : "board" });
            return true;
        }

        public string Hint(PlayerController p)
        {
            var v = Nearby(p); if (v == null) return null;
            return _rider == null ? "E board raft" : (v.pilot == _net.PlayerId
                ? "W/S sail · A/D steer · Shift+W/S paddle · E release helm · Space leave"
                : "E take helm · Space leave");
        }

        public bool ShowGhost(PlayerController p, float yaw, double now)
        {
            // A few meters ahead of the player, floating on the water there.
            float x = p.X - Mathf.Sin(yaw) * 3f, z = p.Z - Mathf.Cos(yaw) * 3f;
            float y = VesselRules.FloatHeight(_terrain, x, z, now);
            var pose = new VesselPose { x = x, y = y, z = z, yaw = yaw };
            // Only offer a spot within body reach and on clear water.
            float dy = Math.Max(0f, Math.Max(y - p.Y - GameConfig.PlayerHeight, p.Y - y));
            // The spot must be within LaunchRange by body distance and pass the water test with
            // the prop fence.
            bool clear = Math.Sqrt(Math.Pow(x - p.X, 2) + Math.Pow(z - p.Z, 2) + dy * dy) <= VesselRules.LaunchRange
                && VesselRules.WaterClear(_terrain, pose, _blocked);
            // Another vessel close by blocks the launch too.
            foreach (var v in _states.Values)
                if (Math.Sqrt(Math.Pow(v.x - x, 2) + Math.Pow(v.z - z, 2)) < 5.0) clear = false;
            // The ghost is shown either way, with its clear flag, but only a clear pose is kept
            // for Launch.
            _launch = clear ? pose : null;
            _view.ShowGhost(pose, clear);
            return clear;
        }
        public void HideGhost() { _launch = null; _view.HideGhost(); }
        /// <summary>
        /// Sends nothing when there is no clear ghost. A sent launch keeps the pose until HideGhost
        /// or a blocked ShowGhost clears it.
        /// </summary>
        public void Launch(int slot)
        {
            if (_launch != null) _net.Send(new LaunchVesselMsg { slot = slot, x = _launch.x, z = _launch.z, yaw = _launch.yaw });
        }
    }
}
