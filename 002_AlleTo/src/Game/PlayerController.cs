using System;
using System.Collections.Generic;
using AlleTo.Core;

namespace AlleTo.Game
{
    /// <summary>
    /// Surface-walking character controller. Yaw turns toward the camera or the
    /// movement direction, and acceleration eases the body in and out of walk/run
    /// speed. Trees act as solid columns. Movement is relative to the camera yaw.
    /// </summary>
    public sealed class PlayerController
    {
        private const float ChopTime = 0.45f;

        /// <summary>Throw gesture duration in seconds.</summary>
        public const float ThrowTime = 0.40f;

        private const float GroundAccel = 14f;
        private const float AirAccel = 3f;
        private const float WaterAccel = 5f;
        private const float GroundSnap = 0.45f;
        private const float TurnRate = 12f;
        private readonly TerrainSampler _terrain;
        private readonly TreeIndex _trees;
        private readonly StructureIndex _structures;
        private float _chopTimer;
        private float _throwTimer;
        private float _airTime;
        private bool _prevSprint;
        private bool _prevJump;
        private bool _jumpLatched;
        /// <summary>
        /// True when the last <see cref="Update"/> moved the body at sprint speed.
        /// Only <see cref="Update"/> sets it.
        /// </summary>
        public bool Sprinting { get; private set; }

        /// <summary>
        /// Debug-only free observer mode. It keeps the normal look controls, but skips
        /// ground and tree collision and spends no stamina.
        /// </summary>
        public bool Flying { get; private set; }
        public const float FlySpeed = 12f;
        public const float FlySprintFactor = 5f;
        private const float FlyAccel = 8f;
        private const float FlyLimit = 50000f;

        public float X, Y, Z;
        public float VelX, VelY, VelZ;
        public float Yaw;
        public bool OnGround = true;
        public bool Swimming;
        public bool Dead;
        public Stamina Stamina;
        // Debug-only speed scale: normal play keeps this at 1.
        public float SpeedMultiplier = 1f;

        /// <summary>
        /// Sea clock in milliseconds, used for the wave height while swimming. It starts
        /// at the wall clock.
        /// </summary>
        public double WaterTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Trees and structures may be null, which turns off their collision and surfaces. Terrain
        /// is required.
        /// </summary>
        public PlayerController(TerrainSampler terrain, TreeIndex trees, StructureIndex structures = null)
        {
            _terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
            _trees = trees;
            _structures = structures;
        }

        /// <summary>Ground height at a point. It is the terrain, or the structure surface
        /// under the feet, raised by any resource node beneath.</summary>
        public float GroundAt(float x, float z, float feetY)
        {
            // With no structures, the ground is the bare terrain height. Otherwise the structure
            // surface under the given feet height takes part, so a floor above can count only when
            // the feet are near it.
            float g = _structures == null || _structures.Count == 0
                ? _terrain.HeightAt(x, z) : Building.SurfaceHeightAt(_structures, _terrain, x, z, feetY);
            // Resource nodes count as ground too, so a body walks on top of them.
            // GroundAt only ever lifts.
            if (Nodes != null)
            {
                float n = Nodes.SurfaceAt(x, z, feetY);
                if (n > g) g = n;
            }
            return g;
        }
        /// <summary>Footstep sound cue for the surface under the body.</summary>
        public string FootstepCue => AudioRules.FootstepCue(
            _terrain.HeightAt(X, Z) - _terrain.SeaLevel,
            _terrain.VegetationAt(X, Z));
        public bool IsChopping => _chopTimer > 0f;
        public bool IsThrowing => _throwTimer > 0f;
        public string Anim = "idle";

        /// <summary>Starts the throw gesture, cancels a chop and faces the given yaw.</summary>
        public void TriggerThrow(float faceYaw)
        {
            _throwTimer = ThrowTime;
            _chopTimer = 0f;
            Yaw = faceYaw;
        }

