// Stands in for Unity's UnityEngine.EventSystems: UIBehaviour, EventSystem (the current one and its selection),
// the input module and the raycaster base. Nothing is drawn, so nothing is hit: the typed commands act on the
// UI through UnityEngine.UI.StandInUi instead.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems;

public abstract class UIBehaviour : MonoBehaviour
{
}

public class EventSystem : UIBehaviour
{
    public static EventSystem current { get; set; }
    private GameObject _selected;
    public GameObject currentSelectedGameObject => _selected;
    public bool alreadySelecting { get; private set; }

    private void OnEnable() { current = this; }
    private void OnDisable() { if (current == this) current = null; }

    /// <summary>A focused InputField that loses the selection ends its edit, as in Unity.</summary>
    public void SetSelectedGameObject(GameObject selected)
    {
        if (alreadySelecting || selected == _selected) return;
        alreadySelecting = true;
        try
        {
            var previous = _selected;
            _selected = selected;
            var field = previous != null ? previous.GetComponent<InputField>() : null;
            if (field != null) field.DeactivateInputField();
        }
        finally { alreadySelecting = false; }
    }

    public bool IsPointerOverGameObject() => false;
    public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
}

public abstract class BaseInputModule : UIBehaviour
{
}

public class StandaloneInputModule : BaseInputModule
{
}

public abstract class BaseRaycaster : UIBehaviour
{
}
