/*
 * Shows bags: Sync receives a list of BagInfo entries, each holding an id, label, item and X/Y/Z
 * position, and SetHighlighted selects one by id.
 */
using System.Collections.Generic;

namespace AlleTo.View
{
    public interface IBagView
    {
        void Sync(IReadOnlyList<BagInfo> bags);
        void SetHighlighted(string id);
    }

    public struct BagInfo
    {
        public string Id;
        public string Label;
        public string Item;
        public float X;
        public float Y;
        public float Z;
    }
}
