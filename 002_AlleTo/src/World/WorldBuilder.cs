using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// Entry point of the world's presentation: makes the world's GameObject and builds its
    /// <see cref="WorldView"/> from the data the server published.
    /// </summary>
    public static class WorldBuilder
    {
        public static IWorldView Build(WorldData world, List<TreeDef> trees, List<BushDef> bushes, List<NodeDef> nodes)
        {
            var go = new GameObject("World");
            var view = go.AddComponent<WorldView>();
            view.Build(world, trees, bushes, nodes);
            return view;
        }
    }
}