        /// <summary>Places the body at the given position and clears its velocity.</summary>
        public void SnapTo(float x, float y, float z, float? yaw = null)
        {
            X = x; Y = y; Z = z;
            VelX = VelY = VelZ = 0f;
            if (yaw.HasValue) Yaw = yaw.Value;
            UpdateWaterState();
            // Feet within a small margin of the ground count as grounded, so the next
            // tick does not start with a tiny fall.
            float g = GroundAt(x, z, y);
            // The 0.05 margin matches the one SetFlying uses, so a snapped or landed body starts
            // grounded. A swimming body is never grounded.
            OnGround = !Swimming && y <= g + 0.05f;
        }

        /// <summary>
        /// Starts the chop gesture and faces the given yaw. A missed swing and a hit
        /// both use it.
        /// </summary>
        public void TriggerChop(float faceYaw)
        {
            _chopTimer = ChopTime;
            Yaw = faceYaw;
        }

        public float Height => GameConfig.StanceHeight(Stance);
        public bool IsProne => Stance == "prone";
        public string Stance { get; private set; } = "stand";
        public void SetStance(string stance) =>
            Stance = GameConfig.IsStance(stance) ? stance : "stand";

        /// <summary>
        /// Toggles crouch and prone. A fresh jump or sprint press rises to standing.
        /// Returns true when a jump press was spent on rising.
        /// </summary>
        private bool UpdateStance(MoveInput input)
        {
            // Edges are taken before the swimming early return, so entering water does not leave a
            // stale press to fire on the next tick.
            bool sprintEdge = input.Sprint && !_prevSprint;
            bool jumpEdge = input.Jump && !_prevJump;
            _prevSprint = input.Sprint;
            _prevJump = input.Jump;

            if (Swimming)
            {
                Stance = "stand";
                return false;
            }
            // Crouch wins over prone when both come in one tick. Pressing the current stance again
            // returns to standing.
            if (input.Crouch) Stance = Stance == "crouch" ? "stand" : "crouch";
            else if (input.Prone) Stance = Stance == "prone" ? "stand" : "prone";
            else if (Stance != "stand" && (jumpEdge || sprintEdge))
            {
                Stance = "stand";
                // Only a jump press is reported as spent. A sprint press stands the body up and
                // then sprints in the same tick.
                return jumpEdge;
            }
            return false;
        }

        private readonly List<TreeDef> _near = new List<TreeDef>(32);
        /// <summary>Deployables that block the body's movement.</summary>
        public DeployableIndex Obstacles;
        /// <summary>Resource nodes that block the body and count as ground.</summary>
        public NodeIndex Nodes;
        public float CameraPitch;
        /// <summary>Aiming posture: the body faces the camera and plays the aim animation.</summary>
        public bool Aiming;

        /// <summary>Switches free flight on or off and clears velocity, timers and stance.</summary>
        public void SetFlying(bool on)
        {
            // Repeating the current state does nothing, so velocity and timers are not cleared
            // again.
            if (Flying == on) return;
            Flying = on;
            VelX = VelY = VelZ = 0f;
            _chopTimer = _throwTimer = 0f;
            _airTime = 0f;
            Stance = "stand";
            if (on)
            {
                OnGround = false;
                Swimming = false;
                return;
            }
            UpdateWaterState();
            // Leaving flight settles the swim and ground state at the current height. A body high
            // in the air starts falling on the next tick.
            OnGround = !Swimming && Y <= GroundAt(X, Z, Y) + 0.05f;
        }

