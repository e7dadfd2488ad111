using System;
using System.Collections.Generic;

namespace AlleTo.Core
{
    /// <summary>
    /// Every structure placed in this world, regardless of who placed it. Holds
    /// StructureStates (id/owner/hp), keeps spatial buckets keyed by grid cell
    /// for neighbor queries, and provides the typed queries placement
    /// validation needs.
    /// </summary>
    public sealed class StructureIndex
    {
        // cell key: gx in the high 32 bits, gz in the low 32
        private static long CellKey(int gx, int gz) => ((long)gx << 32) | (uint)gz;

        private readonly Dictionary<string, LinkedListNode<StructureState>> _byId =
            new Dictionary<string, LinkedListNode<StructureState>>(StringComparer.Ordinal);
        private readonly LinkedList<StructureState> _order = new LinkedList<StructureState>();
        private readonly Dictionary<long, List<StructureState>> _byCell = new Dictionary<long, List<StructureState>>();

        /// <summary>
        /// Shared result for cells with no bucket, so lookups on empty cells allocate nothing.
        /// </summary>
        private static readonly StructureState[] Empty = new StructureState[0];

        public int Count => _byId.Count;

        /// <summary>Adds s (indexable by Get(s.id)). If the id already exists it's removed first.</summary>
        public void Add(StructureState s)
        {
            // Removing first drops the old entry from its old cell and moves the re-added state to
            // the newest end of the order.
            Remove(s.id); // no-op if absent
            // id must be non-null: the dictionary indexer throws on a null key.
            _byId[s.id] = _order.AddLast(s);
            // gz is cast to uint so a negative gz doesn't sign-extend over gx: gx=1, gz=-1 gives
            // 0x00000001FFFFFFFF.
            long key = CellKey(s.gx, s.gz);
            if (!_byCell.TryGetValue(key, out var cellList))
                _byCell[key] = cellList = new List<StructureState>();
            cellList.Add(s);
        }

        /// <summary>Removes by id. Returns the removed state, or null if unknown.</summary>
        public StructureState Remove(string id)
        {
            if (id == null || !_byId.TryGetValue(id, out var node)) return null;
            var s = node.Value;
            _byId.Remove(id);
            _order.Remove(node);
            // The bucket comes from the state's current gx/gz, so its position must not change
            // while it is indexed.
            long key = CellKey(s.gx, s.gz);
            if (_byCell.TryGetValue(key, out var cellList))
            {
                // Matches by id rather than by reference.
                int i = cellList.FindIndex(o => o.id == id);
                if (i >= 0) cellList.RemoveAt(i);
                // Empty buckets are dropped so that an empty _byCell means no structures, which
                // NearInto relies on for its early return.
                if (cellList.Count == 0) _byCell.Remove(key);
            }
            return s;
        }

        public void Clear()
        {
            _byId.Clear();
            _order.Clear();
            _byCell.Clear();
        }

        /// <summary>
        /// A null or unknown id returns null instead of throwing.
        /// </summary>
        public StructureState Get(string id) =>
            (id != null && _byId.TryGetValue(id, out var node)) ? node.Value : null;

        /// <summary>Placement order — oldest first.</summary>
        public IEnumerable<StructureState> All() => _order;

        /// <summary>Structures placed in cell (gx, gz). Empty list if none.</summary>
        public IReadOnlyList<StructureState> InCell(int gx, int gz) =>
            _byCell.TryGetValue(CellKey(gx, gz), out var list) ? list : Empty;

        /// <summary>The first foundation in (gx, gz), or null.</summary>
        public StructureState FoundationAt(int gx, int gz)
        {
            // Cell order is insertion order, so the earliest-added foundation wins.
            var cell = InCell(gx, gz);
            for (int i = 0; i < cell.Count; i++)
                if (cell[i].type == "foundation") return cell[i];
            return null;
        }

        /// <summary>Ceilings in (gx, gz). Ceilings stack, so: 0..n, not 0..1.</summary>
        public List<StructureState> CeilingsAt(int gx, int gz)
        {
            var result = new List<StructureState>();
            var cell = InCell(gx, gz);
            for (int i = 0; i < cell.Count; i++)
                if (cell[i].type == "ceiling") result.Add(cell[i]);
            return result;
        }

        /// <summary>Edge structures on one side of a cell.</summary>
        public List<StructureState> WallsOnEdge(int gx, int gz, string side)
        {
            var result = new List<StructureState>();
            var cell = InCell(gx, gz);
            for (int i = 0; i < cell.Count; i++)
                if (Building.IsEdgeType(cell[i].type) && cell[i].side == side) result.Add(cell[i]);
            return result;
        }

        /// <summary>
        /// Elevation of every floor surface in (gx, gz): each foundation's and
        /// each ceiling's y.
        /// </summary>
        public List<float> FloorTops(int gx, int gz)
        {
            var result = new List<float>();
            var cell = InCell(gx, gz);
            for (int i = 0; i < cell.Count; i++)
                if (cell[i].type == "foundation" || cell[i].type == "ceiling") result.Add(cell[i].y);
            return result;
        }

        /// <summary>
        /// Structures in every cell overlapping the square (x, z) ± radius, plus a
        /// one-cell margin — the broad phase for spatial queries. Appends to
        /// `into` (cleared first; pass a reused list to avoid allocation).
        /// Callers still run the exact per-structure test on each candidate.
        /// </summary>
        public void NearInto(double x, double z, double radius, List<StructureState> into)
        {
            into.Clear();
            if (_byCell.Count == 0) return;
            // With x=4, z=0, radius=1 this scans gx 0..2 and gz -2..1, which is twelve cells.
            const double c = GameConfig.BuildCell; // cell footprints are 3 m squares
            int gx0 = (int)Math.Floor((x - radius) / c) - 1;
            int gx1 = (int)Math.Floor((x + radius) / c) + 1;
            int gz0 = (int)Math.Floor((z - radius) / c) - 1;
            int gz1 = (int)Math.Floor((z + radius) / c) + 1;
            for (int gz = gz0; gz <= gz1; gz++)
                for (int gx = gx0; gx <= gx1; gx++)
                    if (_byCell.TryGetValue(CellKey(gx, gz), out var cell))
                        into.AddRange(cell);
        }

        /// <summary>
        /// The float arguments widen to double without loss.
        /// </summary>
        public List<StructureState> Near(float x, float z, float radius)
        {
            var list = new List<StructureState>();
            NearInto(x, z, radius, list);
            return list;
        }
    }
}
