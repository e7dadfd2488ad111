using System;
using UnityEngine;

namespace AlleTo.UI
{
    /// <summary>
    /// Forwards Unity's per-frame Update and LateUpdate calls to whichever interface code has
    /// subscribed to them.
    /// </summary>
    public sealed class GameUiDriver : MonoBehaviour
    {
        /// <summary>
        /// Both are null until interface code subscribes; the null-conditional calls make a frame
        /// with no subscriber do nothing.
        /// </summary>
        internal Action OnUpdate, OnLateUpdate;
        private void Update() { OnUpdate?.Invoke(); }
        private void LateUpdate() { OnLateUpdate?.Invoke(); }
    }
}