        public void Update(float dt, MoveInput input, float cameraYaw, double nowMs = 0)
        {
            _chopTimer = Math.Max(0f, _chopTimer - dt);
            _throwTimer = Math.Max(0f, _throwTimer - dt);
            Sprinting = false;
            // Death ends flight first, so the dead branch below always runs on a walking body.
            if (Dead && Flying) SetFlying(false);

            // A dead body stays put: no movement, no gestures, standing stance.
            if (Dead)
            {
                VelX = VelY = VelZ = 0f;
                _chopTimer = _throwTimer = 0f;
                Anim = "dead";
                Stance = "stand";
                // Edges are cleared so a key held through death does not count as a fresh press
                // after revival.
                _prevSprint = _prevJump = false;
                return;
            }

            if (Flying)
            {
                UpdateFlying(dt, input, cameraYaw);
                return;
            }

            // The rise consumes the jump press, so the body stands this tick and does not also
            // jump.
            if (UpdateStance(input)) _jumpLatched = true; // same-frame rise+jump consumes the keydown
            // A held jump key jumps only once. The latch clears only when the key is
            // actually released.
            if (!input.Jump) _jumpLatched = false;
            else if (_jumpLatched) input.Jump = false;
            bool upright = Stance == "stand";

            // While swimming, the camera pitch shortens the horizontal forward
            // component. Ashore, forward is flat.
            float yawSin = (float)Math.Sin(cameraYaw), yawCos = (float)Math.Cos(cameraYaw);
            // Looking 60 degrees down halves the horizontal forward speed while swimming. The rest
            // of the stick goes into the vertical swim axis.
            float fwdX = -yawSin * (Swimming ? (float)Math.Cos(CameraPitch) : 1f), fwdZ = -yawCos * (Swimming ? (float)Math.Cos(CameraPitch) : 1f);
            float rgtX = yawCos, rgtZ = -yawSin;
            float wx = fwdX * input.Forward + rgtX * input.Right;
            float wz = fwdZ * input.Forward + rgtZ * input.Right;
            float wmag = GameMath.Hypot(wx, wz);
            bool hasInput = wmag > 0.001f;
            // Ashore, any input is set to unit length, so a light stick push still walks at full
            // speed. In water, only input above 1 is scaled down, so partial input swims slower.
            if (hasInput && (!Swimming || wmag > 1f)) { wx /= wmag; wz /= wmag; }

            // Sprint needs the standing posture, movement input, no water and
            // stamina to spend.
            bool sprint = upright && input.Sprint && hasInput && !Swimming
                && (Stamina == null || Stamina.CanSprint);
            // Ground height before the move, used to measure the rise a sprint climbs.
            float prevGround = sprint && Stamina != null ? GroundAt(X, Z, Y) : 0f;
            // Speeds are in metres per second: swim 2.5, prone 0.9, crouch 2.2, sprint 7.5, walk
            // 4.5. Crouch and prone ignore the sprint flag for speed.
            float speed = Swimming ? GameConfig.SwimSpeed : (Stance == "prone" ? GameConfig.ProneSpeed : (Stance == "crouch" ? GameConfig.CrouchSpeed : (sprint ? GameConfig.SprintSpeed : GameConfig.WalkSpeed)));
            // A zero or negative multiplier falls back to 1, so it can never freeze or reverse
            // movement.
            speed *= SpeedMultiplier > 0f ? SpeedMultiplier : 1f;
            // Water and air respond more slowly than ground.
            float accel = Swimming ? WaterAccel : (OnGround ? GroundAccel : AirAccel);
            // Frame-rate independent easing. With ground accel 14 and dt 0.1, a2 is about 0.75, so
            // three quarters of the gap to the target is closed.
            float a2 = 1f - (float)Math.Exp(-accel * dt);
            float tgtX = hasInput ? wx * speed : 0f;
            float tgtZ = hasInput ? wz * speed : 0f;
            VelX += (tgtX - VelX) * a2;
            VelZ += (tgtZ - VelZ) * a2;

            float preX = X, preZ = Z;
            X += VelX * dt;
            Z += VelZ * dt;
            // Collision order is trees, nodes, structures, deployables, then the world bounds. A
            // later pass can push the body back into an earlier blocker within the same tick.
            CollideTrees();
            // Blockers collide against the current stance's body height.
            float bodyHeight = Height;
            if (Nodes != null) Nodes.Collide(ref X, ref Z, ref VelX, ref VelZ, Y, GameConfig.PlayerRadius, bodyHeight);
            // Structures block the body as a cylinder of its radius.
            if (_structures != null && _structures.Count > 0)
                Building.CollideCylinder(_structures, _terrain, ref X, ref Z, Y, GameConfig.PlayerRadius, bodyHeight);
            if (Obstacles != null) Obstacles.Collide(ref X, ref Z, ref VelX, ref VelZ, Y, GameConfig.PlayerRadius, bodyHeight);
            _terrain.ClampToBounds(ref X, ref Z, 0.5f);
            if (sprint)
            {
                // Sprint stamina pays for the distance actually moved and the ground risen.
                Sprinting = true;
                if (Stamina != null)
                {
                    // Cost uses the distance actually moved after collision, so sprinting into a
                    // wall costs nothing.
                    float moved = GameMath.Hypot(X - preX, Z - preZ);
                    // Without movement no ground is sampled. A negative rise on a descent is
                    // passed through to SprintCost as it stands.
                    float ground = moved > 0f ? GroundAt(X, Z, Y) - prevGround : 0f;
                    Stamina.SpendSprint(moved, nowMs, ground);
                }
            }
            UpdateWaterState();

            float groundY = GroundAt(X, Z, Y);
            if (Swimming)
            {
                // Wave height uses the local water depth, which is sea level minus the terrain
                // height.
                float waveHeight = WaterRules.Height(X, Z, WaterTimeMs,
                    _terrain.SeaLevel, _terrain.SeaLevel - _terrain.HeightAt(X, Z));
                float swimAxis = (input.Jump ? 1f : 0f) - (input.Down ? 1f : 0f)
                    + input.Forward * (float)Math.Sin(CameraPitch);
                SwimVerticalState swim = WaterRules.Vertical(Y, VelY, dt,
                    Math.Max(-1f, Math.Min(1f, swimAxis)) * SpeedMultiplier,
                    waveHeight, groundY);
                Y = swim.Y; VelY = swim.Velocity;
                OnGround = false;
            }
            else
            {
                if (OnGround && input.Jump)
                {
                    // Jump speed 6 against gravity 20 gives a peak of about 0.9 m after 0.3 s.
                    VelY = GameConfig.JumpVelocity;
                    OnGround = false;
                    _jumpLatched = true;
                }
                // Gravity applies only while airborne. A grounded body stays at VelY 0 unless a
                // jump set it.
                if (!OnGround) VelY -= GameConfig.Gravity * dt;
                Y += VelY * dt;
                if (Y <= groundY)
                {
                    Y = groundY; VelY = 0f; OnGround = true;
                }
                else if (OnGround && VelY <= 0f && Y - groundY < GroundSnap)
                {
                    // Stay snapped over a slight decline so a run does not flicker
                    // between ground and air. No downward velocity or air time
                    // builds up from this.
                    Y = groundY;
                }
                else OnGround = false;
            }
            // Air time drives the jump animation. The 0.15 s grace stops short drops from showing
            // as a jump.
            _airTime = OnGround || Swimming ? 0f : _airTime + dt;



            // Horizontal speed after collision, so pushing against a blocker reads as idle rather
            // than run.
            float horizontalSpeed = GameMath.Hypot(VelX, VelZ);
            // Chopping, throwing or aiming turns the body toward the camera.
            // Otherwise the body faces its movement.
            if (_chopTimer > 0f || _throwTimer > 0f || Aiming) Yaw = GameMath.TurnToward(Yaw, cameraYaw, 18f, dt);
            else if (hasInput && horizontalSpeed > 0.3f) Yaw = GameMath.TurnToward(Yaw, (float)Math.Atan2(-VelX, -VelZ), TurnRate, dt);
            Yaw = GameMath.WrapAngle(Yaw);

            // Throw and chop hold until their timers run out. After that, the
            // movement state decides.
            if (_throwTimer > 0f) Anim = "throw";
            else if (_chopTimer > 0f) Anim = "chop";
            else if (Aiming) Anim = "aim";
            else if (Swimming) Anim = "swim";
            else if (!OnGround && (VelY > 0f || _airTime > 0.15f)) Anim = "jump";
            else if (horizontalSpeed > 5.175f) Anim = "run";
            else if (horizontalSpeed > 0.4f) Anim = "walk";
            else Anim = "idle";
        }

