using UnityEngine;

namespace AlleTo.World.Characters
{
    /// <summary>
    /// Ticks the first-person viewmodel after the other LateUpdates of the frame and releases it on destroy.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(30000)]
    internal sealed class ViewmodelDriver : MonoBehaviour
    {
        internal FirstPersonViewmodel Viewmodel;

        /// <summary>
        /// The 30000 execution order puts this LateUpdate after those with lower order, so the
        /// viewmodel follows the final camera pose.
        /// </summary>
        void LateUpdate()
        {
            if (Viewmodel == null) return;
            Viewmodel.DevFirstPerson();
            Viewmodel.Tick(Time.deltaTime);
        }

        void OnDestroy()
        {
            Viewmodel?.Release();
            // Cleared so that a later call can't release it a second time.
            Viewmodel = null;
        }
    }
}
