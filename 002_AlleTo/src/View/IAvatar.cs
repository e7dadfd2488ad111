/*
 * Controls one visual character model. Its pose is set from float coordinates and yaw, its
 * animation is advanced by a time step the caller supplies, and health is given as a fraction. It
 * also shows the held item and armor, which can be set either by an int mask or by a list of item
 * ids.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.View
{
    public interface IAvatar
    {
        GameObject Root { get; }               // för kamera-följning / skada-effekter
        void SetPose(float x, float y, float z, float yaw);     // Unity-världsposition
        /// <summary>
        /// dt is passed in, so the caller drives the animation timing.
        /// </summary>
        void Animate(string anim, float dt);
        void SetVisible(bool visible);
        void FlashHit();
        void SetHealth(float fraction);        // 1 = oskadd
        void SetHeld(string itemId);
        void SetHeldLit(bool lit);
        void SetCrossbow(bool loaded, float reloadProgress);   // Båge: laddad / laddningsgrad
        void SetArmor(int mask);
        void SetArmorItems(IReadOnlyList<string> items);
        void SetStance(string stance);
        void Dispose();
    }
}
