/*
 * Single entry point to the rendered world. It exposes terrain sampling, tree definitions, the
 * camera and one view object per kind of world thing. It also creates avatars for players and
 * creatures and sets the time of day and the water time.
 */
using System.Collections.Generic;
using AlleTo.Core;
using UnityEngine;

namespace AlleTo.View
{
    public interface IWorldView
    {
        TerrainSampler Terrain { get; }
        IReadOnlyList<TreeDef> TreeDefs { get; }
        ITreeView Trees { get; }
        Camera Camera { get; }

        IAvatar CreatePlayerAvatar(string name, Color color, bool isLocal);
        IAvatar CreateCreatureAvatar(string species);

        IStructureView Structures { get; }
        IBagView Bags { get; }
        IBushView Bushes { get; }
        INodeView Nodes { get; }
        IProjectileView Projectiles { get; }
        IFishingView Fishing { get; }
        IVesselView Vessels { get; }
        IViewmodel Viewmodel { get; }
        IDeployableView Deployables { get; }

        void SetTimeOfDay(float dayFraction);
        /// <summary>
        /// Takes server time in milliseconds as a double, unlike SetTimeOfDay, which takes a day
        /// fraction.
        /// </summary>
        void SetWaterTime(double serverTimeMs);
        /// <summary>
        /// The return value reports whether something solid was hit, and the hit point is returned
        /// through the out parameter.
        /// </summary>
        bool RaycastSolid(Vector3 origin, Vector3 direction, float maxDistance, out Vector3 point);
        /// <summary>
        /// Takes a Unity Vector3, whereas the avatar and view setters take separate floats.
        /// </summary>
        void SetFocus(Vector3 unityPosition);
        void Dispose();
    }
}
