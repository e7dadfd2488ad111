using System;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;

namespace AlleTo.Game
{
    /// <summary>
    /// Third-person camera with a first-person toggle.
    /// </summary>
    public sealed class CameraRig
    {
        /// <summary>
        /// Pitch limits in radians, roughly -77 to +72 degrees.
        /// </summary>
        private const float PitchMin = -1.35f;
        private const float PitchMax = 1.25f;
        private const float ShoulderHeight = 1.6f;
        private const float ShoulderRight = 0.45f;
        private const float EyeHeight = 1.62f;
        private const float MinDistance = 2f;
        private const float MaxDistance = 9f;
        /// <summary>Scroll-wheel zoom step in metres per notch.</summary>
        private const float ZoomPerNotch = 0.5f;
        private const float TerrainClearance = 0.3f;
        private const float WaterClearance = 0.25f;
        private const float StanceEase = 12f; // exp constant for the eye drop

        private static readonly float StandEye = GameConfig.StanceEyeHeight("stand");

        private readonly TerrainSampler _terrain;

        public float Yaw;
        public float Sensitivity = 0.022f;
        public bool FirstPerson;

        /// <summary>Head height above the feet, descending toward the current stance's value.</summary>
        public float EyeHeightNow => _eye;
        public float Pitch = -0.12f;
        public float Distance = 4.5f;
        public string Stance = "stand";

        // Camera position computed by the last Update.
        public float CamX;
        public float CamY;
        public float CamZ;

        private float _currentDistance = 4.5f;
        private float _eye = StandEye;

        public CameraRig(TerrainSampler terrain)
        {
            _terrain = terrain;
        }

        // Raw mouse-look.
        public void Look(Vector2 delta)
        {
            // Moving the mouse right lowers yaw; the result is wrapped so yaw never drifts without
            // bound.
            Yaw = GameMath.WrapAngle(Yaw - delta.x * Sensitivity);
            Pitch = Mathf.Clamp(Pitch + delta.y * Sensitivity, PitchMin, PitchMax);
        }

        /// <summary>Scroll-zoom: each notch steps the follow distance by a fixed amount, clamped; a no-op in first person.</summary>
        public void Zoom(float notches)
        {
            if (FirstPerson || notches == 0f)
            {
                return;
            }
            Distance = Mathf.Clamp(Distance - notches * ZoomPerNotch, MinDistance, MaxDistance);
        }

        /// <summary>Switches between first- and third-person views.</summary>
        public void ToggleView()
        {
            FirstPerson = !FirstPerson;
        }

        /// <summary>Places the camera behind the shoulder; terrain along the arm shortens it with a 0.4 m floor.</summary>
        public void Update(float dt, float fx, float fy, float fz)
        {
            var cp = (float)Math.Cos(Pitch);
            var sp = (float)Math.Sin(Pitch);
            var sy = (float)Math.Sin(Yaw);
            var cy = (float)Math.Cos(Yaw);

            // Aim direction from yaw and pitch.
            var dirX = -sy * cp;
            var dirY = sp;
            var dirZ = -cy * cp;

            var targetEye = GameConfig.StanceEyeHeight(Stance);
            // Framerate-independent ease: about 1 - e^-0.2, 18% of the gap, per 60 Hz frame; a
            // step of zero or less snaps straight to the target.
            _eye = dt > 0f ? _eye + (targetEye - _eye) * (1f - (float)Math.Exp(-StanceEase * dt)) : targetEye;
            // Snaps the last 2 mm so the ease ends exactly.
            if (Math.Abs(_eye - targetEye) < 0.002f)
            {
                _eye = targetEye;
            }
            // Offset of the current stance from standing, applied to the fixed eye and shoulder
            // heights.
            var eyeDelta = _eye - StandEye;

            if (FirstPerson)
            {
                var eye = EyeHeight + eyeDelta;
                CamX = fx;
                CamY = fy + eye;
                CamZ = fz;
                CamY = KeepAboveWater(CamY, fy + eye);
                return;
            }

            var rightX = cy;
            var rightZ = -sy;
            var headX = fx + rightX * ShoulderRight;
            var headY = fy + ShoulderHeight + eyeDelta;
            var headZ = fz + rightZ * ShoulderRight;

            var dist = Distance;
            // Samples the arm at twelve points; at the first one below terrain, the arm is cut
            // back to the sample before it, but never shorter than 0.4 m.
            for (var k = 1; k <= 12; k++)
            {
                var t = Distance * k / 12f;
                var x = headX - dirX * t;
                var y = headY - dirY * t;
                var z = headZ - dirZ * t;
                if (y < _terrain.HeightAt(x, z) + TerrainClearance)
                {
                    dist = Math.Max(0.4f, (k - 1) * Distance / 12f);
                    break;
                }
            }
            if (dist < _currentDistance)
            {
                // Retract instantly so the camera never sits inside terrain.
                _currentDistance = dist;
            }
            else
            {
                // Grows back smoothly at rate 4/s toward the clear distance.
                _currentDistance += (dist - _currentDistance) * (1f - (float)Math.Exp(-4f * dt));
            }

            CamX = headX - dirX * _currentDistance;
            CamY = headY - dirY * _currentDistance;
            CamZ = headZ - dirZ * _currentDistance;
            // Final clamp, since terrain can rise between the arm samples.
            var terrainY = _terrain.HeightAt(CamX, CamZ);
            if (CamY < terrainY + TerrainClearance)
            {
                CamY = terrainY + TerrainClearance;
            }
            CamY = KeepAboveWater(CamY, headY);
        }

        // While the head is above the sea surface, keep the camera from dipping underwater.
        private float KeepAboveWater(float y, float headY)
        {
            var sea = _terrain.SeaLevel;
            if (headY > sea && y < sea + WaterClearance)
            {
                return sea + WaterClearance;
            }
            return y;
        }
        public void Apply(Camera camera)
        {
            if (camera == null)
            {
                return;
            }
            var rotation = Quaternion.Euler(-Pitch * Mathf.Rad2Deg, GameSpace.YawToUnityDegrees(Yaw), 0f);
            camera.transform.SetPositionAndRotation(GameSpace.ToUnity(CamX, CamY, CamZ), rotation);
        }
    }
}
