/*
 * Sync sets vessels from a list of states, Tick advances them by dt, and Pose reads one vessel
 * back by id. It also provides a placement ghost and Clear.
 */
using System.Collections.Generic;
using AlleTo.Core;

namespace AlleTo.View
{
    public interface IVesselView
    {
        void Sync(IReadOnlyList<VesselState> states);
        void Tick(float dt);
        VesselState Pose(string id);                // null om okänt
        void ShowGhost(VesselPose pose, bool valid);
        void HideGhost();
        void Clear();
    }
}
