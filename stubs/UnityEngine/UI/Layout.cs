// Stands in for Unity's uGUI layout and effects: ScrollRect, RectMask2D, the layout groups, LayoutElement,
// ContentSizeFitter, CanvasScaler, GraphicRaycaster, Shadow and Outline. They hold their settings; nothing is
// laid out, clipped, scaled or drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public class ScrollRect : UIBehaviour
{
    public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
    public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }
    public RectTransform content { get; set; }
    public RectTransform viewport { get; set; }
    public bool horizontal { get; set; } = true;
    public bool vertical { get; set; } = true;
    public MovementType movementType { get; set; } = MovementType.Elastic;
    public float scrollSensitivity { get; set; } = 1f;
    /// <summary>
    /// Only stored here: setting it moves no content and reading it gives back what was set, unlike
    /// Unity, where the setter moves the content and the getter is worked out from the content and
    /// viewport bounds.
    /// </summary>
    public float verticalNormalizedPosition { get; set; }
    public Scrollbar verticalScrollbar { get; set; }
    public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
}

public class RectMask2D : UIBehaviour
{
}

public abstract class LayoutGroup : UIBehaviour
{
    public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
    public TextAnchor childAlignment { get; set; }
}

public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
{
    public float spacing { get; set; }
    public bool childControlWidth { get; set; } = true;
    public bool childControlHeight { get; set; } = true;
    public bool childForceExpandWidth { get; set; } = true;
    public bool childForceExpandHeight { get; set; } = true;
}

public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
{
}

public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
{
}

public class LayoutElement : UIBehaviour
{
    public float minWidth { get; set; } = -1f;
    public float minHeight { get; set; } = -1f;
    public float preferredWidth { get; set; } = -1f;
    public float preferredHeight { get; set; } = -1f;
    public float flexibleWidth { get; set; } = -1f;
}

public class ContentSizeFitter : UIBehaviour
{
    public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
    public FitMode horizontalFit { get; set; }
    public FitMode verticalFit { get; set; }
}

public class CanvasScaler : UIBehaviour
{
    public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    public float matchWidthOrHeight { get; set; }
}

public class GraphicRaycaster : BaseRaycaster
{
}

public abstract class BaseMeshEffect : UIBehaviour
{
}

public class Shadow : BaseMeshEffect
{
    public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
}

public class Outline : Shadow
{
}
