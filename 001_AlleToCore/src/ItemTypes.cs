using System;
using System.Collections.Generic;

namespace AlleTo.Core
{
    /// <summary>An inventory stack: item id and count, with the optional water and fuel remainders.</summary>
    [Serializable]
    public sealed class ItemStack
    {
        public string id;
        public int count;
        /// <summary>
        /// Null when the stack carries no water value; fuel below follows the same rule.
        /// </summary>
        public int? water;
        public double? fuel;

        public ItemStack()
        {
        }

        public ItemStack(string id, int count)
        {
            this.id = id;
            this.count = count;
        }

        public override string ToString()
        {
            return id + " x" + count;
        }
    }

    /// <summary>What eating an item restores.</summary>
    public sealed class FoodValue
    {
        public int Food;
        public int Water;
        public int Health;

        public FoodValue()
        {
        }

        public FoodValue(int food, int water, int health)
        {
            Food = food;
            Water = water;
            Health = health;
        }
    }

    /// <summary>
    /// One item definition (spec §4.15): drives inventory rendering, tooltips, resource
    /// gathering and crafting. Item definitions are pure data.
    /// </summary>
    public sealed class ItemDef
    {
        public string Id;
        public string Name;
        public string Kind;                // "resource" | "tool" | "recipe"
        public string Icon;
        public string Structure;           // recipe output: structure type
        public string Material;            // recipe output: structure material
        public string Ranged;              // tool ranged mode: "sling" | "crossbow"
        public string Vessel;              // recipe output: vessel kind
        public string Deployable;          // recipe output: deployable type (spec §4.15c)
        public string Armor;               // armour slot (spec §4.24): head | chest | legs | feet
        public double ArmorReduction;      // per-piece damage reduction, full durability
        public double ArmorSlow;           // per-piece move-speed penalty, full durability
        public int Stack;                  // 0|1 = non-stacking
        public double Damage;              // melee damage to players; 0 = fists
        public float Reach;                // melee reach; 0 = unarmed reach
        public bool HarvestsTrees;
        public bool HarvestsRocks;
        public bool Throwable;
        public float GatherMultiplier;     // 0 → no tier differentiation
        public double StructureDamage;
        public FoodValue FoodValue;                // survival food/water/health restore; null = not food
        public string CooksInto;                   // campfire (spec §4.17): cooked output stack id
        public int CookSeconds;
        public string SmeltsInto;          // furnace (spec §4.17d): smelted output stack id
        public int FuelSeconds;
        public bool Permanent;
        public string Description;

        /// <summary>Melee damage the held item deals; fists when nothing (or nothing damaging) is held.</summary>
        public static double MeleeDamage(ItemDef held)
        {
            // !(Damage > 0) also treats negative and NaN as unset, so those fall back to
            // FistDamage (4).
            return held == null || !(held.Damage > 0) ? GameConfig.FistDamage : held.Damage;
        }

        public static float MeleeReach(ItemDef held)
        {
            // Same rule for reach: 0, negative or NaN gives MeleeRange (2.6).
            return held == null || !(held.Reach > 0) ? GameConfig.MeleeRange : held.Reach;
        }

        /// <summary>Per-item gather multiplier (spec §4.15a): multiplies every yield of this hit; 1 when unset.</summary>
        public static float Gather(ItemDef held)
        {
            return held == null || !(held.GatherMultiplier > 0) ? 1f : held.GatherMultiplier;
        }
    }



    /// <summary>A crafting recipe: inputs are consumed, an output item is produced.</summary>
    public sealed class Recipe
    {
        public string Id;
        public string Output;
        public int Count;
        /// <summary>
        /// Ingredient item id → count consumed.
        /// </summary>
        public IReadOnlyDictionary<string, int> Cost;
        public string Station;             // required crafting station, if any
    }
}
