// Stand-in hook for the Player's typed commands `click`, `rightclick`, `doubleclick`, `drag`, `scroll`, `pan`,
// `slide`, `type` and `screen` (not Unity API): acts on the live uGUI objects of the stand-in as a user's mouse,
// keyboard and eyes would. A path is the GameObject names from the
// root joined with '/'; PATH names an object whose path is PATH or ends with "/PATH". "Live" means active in the
// hierarchy and enabled, and interactable where that applies. Call these on the frame loop's thread.
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public static class StandInUi
{
    /// <summary>Clicks (left button unless given, clickCount times) the first live Button or other pointer-click
    /// handler at path; false when none.</summary>
    public static bool Click(string path, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int clickCount = 1)
    {
        var target = Find<IPointerClickHandler>(path);
        if (target == null) return false;
        if (target is Selectable selectable) selectable.Select();
        target.OnPointerClick(new PointerEventData(EventSystem.current) { button = button, clickCount = clickCount, position = Input.mousePosition });
        return true;
    }

    /// <summary>Drags (left button) from the first live drag handler at from onto the drop handler at to: begin drag,
    /// pointer enter on each of over in order and then on to, drop, end drag; false when any is missing.</summary>
    public static bool Drag(string from, string to, params string[] over)
    {
        var source = Find<IBeginDragHandler>(from);
        var target = Find<IDropHandler>(to);
        var passed = over.Select(Find<IPointerEnterHandler>).ToList();
        if (source == null || target == null || passed.Contains(null)) return false;
        var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = Input.mousePosition };
        source.OnBeginDrag(e);
        foreach (var slot in passed) slot.OnPointerEnter(e);
        (target as IPointerEnterHandler)?.OnPointerEnter(e);
        target.OnDrop(e);
        ((IEndDragHandler)source).OnEndDrag(e);
        return true;
    }

    /// <summary>Scrolls the first live scroll handler at path by (0, delta) at the mouse position; false when none.</summary>
    public static bool Scroll(string path, float delta)
    {
        var target = Find<IScrollHandler>(path);
        target?.OnScroll(new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0, delta), position = Input.mousePosition });
        return target != null;
    }

    /// <summary>Drags the first live drag handler at path by (dx, dy), ending at the mouse position: begin drag, one
    /// drag, end drag; false when none.</summary>
    public static bool Pan(string path, float dx, float dy)
    {
        var target = Find<IDragHandler>(path);
        if (target == null) return false;
        var delta = new Vector2(dx, dy);
        var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = (Vector2)Input.mousePosition - delta };
        (target as IBeginDragHandler)?.OnBeginDrag(e);
        e.position = Input.mousePosition;
        e.delta = delta;
        target.OnDrag(e);
        (target as IEndDragHandler)?.OnEndDrag(e);
        return true;
    }

    /// <summary>Sets the first live Slider at path to value, as dragging its handle would (onValueChanged fires);
    /// false when none.</summary>
    public static bool Slide(string path, float value)
    {
        var slider = Find<Slider>(path);
        if (slider != null) slider.value = value;
        return slider != null;
    }

    /// <summary>Types text into the first live InputField at path (onValueChanged), then ends the edit with Enter
    /// (onEndEdit, during which Input.GetKeyDown(KeyCode.Return) is true); false when none.</summary>
    public static bool Type(string path, string text)
    {
        var field = Find<InputField>(path);
        return field != null && field.Type(text);
    }

    /// <summary>One line per live Text, InputField, Button and Slider: "Kind path: text" (a password as stars, a
    /// button by its label, a slider by its value; line breaks written as \n), then "Selected path" for the
    /// selected object (the focused field).</summary>
    public static void Screen(TextWriter w)
    {
        foreach (var b in Object.FindObjectsByType<UIBehaviour>())
        {
            if (!Live(b)) continue;
            var value = b switch
            {
                Text t => t.text,
                InputField f => f.contentType == InputField.ContentType.Password ? new string('*', f.text.Length) : f.text,
                Button _ => b.GetComponentInChildren<Text>()?.text ?? "",
                Slider s => s.value.ToString(CultureInfo.InvariantCulture),
                _ => null
            };
            if (value != null) w.WriteLine(b.GetType().Name + " " + PathOf(b.transform) + ": " + value.Replace("\n", "\\n"));
        }
        var selected = EventSystem.current?.currentSelectedGameObject;
        if (selected != null && selected.activeInHierarchy) w.WriteLine("Selected " + PathOf(selected.transform));
    }

    private static T Find<T>(string path) where T : class =>
        Object.FindObjectsByType<MonoBehaviour>().FirstOrDefault(b => b is T && Live(b) && Matches(b, path)) as T;

    private static bool Live(Behaviour b) => b.isActiveAndEnabled && !(b is Selectable s && !s.interactable);

    private static bool Matches(Component c, string path)
    {
        var p = PathOf(c.transform);
        return p == path || p.EndsWith("/" + path);
    }

    private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
}
