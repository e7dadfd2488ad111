// Stands in for Unity's uGUI graphics: Graphic, MaskableGraphic, Image, RawImage, Text and VertexHelper. They hold
// their values and draw nothing; a graphic's mesh is asked for (OnPopulateMesh) only by whoever wants it.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public abstract class Graphic : UIBehaviour
{
    protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
    public virtual Texture mainTexture => s_WhiteTexture;
    public virtual void SetVerticesDirty() { }
    protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
}

public abstract class MaskableGraphic : Graphic
{
}

public class Image : MaskableGraphic
{
    public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
    public Sprite sprite { get; set; }
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
    public float pixelsPerUnitMultiplier { get; set; } = 1f;
}

public class RawImage : MaskableGraphic
{
    public Texture texture { get; set; }
    public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
}

public class Text : MaskableGraphic
{
    public string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool supportRichText { get; set; } = true;
    public HorizontalWrapMode horizontalOverflow { get; set; }
    public VerticalWrapMode verticalOverflow { get; set; }
    public float lineSpacing { get; set; } = 1f;
    /// <summary>No glyphs are laid out, so the text takes no width.</summary>
    public float preferredWidth => 0f;
}

public class VertexHelper
{
    private readonly List<UIVertex> _vertices = new List<UIVertex>();
    private readonly List<int> _indices = new List<int>();
    public int currentVertCount => _vertices.Count;
    public void Clear() { _vertices.Clear(); _indices.Clear(); }
    public void AddVert(UIVertex v) => _vertices.Add(v);
    public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }
}
