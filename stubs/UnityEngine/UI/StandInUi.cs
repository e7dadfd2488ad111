// Stand-in hook for the Player's typed commands `click`, `drag`, `type` and `screen` (not Unity API): acts on the live uGUI
// objects of the stand-in as a user's mouse, keyboard and eyes would. A path is the GameObject names from the
// root joined with '/'; PATH names an object whose path is PATH or ends with "/PATH". "Live" means active in the
// hierarchy and enabled, and interactable where that applies. Call these on the frame loop's thread.
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public static class StandInUi
{
    /// <summary>Clicks (left button) the first live Button or other pointer-click handler at path; false when none.</summary>
    public static bool Click(string path)
    {
        var target = Object.FindObjectsByType<MonoBehaviour>().FirstOrDefault(b => b is IPointerClickHandler && Live(b) && Matches(b, path));
        if (target == null) return false;
        if (target is Selectable selectable) selectable.Select();
        ((IPointerClickHandler)target).OnPointerClick(new PointerEventData(EventSystem.current)
            { button = PointerEventData.InputButton.Left, clickCount = 1, position = Input.mousePosition });
        return true;
    }

    /// <summary>Drags (left button) from the first live drag handler at from onto the drop handler at to: begin drag,
    /// pointer enter, drop, end drag; false when either is missing.</summary>
    public static bool Drag(string from, string to)
    {
        var source = Object.FindObjectsByType<MonoBehaviour>().FirstOrDefault(b => b is IBeginDragHandler && Live(b) && Matches(b, from));
        var target = Object.FindObjectsByType<MonoBehaviour>().FirstOrDefault(b => b is IDropHandler && Live(b) && Matches(b, to));
        if (source == null || target == null) return false;
        var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = Input.mousePosition };
        ((IBeginDragHandler)source).OnBeginDrag(e);
        (target as IPointerEnterHandler)?.OnPointerEnter(e);
        ((IDropHandler)target).OnDrop(e);
        ((IEndDragHandler)source).OnEndDrag(e);
        return true;
    }

    /// <summary>Types text into the first live InputField at path (onValueChanged), then ends the edit with Enter
    /// (onEndEdit, during which Input.GetKeyDown(KeyCode.Return) is true); false when none.</summary>
    public static bool Type(string path, string text)
    {
        var field = Object.FindObjectsByType<InputField>().FirstOrDefault(f => Live(f) && Matches(f, path));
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

    private static bool Live(Behaviour b) => b.isActiveAndEnabled && !(b is Selectable s && !s.interactable);

    private static bool Matches(Component c, string path)
    {
        var p = PathOf(c.transform);
        return p == path || p.EndsWith("/" + path);
    }

    private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
}
