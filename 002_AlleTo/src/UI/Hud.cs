/*
 * Builds one overlay canvas of HUD widgets in the constructor, with each toggled widget created
 * inactive. Game code then pushes values through the setters, which compare against current state
 * (active flags, the last hint, the last shown charge) and skip redundant work. Chat lines and
 * pickup toasts are stamped with Time.unscaledTime when created and animated by Tick, which must
 * be called every frame with a time on that same clock. Tick also finishes hiding the chat input,
 * which CloseChat starts. Typed chat goes through OnChatEndEdit and CloseChat, then out through
 * the ChatClosed and ChatSubmitted events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AlleTo.Core;
using AlleTo.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlleTo.UI
{
    /// <summary>
    /// In-game HUD: position/elevation readout, ping + player count, server status,
    /// chat (non-modal — recent lines linger and fade), the controls-help overlay,
    /// the pickup inventory + item toasts, the world hint and the throw charge bar.
    /// </summary>
    public sealed class Hud
    {
        // Chat behaviour.
        private const int ChatMaxLines = 8;
        /// <summary>
        /// Seconds a chat line stays fully opaque after it arrives; Tick starts the fade only after
        /// this age.
        /// </summary>
        private const float ChatFadeSeconds = 15f;
        /// <summary>
        /// Length of the fade in seconds. Faded lines are not removed; they stay in the log until
        /// the line cap pushes them out, and reappear at full alpha while chat is open.
        /// </summary>
        private const float ChatFadeDuration = 0.6f;

        // Pickup toasts.
        private const float ToastSeconds = 1.6f;
        /// <summary>
        /// Cap on live toasts; ShowToast destroys the oldest first when a seventh would be on
        /// screen.
        /// </summary>
        private const int MaxToasts = 6;

        // Inventory panel order (stable; unknown items follow alphabetically).
        private static readonly string[] ItemOrder = { "wood", "meat", "hide", "fish" };
        /// <summary>
        /// Swatch and toast colours per item. Items not listed here fall back to UiTheme.Muted
        /// through ItemColor.
        /// </summary>
        private static readonly Dictionary<string, Color> ItemColors = new Dictionary<string, Color>
        {
            { "wood", UiTheme.Hex(0x9a6a3a) },
            { "meat", UiTheme.Hex(0xc8564b) },
            { "hide", UiTheme.Hex(0xb58d5c) },
            { "fish", UiTheme.Hex(0x4fb0c6) },
        };

        /// <summary>
        /// The help card renders this as rich text, so the bold tags take effect. Being a public
        /// const, other classes can read it too.
        /// </summary>
        public const string ControlsText =
            "<b>W A S D</b>   Move\n" +
            "<b>Shift</b>   Sprint (uses stamina)\n" +
            "<b>Space</b>   Jump / swim up  ·  <b>Ctrl/C</b>   Swim down\n" +
            "<b>C</b>   Crouch  ·  <b>X</b>   Prone\n" +
            "<b>Mouse</b>   Look  ·  <b>Wheel</b>   Zoom\n" +
            "<b>Left click</b>   Attack / chop / place\n" +
            "<b>Right mouse (hold)</b>   Wind up + throw a spear\n" +
            "<b>E</b>   Use: doors, bushes, pebbles, drink,\n" +
            "        light fires + furnaces, loot bags\n" +
            "<b>F</b>   Access: campfires, furnaces, boxes, bags\n" +
            "<b>I</b>   Inventory, armour + crafting\n" +
            "<b>M</b>   Map\n" +
            "<b>1 – 0</b>   Hotbar  ·  on food: eat it\n" +
            "<b>Alt-right-click</b>   Eat (inventory food)\n" +
            "<b>O</b>   Drop (hover a slot)\n" +
            "<b>K</b>   First / third person\n" +
            "<b>Enter</b>   Chat\n" +
            "<b>H</b>   Toggle this help\n" +
            "<b>Esc</b>   Menu / close";

        private readonly Canvas _canvas;

        private readonly Image _crosshair;

        // Throw-power bar: a backing panel + an inner accent fill whose
        // width tracks the 0–1 charge level.
        private readonly GameObject _charge;
        /// <summary>
        /// Accent fill inside the charge bar; SetThrowCharge resizes it and switches its colour at
        /// full charge.
        /// </summary>
        private readonly Image _chargeFill;
        private readonly GameObject _noclip;

        private readonly Text _latlon;
        private readonly Text _elev;
        private readonly Text _stats;

        private readonly Image _banner;
        private readonly Text _bannerText;

        private readonly RectTransform _invItems;
        private readonly GameObject _invPanel;

        private readonly RectTransform _chatLog;
        private readonly InputField _chatInput;
        private bool _hideChatInput;   // deferred InputField deactivation flag
        /// <summary>
        /// Chat lines, oldest first. Index 0 is the one PushLine destroys when the cap is exceeded.
        /// </summary>
        private readonly List<ChatLine> _lines = new List<ChatLine>();

        private readonly RectTransform _toastRoot;
        /// <summary>
        /// Toasts, oldest first; list position decides each toast's stack depth in Tick.
        /// </summary>
        private readonly List<Toast> _toasts = new List<Toast>();
        /// <summary>
        /// Last inventory snapshot. SetInventory diffs incoming counts against it to find gains,
        /// then overwrites it.
        /// </summary>
        private readonly Dictionary<string, int> _inventory = new Dictionary<string, int>();
        /// <summary>
        /// Scratch list reused by RenderInventory and cleared on every render.
        /// </summary>
        private readonly List<KeyValuePair<string, int>> _invSort = new List<KeyValuePair<string, int>>();

        private readonly Image _hint;
        private readonly Text _hintText;
        /// <summary>
        /// Last text given to SetHint, with null stored as empty, so a repeated hint leaves the UI
        /// untouched. Because it starts empty, an initial null or empty call does nothing.
        /// </summary>
        private string _lastHint = "";

        private readonly GameObject _lockHint;
        private readonly GameObject _help;

        private bool _chatOpen;
        /// <summary>
        /// True only while CloseChat's body runs, so end-edit callbacks raised during the close are
        /// ignored.
        /// </summary>
        private bool _closingChat;
        /// <summary>
        /// Frame of the last close. The start value of -10 keeps ChatClosedRecently false before
        /// any close, because frameCount minus -10 is at least 10.
        /// </summary>
        private int _chatClosedFrame = -10;

        public event Action<string> ChatSubmitted;
        public event Action ChatClosed;

        // Charge-bar geometry: the inner fill's width is set directly to show the throw level.
        private const float ChargeBarWidth = 72f;
        /// <summary>
        /// Last charge drawn, or -1 when hidden. No clamped 0–1 value matches the sentinel, so the
        /// first update after a reset always redraws.
        /// </summary>
        private float _shownCharge = -1f;

        /// <summary>
        /// Builds every widget under one canvas. Each widget that a setter toggles starts inactive,
        /// and the inventory list is rendered once so it starts with its Empty label.
        /// </summary>
        public Hud()
        {
            _canvas = UiFactory.CreateCanvas("AlleToHud", 10);
            var root = _canvas.transform;

            // ----- Crosshair (center). -----
            _crosshair = UiFactory.Panel("Crosshair", root, new Color(1f, 1f, 1f, 0.85f), raycast: true, radius: 0.1f);
            UiFactory.Place(_crosshair.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(7f, 7f));
            _crosshair.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _crosshair.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.5f);

            // ----- Throw charge bar (below the crosshair). -----
            var bar = UiFactory.Panel("ThrowCharge", root, new Color(0.04f, 0.06f, 0.09f, 0.7f), raycast: true, radius: 2f);
            UiFactory.Place(bar.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -24f), new Vector2(ChargeBarWidth, 8f));
            bar.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            bar.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.4f);
            _chargeFill = UiFactory.Panel("Fill", bar.transform, UiTheme.Accent, raycast: false, radius: 1.6f);
            // The fill is anchored at the bar's left edge with zero width; SetThrowCharge grows
            // its width from there.
            UiFactory.Place(_chargeFill.rectTransform, new Vector2(0f, 0.5f), new Vector2(1.5f, 0f), new Vector2(0f, 5f));
            _charge = bar.gameObject;
            _charge.SetActive(false);

            // ----- NOCLIP card (top-center). -----
            var noclip = UiFactory.Panel("Noclip", root, UiTheme.WithAlpha(UiTheme.Danger, 0.85f), raycast: true, radius: 0.5f);
            UiFactory.Place(noclip.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -66f), Vector2.zero);
            // The card is placed with zero size. This padded horizontal layout, plus FitContent,
            // sizes it to its label; the banner, hint and lock-hint pills repeat the same pattern.
            var noclipPad = noclip.gameObject.AddComponent<HorizontalLayoutGroup>();
            noclipPad.padding = new RectOffset(14, 14, 4, 4);
            noclipPad.childControlWidth = noclipPad.childControlHeight = true;
            noclipPad.childForceExpandWidth = noclipPad.childForceExpandHeight = false;
            UiFactory.FitContent(noclip.gameObject, fitWidth: true, fitHeight: true);
            UiFactory.Label("Text", noclip.transform, "NOCLIP", 15, UiTheme.Text, TextAnchor.MiddleCenter, FontStyle.Bold)
                     .horizontalOverflow = HorizontalWrapMode.Overflow;
            _noclip = noclip.gameObject;
            _noclip.SetActive(false);

            // ----- Location card (top-left). -----
            var locCard = UiFactory.Panel("Location", root, UiTheme.Panel, raycast: true, radius: 1.6f);
            UiFactory.Place(locCard.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -18f), new Vector2(330f, 0f));
            UiFactory.VStack(locCard.gameObject, 18, 12, 2f, TextAnchor.UpperLeft);
            UiFactory.FitContent(locCard.gameObject, fitWidth: true, fitHeight: true);
            UiFactory.Label("Title", locCard.transform, "Cannitello · Strait of Messina", 19, UiTheme.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
            _latlon = UiFactory.Label("LatLon", locCard.transform, "—", 17, UiTheme.Text);
            _elev = UiFactory.Label("Elevation", locCard.transform, "—", 17, UiTheme.Muted);

            // ----- Stats card (top-right): nearby · ping · FPS. -----
            var statsCard = UiFactory.Panel("Stats", root, UiTheme.Panel, raycast: true, radius: 1.6f);
            UiFactory.Place(statsCard.rectTransform, new Vector2(1f, 1f), new Vector2(-18f, -70f), new Vector2(170f, 0f));
            UiFactory.VStack(statsCard.gameObject, 18, 12, 0f, TextAnchor.UpperRight);
            UiFactory.FitContent(statsCard.gameObject, fitWidth: true, fitHeight: true);
            // Starts empty; SetStats fills it.
            _stats = UiFactory.Label("Text", statsCard.transform, "", 17, UiTheme.Text, TextAnchor.UpperRight);
            _stats.lineSpacing = 1.15f;

            // ----- Status banner (top-center). -----
            _banner = UiFactory.Panel("Banner", root, UiTheme.BannerInfo, raycast: true, radius: 0.5f);
            UiFactory.Place(_banner.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -18f), new Vector2(0f, 0f));
            var bannerPad = _banner.gameObject.AddComponent<HorizontalLayoutGroup>();
            bannerPad.padding = new RectOffset(26, 26, 10, 10);
            bannerPad.childControlWidth = bannerPad.childControlHeight = true;
            bannerPad.childForceExpandWidth = bannerPad.childForceExpandHeight = false;
            UiFactory.FitContent(_banner.gameObject, fitWidth: true, fitHeight: true);
            _bannerText = UiFactory.Label("Text", _banner.transform, "", 19, UiTheme.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            _bannerText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _banner.gameObject.SetActive(false);

            // ----- Inventory panel (bottom-right). -----
            var invCard = UiFactory.Panel("Inventory", root, UiTheme.Panel, raycast: true, radius: 1.6f);
            UiFactory.Place(invCard.rectTransform, new Vector2(1f, 0f), new Vector2(-18f, 18f), new Vector2(200f, 0f));
            UiFactory.VStack(invCard.gameObject, 18, 12, 6f, TextAnchor.UpperLeft);
            UiFactory.FitContent(invCard.gameObject, fitWidth: false, fitHeight: true);
            UiFactory.Label("Title", invCard.transform, "INVENTORY", 15, UiTheme.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            // Nested item rows ("Item_<name>") are built by RenderInventory itself.
            _invItems = UiFactory.Rect("Items", invCard.transform);
            UiFactory.VStack(_invItems.gameObject, 0, 0, 4f, TextAnchor.UpperLeft);
            // Rendered once here, so the panel shows "Empty" before the first SetInventory call.
            RenderInventory();
            _invPanel = invCard.gameObject;
            _invPanel.SetActive(false);

            // ----- Chat (bottom-left): recent lines that linger and fade, above the input. -----
            var chat = UiFactory.Rect("Chat", root);
            UiFactory.Place(chat, new Vector2(0f, 0f), new Vector2(18f, 156f), new Vector2(520f, 0f));
            var chatVStack = UiFactory.VStack(chat.gameObject, 0, 0, 6f, TextAnchor.LowerLeft);
            // Children keep their own heights instead of being stretched, so FitContent can size
            // the column from the log and input.
            chatVStack.childForceExpandHeight = false;
            UiFactory.FitContent(chat.gameObject, fitWidth: false, fitHeight: true);
            _chatLog = UiFactory.Rect("Log", chat); // grows upward inside chat
            UiFactory.VStack(_chatLog.gameObject, 0, 0, 2f, TextAnchor.LowerLeft);
            // The length cap comes from GameConfig, limiting what the player can type.
            _chatInput = UiFactory.InputField("Input", chat, "Say something… (Enter to send, Esc to cancel)", GameConfig.ChatMaxLength, 18);
            UiFactory.Size(_chatInput, -1f, 40f);
            // Every way editing ends, including Enter, Esc and losing focus, is routed to
            // OnChatEndEdit.
            _chatInput.onEndEdit.AddListener(OnChatEndEdit);
            _chatInput.gameObject.SetActive(false); // only while open

            // ----- Pickup toasts (stacked above the crosshair). -----
            _toastRoot = UiFactory.Rect("Toasts", root);
            UiFactory.Place(_toastRoot, new Vector2(0.5f, 0.6f), Vector2.zero, new Vector2(600f, 0f));
            // With a top pivot, and toasts anchored and pivoted at the top in ShowToast, Tick's y
            // offsets measure from this row's top edge.
            _toastRoot.pivot = new Vector2(0.5f, 1f);

            // ----- World hint (above the hotbar). -----
            _hint = UiFactory.Panel("Hint", root, new Color(0.04f, 0.06f, 0.09f, 0.7f), raycast: true, radius: 0.5f);
            UiFactory.Place(_hint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 112f), Vector2.zero);
            var hintHPad = _hint.gameObject.AddComponent<HorizontalLayoutGroup>();
            hintHPad.padding = new RectOffset(20, 20, 8, 8);
            hintHPad.childControlWidth = hintHPad.childControlHeight = true;
            hintHPad.childForceExpandWidth = hintHPad.childForceExpandHeight = false;
            UiFactory.FitContent(_hint.gameObject, fitWidth: true, fitHeight: true);
            _hintText = UiFactory.Label("Text", _hint.transform, "", 18, UiTheme.Text, TextAnchor.MiddleCenter);
            _hintText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _hint.gameObject.SetActive(false);

            // ----- Pointer-lock hint pill (below the crosshair). -----
            var lockHintPanel = UiFactory.Panel("LockHint", root, new Color(0.04f, 0.06f, 0.09f, 0.75f), raycast: true, radius: 0.5f);
            UiFactory.Place(lockHintPanel.rectTransform, new Vector2(0.5f, 0.42f), Vector2.zero, Vector2.zero);
            lockHintPanel.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            var lockPad = lockHintPanel.gameObject.AddComponent<HorizontalLayoutGroup>();
            lockPad.padding = new RectOffset(22, 22, 10, 10);
            lockPad.childControlWidth = lockPad.childControlHeight = true;
            lockPad.childForceExpandWidth = lockPad.childForceExpandHeight = false;
            UiFactory.FitContent(lockHintPanel.gameObject, fitWidth: true, fitHeight: true);
            UiFactory.Label("Text", lockHintPanel.transform,
                "Click to look around · Esc for menu", 18, UiTheme.Text, TextAnchor.MiddleCenter).horizontalOverflow = HorizontalWrapMode.Overflow;
            _lockHint = lockHintPanel.gameObject;
            _lockHint.SetActive(false);

            // ----- Help overlay (top-right; H toggles). -----
            var helpCard = UiFactory.Panel("Help", root, UiTheme.Panel, raycast: true, radius: 1.6f);
            UiFactory.Place(helpCard.rectTransform, new Vector2(1f, 1f), new Vector2(-18f, -172f), new Vector2(430f, 0f));
            UiFactory.VStack(helpCard.gameObject, 20, 14, 6f, TextAnchor.UpperLeft);
            UiFactory.FitContent(helpCard.gameObject, fitWidth: false, fitHeight: true);
            UiFactory.Label("Title", helpCard.transform, "CONTROLS  <color=#8a96a3>(H to close)</color>", 15, UiTheme.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            UiFactory.Label("Body", helpCard.transform, ControlsText, 17, UiTheme.Text).lineSpacing = 1.2f;
            _help = helpCard.gameObject;
            // Hidden until ToggleHelp is first called.
            _help.SetActive(false);
        }

        public void Show()
        {
            // Toggles only the canvas root, hiding or showing everything at once while each widget
            // keeps its own active flag.
            _canvas.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _canvas.gameObject.SetActive(false);
        }

        public void Destroy()
        {
            // Unity's overloaded equality also reports an already destroyed canvas as null here.
            if (_canvas != null)
            {
                // Destroying the canvas takes every widget built in the constructor with it.
                UnityEngine.Object.Destroy(_canvas.gameObject);
            }
        }

        /// <summary>Per-frame animation of chat lines and pickup toasts (uses unscaledTime).</summary>
        public void Tick(float now)
        {
            // This is the second half of CloseChat: the input field is deactivated on a later Tick
            // rather than during the close. OpenChat clears the flag, so a reopen in between keeps
            // the field visible.
            if (_hideChatInput)
            {
                _hideChatInput = false;
                if (!_chatOpen)
                {
                    _chatInput.gameObject.SetActive(false);
                }
            }

            // Chat lines: linger, then fade out (everything when the box is open).
            for (int i = 0; i < _lines.Count; i++)
            {
                var line = _lines[i];
                float age = now - line.BornAt;
                // Example: a line aged 15.3 s gives 1 - clamp01(0.3 / 0.6) = 0.5. A line younger
                // than 15 s clamps to 0 and stays at alpha 1. While chat is open, every line is
                // forced to 1.
                float alpha = _chatOpen ? 1f : 1f - Mathf.Clamp01((age - ChatFadeSeconds) / ChatFadeDuration);
                Color c = line.Text.color;
                // Colour is written only when alpha actually changes, so settled lines cost no
                // assignment.
                if (!Mathf.Approximately(c.a, alpha))
                {
                    c.a = alpha;
                    line.Text.color = c;
                }
            }

            // Pickup toasts: pop + slide up, then fade out and self-destruct.
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                var toast = _toasts[i];
                // p is the fraction of the 1.6 s life used. At 1 or above, the toast is destroyed
                // and dropped.
                float p = (now - toast.BornAt) / ToastSeconds;
                if (p >= 1f)
                {
                    UnityEngine.Object.Destroy(toast.Text.gameObject);
                    _toasts.RemoveAt(i);
                    continue;
                }
                // Quadratic ease-out: p 0.5 gives 0.75, so by 0.8 s a toast has risen 34.5 of its
                // 46 units.
                float ease = 1f - (1f - p) * (1f - p);
                Color c = toast.Text.color;
                // Fades in over the first 15% of life (0.24 s), stays full until p 0.5, then fades
                // linearly to 0 at p 1. Example: p 0.75 gives 1 - 0.5 = 0.5.
                c.a = p < 0.15f ? p / 0.15f : 1f - Mathf.Clamp01((p - 0.5f) / 0.5f);
                toast.Text.color = c;
                // Depth is 0 for the last list entry. With three toasts, the oldest has depth 2,
                // which puts it 60 units below the depth-0 toast before its own rise is added.
                int depth = _toasts.Count - 1 - i; // newest at the bottom
                toast.Text.rectTransform.anchoredPosition = new Vector2(0f, -depth * 30f + ease * 46f);
            }
        }

        public void SetPosition(float x, float y, float z, float groundY, float seaLevel, bool swimming)
        {
            double lat, lon;
            Geo.GameToLatLon(x, z, out lat, out lon);
            _latlon.text = UiFactory.FormatLatLon(lat, lon);

            // Rounded to whole metres. Swimming, or any value at or below zero, reads as sea
            // level; for example, -0.4 rounds to 0.
            int elevation = Mathf.RoundToInt(Geo.RealElevation(groundY, y, seaLevel));
            _elev.text = swimming || elevation <= 0 ? "Elevation: sea level" : "Elevation: " + elevation + " m";
        }

        public void SetStats(int nearby, double pingMs, float fps)
        {
            // A zero or negative ping shows a dash. Invariant culture keeps the number's
            // formatting independent of the machine locale.
            string ping = pingMs > 0 ? Math.Round(pingMs).ToString(CultureInfo.InvariantCulture) + " ms" : "—";
            _stats.text = "<color=#a8b6c4>Nearby</color>  " + nearby
                          + "\n<color=#a8b6c4>Ping</color>  " + ping
                          + "\n<color=#a8b6c4>FPS</color>  " + Mathf.RoundToInt(fps);
        }

        public void SetStatus(string text, StatusLevel level = StatusLevel.Info)
        {
            // Null or empty hides the banner but leaves its previous text in place.
            if (string.IsNullOrEmpty(text))
            {
                _banner.gameObject.SetActive(false);
                return;
            }
            _bannerText.text = text;
            // Any level other than Error or Warn, including Info, uses the info colour.
            _banner.color = level == StatusLevel.Error ? UiTheme.BannerError
                            : level == StatusLevel.Warn ? UiTheme.BannerWarn
                            : UiTheme.BannerInfo;
            _banner.gameObject.SetActive(true);
        }

        /// <summary>Sets the world hint prompt, or hides it for null/empty.</summary>
        public void SetHint(string text)
        {
            string t = text ?? "";
            if (t == _lastHint)
            {
                return;
            }
            _lastHint = t;
            _hintText.text = t;
            // A non-empty hint also highlights the crosshair with the accent colour and 1.6x
            // scale; clearing the hint restores white and normal size.
            bool actionable = t.Length > 0;
            _hint.gameObject.SetActive(actionable);
            _crosshair.color = actionable ? UiTheme.Accent : new Color(1f, 1f, 1f, 0.85f);
            _crosshair.rectTransform.localScale = actionable ? new Vector3(1.6f, 1.6f, 1f) : Vector3.one;
        }

        public void SetLockHint(bool visible)
        {
            // SetActive is called only on a real change, as SetCrosshairVisible, SetNoclip and
            // SetInventoryPanelVisible also do.
            if (_lockHint.activeSelf != visible)
            {
                _lockHint.SetActive(visible);
            }
        }

        /// <summary>Shows or hides the center crosshair.</summary>
        public void SetCrosshairVisible(bool visible)
        {
            if (_crosshair.gameObject.activeSelf != visible)
            {
                _crosshair.gameObject.SetActive(visible);
            }
        }

        /// <summary>Shows or hides the top-center NOCLIP indicator.</summary>
        public void SetNoclip(bool on)
        {
            if (_noclip.activeSelf != on)
            {
                _noclip.SetActive(on);
            }
        }

        /// <summary>
        /// Updates the throw charge bar (below the crosshair, centered): the
        /// accent inner fill's width tracks <paramref name="charge"/> 0–1; it turns
        /// a brighter yellow once full. &lt; 0 hides the bar and resets the
        /// throttle so the next hold starts from zero cleanly.
        /// </summary>
        public void SetThrowCharge(float charge)
        {
            // Written as a negated comparison so that NaN, which fails every comparison, hides the
            // bar just as negatives do.
            if (!(charge >= 0f))
            {
                if (_charge.activeSelf)
                {
                    _charge.SetActive(false);
                }
                // Resetting the sentinel forces the next hold's first value, even 0, past the
                // throttle below.
                _shownCharge = -1f;
                return;
            }

            if (!_charge.activeSelf)
            {
                _charge.SetActive(true);
            }

            // Inputs above 1 clamp to full charge.
            charge = Mathf.Clamp01(charge);
            // Throttle: changes smaller than 0.004 (about 0.28 units of fill width) are skipped.
            if (Mathf.Abs(charge - _shownCharge) < 0.004f)
            {
                return;
            }
            _shownCharge = charge;

            var fill = _chargeFill.rectTransform;
            // Width scales linearly with charge; for example, 0.5 gives 34.5 units, and full
            // charge gives 69 inside the 72-unit bar.
            fill.sizeDelta = new Vector2(69f * charge, fill.sizeDelta.y);
            // The brighter colour appears only at exactly 1 after clamping, which any input of 1
            // or more reaches.
            _chargeFill.color = charge >= 1f ? UiTheme.Hex(0xffe3a3) : UiTheme.Accent;
        }

        public void ToggleHelp()
        {
            // Flips visibility. Nothing else shows or hides the help card.
            _help.SetActive(!_help.activeSelf);
        }

        public void SetInventoryPanelVisible(bool visible)
        {
            if (_invPanel.activeSelf != visible)
            {
                _invPanel.SetActive(visible);
            }
        }

        /// <summary>Updates the inventory panel and toasts "+N [item]" for whole gained items.</summary>
        public void SetInventory(Dictionary<string, int> inv, bool toasts)
        {
            // A null argument counts as empty: the snapshot is cleared, the panel shows "Empty",
            // and no toasts appear.
            if (inv == null)
            {
                inv = new Dictionary<string, int>();
            }

            // With toasts off, the snapshot still updates, so later diffs start from these counts
            // rather than from zero.
            if (toasts)
            {
                foreach (var kv in inv)
                {
                    int before;
                    _inventory.TryGetValue(kv.Key, out before);
                    // A missing key leaves before at 0, so a new item toasts its whole count. For
                    // example, wood going from 3 to 5 toasts "+2 wood". Decreases and removals
                    // toast nothing.
                    int gained = kv.Value - before;
                    if (gained > 0)
                    {
                        ShowToast("+" + gained + " <color=#" + ColorUtility.ToHtmlStringRGB(ItemColor(kv.Key)) + ">" + Escape(kv.Key) + "</color>");
                    }
                }
            }

            // Counts are copied into the HUD's own dictionary, so later changes to the caller's
            // dictionary do not alter the snapshot.
            _inventory.Clear();
            foreach (var kv in inv)
            {
                _inventory[kv.Key] = kv.Value;
            }
            RenderInventory();
        }

        private void RenderInventory()
        {
            // Every row is rebuilt from scratch on each call; all existing children, including a
            // previous "Empty" label, are destroyed first.
            for (int i = _invItems.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_invItems.GetChild(i).gameObject);
            }

            _invSort.Clear();
            foreach (var kv in _inventory)
            {
                // Items with zero or negative counts stay in the snapshot but get no row.
                if (kv.Value > 0)
                {
                    _invSort.Add(kv);
                }
            }
            // Sorted by position in ItemOrder, with unlisted items ranked 4 and then ordered by
            // name. For example, {apple, fish, wood} becomes wood, fish, apple.
            _invSort.Sort((a, b) =>
            {
                int c = OrderOf(a.Key).CompareTo(OrderOf(b.Key));
                return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
            });

            // Shown when no item has a positive count.
            if (_invSort.Count == 0)
            {
                UiFactory.Label("Empty", _invItems, "Empty", 17, UiTheme.WithAlpha(UiTheme.Muted, 0.7f), TextAnchor.MiddleLeft, FontStyle.Italic);
                return;
            }

            foreach (var kv in _invSort)
            {
                var row = UiFactory.Rect("Item_" + kv.Key, _invItems);
                var hstack = UiFactory.HStack(row.gameObject, 10f, TextAnchor.MiddleLeft);
                hstack.childForceExpandWidth = false;
                hstack.childForceExpandHeight = false;
                UiFactory.Size(row, -1f, 24f);

                var swatch = UiFactory.Panel("Swatch", row, ItemColor(kv.Key), raycast: true, radius: 4f);
                UiFactory.Size(swatch, 14f, 14f);
                // The name takes the row's spare width, which leaves the count at the row's end.
                UiFactory.Size(UiFactory.Label("Name", row, kv.Key, 18, UiTheme.Text, TextAnchor.MiddleLeft), -1f, -1f, flexible: 1f);
                UiFactory.Label("Count", row, kv.Value.ToString(CultureInfo.InvariantCulture), 18, UiTheme.Accent, TextAnchor.MiddleRight, FontStyle.Bold);
            }
        }

        /// <summary>A floating toast line at the top of the toast stack (Hud fades it, then destroys it).</summary>
        public void ShowToast(string richText)
        {
            // The toast starts with alpha 0; Tick fades it in.
            var toast = UiFactory.Label("Toast", _toastRoot, richText, 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            toast.horizontalOverflow = HorizontalWrapMode.Overflow;
            var rt = toast.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(600f, 30f);
            var shadow = toast.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.7f);
            shadow.effectDistance = new Vector2(1f, -2f);
            Color c = toast.color;
            c.a = 0f;
            toast.color = c;

            // Stamped with unscaledTime, so the toast keeps animating while timeScale is 0, as
            // long as Tick is given the same clock.
            _toasts.Add(new Toast { Text = toast, BornAt = Time.unscaledTime });
            // Trims from the front, so the oldest toasts go first.
            while (_toasts.Count > MaxToasts)
            {
                UnityEngine.Object.Destroy(_toasts[0].Text.gameObject);
                _toasts.RemoveAt(0);
            }
        }

        public bool IsChatOpen => _chatOpen;

        /// <summary>True during the one-frame window after chat closes — lets gameplay ignore Esc pressed while closing chat.</summary>
        public bool ChatClosedRecently => Time.frameCount - _chatClosedFrame <= 1;

        /// <summary>
        /// Repeated calls while open do nothing. Clearing _hideChatInput cancels a deferred hide
        /// left by an earlier close that Tick has not yet processed; the field is then emptied,
        /// selected and focused.
        /// </summary>
        public void OpenChat()
        {
            if (_chatOpen)
            {
                return;
            }
            _chatOpen = true;
            _hideChatInput = false;
            _chatInput.gameObject.SetActive(true);
            _chatInput.text = "";
            _chatInput.Select();
            _chatInput.ActivateInputField();
        }

        public void CloseChat()
        {
            if (!_chatOpen)
            {
                return;
            }
            // The flag is cleared and the frame recorded before the field is touched, so callbacks
            // fired below already see chat as closed.
            _chatOpen = false;
            _chatClosedFrame = Time.frameCount;
            _closingChat = true;
            try
            {
                if (_chatInput.isFocused)
                {
                    _chatInput.DeactivateInputField();
                }
                _chatInput.text = "";
                var current = EventSystem.current;
                // EventSystem rejects a new selection while one is already in progress, so the
                // clear is skipped then. It also clears only when the chat field is still the
                // selection, leaving any other selection alone.
                if (current != null && !current.alreadySelecting
                    && current.currentSelectedGameObject == _chatInput.gameObject)
                {
                    current.SetSelectedGameObject(null);
                }
                // The field stays active for now; Tick hides it later.
                _hideChatInput = true;
            }
            finally
            {
                // Reset even if a step above throws, so later end-edit callbacks are not ignored
                // forever.
                _closingChat = false;
            }

            // Raised on every close, including a close caused by submitting.
            var closed = ChatClosed;
            if (closed != null)
            {
                closed();
            }
        }

        private void OnChatEndEdit(string text)
        {
            // Ignores callbacks raised by CloseChat itself and any that arrive while chat is
            // closed.
            if (_closingChat || !_chatOpen)
            {
                return;
            }

            // The cancel flag and the text are both taken before CloseChat clears the field. A
            // cancelled edit never submits.
            bool submit = !_chatInput.wasCanceled && InputService.SubmitPressed;
            string message = (text ?? "").Trim();
            // Chat closes however the edit ended. ChatSubmitted is raised afterwards, so its
            // handlers see chat closed and ChatClosed already fired.
            CloseChat();
            // A whitespace-only message trims to empty and is not sent.
            if (submit && message.Length > 0)
            {
                var submitted = ChatSubmitted;
                if (submitted != null)
                {
                    submitted(message);
                }
            }
        }

        public void AddChat(string name, string text, bool self)
        {
            // The name colour depends on whether the message is the player's own. Name and text
            // are both escaped, so only the tags built here stay active.
            string header = "<color=" + (self ? "#4fb0c6" : "#f2b544") + "><b>" + Escape(name) + "</b></color>  ";
            PushLine(header + Escape(text), UiTheme.Text, FontStyle.Normal);
        }

        public void AddSystem(string text, bool error = false)
        {
            // System lines are italic, and use the danger colour when marked as an error.
            PushLine(Escape(text), error ? UiTheme.Danger : UiTheme.SystemText, FontStyle.Italic);
        }

        private void PushLine(string richText, Color color, FontStyle style)
        {
            // Lines are laid out from the bottom, so new lines push older ones upward in the log.
            var line = UiFactory.Label("Line", _chatLog, richText, 18, color, TextAnchor.LowerLeft, style);
            var shadow = line.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.75f);
            shadow.effectDistance = new Vector2(1f, -1f);
            _lines.Add(new ChatLine { Text = line, BornAt = Time.unscaledTime });

            // Keeps at most eight lines, destroying the oldest first.
            while (_lines.Count > ChatMaxLines)
            {
                UnityEngine.Object.Destroy(_lines[0].Text.gameObject);
                _lines.RemoveAt(0);
            }
        }

        private static string Escape(string s)
        {
            // Null or empty input yields an empty string; otherwise the angle brackets are swapped
            // for look-alike quote characters.
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            // Avoid accidental rich-text tags from arbitrary chat.
            return s.Replace('<', '‹').Replace('>', '›');
        }

        private static int OrderOf(string item)
        {
            // Listed items rank by their index. Every unlisted item gets 4 and ties with the rest,
            // so the sort falls back to ordinal name order.
            int i = Array.IndexOf(ItemOrder, item);
            return i >= 0 ? i : ItemOrder.Length;
        }

        private static Color ItemColor(string item)
        {
            Color c;
            // Unlisted items use the muted theme colour for both swatch and toast.
            return ItemColors.TryGetValue(item, out c) ? c : UiTheme.Muted;
        }

        /// <summary>
        /// A chat label paired with its creation time, on the unscaledTime clock that Tick reads.
        /// </summary>
        private sealed class ChatLine
        {
            public Text Text;
            public float BornAt;
        }

        /// <summary>
        /// A toast label paired with its creation time, from which Tick derives its life fraction.
        /// </summary>
        private sealed class Toast
        {
            public Text Text;
            public float BornAt;
        }
    }
}
