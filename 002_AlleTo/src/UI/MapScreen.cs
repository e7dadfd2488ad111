/*
 * Draws an interactive map panel: Web-Mercator layer images, a terrain render of the play area
 * built from the TerrainSampler, expansion-square outlines, text labels, and live markers for
 * structures, trees, bags, deployables and the player. The constructor builds the UI tree and
 * leaves it hidden. Open builds the layer data once, lazily, and SetFrame feeds live content,
 * flagging the marks for rebuild when its content hash changes. The host calls Tick and then
 * LateTick each frame: Tick decodes at most one layer image, animates zoom and pan, and updates
 * the cursor readout. LateTick reads the settled viewport size, recomputes the zoom limits and
 * redoes only the layout its dirty flags ask for. All view math uses normalized Mercator units
 * from 0 to 1, held as a centre point plus a log scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AlleTo.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlleTo.UI
{
    // Slippy-map style view of the playable world.  The map is a fixed stack of Web-Mercator
    // layer tiles placed in one document: the base layers, the expansion squares, and on top
    // a terrain render of the play area that fades in once it becomes legible.  Everything
    // else (labels, markers, scale bar) is cheap UI laid out from the current view.
    internal sealed class MapScreen
    {
        private readonly GameObject _root;
        private readonly RectTransform _viewport;
        private readonly RectTransform _layerRoot;
        /// <summary>
        /// Immediate-mode mark mesh: BuildMarks clears it, adds outlines, rects and dots in
        /// viewport-local pixels, then commits it in a single pass.
        /// </summary>
        private readonly MapMarks _marks;
        private readonly RectTransform _labelRoot;
        private readonly RectTransform _arrow;
        private readonly Text _cursorText;
        private readonly Text _scaleText;
        private readonly RectTransform _scaleBar;
        private readonly Text _playableLabel;
        /// <summary>
        /// Indexed by expansion stage. Only indices 5 and up get a Text, so the lower entries stay
        /// null; LayoutLabels starts its loop at the same index and never reads them.
        /// </summary>
        private readonly Text[] _stageLabels;

        private readonly Func<Camera> _eventCamera;
        private readonly WorldData _world;
        private readonly TerrainSampler _terrain;
        private readonly MapMeta _meta;
        private readonly IReadOnlyDictionary<string, byte[]> _images;

        private sealed class LayerView
        {
            /// <summary>
            /// Source metadata for the layer. Its id is used for the texture name and in warnings,
            /// and its image name or id is used as the byte lookup key.
            /// </summary>
            public MapLayer Meta;
            public byte[] Bytes;          // dropped once decoded
            public Texture2D Texture;
            public bool Owned;            // destroy the texture on dispose
            /// <summary>
            /// Set when decoding or building the texture throws or fails. Failed layers are skipped
            /// by the loader for good, and a failed playable layer is skipped by layout.
            /// </summary>
            public bool Failed;
            public RawImage Image;
            public double X0, X1, YN, YS; // Mercator rect of the layer's own image
            public bool Coarsest;         // base layers are drawn at every zoom
        }

        private sealed class LabelView
        {
            public string Name;
            /// <summary>
            /// Label anchor in Mercator units, converted once from the label's lat/lon in Build.
            /// </summary>
            public double Mx, My;
            public int Rank;
            public Text Text;
            /// <summary>
            /// Estimated on-screen width in pixels: 0.56 × font size per character plus 8. It is
            /// used for the overlap boxes and the off-screen margin, because the real text extent
            /// is never measured.
            /// </summary>
            public float Width;
        }

        private readonly List<LayerView> _layers = new List<LayerView>();
        /// <summary>
        /// _labels keeps metadata order. _labelOrder holds the same views sorted by descending
        /// rank, so higher ranks claim space first in LayoutLabels.
        /// </summary>
        private readonly List<LabelView> _labels = new List<LabelView>();
        private readonly List<LabelView> _labelOrder = new List<LabelView>();
        /// <summary>
        /// Screen boxes already taken during the current LayoutLabels pass. It is cleared at the
        /// start of each pass; the area labels go in first, then place names in rank order.
        /// </summary>
        private readonly List<Rect> _placed = new List<Rect>();
        private LayerView _playable;
        private bool _built;

        // ---- view state (document space = Web Mercator of the playable world) ----

        // The play area in Mercator; everything else is relative to it.
        private double _pX0, _pX1, _pYN, _pYS;
        // Affine game (x right/east, z up/north) -> Mercator transform.
        private double _gax, _gbx, _gaz, _gbz;
        // Expansion squares as {x0,x1,yN,yS} Mercator, innermost first.
        private double[] _stageX0, _stageX1, _stageYN, _stageYS;
        /// <summary>
        /// True for a stage whose square fully encloses the play area. Only those stages get
        /// outlines and corner labels.
        /// </summary>
        private bool[] _stageContainsPlayable;
        // Zoom is held as the log of the scale (screen px per Mercator unit), in double
        // precision so the layer quads stay stable at high zoom.
        private double _cx = 0.5, _cy = 0.5, _logS, _logSTarget, _logSMin, _logSMax;
        /// <summary>
        /// While set, Tick recomputes the centre on every animated zoom step so that the anchor
        /// Mercator point stays under _anchorLocal. Tick clears it once the zoom settles.
        /// </summary>
        private bool _zoomAnchored;
        private double _anchorMx, _anchorMy;
        private Vector2 _anchorLocal; // viewport-local point the anchor stays under
        private bool _panning;
        /// <summary>
        /// Mercator target for the smooth pan that CentreOnPlayer starts.
        /// </summary>
        private double _panTx, _panTy;
        /// <summary>
        /// Starts true, and Open sets it again, so LateTick recentres at full zoom on the first
        /// laid-out frame after every open.
        /// </summary>
        private bool _resetPending = true;
        private bool _viewDirty = true;
        /// <summary>
        /// Set when the frame content hash changes. It forces BuildMarks even if the view has not
        /// moved.
        /// </summary>
        private bool _dataDirty = true;
        /// <summary>
        /// Viewport size seen by the last LateTick. Zero until the first valid layout, which
        /// ClampCentre and the cursor readout treat as "not laid out yet".
        /// </summary>
        private Vector2 _lastSize;
        /// <summary>
        /// Start value that no real mouse position is likely to match, so the first
        /// UpdateCursorReadout always runs.
        /// </summary>
        private Vector2 _lastMouse = new Vector2(-1f, -1f);

        private MapFrame _frame;
        private bool _hasPlayer;
        private float _px, _pz, _pyaw;
        /// <summary>
        /// NaN compares unequal to every value, so the first SetFrame with any content always marks
        /// the data dirty.
        /// </summary>
        private double _dataHash = double.NaN;

        private const int LiveStage = GameConfig.ExpansionStageLive;
        private static float[] StageSqMiles => GameConfig.ExpansionStageSqMiles;

        /// <summary>
        /// Metres per international mile. Its square, 2589988.110336, is the
        /// square-metre-per-square-mile factor used in the constructor.
        /// </summary>
        private const double MetersPerMile = 1609.344;
        /// <summary>
        /// Equatorial circumference in metres. One full Mercator unit of width spans this distance
        /// at the equator, scaled by cos(latitude) elsewhere.
        /// </summary>
        private const double EarthCircumference = 40075016.686;
        private const float HeaderH = 64f;
        private const float FooterH = 46f;

        public MapScreen(Transform parent, WorldData world, TerrainSampler terrain, MapMeta meta,
                         IReadOnlyDictionary<string, byte[]> images, Func<Camera> eventCamera)
        {
            _world = world;
            // With no sampler passed in, one is built from the world data. If both are null,
            // _terrain stays null and the playable render later throws and is marked failed.
            _terrain = terrain ?? (world != null ? new TerrainSampler(world) : null);
            _meta = meta;
            _images = images;
            _eventCamera = eventCamera;

            RectTransform rootRt = UiFactory.Rect("Map", parent);
            UiFactory.Stretch(rootRt);
            _root = rootRt.gameObject;

            // The full-screen backdrop is a raycast target, so clicks and scrolls outside the
            // viewport land on the map instead of the game UI underneath.
            Image backdrop = UiFactory.Panel("Backdrop", rootRt, new Color(0.02f, 0.035f, 0.05f, 0.97f));
            backdrop.raycastTarget = true;
            UiFactory.Stretch(backdrop.rectTransform);

            Image viewportImage = UiFactory.Panel("Viewport", rootRt, UiTheme.Hex(0x0E2A40));
            viewportImage.raycastTarget = true;
            _viewport = viewportImage.rectTransform;
            _viewport.anchorMin = Vector2.zero;
            _viewport.anchorMax = Vector2.one;
            _viewport.pivot = new Vector2(0.5f, 0.5f);
            // The viewport is inset 16 px at the sides and leaves room for the 64 px header and
            // the 46 px footer. RectMask2D then clips every layer, mark and label to it.
            _viewport.offsetMin = new Vector2(16f, FooterH);
            _viewport.offsetMax = new Vector2(-16f, -HeaderH);
            viewportImage.gameObject.AddComponent<RectMask2D>();

            // MapViewport forwards pointer drag and scroll events to the handlers below. Drags
            // only reach it because the layer images and marks are not raycast targets.
            MapViewport gestures = viewportImage.gameObject.AddComponent<MapViewport>();
            gestures.BeginDrag = OnBeginDrag;
            gestures.Drag = OnDrag;
            gestures.EndDrag = OnEndDrag;
            gestures.Scroll = OnScroll;

            _layerRoot = UiFactory.Rect("Layers", _viewport);
            UiFactory.Stretch(_layerRoot);
            // Created in order layers, marks, labels, so sibling order puts the marks above the
            // map images and the labels above the marks.
            RectTransform marks = UiFactory.Rect("Marks", _viewport);
            UiFactory.Stretch(marks);
            _marks = marks.gameObject.AddComponent<MapMarks>();
            _marks.raycastTarget = false;
            _labelRoot = UiFactory.Rect("Labels", _viewport);
            UiFactory.Stretch(_labelRoot);

            Bounds2 b = _terrain != null ? _terrain.Bounds : null;
            // Area in square miles: the bounds give game units squared, the world scale squared
            // turns that into square metres, and 2589988.110336 m² per sq mi converts the result.
            // The value feeds the playable label text only.
            float areaSqMi = b == null ? 0f : (float)((b.maxX - b.minX) * (b.maxZ - b.minZ) *
                                                      (_world != null ? _world.scale * _world.scale : GameConfig.Scale * GameConfig.Scale)
                                                      / 2589988.110336);
            _playableLabel = MakeLabel("Playable", "Playable area · " + FormatSqMi(areaSqMi),
                15, UiTheme.Accent, FontStyle.Bold);
            _stageLabels = new Text[StageSqMiles.Length];
            for (int i = 5; i < StageSqMiles.Length; i++)
                _stageLabels[i] = MakeLabel("Stage" + i, "Stage " + i + " · " + FormatSqMi(StageSqMiles[i]),
                    14, new Color(1f, 1f, 1f, 0.70f), FontStyle.Normal);

            Image arrowImg = UiFactory.Panel("You", _viewport, Color.white);
            arrowImg.sprite = ItemIcons.Arrow;
            arrowImg.type = Image.Type.Simple;
            _arrow = arrowImg.rectTransform;
            _arrow.anchorMin = _arrow.anchorMax = new Vector2(0.5f, 0.5f);
            // The pivot sits slightly below the centre, so the arrow sprite turns about a point a
            // little below its middle when it is rotated by the yaw.
            _arrow.pivot = new Vector2(0.5f, 0.45f);
            _arrow.sizeDelta = new Vector2(30f, 30f);
            _arrow.gameObject.SetActive(false);

            // ---- chrome ----
            UiFactory.Place(UiFactory.Label("Title", rootRt, "MAP", 30, UiTheme.Accent, TextAnchor.MiddleLeft,
                    FontStyle.Bold).rectTransform,
                new Vector2(0f, 1f), new Vector2(24f, -10f), new Vector2(120f, 44f));
            Text subtitle = UiFactory.Label("Subtitle", rootRt,
                "Strait of Messina  ·  <color=#f2b544>■</color> playable now   " +
                "<color=#c8d2dc>□</color> planned expansion stages   <color=#f2b544>▲</color> you   " +
                "<color=#d8b071>●</color> bags",
                17, UiTheme.Muted, TextAnchor.MiddleLeft);
            subtitle.horizontalOverflow = HorizontalWrapMode.Overflow;
            UiFactory.Place(subtitle.rectTransform, new Vector2(0f, 1f), new Vector2(120f, -10f), new Vector2(900f, 44f));

            Color btn = new Color(0.16f, 0.21f, 0.27f, 0.95f);
            UiFactory.Place(UiFactory.Button("CentreOnMe", rootRt, "Centre on me", btn, UiTheme.Text,
                CentreOnPlayer, 18).transform,
                new Vector2(1f, 1f), new Vector2(-24f, -12f), new Vector2(170f, 40f));
            // A zoom button changes the target log scale by ln 2, so each press halves or doubles
            // the scale; ZoomBy keeps the viewport centre fixed while it animates.
            UiFactory.Place(UiFactory.Button("ZoomOut", rootRt, "−", btn, UiTheme.Text,
                delegate { ZoomBy(-Math.Log(2.0)); }, 26).transform,
                new Vector2(1f, 1f), new Vector2(-24f - 180f, -12f), new Vector2(46f, 40f));
            UiFactory.Place(UiFactory.Button("ZoomIn", rootRt, "+", btn, UiTheme.Text,
                delegate { ZoomBy(Math.Log(2.0)); }, 26).transform,
                new Vector2(1f, 1f), new Vector2(-24f - 232f, -12f), new Vector2(46f, 40f));

            _cursorText = UiFactory.Label("Cursor", rootRt, "", 17, UiTheme.Text, TextAnchor.MiddleLeft);
            _cursorText.horizontalOverflow = HorizontalWrapMode.Overflow;
            UiFactory.Place(_cursorText.rectTransform, new Vector2(0f, 0f), new Vector2(24f, 4f),
                new Vector2(420f, 38f));

            // ---- scale bar ----
            RectTransform scaleHolder = UiFactory.Rect("Scale", rootRt);
            // The scale holder is bottom-centre anchored. The bar grows rightwards from its left
            // edge, and the text sits above the bar's left end.
            UiFactory.Place(scaleHolder, new Vector2(0.5f, 0f), new Vector2(0f, 4f), new Vector2(400f, 38f));
            scaleHolder.pivot = new Vector2(0.5f, 0f);
            Image bar = UiFactory.Panel("Bar", scaleHolder, UiTheme.Text);
            _scaleBar = bar.rectTransform;
            _scaleBar.anchorMin = _scaleBar.anchorMax = new Vector2(0f, 0.5f);
            _scaleBar.pivot = new Vector2(0f, 0.5f);
            _scaleBar.anchoredPosition = new Vector2(0f, -4f);
            _scaleBar.sizeDelta = new Vector2(100f, 3f);
            Image left = UiFactory.Panel("TickL", _scaleBar, UiTheme.Text);
            left.rectTransform.anchorMin = left.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            left.rectTransform.pivot = new Vector2(0f, 0.5f);
            left.rectTransform.sizeDelta = new Vector2(2f, 12f);
            Image right = UiFactory.Panel("TickR", _scaleBar, UiTheme.Text);
            right.rectTransform.anchorMin = right.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            right.rectTransform.pivot = new Vector2(1f, 0.5f);
            right.rectTransform.sizeDelta = new Vector2(2f, 12f);
            _scaleText = UiFactory.Label("Text", scaleHolder, "", 16, UiTheme.Text, TextAnchor.LowerCenter);
            _scaleText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _scaleText.rectTransform.anchorMin = _scaleText.rectTransform.anchorMax = new Vector2(0f, 1f);
            _scaleText.rectTransform.pivot = new Vector2(0f, 1f);
            _scaleText.rectTransform.anchoredPosition = new Vector2(0f, 2f);
            _scaleText.rectTransform.sizeDelta = new Vector2(300f, 22f);

            // Attribution sources from the metadata go on a first line above the controls hint,
            // when any are present.
            string sources = "";
            if (meta != null && meta.sources != null && meta.sources.Count > 0)
                sources = "Map data: " + string.Join(" · ", meta.sources) + "\n";
            UiFactory.Place(UiFactory.Label("Hint", rootRt,
                    sources + "<color=#c8d2dc>Wheel</color> zoom  ·  <color=#c8d2dc>Drag</color> pan  ·  " +
                    "<color=#c8d2dc>M / Esc</color> close",
                    14, UiTheme.Muted, TextAnchor.MiddleRight).rectTransform,
                new Vector2(1f, 0f), new Vector2(-24f, 2f), new Vector2(900f, 42f));

            // Hidden until Open. IsOpen reads this active state, so Tick and LateTick do nothing
            // while it is false.
            _root.SetActive(false);
        }

        // ------------------------------------------------------------ lifecycle

        public bool IsOpen { get { return _root.activeSelf; } }

        /// <summary>
        /// Build runs only on the first open. Every open then asks for a recentre and a full
        /// relayout of view and marks on the next LateTick.
        /// </summary>
        public void Open()
        {
            if (!_built) Build();
            _root.SetActive(true);
            _resetPending = true;
            _viewDirty = true;
            _dataDirty = true;
        }

        /// <summary>
        /// Cancels any zoom anchoring or pan in progress, so a reopen does not resume a
        /// half-finished animation. A pending zoom target is left alone; the ResetView queued by
        /// the next Open overrides it.
        /// </summary>
        public void Close()
        {
            _root.SetActive(false);
            _zoomAnchored = false;
            _panning = false;
        }

        // Centre on the play area at maximum zoom.
        private void ResetView()
        {
            // Uses _logSMax, which ComputeZoomLimits sets from the viewport size. LateTick
            // therefore runs this only after the limits have been computed.
            _cx = (_pX0 + _pX1) * 0.5;
            _cy = (_pYN + _pYS) * 0.5;
            _logS = _logSTarget = _logSMax;
            _zoomAnchored = false;
            _panning = false;
            _viewDirty = true;
        }

        /// <summary>
        /// Takes a snapshot of the live map content. The player position and yaw are copied every
        /// call and are laid out every LateTick, while the trees, structures, bags and deployables
        /// only trigger a marks rebuild when the weighted sum below changes.
        /// </summary>
        public void SetFrame(MapFrame frame)
        {
            _frame = frame;
            // A null frame hides the arrow and returns before hashing, so the stored hash stays as
            // it was.
            if (frame == null) { _hasPlayer = false; return; }
            _hasPlayer = true;
            _px = frame.PlayerX; _pz = frame.PlayerZ; _pyaw = frame.PlayerYaw;
            // Hash only the map content; the player position is tracked separately.
            double h = frame.Trees.Count * 7d + frame.Structures.Count * 131d + frame.Bags.Count * 1031d;
            for (int i = 0; i < frame.Trees.Count; i++)
                h += frame.Trees[i].x * 0.37 + frame.Trees[i].y * 0.61;
            for (int i = 0; i < frame.Structures.Count; i++)
            {
                MapStructure st = frame.Structures[i];
                h += st.Gx * 3.1 + st.Gz * 5.3 + (st.Mine ? 17 : 0)
                     + (st.Type != null ? st.Type.Length * 11 : 0)
                     + (st.Side == "n" ? 23 : 0);
            }
            for (int i = 0; i < frame.Bags.Count; i++)
                h += frame.Bags[i].x * 0.71 + frame.Bags[i].y * 0.43;
            h += frame.Deployables.Count * 4099d;
            for (int i = 0; i < frame.Deployables.Count; i++)
            {
                MapDeployable d = frame.Deployables[i];
                h += d.X * 0.29 + d.Z * 0.53 + (d.Mine ? 29 : 0)
                     + (d.Type != null ? d.Type.Length * 13 : 0);
            }
            if (h != _dataHash) { _dataHash = h; _dataDirty = true; }
        }

        // ------------------------------------------------------------ layers

        private void Build()
        {
            _built = true;
            // Bounds come from the terrain sampler, then from the world, and otherwise fall back
            // to a 200 × 200 square around the origin.
            Bounds2 b = _terrain != null ? _terrain.Bounds : (_world != null ? _world.bounds : null);
            float minX = b != null ? b.minX : -100f, maxX = b != null ? b.maxX : 100f;
            float minZ = b != null ? b.minZ : -100f, maxZ = b != null ? b.maxZ : 100f;

            // Game -> Mercator is affine, so compute it from two opposite corners.
            MercatorOf(minX, minZ, out _pX0, out _pYN);
            MercatorOf(maxX, maxZ, out _pX1, out _pYS);
            _gbx = (_pX1 - _pX0) / Math.Max(0.001, maxX - minX);
            _gax = _pX0 - _gbx * minX;
            _gbz = (_pYS - _pYN) / Math.Max(0.001, maxZ - minZ);
            _gaz = _pYN - _gbz * minZ;

            int n = StageSqMiles.Length;
            _stageX0 = new double[n]; _stageX1 = new double[n];
            _stageYN = new double[n]; _stageYS = new double[n];
            _stageContainsPlayable = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Half the side of a square stage, in game units. For example, 4 sq mi has a
                // 2-mile side of 3218.688 m, so the half-side is 1609.344 m divided by
                // GameConfig.Scale. Each square is centred on GameConfig.StageCenterX/Z.
                float half = (float)(Math.Sqrt(StageSqMiles[i]) * MetersPerMile / GameConfig.Scale * 0.5);
                MercatorOf(GameConfig.StageCenterX - half, GameConfig.StageCenterZ - half, out _stageX0[i], out _stageYN[i]);
                MercatorOf(GameConfig.StageCenterX + half, GameConfig.StageCenterZ + half, out _stageX1[i], out _stageYS[i]);
                // True only when the stage square contains the play area on all four Mercator
                // edges.
                _stageContainsPlayable[i] = _stageX0[i] <= _pX0 && _stageX1[i] >= _pX1
                                         && _stageYN[i] <= _pYN && _stageYS[i] >= _pYS;
            }

            // Layer tiles: image bytes are handed in, extents come from the layer metadata.
            if (_meta != null && _meta.layers != null)
            {
                for (int i = 0; i < _meta.layers.Count; i++)
                {
                    MapLayer l = _meta.layers[i];
                    if (l == null) continue;
                    // Layers with no image bytes are skipped entirely and get no LayerView.
                    byte[] bytes = FindBytes(l);
                    if (bytes == null) continue;
                    // Decoding is deferred: the raw bytes are held here and LoadOnePendingLayer
                    // turns them into a texture in a later Tick.
                    _layers.Add(new LayerView
                    {
                        Meta = l,
                        Bytes = bytes,
                        X0 = MapMath.MercatorX(l.west), X1 = MapMath.MercatorX(l.east),
                        YN = MapMath.MercatorY(l.north), YS = MapMath.MercatorY(l.south),
                        Owned = true,
                        Image = MakeLayerImage("Layer_" + (l.id ?? "?")),
                    });
                    // The image stays hidden until its texture is decoded, and LayoutLayers then
                    // decides visibility.
                    _layers[_layers.Count - 1].Image.gameObject.SetActive(false);
                }
                // The first listed layer is the base. It is drawn at full opacity at every zoom,
                // while the others fade in by their on-screen size.
                if (_layers.Count > 0) _layers[0].Coarsest = true;
            }

            // Terrain render of the play area, built synchronously from the terrain sampler.
            _playable = new LayerView
            {
                X0 = _pX0, X1 = _pX1, YN = _pYN, YS = _pYS, Owned = true,
                Image = MakeLayerImage("Playable"),
            };
            // A failure in the terrain render is logged and the layer is hidden and flagged
            // Failed, so the map still opens without it.
            try
            {
                _playable.Texture = BuildPlayableTexture(minX, maxX, minZ, maxZ);
                _playable.Image.texture = _playable.Texture;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AlleTo] map: playable layer failed: " + ex.Message);
                _playable.Failed = true;
                _playable.Image.gameObject.SetActive(false);
            }

            // Labels.  Higher rank is placed first and therefore wins the overlap test.
            if (_meta != null && _meta.labels != null)
            {
                for (int i = 0; i < _meta.labels.Count; i++)
                {
                    MapLabel ml = _meta.labels[i];
                    if (ml == null || string.IsNullOrEmpty(ml.name)) continue;
                    // Ranks outside 0..3 are clamped. Each rank then picks its own font size,
                    // colour and style, and ranks 2 and 3 are shown in upper case.
                    int rank = Mathf.Clamp(ml.rank, 0, 3);
                    int size = rank == 0 ? 15 : rank == 1 ? 16 : rank == 2 ? 18 : 21;
                    Color col = rank == 1 ? new Color(0.70f, 0.86f, 0.95f, 0.95f)
                            : rank == 0 ? UiTheme.Text : new Color(0.95f, 0.93f, 0.86f, 0.95f);
                    FontStyle style = rank == 1 ? FontStyle.Italic : rank == 0 ? FontStyle.Normal : FontStyle.Bold;
                    string text = rank >= 2 ? ml.name.ToUpperInvariant() : ml.name;
                    Text t = MakeLabel("Label", text, size, col, style);
                    _labels.Add(new LabelView
                    {
                        Name = text, Mx = MapMath.MercatorX(ml.lon), My = MapMath.MercatorY(ml.lat),
                        Rank = rank, Text = t, Width = text.Length * size * 0.56f + 8f,
                    });
                }
                _labelOrder.AddRange(_labels);
                // Descending rank. LayoutLabels places labels in this order, so a higher-rank
                // label claims its box before lower ranks test against it.
                _labelOrder.Sort(delegate (LabelView a, LabelView c) { return c.Rank.CompareTo(a.Rank); });
            }

            // Draw order: labels above all map content, the "you" marker above everything.
            _labelRoot.SetAsLastSibling();
            _arrow.SetAsLastSibling();
        }

        /// <summary>
        /// Looks up the layer bytes by the image name, then by the name after the last '/' or '\',
        /// then by the layer id. Null or empty arrays count as missing, and the method returns null
        /// if nothing matches.
        /// </summary>
        private byte[] FindBytes(MapLayer layer)
        {
            if (_images == null) return null;
            byte[] b;
            if (!string.IsNullOrEmpty(layer.image))
            {
                if (_images.TryGetValue(layer.image, out b) && b != null && b.Length > 0) return b;
                // Also accept the bare filename, for metadata that uses paths.
                string img = layer.image;
                int cut = Math.Max(img.LastIndexOf('/'), img.LastIndexOf('\\'));
                if (cut >= 0 && _images.TryGetValue(img.Substring(cut + 1), out b) && b != null && b.Length > 0)
                    return b;
            }
            if (!string.IsNullOrEmpty(layer.id) && _images.TryGetValue(layer.id, out b) && b != null && b.Length > 0)
                return b;
            return null;
        }

        // One decode per frame keeps a cold open responsive.
        private void LoadOnePendingLayer()
        {
            // Finds the first layer that is neither decoded nor failed, tries it, and returns
            // after that one attempt, whether it succeeded or not.
            for (int i = 0; i < _layers.Count; i++)
            {
                LayerView l = _layers[i];
                if (l.Texture != null || l.Failed) continue;
                // The 2×2 size is a placeholder, because LoadImage resizes the texture to the
                // decoded image. The final argument true marks it non-readable, freeing the
                // CPU-side copy.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.name = "Map_" + (l.Meta.id ?? "layer");
                tex.hideFlags = HideFlags.DontSave;
                bool ok = false;
                try { ok = tex.LoadImage(l.Bytes, true); }
                catch (Exception ex)
                { Debug.LogWarning("[AlleTo] map: layer " + l.Meta.id + " failed to decode: " + ex.Message); }
                // A failed decode is permanent: the texture is destroyed, the bytes are dropped
                // and Failed keeps the layer out of every later scan.
                if (!ok) { UnityEngine.Object.Destroy(tex); l.Failed = true; l.Bytes = null; return; }
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 2;
                l.Texture = tex;
                l.Bytes = null;
                l.Image.texture = tex;
                // A newly decoded layer needs LayoutLayers to place and show it, so the view is
                // flagged dirty.
                _viewDirty = true;
                return;
            }
        }

        // Hillshaded render of the play area: height bands, sea depth, vegetation and
        // 5 m contour lines.
        private Texture2D BuildPlayableTexture(float minX, float maxX, float minZ, float maxZ)
        {
            if (_terrain == null) throw new InvalidOperationException("no terrain");
            float sx = maxX - minX, sz = maxZ - minZ;
            // About 2 pixels per game unit, clamped to 32..2048 per side. For example, a 600 × 400
            // area gives a 1200 × 800 texture, and each pixel covers 0.5 units (ox = oz = 0.5).
            int w = Mathf.Clamp(Mathf.RoundToInt(sx * 2f), 32, 2048);   // ~2 px per game metre
            int h = Mathf.Clamp(Mathf.RoundToInt(sz * 2f), 32, 2048);
            float ox = sx / w, oz = sz / h;
            float sea = _terrain.SeaLevel;

            // Pad with a one-sample ring so normals are correct at the tile edges.
            int stride = w + 2;
            // The height grid is (w+2) × (h+2), with a one-cell ring on every side. Index
            // (j+1)·stride+(i+1) maps pixel (i, j), so j = −1 and j = h are the ring rows.
            float[] hs = new float[stride * (h + 2)];
            for (int j = -1; j <= h; j++)
            {
                // Row j samples at cell centres from the north edge (maxZ) downwards. Row 0 of a
                // Unity pixel array is the texture's bottom row, and it samples maxZ, which Build
                // maps to _pYS, the bottom edge of the placed quad.
                float wz = maxZ - (j + 0.5f) * oz;
                for (int i = -1; i <= w; i++)
                    hs[(j + 1) * stride + (i + 1)] = _terrain.HeightAt(minX + (i + 0.5f) * ox, wz);
            }

            // Fixed light from the upper left. Its normalized z is about 0.662, the divisor used
            // in the shading below.
            Vector3 light = new Vector3(-1f, 1f, 1.25f).normalized;
            Color beach = UiTheme.Hex(0xD8C792);
            Color lowland = UiTheme.Hex(0xA9B27B);
            Color land = UiTheme.Hex(0x8E8F63);
            Color upland = UiTheme.Hex(0xA59C8E);
            Color tree = UiTheme.Hex(0x4C7A3B);
            Color deep = UiTheme.Hex(0x1B4A73);
            Color shore = UiTheme.Hex(0x6CC4CF);

            Color32[] px = new Color32[w * h];
            for (int j = 0; j < h; j++)
            {
                float wz = maxZ - (j + 0.5f) * oz;
                for (int i = 0; i < w; i++)
                {
                    int k = (j + 1) * stride + (i + 1);
                    float above = hs[k] - sea;
                    // Central differences give the slope along each axis in height per game unit.
                    // The neighbours at k±1 are east/west and k±stride are the next and previous
                    // rows.
                    float g = (hs[k + 1] - hs[k - 1]) / (2f * ox);
                    float gz = (hs[k + stride] - hs[k - stride]) / (2f * oz);
                    // The slopes are exaggerated 2.5× so that gentle terrain still shows relief.
                    Vector3 nrm = new Vector3(-g * 2.5f, -gz * 2.5f, 1f).normalized;
                    // Flat ground has a normal of (0,0,1), whose dot with the light equals
                    // light.z, so the shade is 0.30 + 0.70 = 1.0. Slopes facing the light go
                    // brighter, up to 1.3, and slopes facing away go down to 0.45.
                    float hsf = Mathf.Clamp(0.30f + 0.70f * Mathf.Max(0f, Vector3.Dot(nrm, light)) / light.z, 0.45f, 1.3f);

                    Color c;
                    if (above < 0f)
                    {
                        float depthM = -above;
                        // The colour goes from shallow to deep by the square root of the depth
                        // over 10 m. For example, 2.5 m deep gives sqrt(0.25) = 0.5, halfway.
                        // Below 0.25 m the colour is lifted toward white, and only a quarter of
                        // the hill shading is applied under water.
                        c = Color.Lerp(shore, deep, Mathf.Sqrt(Mathf.Clamp01(depthM / 10f)));
                        if (depthM < 0.25f) c = Color.Lerp(c, Color.white, 0.30f * (1f - depthM / 0.25f));
                        c *= Mathf.Lerp(1f, hsf, 0.25f);
                    }
                    else
                    {
                        // Land colour bands by height above sea level: beach below 0.8 m, then
                        // blends to lowland at 2 m, to mid land at 40 m, and to upland at 90 m and
                        // above.
                        if (above < 0.8f) c = beach;
                        else if (above < 2f) c = Color.Lerp(beach, lowland, (above - 0.8f) / 1.2f);
                        else if (above < 40f) c = Color.Lerp(lowland, land, (above - 2f) / 38f);
                        else c = Color.Lerp(land, upland, Mathf.Clamp01((above - 40f) / 50f));
                        float veg = Mathf.Clamp01(_terrain.VegetationAt(minX + (i + 0.5f) * ox, wz));
                        // Vegetation density tints toward the tree colour by up to 75% at full
                        // density.
                        c = Color.Lerp(c, tree, veg * 0.75f);
                        c *= hsf;
                        // Contour lines: cells straddling a 5 m band.
                        float east = hs[k + 1], south = hs[k + stride];
                        // A cell is darkened 14% when its 5 m band differs from its east or south
                        // neighbour. For example, heights 9.8 and 10.1 fall in bands 1 and 2, so
                        // that cell lies on a contour.
                        if (Mathf.FloorToInt(hs[k] / 5f) != Mathf.FloorToInt(east / 5f) ||
                            Mathf.FloorToInt(hs[k] / 5f) != Mathf.FloorToInt(south / 5f))
                            c *= 0.86f;
                    }
                    c.a = 1f;
                    px[j * w + i] = c;
                }
            }

            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.name = "MapPlayable";
            tex.hideFlags = HideFlags.DontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 2;
            tex.SetPixels32(px);
            // Builds the mipmaps for the trilinear filter and makes the texture non-readable, so
            // only the GPU copy remains.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Layer images are centre-anchored so that anchoredPosition is in the same centre-origin
        /// local space that ToLocal produces. They are not raycast targets, so drags pass through
        /// to the viewport.
        /// </summary>
        private RawImage MakeLayerImage(string name)
        {
            RectTransform rt = UiFactory.Rect(name, _layerRoot);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            RawImage img = rt.gameObject.AddComponent<RawImage>();
            img.raycastTarget = false;
            return img;
        }

        private Text MakeLabel(string name, string text, int size, Color color, FontStyle style)
        {
            Text t = UiFactory.Label(name, _labelRoot, text, size, color, TextAnchor.MiddleCenter, style);
            // Rich text is off so label names show literally. The width is only a placeholder
            // because overflow is on, and the label stays hidden until a layout pass places it.
            t.supportRichText = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            t.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            t.rectTransform.sizeDelta = new Vector2(10f, size + 6f);
            Outline outline = t.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.65f);
            outline.effectDistance = new Vector2(1.2f, -1.2f);
            t.gameObject.SetActive(false);
            return t;
        }

        /// <summary>
        /// Converts game coordinates to lat/lon through Geo and then to normalized Mercator x/y.
        /// </summary>
        private static void MercatorOf(float gameX, float gameZ, out double mx, out double my)
        {
            double lat, lon;
            Geo.GameToLatLon(gameX, gameZ, out lat, out lon);
            mx = MapMath.MercatorX(lon);
            my = MapMath.MercatorY(lat);
        }

        // ------------------------------------------------------------ view math

        // Range of zoom, recomputed from the viewport size.  Max zoom fits the playable
        // square with a 6% margin; min zoom fits the whole Mercator square in the view.
        private void ComputeZoomLimits(Vector2 size)
        {
            // The 1e-12 floor keeps an empty play area from dividing by zero.
            double w = Math.Max(1e-12, _pX1 - _pX0), h = Math.Max(1e-12, _pYS - _pYN);
            // The scale is screen pixels per Mercator unit. For example, an 1800 × 900 viewport
            // over a play area 0.0002 units square gives min(1800·0.94, 900·0.94)/0.0002 =
            // 4,230,000 px per unit.
            double maxS = Math.Min(size.x * 0.94 / w, size.y * 0.94 / h);
            // At scale min(width, height), the whole 1 × 1 Mercator square fits on the shorter
            // side. If that exceeds the max scale, both limits collapse to the max.
            double minS = Math.Min(size.x, size.y);                 // whole world inside view
            if (minS > maxS) minS = maxS;
            _logSMax = Math.Log(maxS);
            _logSMin = Math.Log(minS);
            // Current and target zoom are pulled into the new range, and the centre is then
            // re-clamped for the new view extent.
            _logSTarget = Clamp(_logSTarget, _logSMin, _logSMax);
            _logS = Clamp(_logS, _logSMin, _logSMax);
            ClampCentre();
        }

        /// <summary>
        /// Keeps the view inside the 0..1 Mercator square. When the view is wider or taller than
        /// the world on an axis, that axis is centred at 0.5 instead. It does nothing before the
        /// first viewport size is known.
        /// </summary>
        private void ClampCentre()
        {
            if (_lastSize.x < 1f) return;
            double s = Math.Exp(_logS);
            // Half the view size in Mercator units. For example, 1000 px wide at a scale of 4000
            // gives 0.125, so _cx is kept within 0.125..0.875.
            double halfW = _lastSize.x * 0.5 / s, halfH = _lastSize.y * 0.5 / s;
            _cx = halfW * 2 >= 1.0 ? 0.5 : Clamp(_cx, halfW, 1.0 - halfW);
            _cy = halfH * 2 >= 1.0 ? 0.5 : Clamp(_cy, halfH, 1.0 - halfH);
        }

        private static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Maps Mercator to viewport-local pixels around the centre. Mercator y grows southwards
        /// and local y grows upwards, hence the minus sign.
        /// </summary>
        private Vector2 ToLocal(double mx, double my, double s)
        {
            return new Vector2((float)((mx - _cx) * s), (float)(-(my - _cy) * s));
        }

        private bool ScreenToLocal(Vector2 screen, out Vector2 local)
        {
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewport, screen, _eventCamera(), out local);
        }

        private void ZoomBy(double dLog)
        {
            // The anchor is the viewport centre itself (local zero at the current centre), so a
            // button zoom grows and shrinks around the middle of the view.
            _logSTarget = Clamp(_logSTarget + dLog, _logSMin, _logSMax);
            _anchorLocal = Vector2.zero;
            _anchorMx = _cx;
            _anchorMy = _cy;
            _zoomAnchored = true;
            _panning = false;
        }

        private void CentreOnPlayer()
        {
            if (!_hasPlayer) return;
            // The player's game position goes through the affine transform from Build to give the
            // Mercator pan target, and Tick then eases the centre toward it.
            _panTx = _gax + _gbx * _px;
            _panTy = _gaz + _gbz * _pz;
            _panning = true;
            _zoomAnchored = false;
        }

        private void OnScroll(PointerEventData e)
        {
            float dy = e.scrollDelta.y;
            // Tiny scroll deltas are ignored. When the pointer cannot be mapped into the viewport,
            // the zoom anchors on the centre instead.
            if (Mathf.Abs(dy) < 0.01f) return;
            Vector2 local;
            if (!ScreenToLocal(e.position, out local)) local = Vector2.zero;
            double s = Math.Exp(_logS);
            _anchorLocal = local;
            // This is the Mercator point under the pointer at the current scale. Tick keeps it
            // under the same local point while the scale animates, so the wheel zooms toward the
            // cursor.
            _anchorMx = _cx + local.x / s;
            _anchorMy = _cy - local.y / s;
            _zoomAnchored = true;
            _panning = false;
            // A delta is clamped to ±3 and scaled by 0.35. For example, one notch (dy = 1) raises
            // the log scale by 0.35, about ×1.42, and three or more notches give at most about
            // ×2.86 per event.
            _logSTarget = Clamp(_logSTarget + Mathf.Clamp(dy, -3f, 3f) * 0.35, _logSMin, _logSMax);
        }

        private void OnBeginDrag(PointerEventData e)
        {
            _logS = _logSTarget;        // a grab stops the zoom in its tracks
            _zoomAnchored = false;
            _panning = false;
            _viewDirty = true;
        }

        private void OnDrag(PointerEventData e)
        {
            Vector2 a, b;
            // The current and previous pointer positions are mapped to local space. The centre
            // then moves opposite to the pointer in Mercator units, so the map follows the drag.
            if (!ScreenToLocal(e.position, out a) || !ScreenToLocal(e.position - e.delta, out b)) return;
            double s = Math.Exp(_logS);
            _cx -= (a.x - b.x) / s;
            _cy += (a.y - b.y) / s;
            ClampCentre();
            _viewDirty = true;
        }

        private void OnEndDrag(PointerEventData e)
        {
        }

        private void UpdateCursorReadout()
        {
            Vector2 mouse = Input.mousePosition;
            // Skips the work unless the mouse moved or the view changed under a still mouse.
            if (mouse == _lastMouse && !_viewDirty) return;
            _lastMouse = mouse;
            Vector2 local;
            if (_lastSize.x < 1f || !RectTransformUtility.RectangleContainsScreenPoint(_viewport, mouse, _eventCamera()) ||
                !ScreenToLocal(mouse, out local))
            {
                if (_cursorText.text.Length > 0) _cursorText.text = "";
                return;
            }
            double s = Math.Exp(_logS);
            double mx = _cx + local.x / s, my = _cy - local.y / s;
            // The Mercator x is inverted linearly to longitude. The y is clamped to 0..1 before
            // the inverse Mercator, so a point beyond the world edge reads as the edge latitude.
            double lon = mx * 360.0 - 180.0;
            double lat = MapMath.InverseMercatorY(Clamp(my, 0, 1));
            _cursorText.text = UiFactory.FormatLatLon(lat, lon);
        }

        // ------------------------------------------------------------ layout

        private void LayoutLayers(Vector2 size)
        {
            // Screen pixels per Mercator unit; finer layers fade in as they grow on screen.
            double s = Math.Exp(_logS);
            // A 2 px pad beyond the viewport on every side keeps clipped layer edges just outside
            // the visible area.
            double hw = size.x * 0.5 + 2.0, hh = size.y * 0.5 + 2.0;

            for (int i = 0; i < _layers.Count; i++)
            {
                LayerView l = _layers[i];
                if (l.Texture == null) { if (l.Image.gameObject.activeSelf) l.Image.gameObject.SetActive(false); continue; }
                // The layer's width as a fraction of the viewport width. For example, at 0.10 the
                // fade input is (0.10 − 0.05)/0.13 ≈ 0.385, which smoothsteps to about 0.33
                // opacity; at 0.18 and above the layer is fully opaque.
                float projected = (float)((l.X1 - l.X0) * s / size.x);
                float alpha = l.Coarsest ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.18f, projected));
                PlaceLayer(l, s, hw, hh, alpha);
            }
            if (_playable != null && !_playable.Failed)
            {
                float projected = (float)((_playable.X1 - _playable.X0) * s / size.x);
                // The terrain render fades in when it spans 0.4% to 2% of the viewport width. It
                // is placed after the other layers, so as a later sibling it draws on top of them.
                PlaceLayer(_playable, s, hw, hh, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.004f, 0.02f, projected)));
            }
        }

        private void PlaceLayer(LayerView l, double s, double hw, double hh, float alpha)
        {
            // Exact edges in view-local space (Mercator grows down, local y up).
            double ex0 = (l.X0 - _cx) * s, ex1 = (l.X1 - _cx) * s;
            // The exact quad edges in local pixels: ey0 is the north (top) edge and ey1 the south
            // (bottom) edge.
            double ey0 = -(l.YN - _cy) * s, ey1 = -(l.YS - _cy) * s;
            double cx0 = Math.Max(ex0, -hw), cx1 = Math.Min(ex1, hw);
            double cy0 = Math.Max(ey1, -hh), cy1 = Math.Min(ey0, hh);
            // A layer is shown only if it is visibly opaque, overlaps the padded viewport and is
            // wider than half a pixel on screen.
            bool visible = alpha > 0.01f && cx1 > cx0 && cy1 > cy0 && (ex1 - ex0) > 0.5;
            if (l.Image.gameObject.activeSelf != visible) l.Image.gameObject.SetActive(visible);
            if (!visible) return;

            // Clip the quad to the viewport and crop the uv rect to match.
            double ew = ex1 - ex0, eh = ey0 - ey1;
            RectTransform rt = l.Image.rectTransform;
            // The RectTransform gets only the clipped part, so its size never exceeds the viewport
            // plus the pad even when the full quad is far larger at high zoom.
            rt.anchoredPosition = new Vector2((float)((cx0 + cx1) * 0.5), (float)((cy0 + cy1) * 0.5));
            rt.sizeDelta = new Vector2((float)(cx1 - cx0), (float)(cy1 - cy0));
            // The UV rect crops the texture by the same fractions as the clip. For example, an
            // exact span of −500..1500 clipped at 502 gives uv x from 0 with width 1002/2000 =
            // 0.501. UV y is measured from the bottom edge ey1.
            l.Image.uvRect = new Rect((float)((cx0 - ex0) / ew), (float)((cy0 - ey1) / eh),
                (float)((cx1 - cx0) / ew), (float)((cy1 - cy0) / eh));
            // Assigning the colour dirties the graphic, so it is set only when the alpha actually
            // changed.
            if (!Mathf.Approximately(l.Image.color.a, alpha)) l.Image.color = new Color(1f, 1f, 1f, alpha);
        }

        private void LayoutLabels(Vector2 size)
        {
            double s = Math.Exp(_logS);
            float hw = size.x * 0.5f, hh = size.y * 0.5f;
            double lat = MapMath.InverseMercatorY(Clamp(_cy, 0, 1));
            // The width of the view in ground metres at the latitude of the view centre: the
            // Mercator units across, times the circumference, times cos(latitude).
            double viewMeters = size.x / s * EarthCircumference * Math.Cos(lat * Math.PI / 180.0);
            double viewKm = viewMeters / 1000.0;

            _placed.Clear();
            // Area labels sit in the top-left corner of their square.
            Vector2 pTL = ToLocal(_pX0, _pYN, s);
            float pSize = (float)((_pX1 - _pX0) * s);
            // The area labels are placed before any place-name label, so their boxes take priority
            // in the overlap test. The play area label needs its square to be at least 70 px
            // across, and a stage label needs 120 px.
            PlaceBoxLabel(_playableLabel, pTL, pSize, hw, hh, 70f);
            for (int i = 5; i < StageSqMiles.Length; i++)
            {
                if (!_stageContainsPlayable[i]) { _stageLabels[i].gameObject.SetActive(false); continue; }
                Vector2 t = ToLocal(_stageX0[i], _stageYN[i], s);
                float sz = (float)((_stageX1[i] - _stageX0[i]) * s);
                PlaceBoxLabel(_stageLabels[i], t, sz, hw, hh, 120f);
            }

            for (int i = 0; i < _labelOrder.Count; i++)
            {
                LabelView lv = _labelOrder[i];
                bool show = RankVisible(lv.Rank, viewKm);
                Vector2 loc = Vector2.zero;
                if (show)
                {
                    loc = ToLocal(lv.Mx, lv.My, s);
                    // Labels too far off screen are hidden; the horizontal margin is the label's
                    // own width and the vertical margin is 20 px.
                    show = loc.x > -hw - lv.Width && loc.x < hw + lv.Width && loc.y > -hh - 20f && loc.y < hh + 20f;
                }
                if (show)
                {
                    // A fixed 22 px tall box around the anchor. The first label to claim a space
                    // keeps it, and any later label that overlaps a placed box stays hidden this
                    // pass.
                    Rect box = new Rect(loc.x - lv.Width * 0.5f, loc.y - 11f, lv.Width, 22f);
                    for (int p = 0; p < _placed.Count && show; p++)
                        if (_placed[p].Overlaps(box)) show = false;
                    if (show)
                    {
                        _placed.Add(box);
                        lv.Text.rectTransform.anchoredPosition = loc;
                    }
                }
                if (lv.Text.gameObject.activeSelf != show) lv.Text.gameObject.SetActive(show);
            }
        }

        // Corner label: shown only while its area is big enough on screen and the label fits.
        private void PlaceBoxLabel(Text t, Vector2 topLeft, float side, float hw, float hh, float minSide)
        {
            // The label is shown only if the square is large enough, the estimated text fits
            // inside it with a 12 px margin, the box lies fully in the viewport and it overlaps
            // nothing already placed.
            bool show = side >= minSide;
            if (show)
            {
                float tw = t.text.Length * t.fontSize * 0.56f + 8f;
                // Inset 8 px right and 6 px down from the square's top-left corner; the box
                // extends 22 px below that point.
                float x = topLeft.x + 8f, y = topLeft.y - 6f;
                Rect box = new Rect(x, y - 22f, tw, 22f);
                show = tw < side - 12f && x > -hw && x + tw < hw && y < hh && y - 22f > -hh;
                for (int p = 0; p < _placed.Count && show; p++)
                    if (_placed[p].Overlaps(box)) show = false;
                if (show)
                {
                    // Switches the label to a top-left pivot and alignment so it hangs from the
                    // corner instead of centring on the point.
                    t.rectTransform.pivot = new Vector2(0f, 1f);
                    t.alignment = TextAnchor.UpperLeft;
                    t.rectTransform.anchoredPosition = new Vector2(x, y);
                    _placed.Add(box);
                }
            }
            if (t.gameObject.activeSelf != show) t.gameObject.SetActive(show);
        }

        /// <summary>
        /// The view width window, in km, in which each rank shows. For example, at a 20 km view
        /// both rank 0 (1.5–150 km) and rank 1 (15–1800 km) qualify, and rank 3 needs 2500 km or
        /// more.
        /// </summary>
        private static bool RankVisible(int rank, double viewKm)
        {
            switch (rank)
            {
                case 0: return viewKm >= 1.5 && viewKm <= 150;
                case 1: return viewKm >= 15 && viewKm <= 1800;
                case 2: return viewKm >= 300 && viewKm <= 12000;
                default: return viewKm >= 2500;
            }
        }

        // ------------------------------------------------------------ marks

        private void BuildMarks(Vector2 size)
        {
            _marks.Clear();
            double s = Math.Exp(_logS);
            float hw = size.x * 0.5f, hh = size.y * 0.5f;
            // The mark clip rect is the viewport plus 4 px on each side, in local pixels.
            Rect clip = new Rect(-hw - 4f, -hh - 4f, size.x + 8f, size.y + 8f);
            // Screen pixels per game unit along x, which gates the detail levels below.
            float pxPerGame = (float)(_gbx * s);

            // Stage squares, largest first (cheap outlines).
            for (int i = StageSqMiles.Length - 1; i > LiveStage; i--)
            {
                if (!_stageContainsPlayable[i]) continue;
                Vector2 tl = ToLocal(_stageX0[i], _stageYN[i], s), br = ToLocal(_stageX1[i], _stageYS[i], s);
                // A square is skipped when it is narrower than 10 px or lies fully outside the
                // viewport. Since local y grows upwards, tl.y is the top edge and br.y the bottom.
                if (br.x - tl.x < 10f || tl.x > hw || br.x < -hw || br.y > hh || tl.y < -hh) continue;
                Color32 c = new Color32(0xDC, 0xE6, 0xF0, i == 5 ? (byte)150 : (byte)95);
                _marks.Outline(tl.x, br.y, br.x, tl.y, 1.5f, c, clip);
            }

            // Placed structures on the 3 m building grid.
            if (_frame != null && pxPerGame >= 0.25f)
            {
                Color32 mine = new Color32(0xF2, 0xB5, 0x44, 0xF5);
                Color32 other = new Color32(0xC9, 0xA2, 0x7A, 0xEB);
                // Walls are 0.35 game units thick but never thinner than 1.5 px.
                float wallPx = Mathf.Max(1.5f, 0.35f * pxPerGame);
                for (int i = 0; i < _frame.Structures.Count; i++)
                {
                    MapStructure st = _frame.Structures[i];
                    Color32 col = st.Mine ? mine : other;
                    float x = st.Gx * GameConfig.BuildCell, z = st.Gz * GameConfig.BuildCell;
                    if (st.Type == "wall")
                    {
                        // A wall with side "w" runs along the cell's west edge in z, and any other
                        // wall runs along its edge at z in x.
                        if (st.Side == "w") GameRect(x, z, x, z + GameConfig.BuildCell, wallPx, col, s, clip);
                        else GameRect(x, z, x + GameConfig.BuildCell, z, wallPx, col, s, clip);
                    }
                    else
                    {
                        // Ceilings are inset further and drawn translucent, so the floors and
                        // walls under them still show.
                        float pad = st.Type == "ceiling" ? 0.35f : 0.08f;
                        Color32 fill = st.Type == "ceiling" ? new Color32(col.r, col.g, col.b, 150) : col;
                        GameRect(x + pad, z + pad, x + GameConfig.BuildCell - pad, z + GameConfig.BuildCell - pad, 1.5f, fill, s, clip);
                    }
                }
            }

            // Tree canopies at close range only.
            if (_frame != null && pxPerGame >= 0.9f)
            {
                // The trees fade in from 0.9 px per unit and reach full opacity at 2.1. The dot
                // radius follows the zoom, clamped to 1.4..7 px.
                float fade = Mathf.Clamp01((pxPerGame - 0.9f) / 1.2f);
                Color32 c = new Color32(0x18, 0x3A, 0x1A, (byte)(fade * 215));
                float r = Mathf.Clamp(pxPerGame * 1.1f, 1.4f, 7f);
                for (int i = 0; i < _frame.Trees.Count; i++)
                {
                    Vector2 gp = _frame.Trees[i];
                    Vector2 loc = ToLocal(_gax + _gbx * gp.x, _gaz + _gbz * gp.y, s);
                    if (loc.x < clip.xMin || loc.x > clip.xMax || loc.y < clip.yMin || loc.y > clip.yMax) continue;
                    _marks.Dot(loc.x, loc.y, r, c);
                }
            }

            // The play area outline in the accent gold.
            Vector2 pTL = ToLocal(_pX0, _pYN, s), pBR = ToLocal(_pX1, _pYS, s);
            Color32 acc = new Color32(0xF2, 0xB5, 0x44, 0xFF);
            // Below 8 px the real outline would be mostly line width, so a fixed 10 px square
            // marks the play area's centre instead.
            if (pBR.x - pTL.x < 8f)
            {
                // Extremely zoomed out: a box would vanish under the line width.
                float cx = (pTL.x + pBR.x) * 0.5f, cy = (pTL.y + pBR.y) * 0.5f;
                _marks.Outline(cx - 5f, cy - 5f, cx + 5f, cy + 5f, 2f, acc, clip);
            }
            else _marks.Outline(pTL.x, pBR.y, pBR.x, pTL.y, 2.5f, acc, clip);

            // Supply bags: dark ring with a loot-coloured dot.
            if (_frame != null)
            {
                Color32 ring = new Color32(0x2A, 0x1A, 0x0C, 0xE6);
                Color32 loot = new Color32(0xD8, 0xB0, 0x71, 0xFF);
                for (int i = 0; i < _frame.Bags.Count; i++)
                {
                    Vector2 gp = _frame.Bags[i];
                    Vector2 loc = ToLocal(_gax + _gbx * gp.x, _gaz + _gbz * gp.y, s);
                    if (!clip.Contains(loc)) continue;
                    _marks.Dot(loc.x, loc.y, 7f, ring);
                    _marks.Dot(loc.x, loc.y, 5f, loot);
                }
            }

            // Deployables: storage boxes, furnaces, campfires and others; own ones wear
            // the accent rim.
            if (_frame != null)
            {
                Color32 ring = new Color32(0x14, 0x0E, 0x08, 0xE6);
                Color32 rim = new Color32(0xF2, 0xB5, 0x44, 0xFF);
                for (int i = 0; i < _frame.Deployables.Count; i++)
                {
                    MapDeployable d = _frame.Deployables[i];
                    Vector2 loc = ToLocal(_gax + _gbx * d.X, _gaz + _gbz * d.Z, s);
                    if (!clip.Contains(loc)) continue;
                    // Storage boxes are drawn as squares, furnaces as squares with an orange
                    // centre, and everything else as a round dot, orange for campfires and green
                    // for other types. Own items get the accent rim and a slightly larger outer
                    // shape.
                    if (d.Type == "storage_box" || d.Type == "large_storage_box")
                    {
                        float r = d.Mine ? 7f : 6f;
                        _marks.ClippedRect(loc.x - r, loc.y - r, loc.x + r, loc.y + r,
                            d.Mine ? rim : ring, clip);
                        _marks.ClippedRect(loc.x - 4.5f, loc.y - 4.5f, loc.x + 4.5f, loc.y + 4.5f,
                            new Color32(0x9C, 0x6B, 0x3A, 0xFF), clip);
                    }
                    else if (d.Type == "furnace")
                    {
                        float r = d.Mine ? 7.5f : 6.5f;
                        _marks.ClippedRect(loc.x - r, loc.y - r, loc.x + r, loc.y + r,
                            d.Mine ? rim : ring, clip);
                        _marks.ClippedRect(loc.x - 5f, loc.y - 5f, loc.x + 5f, loc.y + 5f,
                            new Color32(0x80, 0x86, 0x8C, 0xFF), clip);
                        _marks.Dot(loc.x, loc.y, 2.6f, new Color32(0xF2, 0x8C, 0x3A, 0xFF));
                    }
                    else
                    {
                        Color32 fire = d.Type == "campfire"
                            ? new Color32(0xE8, 0x74, 0x2A, 0xFF)
                            : new Color32(0x6F, 0x9A, 0x52, 0xFF);
                        _marks.Dot(loc.x, loc.y, d.Mine ? 7.5f : 6.5f, d.Mine ? rim : ring);
                        _marks.Dot(loc.x, loc.y, 4.8f, fire);
                    }
                }
            }

            // Commit hands the accumulated geometry to the mesh. Marks drawn between Clear and
            // Commit replace the previous set entirely.
            _marks.Commit();
        }

        // Axis-aligned game rectangle projected to the view, grown to a minimum drawn size
        // and clipped to the viewport.
        private void GameRect(float x0, float z0, float x1, float z1, float minPx, Color32 c, double s, Rect clip)
        {
            // The affine transform can flip an axis, so the projected corners may come out in
            // either order, and Min/Max makes the rectangle well-formed.
            Vector2 a = ToLocal(_gax + _gbx * x0, _gaz + _gbz * z0, s);
            Vector2 b = ToLocal(_gax + _gbx * x1, _gaz + _gbz * z1, s);
            float xMin = Mathf.Min(a.x, b.x), xMax = Mathf.Max(a.x, b.x);
            float yMin = Mathf.Min(a.y, b.y), yMax = Mathf.Max(a.y, b.y);
            // A side shorter than minPx is widened about its centre. For example, a side 0.4 px
            // wide with minPx 1.5 becomes 1.5 px wide around the same midpoint.
            if (xMax - xMin < minPx) { float mx = (xMin + xMax) * 0.5f; xMin = mx - minPx * 0.5f; xMax = mx + minPx * 0.5f; }
            if (yMax - yMin < minPx) { float my = (yMin + yMax) * 0.5f; yMin = my - minPx * 0.5f; yMax = my + minPx * 0.5f; }
            _marks.ClippedRect(xMin, yMin, xMax, yMax, c, clip);
        }

        // ------------------------------------------------------------ points

        private void LayoutArrow(Vector2 size)
        {
            if (!_hasPlayer) { if (_arrow.gameObject.activeSelf) _arrow.gameObject.SetActive(false); return; }
            double s = Math.Exp(_logS);
            Vector2 loc = ToLocal(_gax + _gbx * _px, _gaz + _gbz * _pz, s);
            // The arrow is clamped 14 px inside the viewport, so an off-screen player still shows
            // at the nearest edge.
            float hw = size.x * 0.5f - 14f, hh = size.y * 0.5f - 14f;
            loc.x = Mathf.Clamp(loc.x, -hw, hw);
            loc.y = Mathf.Clamp(loc.y, -hh, hh);
            if (!_arrow.gameObject.activeSelf) _arrow.gameObject.SetActive(true);
            _arrow.anchoredPosition = loc;
            // The yaw is in radians and is converted to degrees for the rotation about z.
            _arrow.localEulerAngles = new Vector3(0f, 0f, _pyaw * Mathf.Rad2Deg);
        }

        private void LayoutScaleBar()
        {
            double s = Math.Exp(_logS);          // Mercator units -> screen px
            double lat = MapMath.InverseMercatorY(Clamp(_cy, 0, 1));
            // Metres per pixel at the centre latitude: the circumference times cos(latitude),
            // divided by the scale.
            double metresPerScreenPx = EarthCircumference * Math.Cos(lat * Math.PI / 180.0) / s;
            double want = metresPerScreenPx * 160;
            // Picks the largest of 1, 2 or 5 times a power of ten that fits in about 160 px. For
            // example, 3.7 m/px gives want = 592, nice = 100 and best = 500, so the bar is about
            // 135 px long.
            double nice = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(want, 1e-6))));
            double best = nice;
            double[] candidates = { 1, 2, 5, 10 };
            for (int i = 0; i < candidates.Length; i++)
                if (candidates[i] * nice <= want) best = candidates[i] * nice;
            float pxWidth = (float)(best / metresPerScreenPx);
            _scaleBar.sizeDelta = new Vector2(pxWidth, 3f);
            // Real-world distance, plus the game distance at close range.
            string scaleLabel = best >= 1000 ? (best / 1000.0).ToString("#,0.##", CultureInfo.InvariantCulture) + " km"
                                     : best.ToString("0.##", CultureInfo.InvariantCulture) + " m";
            // Below 20 km the label also gives the same distance in game metres, dividing by
            // GameConfig.Scale.
            if (best < 20000)
                scaleLabel += "  <color=#8a96a3>(" + (best / GameConfig.Scale).ToString("#,0.##", CultureInfo.InvariantCulture)
                    + " game m)</color>";
            _scaleText.text = scaleLabel;
        }

        private static string FormatSqMi(float sq) { return sq.ToString("#,0.##", CultureInfo.InvariantCulture) + " sq mi"; }

        // ------------------------------------------------------------ frame

        public void Tick(float dt)
        {
            if (!IsOpen) return;
            // Each tick decodes at most one pending layer, so several layer images are spread over
            // several frames.
            LoadOnePendingLayer();

            if (Math.Abs(_logSTarget - _logS) > 0.0001)
            {
                // Exponential easing that does not depend on the frame rate. At 60 fps, k = 1 −
                // e^(−14/60) ≈ 0.208 of the remaining log-scale gap per frame, and the value snaps
                // once the gap is within 0.0001.
                double k = 1.0 - Math.Exp(-dt * 14.0);
                _logS += (_logSTarget - _logS) * k;
                if (Math.Abs(_logSTarget - _logS) <= 0.0001) _logS = _logSTarget;
                if (_zoomAnchored)
                {
                    // Keep the anchor's screen position fixed in whatever the centre becomes.
                    double s = Math.Exp(_logS);
                    _cx = _anchorMx - _anchorLocal.x / s;
                    _cy = _anchorMy + _anchorLocal.y / s;
                }
                ClampCentre();
                _viewDirty = true;
            }
            else _zoomAnchored = false;

            if (_panning)
            {
                // The pan eases at rate 10, so k ≈ 0.154 per frame at 60 fps. It snaps and ends
                // once it is within half a screen pixel on both axes.
                double k = 1.0 - Math.Exp(-dt * 10.0);
                _cx += (_panTx - _cx) * k;
                _cy += (_panTy - _cy) * k;
                double s = Math.Exp(_logS);
                if (Math.Abs(_panTx - _cx) * s < 0.5 && Math.Abs(_panTy - _cy) * s < 0.5)
                { _cx = _panTx; _cy = _panTy; _panning = false; }
                ClampCentre();
                _viewDirty = true;
            }

            // Runs every tick, even when nothing moved, because the mouse can move without any
            // view change.
            UpdateCursorReadout();
        }

        // Runs after the canvas layout pass so the viewport size is final.
        public void LateTick()
        {
            if (!IsOpen) return;
            Vector2 size = _viewport.rect.size;
            // The viewport reports a near-zero rect before the canvas lays it out, and laying out
            // against that size would give degenerate zoom limits.
            if (size.x < 10f || size.y < 10f) return;   // before the first canvas layout
            if (size != _lastSize)
            {
                _lastSize = size;
                // The limits depend on the viewport size, so they are recomputed on every resize
                // before the reset below can read _logSMax.
                ComputeZoomLimits(size);
                _viewDirty = true;
            }
            if (_resetPending)
            {
                _resetPending = false;
                ResetView();
            }
            // Layers and labels follow only the view. The marks also follow the data, and the
            // arrow is laid out every frame because the player position changes without setting
            // any flag.
            if (_viewDirty) { LayoutLayers(size); LayoutLabels(size); }
            if (_viewDirty || _dataDirty) BuildMarks(size);
            LayoutArrow(size);
            if (_viewDirty) LayoutScaleBar();

            // The flags are cleared only after every consumer has run this frame.
            _viewDirty = false;
            _dataDirty = false;
        }

        public void Dispose()
        {
            // Destroys the decoded textures and the playable render. The layer list is cleared,
            // while the UI objects remain where they are.
            for (int i = 0; i < _layers.Count; i++)
                if (_layers[i].Owned && _layers[i].Texture != null) UnityEngine.Object.Destroy(_layers[i].Texture);
            if (_playable != null && _playable.Texture != null) UnityEngine.Object.Destroy(_playable.Texture);
            _layers.Clear();
        }
    }
}
