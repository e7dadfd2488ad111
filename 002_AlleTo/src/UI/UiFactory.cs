using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AlleTo.UI
{
    /// <summary>
    /// Builds the uGUI widgets every screen is made of, in code (no prefabs): canvases, rounded
    /// panels, labels, buttons and input fields, and the helpers that size and lay them out.
    /// </summary>
    public static class UiFactory
    {
        private static Font _font;
        private static Sprite _rounded;

        /// <summary>The UI font: Unity's built-in LegacyRuntime.ttf, loaded once.</summary>
        public static Font Font => _font != null ? _font : (_font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"));

        /// <summary>
        /// A white rounded square, 48 px with corners of radius 10 and a 16 px border, as a 9-slice
        /// sprite built once. A sliced Image scales its corners by 1 / pixelsPerUnitMultiplier.
        /// </summary>
        public static Sprite Rounded
        {
            get
            {
                if (_rounded != null) return _rounded;
                const int n = 48, b = 16;
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "AlleToRounded", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
                var px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Distance outside a centred square of half-extent 14, less the radius 10:
                        // negative inside the shape, with a one-pixel soft edge.
                        float ox = Mathf.Max(Mathf.Abs(x + 0.5f - n / 2) - 14, 0);
                        float oy = Mathf.Max(Mathf.Abs(y + 0.5f - n / 2) - 14, 0);
                        float d = Mathf.Sqrt(ox * ox + oy * oy) - 10;
                        px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f - d) * 255));
                    }
                tex.SetPixels32(px);
                tex.Apply(false, true);
                _rounded = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(b, b, b, b));
                _rounded.name = "AlleToRounded"; _rounded.hideFlags = HideFlags.DontSave;
                return _rounded;
            }
        }

        /// <summary>A root Screen Space - Overlay canvas scaled from 1920 x 1080; higher orders draw on top.</summary>
        public static Canvas CreateCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// A sliced Rounded image. radius is its pixelsPerUnitMultiplier: 1 gives corners of 10
        /// units, larger values tighter corners, smaller ones rounder (0.5 turns a short bar into a pill).
        /// </summary>
        public static Image Panel(string name, Transform parent, Color color, bool raycast = false, float radius = 1f)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.sprite = Rounded;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = radius;
            img.color = color;
            img.raycastTarget = raycast;
            return img;
        }

        public static Text Label(string name, Transform parent, string text, int size, Color color,
            TextAnchor anchor = TextAnchor.MiddleLeft, FontStyle style = FontStyle.Normal)
        {
            var t = Rect(name, parent).gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.fontStyle = style;
            // Labels never take the pointer, so clicks reach the slot or button beneath.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>A rounded button whose label is a child Text named "Text".</summary>
        public static Button Button(string name, Transform parent, string label, Color background, Color textColor,
            UnityAction onClick, int fontSize)
        {
            var img = Panel(name, parent, background, true);
            var button = img.gameObject.AddComponent<Button>();
            button.targetGraphic = img;
            button.onClick.AddListener(onClick);
            Stretch(Label("Text", img.transform, label, fontSize, textColor, TextAnchor.MiddleCenter).rectTransform);
            return button;
        }

        /// <summary>A single-line field on a rounded background, with a muted italic placeholder.</summary>
        public static InputField InputField(string name, Transform parent, string placeholder, int characterLimit, int fontSize = 20)
        {
            var bg = Panel(name, parent, UiTheme.Field, true);
            var field = bg.gameObject.AddComponent<InputField>();
            field.targetGraphic = bg;
            field.characterLimit = characterLimit;
            var hint = Label("Placeholder", bg.transform, placeholder, fontSize, UiTheme.WithAlpha(UiTheme.Muted, 0.6f), TextAnchor.MiddleLeft, FontStyle.Italic);
            Stretch(hint.rectTransform, 8);
            field.placeholder = hint;
            var text = Label("Text", bg.transform, "", fontSize, UiTheme.Text);
            // The field shows what was typed, so markup in it stays literal.
            text.supportRichText = false;
            Stretch(text.rectTransform, 8);
            field.textComponent = text;
            return field;
        }

        /// <summary>
        /// Sets the preferred (and minimum) size a layout group gives target; -1 leaves a value as
        /// it is. flexible is the share of spare width in a row.
        /// </summary>
        public static LayoutElement Size(Component target, float width = -1, float height = -1, float flexible = -1)
        {
            var le = target.GetComponent<LayoutElement>();
            if (le == null) le = target.gameObject.AddComponent<LayoutElement>();
            if (width >= 0) le.minWidth = le.preferredWidth = width;
            if (height >= 0) le.minHeight = le.preferredHeight = height;
            if (flexible >= 0) le.flexibleWidth = flexible;
            return le;
        }

        /// <summary>Anchors and pivots target at one point of its parent, then offsets and sizes it.</summary>
        public static void Place(Transform target, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var rt = (RectTransform)target;
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
        }

        /// <summary>Fills the parent, inset on every side (a negative inset grows past it).</summary>
        public static void Stretch(RectTransform rt, float inset = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>Stacks the children top to bottom at their preferred heights, each as wide as the stack.</summary>
        public static VerticalLayoutGroup VStack(GameObject go, int padX, int padY, float spacing = 0, TextAnchor align = TextAnchor.UpperLeft)
        {
            var g = go.AddComponent<VerticalLayoutGroup>();
            g.padding = new RectOffset(padX, padX, padY, padY);
            g.spacing = spacing;
            g.childAlignment = align;
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = true;
            g.childForceExpandHeight = false;
            return g;
        }

        /// <summary>Lays the children out left to right, sharing the row's width and filling its height.</summary>
        public static HorizontalLayoutGroup HStack(GameObject go, float spacing, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var g = go.AddComponent<HorizontalLayoutGroup>();
            g.spacing = spacing;
            g.childAlignment = align;
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = g.childForceExpandHeight = true;
            return g;
        }

        /// <summary>Sizes go to its layout's preferred width and/or height.</summary>
        public static void FitContent(GameObject go, bool fitWidth = false, bool fitHeight = true)
        {
            var fitter = go.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitWidth ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = fitHeight ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
        }

        /// <summary>
        /// Degrees to five decimals (about a metre) with the hemisphere, in every locale; for
        /// example 38.25, -15.6 gives "38.25000° N, 15.60000° W".
        /// </summary>
        public static string FormatLatLon(double lat, double lon)
        {
            return Math.Abs(lat).ToString("0.00000", CultureInfo.InvariantCulture) + "° " + (lat < 0 ? "S" : "N") + ", "
                + Math.Abs(lon).ToString("0.00000", CultureInfo.InvariantCulture) + "° " + (lon < 0 ? "W" : "E");
        }
    }
}
