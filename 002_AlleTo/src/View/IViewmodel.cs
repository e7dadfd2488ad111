/*
 * Drives the held-item model: item, lit state, visibility, named actions, charge and crossbow
 * reload. FishingTip is nullable, so callers must handle the case with no value.
 */
using AlleTo.Core;
using UnityEngine;

namespace AlleTo.View
{
    public interface IViewmodel
    {
        void SetItem(string itemId);
        void SetLit(bool lit);
        void SetVisible(bool visible);
        void Play(string action);
        void SetCharge(float charge);
        void SetCrossbow(bool loaded, float reloadProgress);
        FishingPoint? FishingTip { get; }
    }
}
