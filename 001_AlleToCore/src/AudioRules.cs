/*
 * Maps game events to sound cue names and picks which numbered variant of a cue to play. The
 * Actions table, FootstepCue, ImpactCue and AnimalCue each turn an event into a base cue, or null
 * when nothing should play. VariantCount gives how many variants a cue has, and Variant uses that
 * count to choose one that differs from the last.
 */
using System;
using System.Collections.Generic;

namespace AlleTo.Core
{
    public static class AudioRules
    {
        static readonly Dictionary<string,string> Actions = new Dictionary<string,string>{
            {"selectSlot","equip"},{"moveItem","inventory"},{"transfer","inventory"},{"dropItem","inventory"},{"lootBag","inventory"},
            {"openContainer","open"},{"closeContainer","open"},{"craft","craft"},{"eat","eat"},{"drink","drink"},
            {"drinkWaterskin","drink"},{"fillWaterskin","splash"},{"tapTree","gather"},{"skinCreature","gather"},
            {"drawBow","draw"},{"drawSling","draw"},{"castFishing","cast"},{"reelFishing","reel"},
            {"cancelFishing","reel"},{"cancelBow","equip"},{"cancelSling","equip"},{"useDoor","door"},
            {"toggleFire","fire"},{"startTanning","craft"},{"repairStructure","craft"},{"useVessel","wood"},
            {"launchVessel","splash"},{"respawn","respawn"},{"toggleTorch","fire"},{"setHome","ui"}
        };

        public static string FootstepCue(float elevation, float vegetation)
        {
            // Sand wins over vegetation, so low ground is always sand.
            if (elevation <= 2.4384f) return "step_sand";
            // For example, elevation 5 with vegetation .2 gives gravel, while vegetation .35 gives
            // grass.
            return elevation >= 9f || vegetation >= .35f ? "step_grass" : "step_gravel";
        }
        public static int VariantCount(string cue)
        {
            switch (cue)
            {
                case "animal_bear": return 2; case "stone": case "flesh": case "build": case "step_grass": case "step_gravel": case "land": case "step": return 5;
                case "step_sand": return 6; case "inventory": case "swing": case "open": case "door": case "draw": return 2;
                case "equip": case "craft": return 3; case "gather": case "jump": return 4; case "wood": return 5;
                case "birds": case "reel": return 3; default: return 1;
            }
        }
        public static string Variant(string cue,int count,int previous,double random)
        {
            if(count<=1) return cue;
            // A repeat adds an offset of 1 to count-1, so the previous index never recurs: with
            // count 3, previous 1 and random .9, (1+1+1)%3 gives 0.
            int index=previous<0?Math.Min(count-1,(int)(random*count)):(previous+1+Math.Min(count-2,(int)(random*(count-1))))%count;
            // Index 0 plays the bare cue name and other indexes add "_n".
            return index==0?cue:cue+"_"+index;
        }
        public static string ActionCue(string action)
        {
            // The null check is needed because Dictionary lookups throw on a null key.
            string cue; return action!=null&&Actions.TryGetValue(action,out cue)?cue:null;
        }
        public static string ImpactCue(string message,bool causedByPlayer)
        {
            // Impacts not caused by the player are silent.
            if(!causedByPlayer) return null;
            switch(message){case "treeUpdate":return "wood";case "nodeUpdate":return "stone";case "creatureHit":case "playerHit":return "flesh";default:return null;}
        }
        public static string AnimalCue(string species)
        {
            switch(species){case "boar":case "bear":case "fish":case "wolf":case "deer":case "hare":case "goat":return "animal_"+species;default:return null;}
        }
    }
}
