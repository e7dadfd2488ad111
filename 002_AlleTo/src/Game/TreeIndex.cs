/*
 * Mirrors which trees of a fixed forest list are standing and files every tree once into an 8-unit
 * grid over x and z. The constructor builds both the id map and the grid. Later server frames only
 * change the felled set and the hp map, so trees never move between buckets, and felled trees are
 * filtered out at query time. Apply is the only writer of felled and hp state. It bumps Version on
 * stand/fall transitions and forwards changes to the optional view.
 */
using System;
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.View;

namespace AlleTo.Game
{
    /// <summary>
    /// The client's view of the shared forest. Trees are a fixed list — this just mirrors
    /// which are standing and holds them in a spatial hash for collision and targeting.
    /// </summary>
    public sealed class TreeIndex
    {
        /// <summary>
        /// Cell edge in world units. Bucket(-0.5) is -1 and Bucket(15.9) is 1, so each cell covers
        /// a half-open span such as [8, 16).
        /// </summary>
        const float BucketSize = 8f;

        readonly ITreeView _view;
        readonly Dictionary<long, List<TreeDef>> _buckets = new Dictionary<long, List<TreeDef>>();
        readonly Dictionary<string, TreeDef> _byId = new Dictionary<string, TreeDef>();
        readonly HashSet<string> _felled = new HashSet<string>();
        /// <summary>
        /// Last hp seen per tree. A tree with no entry yet is treated as being at full hp.
        /// </summary>
        readonly Dictionary<string, int> _hp = new Dictionary<string, int>();

        public TreeIndex(IReadOnlyList<TreeDef> trees, ITreeView view)
        {
            _view = view;
            if (trees == null) return;
            for (int i = 0; i < trees.Count; i++)
            {
                var t = trees[i];
                // Null trees, empty ids and repeated ids are skipped, so the first tree with a
                // given id wins.
                if (t == null || string.IsNullOrEmpty(t.id) || _byId.ContainsKey(t.id)) continue;
                _byId.Add(t.id, t);
                long key = Key(Bucket(t.x), Bucket(t.z));
                List<TreeDef> list;
                if (!_buckets.TryGetValue(key, out list))
                    _buckets.Add(key, list = new List<TreeDef>());
                list.Add(t);
            }
        }

        public int Count { get { return _byId.Count; } }

        /// <summary>Bumps whenever a tree is felled or stands again — the forest's standing set.</summary>
        public int Version { get; private set; }

        /// <summary>Fill the standing trees.</summary>
        public void CollectStanding(List<TreeDef> results)
        {
            results.Clear();
            foreach (var t in _byId.Values)
                if (!_felled.Contains(t.id)) results.Add(t);
        }

        public TreeDef Get(string id)
        {
            TreeDef def;
            return id != null && _byId.TryGetValue(id, out def) ? def : null;
        }

        /// <summary>Is this tree known and still standing?</summary>
        public bool IsStanding(string id)
        {
            return id != null && _byId.ContainsKey(id) && !_felled.Contains(id);
        }

        public static float TrunkRadius(TreeDef t)
        {
            // A scale of zero or less counts as 1, so a bad scale still gives the base trunk
            // radius.
            return GameConfig.TreeTrunkRadius * (t.scale > 0f ? t.scale : 1f);
        }

        /// <summary>Visit standing trees that can reach the box (xz).</summary>
        public void ForEachStandingNear(float x, float z, float radius, Action<TreeDef> fn)
        {
            // The bucket range covers the square [x-r, x+r] × [z-r, z+r] at cell granularity.
            // Trees up to a cell beyond the radius can be visited, so callers must do their own
            // distance test.
            int minX = Bucket(x - radius), maxX = Bucket(x + radius);
            int minZ = Bucket(z - radius), maxZ = Bucket(z + radius);
            for (int bz = minZ; bz <= maxZ; bz++)
            for (int bx = minX; bx <= maxX; bx++)
            {
                List<TreeDef> list;
                if (!_buckets.TryGetValue(Key(bx, bz), out list)) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    var t = list[i];
                    if (_felled.Contains(t.id)) continue;
                    fn(t);
                }
            }
        }

        /// <summary>Fill the standing trees within a flat radius of a point.</summary>
        public void QueryStandingNear(float x, float z, float radius, List<TreeDef> results)
        {
            results.Clear();
            // As in ForEachStandingNear, there is no per-tree distance check. Every standing tree
            // in an overlapping cell is added.
            int minX = Bucket(x - radius), maxX = Bucket(x + radius);
            int minZ = Bucket(z - radius), maxZ = Bucket(z + radius);
            for (int bz = minZ; bz <= maxZ; bz++)
            for (int bx = minX; bx <= maxX; bx++)
            {
                List<TreeDef> list;
                if (!_buckets.TryGetValue(Key(bx, bz), out list)) continue;
                for (int i = 0; i < list.Count; i++)
                    if (!_felled.Contains(list[i].id)) results.Add(list[i]);
            }
        }

        /// <summary>Apply a server state frame. effects = play hit effects for this change.</summary>
        public void Apply(TreeState state, bool effects)
        {
            // Frames for ids outside the fixed list are dropped.
            if (state == null || state.id == null || !_byId.ContainsKey(state.id)) return;
            bool wasFelled = _felled.Contains(state.id);
            // The previous hp is read before it is overwritten, so a damage check can compare the
            // old and new values.
            int prevHp; if (!_hp.TryGetValue(state.id, out prevHp)) prevHp = GameConfig.TreeMaxHp;
            if (state.felled) _felled.Add(state.id); else _felled.Remove(state.id);
            _hp[state.id] = state.hp;
            bool justFelled = state.felled && !wasFelled;
            // Only fall and regrow transitions count. Hp-only changes leave Version as it is.
            if (state.felled != wasFelled) Version++;

            if (_view == null) return;
            // Fell effect plays before SetState. A damage-only hit plays after it, and only when
            // hp dropped while the tree stays up.
            if (effects && justFelled) _view.HitEffect(state.id);
            _view.SetState(state.id, state.hp, state.felled);
            if (effects && !state.felled && state.hp < prevHp) _view.HitEffect(state.id);
        }

        static int Bucket(float v) { return (int)Math.Floor(v / BucketSize); }
        /// <summary>
        /// ix fills the high 32 bits and iz is cast to uint so a negative iz cannot sign-extend
        /// over them. Each (ix, iz) pair therefore gets its own key.
        /// </summary>
        static long Key(int ix, int iz) { return ((long)ix << 32) ^ (uint)iz; }
    }
}
