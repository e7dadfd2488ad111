/*
 * Builds a character and skin store overlay: one entry button opens a scrolling panel whose
 * content Render throws away and rebuilds from the last fetched StoreState and the local fields.
 * Network work goes through Run, which sets a busy flag, redraws before and after, and turns
 * failures into the status message. Selecting a skin equips it, asks for a second click to
 * confirm, or buys it; credit bundles and an exact amount go through Checkout, which opens an
 * external payment page or reloads state once paid. AudioUiProbe clicks the audio sliders through
 * the EventSystem and checks the saved volume.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlleTo.Net;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace AlleTo.UI {
public sealed class AppearancePicker {
    /// <summary>
    /// The session delegate is called at each request, so it reads the current sign-in each time;
    /// in preview mode it is not called for state.
    /// </summary>
    readonly Func<string> _session; CancellationToken _ct;
    readonly GameObject _overlay; readonly RectTransform _content;
    /// <summary>
    /// _focused starts true so the first Tick does not count as a regained focus; _shopping picks
    /// store mode over character mode.
    /// </summary>
    readonly Button _entry; StoreState _state; bool _busy, _focused = true, _shopping;
    /// <summary>
    /// _confirmSkin holds the skin waiting for its second click; _requestId is reused by Checkout
    /// while the same credit amount is retried.
    /// </summary>
    string _confirmSkin, _requestId, _message = "";
    int _requestCredits;
    /// <summary>
    /// _exact keeps the exact-credits text across rebuilds, since Render recreates the input field
    /// each time.
    /// </summary>
    string _exact = "499", _origin = "https://game-store.example";
    bool _preview;

    public bool Visible => _overlay.activeInHierarchy;
    /// <summary>
    /// Formats cents-style credits as dollars with a dot separator in any locale, for example 499
    /// becomes "$4.99".
    /// </summary>
    static string Dollars(int credits) => "$" + (credits / 100m).ToString("0.00",
        System.Globalization.CultureInfo.InvariantCulture);
    public AppearancePicker(Transform parent, Transform root, Func<string> session, CancellationToken ct) {
        _session = session; _ct = ct;
        _entry = UiFactory.Button("CharacterStore", parent, "Character selection  /  Store",
            UiTheme.PanelStrong, UiTheme.Accent, () => { _overlay.SetActive(true); Refresh(); }, 21);
        UiFactory.Size(_entry, -1, 48, -1);
        var overlay = UiFactory.Panel("CharacterStoreOverlay", root, UiTheme.Backdrop, false, 1.6f);
        // The overlay fills the root and takes raycasts, so clicks cannot reach the UI behind it.
        UiFactory.Stretch(overlay.rectTransform); overlay.raycastTarget = true; _overlay = overlay.gameObject;
        var panel = UiFactory.Panel("StorePanel", overlay.transform, UiTheme.PanelStrong, true, 1.6f);
        // Insets the panel to 7% on each side horizontally and 6% vertically.
        panel.rectTransform.anchorMin = new Vector2(.07f, .06f); panel.rectTransform.anchorMax = new Vector2(.93f, .94f);
        panel.rectTransform.offsetMin = panel.rectTransform.offsetMax = Vector2.zero;
        var viewport = UiFactory.Rect("Viewport", panel.transform); UiFactory.Stretch(viewport, 22);
        // Clips rows that scroll outside the viewport.
        viewport.gameObject.AddComponent<RectMask2D>();
        var scroll = panel.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 45;
        _content = UiFactory.Rect("Content", viewport);
        // Content is pinned to the top edge and grows downward as the fitter sizes it to its rows.
        _content.anchorMin = new Vector2(0, 1); _content.anchorMax = Vector2.one; _content.pivot = new Vector2(.5f, 1); _content.sizeDelta = Vector2.zero;
        UiFactory.VStack(_content.gameObject, 12, 12, 10); UiFactory.FitContent(_content.gameObject, false); scroll.content = _content;
        _overlay.SetActive(false);
    }
    /// <summary>
    /// Making the store unavailable also hides an open overlay.
    /// </summary>
    public void SetAvailable(bool available) { _entry.interactable = available; if (!available) _overlay.SetActive(false); }
    public void Preview(string origin) {
        _preview = true; _origin = origin; _shopping = true; _overlay.SetActive(true); Refresh();
    }
    public void Tick() {
        // Refreshes when the application regains focus while the overlay is shown, such as after
        // returning from a browser checkout.
        if (Visible && Application.isFocused && !_focused) Refresh();
        _focused = Application.isFocused;
        // Escape cannot close the overlay while a request is running.
        if (Visible && Input.GetKeyDown(KeyCode.Escape) && !_busy) _overlay.SetActive(false);
    }
    async Task Run(Func<Task> action) {
        // Rendering right away clears the old message and disables buttons while the action runs.
        try { _busy = true; _message = ""; Render(); await action(); }
        catch (OperationCanceledException) when (_ct.IsCancellationRequested) { }
        catch (Exception ex) { _message = ex.Message; }
        finally { _busy = false; Render(); }
    }
    Task Refresh() => Run(async () => {
        _state = await StoreClient.Request<StoreState>(_origin, _preview ? null : _session(), "state", new {}, _ct);
        // If the saved appearance is no longer owned, the saved choice falls back to "african".
        if (!_preview && !_state.Owns(PlayerPrefs.GetString("colonize.appearance", "african"))) Equip("african");
    });
    void Equip(string id) { PlayerPrefs.SetString("colonize.appearance", id); PlayerPrefs.Save(); }
    Button Action(string name, string label, UnityAction click, Transform parent = null, float height = 44) {
        var button = UiFactory.Button(name, parent ?? _content, label, UiTheme.Field, UiTheme.Text, click, 20);
        // Each button is disabled while busy, so a second request cannot start from the UI
        // mid-flight.
        UiFactory.Size(button, -1, height, -1); button.interactable = !_busy; return button;
    }
    void Label(string name, string value, int size = 19) => UiFactory.Label(name, _content, value, size, UiTheme.Muted);
    void Render() {
        for (int i = _content.childCount - 1; i >= 0; i--) {
            // Destroy is deferred to the end of the frame, so children are deactivated first to
            // drop them from layout at once.
            var child = _content.GetChild(i).gameObject; child.SetActive(false); UnityEngine.Object.Destroy(child);
        }
        var header = UiFactory.Rect("Header", _content); UiFactory.HStack(header.gameObject, 14);
        UiFactory.Size(header, -1, 50, -1);
        UiFactory.Size(UiFactory.Label("Title", header, _shopping ? "SKIN STORE" : "CHOOSE YOUR CHARACTER", 30, UiTheme.Accent, TextAnchor.MiddleLeft, FontStyle.Bold), -1, 50, 3);
        Action("ToggleStore", _shopping ? "Characters" : "Buy credits", () => { _shopping = !_shopping; _confirmSkin = null; Render(); }, header);
        Action("Refresh", "Refresh balance", () => Refresh(), header);
        Action("Close", "Back to menu", () => _overlay.SetActive(false), header);
        // Shows 0 credits until the first state arrives.
        Label("Wallet", (_state?.credits ?? 0).ToString("N0") + " credits   |   100 credits = $1 USD   |   Cosmetic models only", 22);
        // Without state only the header, wallet and a loading or error line are drawn.
        if (_state == null) { Label("Loading", string.IsNullOrEmpty(_message) ? "Loading store…" : _message); return; }
        if (!_state.signedIn) Label("SignIn", "Sign in from the main menu to buy credits and skins.");
        int n = 0;
        string active = PlayerPrefs.GetString("colonize.appearance", "african");
        // Mirrors the fallback in Refresh so an unowned saved skin is not shown as equipped.
        if (!_state.Owns(active)) active = "african";
        foreach (var skin in _state.skins) {
            bool owned = _state.Owns(skin.id); bool isActive = active == skin.id;
            string price = owned ? (isActive ? "EQUIPPED" : "EQUIP")
                : skin.credits.ToString("N0") + " credits  /  " + Dollars(skin.credits);
            // Rows are numbered from "01"; the click passes the skin to Select.
            var row = Action("Skin_" + skin.id, (++n).ToString("00") + "     " + skin.name, () => Select(skin), null, 72);
            row.GetComponent<Image>().color = owned && isActive
                ? new Color(.25f,.22f,.14f,1) : new Color(.10f,.18f,.23f,1);
            var name = row.GetComponentInChildren<Text>();
            // The name uses the left 45% of the row and the price label the right 55%.
            name.alignment = TextAnchor.MiddleLeft; name.rectTransform.anchorMax = new Vector2(.45f, 1);
            name.rectTransform.offsetMin = new Vector2(22, 0); name.rectTransform.offsetMax = Vector2.zero;
            var value = UiFactory.Label("Price", row.transform,
                (_confirmSkin == skin.id ? "CONFIRM PURCHASE — " : "") + price, 20,
                owned && isActive ? UiTheme.Accent : UiTheme.Text, TextAnchor.MiddleRight);
            value.rectTransform.anchorMin = new Vector2(.45f, 0); value.rectTransform.anchorMax = Vector2.one;
            value.rectTransform.offsetMin = Vector2.zero; value.rectTransform.offsetMax = new Vector2(-22, 0);
        }
        if (_confirmSkin != null) Action("CancelPurchase", "Cancel purchase", () => { _confirmSkin = null; Render(); });
        if (_shopping) RenderCredits();
        Label("Status", _busy ? "Please wait…" : _message);
    }
    void RenderCredits() {
        Label("BuyCredits", "BUY CREDITS — secure hosted checkout", 25);
        if (!_state.checkoutEnabled) Label("Unavailable", "Credit purchases are not available yet.");
        var bundles = UiFactory.Rect("Bundles", _content); UiFactory.HStack(bundles.gameObject, 8); UiFactory.Size(bundles, -1, 58, -1);
        // Each bundle click passes its own amount to Checkout.
        foreach (int c in _state.bundles) {
            int credits = c;
            var bundle = Action("Bundle" + credits, credits.ToString("N0") + " credits\n" + Dollars(credits), () => Checkout(credits), bundles, 58);
            // Bundles need idle state, checkout enabled and a signed-in player.
            UiFactory.Size(bundle, -1, 58, 1); bundle.interactable = !_busy && _state.checkoutEnabled && _state.signedIn;
        }
        var exactRow = UiFactory.Rect("Exact", _content); UiFactory.HStack(exactRow.gameObject, 12);
        UiFactory.Size(exactRow, -1, 48, -1);
        var field = UiFactory.InputField("ExactCredits", exactRow, "Exact credits (50–100,000)", 6);
        field.contentType = InputField.ContentType.IntegerNumber; field.text = _exact;
        field.interactable = !_busy; UiFactory.Size(field, -1, 48, 1);
        Button exact = Action("ExactCheckout", "", () => {
            // Text that does not parse as an integer makes the click do nothing.
            if (int.TryParse(_exact, out int c)) Checkout(c);
        }, exactRow);
        // Unparsable text leaves c at 0, so the label reads "Checkout $0.00 USD".
        UnityAction<string> update = value => { _exact = value; int.TryParse(value, out int c);
            exact.GetComponentInChildren<Text>().text = "Checkout " + Dollars(c) + " USD"; };
        field.onValueChanged.AddListener(update);
        // Called once by hand so the button label matches the kept text before any edit.
        update(_exact);
        exact.interactable = !_busy && _state.checkoutEnabled && _state.signedIn;
        Label("PaymentHint", "Choose 50–100,000 whole credits. No bundle bonuses. After paying in your browser, return here and refresh.", 19);
    }
    void Select(StoreSkin skin) {
        // Checks run in order: owned skins are equipped at once, then sign-in, then balance, then
        // confirmation.
        if (_state.Owns(skin.id)) { Equip(skin.id); _message = skin.name + " equipped."; _confirmSkin = null; Render(); return; }
        if (!_state.signedIn) { _message = "Sign in to purchase skins."; Render(); return; }
        // A shortfall switches to store mode and names the gap; for example a 500-credit skin with
        // 320 credits asks for 180 more.
        if (_state.credits < skin.credits) { _shopping = true;
            _message = "You need " + (skin.credits - _state.credits).ToString("N0") + " more credits for " + skin.name + ".";
            Render(); return; }
        // The first click on an unowned affordable skin only arms confirmation; a click on a
        // different skin re-arms for that one.
        if (_confirmSkin != skin.id) { _confirmSkin = skin.id;
            _message = "Click the same skin again to confirm spending " + skin.credits.ToString("N0") + " credits."; Render(); return; }
        Run(async () => {
            // The purchase response replaces the stored state, so the new balance and ownership
            // show on the next render.
            _state = await StoreClient.Request<StoreState>("https://game-store.example", _session(), "purchase", new { skin = skin.id }, _ct);
            Equip(skin.id); _confirmSkin = null; _message = skin.name + " purchased and equipped.";
        });
    }
    void Checkout(int credits) {
        // The bounds come from the fetched state; the message text is fixed.
        if (credits < _state.minCredits || credits > _state.maxCredits) { _message = "Enter 50–100,000 whole credits."; Render(); return; }
        Run(async () => {
            // A repeat of the same amount sends the same request id, while a different amount gets
            // a new one.
            if (_requestId == null || credits != _requestCredits) { _requestId = Guid.NewGuid().ToString(); _requestCredits = credits; }
            var checkout = await StoreClient.Request<StoreCheckout>("https://game-store.example", _session(), "checkout", new { credits, requestId = _requestId }, _ct);
            // A paid response clears the request id so the next checkout starts a new request.
            if (checkout.paid) {
                _requestId = null;
                // Do not turn the paid-but-return-pending response into cosmetic credits locally.
                _state = await StoreClient.Request<StoreState>("https://game-store.example", _session(), "state", new {}, _ct);
                _message = "Payment confirmed.";
                return;
            }
            // A malformed or missing address throws here, and Run shows the error as the status
            // message.
            var uri = new Uri(checkout.url);
            // Only the hosted Stripe checkout address is opened; any other address from the response is refused.
            if (uri.Scheme != "https" || uri.Host != "checkout.stripe.com" || !uri.IsDefaultPort) throw new InvalidOperationException("Invalid checkout address.");
            // Opens the checked address in the system browser; the balance updates only on a later
            // refresh.
            Application.OpenURL(uri.AbsoluteUri);
            _message = "Checkout opened in your browser. Return here after payment and refresh your balance.";
        });
    }
}
// Clicks each child slider a quarter along its width through the EventSystem and
// fails if the volume was not saved, then restores the original value.
public sealed class AudioUiProbe : MonoBehaviour {
    System.Collections.IEnumerator Start() {
        // Waits one frame and forces a canvas update so slider rects have their laid-out sizes
        // before pointer positions are computed.
        yield return null; Canvas.ForceUpdateCanvases();
        foreach (var slider in GetComponentsInChildren<Slider>()) {
            // The key is the parent's name after its prefix, for example "Audio_Music" gives
            // "Music".
            string key = slider.transform.parent.name.Substring("Audio_".Length);
            float original = AlleTo.Game.GameSound.Volume(key);
            try {
                var rt = (RectTransform)slider.transform;
                var world = rt.TransformPoint(new Vector3(rt.rect.xMin + rt.rect.width * 0.25f, rt.rect.center.y));
                var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) {
                    position = RectTransformUtility.WorldToScreenPoint(null, world), button = UnityEngine.EventSystems.PointerEventData.InputButton.Left };
                var hits = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
                UnityEngine.EventSystems.EventSystem.current.RaycastAll(data, hits);
                // The first hit must belong to this slider, otherwise something covers it or it
                // does not receive rays.
                if (hits.Count == 0 || hits[0].gameObject.GetComponentInParent<Slider>() != slider)
                    throw new Exception("Slider does not receive pointer rays: " + key);
                // The slider reads the press raycast to find its position, so it is set before the
                // down event.
                data.pointerPressRaycast = hits[0];
                UnityEngine.EventSystems.ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data,
                    UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
                UnityEngine.EventSystems.ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data,
                    UnityEngine.EventSystems.ExecuteEvents.pointerUpHandler);
                // A quarter-width click should save about 0.25, with 0.05 of tolerance.
                if (Mathf.Abs(AlleTo.Game.GameSound.Volume(key) - 0.25f) > 0.05f)
                    throw new Exception("Slider did not save pointer value: " + key);
                Debug.Log("[Audio UI probe] PASS " + key + " pointer input and saved volume");
            } finally {
                // The slider runs 0 to 100 while the saved volume is 0 to 1, hence the factor when
                // restoring.
                slider.value = original * 100f; AlleTo.Game.GameSound.SetVolume(key, original);
            }
        }
    }
}
}
