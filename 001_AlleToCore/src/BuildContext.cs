using System;
using System.Collections.Generic;

namespace AlleTo.Core
{
    /// <summary>
    /// The world as build validation sees it: the terrain, every placed
    /// structure, and callbacks that report trees and ore nodes near a point.
    /// </summary>
    public sealed class BuildContext
    {
        /// <summary>
        /// All four members start null and must be assigned before validation uses this context.
        /// </summary>
        public TerrainSampler Terrain;
        /// <summary>
        /// This holds every owner's structures, not just the builder's.
        /// </summary>
        public StructureIndex Index;

        /// <summary>Standing trees near the horizontal disc (x, z) ± radius.</summary>
        public Func<float, float, float, IEnumerable<TreeDef>> StandingTreesNear;

        /// <summary>Solid ore nodes near the horizontal disc (x, z) ± radius.</summary>
        public Func<float, float, float, IEnumerable<NodeDef>> SolidNodesNear;
    }
}
