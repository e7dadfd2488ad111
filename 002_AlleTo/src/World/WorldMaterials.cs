/*
 * Resolves named world materials for the view. Load fetches a preset asset from the Resources
 * folder and logs a build hint when it is absent. Instance copies that preset, or, failing it,
 * builds a material on a shader taken from the fallback table, and appends the result to the
 * caller's owned list so the caller destroys it on teardown. Preset assets are only copied, so
 * per-view edits never reach them. A name with no fallback entry, or whose shader cannot be found,
 * yields null, and every caller has to allow for that.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>Material lookup: slim runtime presets from the asset pipeline, with a generated fallback.</summary>
    public static class WorldMaterials
    {
        /// <summary>Resource folder of the world presets the runtime may ship.</summary>
        public const string ResourceFolder = "AlleToMaterials/";

        /// <summary>
        /// Preset names. Each one is both the file name under ResourceFolder and the key into the
        /// fallback table, so renaming a constant changes both lookups.
        /// </summary>
        public const string Terrain = "Terrain";
        public const string Horizon = "Horizon";
        public const string GroundFar = "GroundFar";
        public const string Water = "Water";
        public const string Sky = "Sky";
        public const string SkyProcedural = "SkyProcedural";
        public const string PineBark = "PineBark";
        public const string PineCanopy = "PineCanopy";
        public const string BushTwigs = "BushTwigs";
        public const string ShrubLeaves = "ShrubLeaves";
        public const string BroomFlowers = "BroomFlowers";
        public const string Berries = "Berries";
        public const string Grass = "Grass";
        public const string Avatar = "Avatar";
        public const string Structure = "Structure";
        public const string CampfireStones = "CampfireStones";
        public const string Hide = "Hide";
        public const string Rock = "Rock";
        public const string OreRock = "OreRock";
        public const string Pebbles = "Pebbles";
        public const string Fire = "Fire";
        public const string Smoke = "Smoke";
        public const string Embers = "Embers";
        public const string FireGlow = "FireGlow";
        public const string Ghost = "Ghost";
        public const string BoundaryCurtain = "BoundaryCurtain";
        public const string WoodChips = "WoodChips";

        /// <summary>
        /// Shader path per preset name, read by Instance only when the Resources asset is missing.
        /// Keys are matched with the default case-sensitive string comparer.
        /// </summary>
        private static readonly Dictionary<string, string> FallbackShader = new Dictionary<string, string>
        {
            { Terrain, "AlleTo/Ground" },
            { GroundFar, "AlleTo/GroundFar" },
            { Horizon, "AlleTo/VertexColorLit" },
            { Water, "AlleTo/Water" },
            { Sky, "AlleTo/Sky" },
            { SkyProcedural, "Skybox/Procedural" },
            { PineBark, "AlleTo/Lit" },
            { PineCanopy, "AlleTo/Foliage" },
            { BushTwigs, "AlleTo/Lit" },
            { ShrubLeaves, "AlleTo/Foliage" },
            { BroomFlowers, "AlleTo/Foliage" },
            { Berries, "AlleTo/Foliage" },
            { CampfireStones, "AlleTo/Lit" },
            { Hide, "AlleTo/Lit" },
            { Rock, "AlleTo/Rock" },
            { OreRock, "AlleTo/Rock" },
            { Pebbles, "AlleTo/Rock" },
            { Fire, "AlleTo/Particle" },
            { Smoke, "AlleTo/Particle" },
            { Embers, "AlleTo/Particle" },
            { FireGlow, "AlleTo/Particle" },
            { Grass, "AlleTo/VertexColorLit" },
            { Avatar, "AlleTo/VertexColorLit" },
            { Structure, "AlleTo/Lit" },
            { Ghost, "AlleTo/Ghost" },
            { BoundaryCurtain, "AlleTo/BoundaryCurtain" },
            { WoodChips, "Universal Render Pipeline/Particles/Unlit" }
        };

        /// <summary>
        /// Returns the shared preset asset itself, or null if it is absent. Callers that have a
        /// second choice, such as another preset, pass logIfMissing false to skip the error. For
        /// example, Load(Water) looks up the Resources path AlleToMaterials/Water.
        /// </summary>
        public static Material Load(string name, bool logIfMissing = true)
        {
            Material material = Resources.Load<Material>(ResourceFolder + name);
            if (material == null && logIfMissing)
            {
                Debug.LogError("[AlleTo.World] Missing material asset 'Resources/" + ResourceFolder + name
                    + "'. Run AlleTo.EditorTools.WorldAssetBuilder.CreateAssets() (menu: "
                    + "AlleTo/World/Create World Materials).");
            }
            return material;
        }

        /// <summary>Runtime instance of a preset (shared assets are never mutated), with instancing enabled.</summary>
        public static Material Instance(string name, List<Object> owned, bool logIfMissing = true)
        {
            // The missing-asset error is reported here even when the fallback shader below
            // succeeds.
            Material asset = Load(name, logIfMissing);
            Material material;
            if (asset != null)
            {
                // Copying the preset means later property changes, such as wind, tint or
                // highlight, affect only this instance.
                material = new Material(asset);
                material.name = asset.name + " (world)";
            }
            else
            {
                Shader shader;
                string path;
                // Null when the name has no fallback entry or Shader.Find cannot locate the
                // shader; nothing is added to owned in that case.
                if (!FallbackShader.TryGetValue(name, out path) || (shader = Shader.Find(path)) == null) return null;
                material = new Material(shader);
                material.name = name + " (fallback)";
            }
            // Instancing is on by default; WorldView turns it off again for its ghost and particle
            // materials.
            material.enableInstancing = true;
            // Ownership passes to the caller, whose list is later walked to destroy these copies.
            owned.Add(material);
            return material;
        }
    }
}
