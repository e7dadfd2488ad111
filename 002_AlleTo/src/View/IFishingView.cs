/*
 * Draws fishing lines from a list of FishingLineInfo entries. Each entry pairs an id and an X/Y/Z
 * position with a FishingCast, and the interface also provides Clear.
 */
using System.Collections.Generic;
using AlleTo.Core;
using UnityEngine;

namespace AlleTo.View
{
    public interface IFishingView
    {
        void Sync(IReadOnlyList<FishingLineInfo> lines);
        void Clear();
    }

    public struct FishingLineInfo
    {
        public string Id;
        public float X;
        public float Y;
        public float Z;
        public FishingCast Cast;
    }
}