        private void UpdateFlying(float dt, MoveInput input, float cameraYaw)
        {
            // The toggle edge must not double as a movement edge when flight ends.
            _prevSprint = input.Sprint;
            // Edges are recorded during flight, so the key that ends flight is not seen as a fresh
            // jump or sprint press afterwards.
            _prevJump = input.Jump;
            _jumpLatched = false;
            Stance = "stand";
            Swimming = false;
            OnGround = false;
            _airTime = 0f;
            float yawSin = (float)Math.Sin(cameraYaw), yawCos = (float)Math.Cos(cameraYaw);
            // Jump and Down move straight up and down. The look pitch tilts the
            // forward direction.
            float pitch = CameraPitch;
            float sinP = (float)Math.Sin(pitch), cosP = (float)Math.Cos(pitch);
            float fwdX = -yawSin * cosP, fwdY = sinP, fwdZ = -yawCos * cosP;
            float rgtX = yawCos, rgtZ = -yawSin;
            float v = (input.Jump ? 1f : 0f) - (input.Down ? 1f : 0f);
            float x = fwdX * input.Forward + rgtX * input.Right;
            // Forward tilt and Jump/Down add together. The length clamp below keeps diagonal
            // flight no faster than straight flight.
            float y = fwdY * input.Forward + v;
            float z = fwdZ * input.Forward + rgtZ * input.Right;
            float mag = (float)Math.Sqrt(x * x + y * y + z * z);
            if (mag > 1f) { x /= mag; y /= mag; z /= mag; }
            float speed = FlySpeed * (input.Sprint ? FlySprintFactor : 1f);
            float a = 1f - (float)Math.Exp(-FlyAccel * dt);
            VelX += (x * speed - VelX) * a;
            VelY += (y * speed - VelY) * a;
            VelZ += (z * speed - VelZ) * a;
            X += VelX * dt;
            Y += VelY * dt;
            Z += VelZ * dt;
            // Flight ignores the terrain bounds. Only the ±50000 box limits it.
            X = Clamp(X, -FlyLimit, FlyLimit);
            Y = Clamp(Y, -FlyLimit, FlyLimit);
            Z = Clamp(Z, -FlyLimit, FlyLimit);
            Yaw = GameMath.WrapAngle(cameraYaw);
            Anim = "idle";
        }

