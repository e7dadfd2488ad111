/*
 * Receives hover, click and drag-and-drop callbacks from UiSlot elements through Unity's
 * PointerEventData. SlotBeginDrag returns a bool, so the host can accept or refuse a drag.
 */
using UnityEngine.EventSystems;

namespace AlleTo.UI
{
    internal interface ISlotHost
    {
        void SlotHover(UiSlot slot, bool entered);
        void SlotClick(UiSlot slot, PointerEventData e);
        bool SlotBeginDrag(UiSlot slot, PointerEventData e);
        void SlotDrag(PointerEventData e);
        void SlotEndDrag(UiSlot slot, PointerEventData e);
        void SlotDrop(UiSlot target, PointerEventData e);
    }
}
