using System;
using AlleTo.Core;

namespace AlleTo.Game
{
    /// <summary>
    /// Client-side stamina meter. A swing needs 5 stamina, a throw needs 10, and
    /// sprinting needs a positive value. Draining the meter to zero exhausts it. While
    /// exhausted, all three actions are refused until regeneration brings the meter
    /// back to 15. The server's value is applied through <see cref="ApplyServer"/>.
    /// </summary>
    public sealed class Stamina
    {
        private const float SnapThreshold = 12f;

        private double _lastSpendMs = double.NegativeInfinity;

        public float Max
        {
            get { return GameConfig.StaminaMax; }
        }

        public float Value { get; private set; } = GameConfig.StaminaMax;
        public bool Exhausted { get; private set; }

        public bool CanSprint
        {
            // Sprint needs only a positive value. Sprint costs are per metre, so they can drain
            // the meter to exactly zero.
            get { return !this.Exhausted && this.Value > 0f; }
        }

        public bool CanSwing
        {
            get { return !this.Exhausted && this.Value >= GameConfig.StaminaSwingCost; }
        }

        public bool CanThrow
        {
            get { return !this.Exhausted && this.Value >= GameConfig.ThrowStaminaCost; }
        }

        public void Reset()
        {
            this.Value = this.Max;
            this.Exhausted = false;
            this._lastSpendMs = double.NegativeInfinity;
        }

        /// <summary>Spends the given cost. Draining the meter to zero sets
        /// <see cref="Exhausted"/>.</summary>
        public void Spend(float amount, double nowMs)
        {
            // Zero or negative amounts do nothing. They do not refund stamina or delay
            // regeneration.
            if (amount <= 0)
            {
                return;
            }
            this.Value = Math.Max(0f, this.Value - amount);
            // Any real spend restarts the one-second regeneration delay.
            this._lastSpendMs = nowMs;
            if (this.Value <= 0f)
            {
                this.Exhausted = true;
            }
        }

        /// <summary>
        /// Spends the sprint cost for the distance moved plus any upward terrain
        /// <paramref name="groundRise"/>. Nothing is spent without movement.
        /// </summary>
        public void SpendSprint(float meters, double nowMs, float groundRise = 0f)
        {
            if (meters <= 0f) return;
            Spend(StaminaRules.SprintCost(meters, groundRise), nowMs);
        }

        public void SpendSwing(double nowMs)
        {
            Spend(GameConfig.StaminaSwingCost, nowMs);
        }

        public void SpendThrow(double nowMs)
        {
            Spend(GameConfig.ThrowStaminaCost, nowMs);
        }

        /// <summary>Regenerates 10 per second once a second has passed since the last
        /// spend. Exhaustion ends when the meter is back to 15.</summary>
        public void Tick(float dt, double nowMs)
        {
            // The one-second delay is measured from the last spend. Reset sets that time to
            // negative infinity, so regeneration can start right away.
            if (nowMs - this._lastSpendMs >= GameConfig.StaminaRegenDelayMs && this.Value < this.Max)
            {
                // At 10 per second, an empty meter leaves exhaustion after 1.5 s of regeneration,
                // following the 1 s delay.
                this.Value = Math.Min(this.Max, this.Value + (GameConfig.StaminaRegenPerSecond * dt));
            }
            if (this.Exhausted && this.Value >= GameConfig.StaminaResumeAt)
            {
                this.Exhausted = false;
            }
        }

        /// <summary>
        /// Applies the server's value. An exact value, or a difference larger than
        /// <see cref="SnapThreshold"/>, snaps the meter. A smaller difference eases it
        /// halfway. A value of zero exhausts the meter.
        /// </summary>
        public void ApplyServer(float server, bool exact)
        {
            if (float.IsNaN(server))
            {
                return;
            }
            // Server values are clamped to 0..Max before they are compared.
            server = Math.Max(0f, Math.Min(this.Max, server));
            if (exact || Math.Abs(server - this.Value) > SnapThreshold)
            {
                this.Value = server;
            }
            else
            {
                // The ease moves halfway each call. A gap of 10 becomes 5, then 2.5, so repeated
                // small differences converge without jumps.
                this.Value += (server - this.Value) * 0.5f;
            }
            // A zero from the server exhausts the meter even if the local value was still
            // positive.
            if (this.Value <= 0f)
            {
                this.Exhausted = true;
                return;
            }
            if (this.Exhausted && this.Value >= GameConfig.StaminaResumeAt)
            {
                this.Exhausted = false;
            }
        }
    }
}
