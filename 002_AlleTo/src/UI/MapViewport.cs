/*
 * Relays Unity's begin-drag, drag, end-drag and scroll events on this object to delegate fields,
 * so other code can handle map input without implementing the event interfaces.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlleTo.UI
{
    /// <summary>Forwards drag and scroll input on the map area to whoever listens.</summary>
    public sealed class MapViewport : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        /// <summary>
        /// Assigned by internal code; any delegate left null makes its event a no-op.
        /// </summary>
        internal Action<PointerEventData> BeginDrag, Drag, EndDrag, Scroll;
        public void OnBeginDrag(PointerEventData e) => BeginDrag?.Invoke(e);
        public void OnDrag(PointerEventData e) => Drag?.Invoke(e);
        public void OnEndDrag(PointerEventData e) => EndDrag?.Invoke(e);
        public void OnScroll(PointerEventData e) => Scroll?.Invoke(e);
    }
}
