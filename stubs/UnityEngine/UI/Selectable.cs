// Stands in for Unity's uGUI controls: Selectable, Navigation, Button, Slider, Scrollbar and InputField. They hold
// their values; their events fire when they are acted on (a click, a typed text, a value set).
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public struct Navigation
{
    public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
    public Mode mode { get; set; }
}

public class Selectable : UIBehaviour
{
    public bool interactable { get; set; } = true;
    public Graphic targetGraphic { get; set; }
    public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

    public virtual void Select()
    {
        var events = EventSystem.current;
        if (events != null && !events.alreadySelecting) events.SetSelectedGameObject(gameObject);
    }
}

public class Button : Selectable, IPointerClickHandler
{
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable) onClick.Invoke();
    }
}

public class Slider : Selectable
{
    public class SliderEvent : UnityEvent<float> { }
    public SliderEvent onValueChanged { get; set; } = new SliderEvent();
    public float minValue { get; set; }
    public float maxValue { get; set; } = 1f;
    public bool wholeNumbers { get; set; }
    public RectTransform handleRect { get; set; }
    private float _value;

    /// <summary>Kept within minValue..maxValue (rounded with wholeNumbers); a change fires onValueChanged.</summary>
    public float value
    {
        get => _value;
        set
        {
            var v = Mathf.Clamp(value, minValue, maxValue);
            if (wholeNumbers) v = Mathf.Round(v);
            if (v == _value) return;
            _value = v;
            onValueChanged.Invoke(v);
        }
    }
}

public class Scrollbar : Selectable
{
    public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
    public RectTransform handleRect { get; set; }
    public Direction direction { get; set; }
}

public class InputField : Selectable
{
    public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
    public class OnChangeEvent : UnityEvent<string> { }
    public class SubmitEvent : UnityEvent<string> { }
    public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
    public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
    public ContentType contentType { get; set; }
    public int characterLimit { get; set; }
    public Graphic placeholder { get; set; }
    public Text textComponent { get; set; }
    public bool isFocused { get; private set; }
    public bool wasCanceled { get; private set; }
    private string _text = "";

    /// <summary>A change fires onValueChanged.</summary>
    public string text
    {
        get => _text;
        set
        {
            value ??= "";
            if (value == _text) return;
            _text = value;
            onValueChanged.Invoke(_text);
        }
    }

    /// <summary>Selects the field and gives it the keyboard.</summary>
    public void ActivateInputField()
    {
        if (!isActiveAndEnabled || !interactable) return;
        Select();
        isFocused = true;
        wasCanceled = false;
    }

    /// <summary>Takes the keyboard away; that ends the edit (onEndEdit).</summary>
    public void DeactivateInputField()
    {
        if (!isFocused) return;
        isFocused = false;
        onEndEdit.Invoke(_text);
    }

    /// <summary>Stand-in hook: the field is focused, typed into (within its content type and character limit)
    /// and left with Enter, which is down (GetKeyDown) while onEndEdit runs. False when the field can't take the
    /// keyboard.</summary>
    internal bool Type(string typed)
    {
        ActivateInputField();
        if (!isFocused) return false;
        if (contentType == ContentType.IntegerNumber) typed = new string(typed.Where((c, i) => char.IsDigit(c) || (c == '-' && i == 0)).ToArray());
        if (characterLimit > 0 && typed.Length > characterLimit) typed = typed.Substring(0, characterLimit);
        text = typed;
        var enter = Input.Down.Add(KeyCode.Return);
        try { DeactivateInputField(); }
        finally { if (enter) Input.Down.Remove(KeyCode.Return); }
        return true;
    }
}