        private static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>Re-reads whether the body is in water deep enough to swim. It is
        /// called after every position change.</summary>
        private void UpdateWaterState()
        {
            float sea = _terrain.SeaLevel;
            // Swimming needs ground more than 1.4 m below sea level and feet no higher than 0.5 m
            // above it. Shallow water stays walkable.
            Swimming = GroundAt(X, Z, Y) < sea - 1.4f && Y <= sea + 0.5f;
        }

        private void CollideTrees()
        {
            if (_trees == null) return;
            _trees.QueryStandingNear(X, Z, 2f, _near);
            for (int i = 0; i < _near.Count; i++)
            {
                TreeDef t = _near[i];
                // The vertical window of 2 m below to 6 m above the tree base lets a body pass
                // over or under a tree.
                if (Y > t.y + 6f) continue; // far above the tree
                if (Y < t.y - 2f) continue;
                // Bodies stop at the trunk radius plus the body radius.
                float rr = TreeIndex.TrunkRadius(t) + GameConfig.PlayerRadius;
                float dx = X - t.x, dz = Z - t.z;
                float d2 = dx * dx + dz * dz;
                if (d2 >= rr * rr) continue;
                float d = (float)Math.Sqrt(d2);
                if (d < 0.0001f)
                {
                    // Exactly coincident: push out along +x.
                    X = t.x + rr; continue;
                }
                // Scaling the offset by (rr - d)/d moves the body exactly onto the collision
                // circle.
                float push = (rr - d) / d;
                X += dx * push; Z += dz * push;
                // Cancel only the velocity driving into the trunk, not sideways
                // movement, so sliding along a trunk does not damp motion.
                float ux = dx / d, uz = dz / d;
                float into = VelX * ux + VelZ * uz;
                // Only a negative dot product, meaning motion toward the trunk, is removed. Motion
                // away from the trunk is kept.
                if (into < 0f) { VelX -= into * ux; VelZ -= into * uz; }
            }
        }
    }
}
