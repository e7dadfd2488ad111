// Stands in for Unity's uGUI support in namespace UnityEngine: Canvas, CanvasGroup, RenderMode, RectOffset,
// the text wrap modes, UIVertex and RectTransformUtility. Canvases hold their settings and draw nothing; the
// screen is taken as the canvases' plane (overlay canvases), whatever camera is passed.
namespace UnityEngine;

public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public bool overrideSorting { get; set; }
    public Camera worldCamera { get; set; }
    public float planeDistance { get; set; } = 100f;
    public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
    public Canvas rootCanvas
    {
        get
        {
            var root = this;
            for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
            return root;
        }
    }
    /// <summary>Nothing is laid out, so there is nothing to bring up to date.</summary>
    public static void ForceUpdateCanvases() { }
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
}

public class RectOffset
{
    public int left, right, top, bottom;
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
}

public struct UIVertex
{
    public Vector3 position;
    public Color32 color;
    public Vector4 uv0;
    public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
}

public static class RectTransformUtility
{
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        localPoint = screenPoint - ScreenPivot(rect);
        return true;
    }

    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        => rect.rect.Contains(screenPoint - ScreenPivot(rect));

    // Where a rect's pivot lies on the screen: a root canvas fills it from (0, 0); a child's pivot sits at its
    // anchors in the parent's rect plus anchoredPosition (UI scale and rotation are taken as none).
    private static Vector2 ScreenPivot(RectTransform rect)
    {
        if (!(rect.parent is RectTransform parent)) return Vector2.Scale(rect.pivot, rect.rect.size);
        var area = parent.rect;
        var anchor = rect.anchorMin + Vector2.Scale(rect.anchorMax - rect.anchorMin, rect.pivot);
        return ScreenPivot(parent) + area.min + Vector2.Scale(area.size, anchor) + rect.anchoredPosition;
    }
}
