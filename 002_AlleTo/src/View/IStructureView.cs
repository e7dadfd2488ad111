/*
 * Adds and removes structures built from StructureState and shows a placement ghost from a
 * StructureSpec flagged valid or invalid.
 */
using AlleTo.Core;
using UnityEngine;

namespace AlleTo.View
{
    public interface IStructureView
    {
        void Add(StructureState s);
        void SetHighlighted(string id);
        void Remove(string id);
        void Clear();
        void ShowGhost(StructureSpec spec, bool valid);
        void HideGhost();
    }
}
