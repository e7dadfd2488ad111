/*
 * Maps a weapon name to a fixed ranged ruleset, then turns draw time into a charge fraction that
 * scales damage linearly and moves launch speed from MinSpeed to MaxSpeed. Bow and sling take
 * their numbers from GameConfig. The crossbow's numbers are written inline.
 */
using System;

namespace AlleTo.Core
{
    // Content chooses a ruleset; unknown IDs collapse to the normal bow rather
    // than becoming permissive.
    public static class RangedRules
    {
        public sealed class Definition
        {
            public readonly string Ammo; public readonly float ChargeSeconds, FullDamage, MinSpeed, MaxSpeed, StaminaCost, MinCharge; public readonly int CooldownMs;
            internal Definition(string ammo, float seconds, float damage, float minSpeed, float maxSpeed, float stamina, int cooldown, float minCharge)
            { Ammo = ammo; ChargeSeconds = seconds; FullDamage = damage; MinSpeed = minSpeed; MaxSpeed = maxSpeed; StaminaCost = stamina; CooldownMs = cooldown; MinCharge = minCharge; }
        }
        static readonly Definition Bow = new Definition("arrow", GameConfig.BowChargeSeconds, GameConfig.BowFullDamage, GameConfig.BowMinSpeed, GameConfig.BowMaxSpeed, GameConfig.BowStaminaCost, GameConfig.BowCooldownMs, GameConfig.BowMinCharge);
        static readonly Definition Sling = new Definition("stone", GameConfig.SlingChargeSeconds, GameConfig.SlingFullDamage, GameConfig.SlingMinSpeed, GameConfig.SlingMaxSpeed, GameConfig.SlingStaminaCost, GameConfig.SlingCooldownMs, GameConfig.SlingMinCharge);
        static readonly Definition Crossbow = new Definition("arrow", 1.5f, GameConfig.CrossbowFullDamage, 16.970562f, 63.63961f, 10f, 1500, .1f);
        /// <summary>
        /// Only the exact strings "crossbow" and "sling" select those rules. Null or any other name
        /// gets the bow.
        /// </summary>
        public static Definition For(string weapon) => weapon == "crossbow" ? Crossbow : For(weapon == "sling");
        public static Definition For(bool sling) => sling ? Sling : Bow;
        /// <summary>
        /// Charge, Damage and Speed choose only between bow and sling. A NaN or infinite draw gives
        /// 0. Otherwise the result is seconds/ChargeSeconds clamped to [0,1], so drawing for half
        /// of ChargeSeconds gives 0.5, half of FullDamage and a speed midway.
        /// </summary>
        public static float Charge(float seconds, bool sling = false) { var r = For(sling); return float.IsNaN(seconds) || float.IsInfinity(seconds) ? 0 : Math.Min(1, Math.Max(0, seconds / r.ChargeSeconds)); }
        public static float Damage(float seconds, bool sling = false) { var r = For(sling); return r.FullDamage * Charge(seconds, sling); }
        public static float Speed(float seconds, bool sling = false) { var r = For(sling); return r.MinSpeed + (r.MaxSpeed - r.MinSpeed) * Charge(seconds, sling); }
    }
}
