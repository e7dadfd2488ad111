using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlleTo.UI
{
    /// <summary>
    /// One inventory slot, or the drop zone when Index is -1. It holds the widgets its host renders
    /// into and forwards every pointer event to the host.
    /// </summary>
    public sealed class UiSlot : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        public int Index;
        public bool InContainer;
        internal ISlotHost Host;
        public Image Background, Frame, Icon, Placeholder;
        public Text Count, Key;
        public string ItemId;
        public float FlashStart;
        public Color FlashColor;
        public RectTransform ProgressFill;
        public GameObject ProgressRoot;

        // True while a drag that began here was accepted; a refused drag reports nothing more.
        private bool _dragging;

        public void OnPointerEnter(PointerEventData e) { Host.SlotHover(this, true); }
        public void OnPointerExit(PointerEventData e) { Host.SlotHover(this, false); }
        public void OnPointerClick(PointerEventData e) { Host.SlotClick(this, e); }
        public void OnBeginDrag(PointerEventData e) { _dragging = Host.SlotBeginDrag(this, e); }

        public void OnDrag(PointerEventData e)
        {
            if (_dragging) Host.SlotDrag(e);
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (!_dragging) return;
            _dragging = false;
            Host.SlotEndDrag(this, e);
        }

        public void OnDrop(PointerEventData e) { Host.SlotDrop(this, e); }
    }
}
