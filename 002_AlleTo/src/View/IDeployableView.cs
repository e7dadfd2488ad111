/*
 * Manages placed deployables by id. They are added from a DeployableState, posed with yaw, pitch
 * and roll plus an optional localYaw that defaults to 0, and removed one at a time or cleared. A
 * placement ghost is flagged valid or invalid.
 */
using AlleTo.Core;
using UnityEngine;

namespace AlleTo.View
{
    public interface IDeployableView
    {
        void Add(DeployableState d);
        void SetPose(string id, float x, float y, float z, float yaw, float pitch, float roll, float localYaw = 0f);
        void Remove(string id);
        void Clear();
        void SetHighlighted(string id);
        void ShowGhost(string type, float x, float y, float z, float yaw, bool valid);
        void HideGhost();
    }
}
