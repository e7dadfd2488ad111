/*
 * Prices a repair as the damaged share of the construction recipe, which is looked up by material
 * (default "wood") and type.
 */
using System;
using System.Collections.Generic;

namespace AlleTo.Core
{
    // Repairing costs the materials for the missing health fraction of the
    // structure's construction recipe.
    public static class RepairRules
    {
        public static Dictionary<string, int> Cost(StructureState s)
        {
            var recipe = Items.RecipeById((s.material ?? "wood") + "_" + s.type);
            if (recipe == null) return null;
            var missing = Math.Max(0, Math.Min(1.0, (double)(GameConfig.StructureMaxHp(s.type, s.material) - s.hp) / GameConfig.StructureMaxHp(s.type, s.material)));
            var cost = new Dictionary<string, int>();
            if (missing == 0) return cost;
            // Each input is rounded up per crafted unit. A cost of 10, Count 1 and 250 of 1000 hp
            // gives ceil(7.5) = 8. Full health gives an empty map.
            foreach (var kv in recipe.Cost) cost[kv.Key] = (int)Math.Ceiling(kv.Value * missing / recipe.Count);
            return cost;
        }
    }
}
