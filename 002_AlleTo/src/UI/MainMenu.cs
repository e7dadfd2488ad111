/*
 * Builds and drives a title-screen form that either lets a guest enter a character name or takes
 * the player through account sign-in, registration, password reset, verification resend and
 * username choice before raising PlayClicked. The constructor lays out the canvas and ends in
 * loading mode, and CheckAccounts then asks the account service whether accounts are required and
 * restores any stored session. A string mode set by SetMode decides which fields, buttons,
 * heading, hint and play-button label are shown, and OnPlay dispatches on that same mode. SetBusy
 * locks input during requests, and each await is followed by a check of the lifetime token so that
 * replies arriving after Destroy change nothing. The caller is expected to call Tick every frame
 * for Tab navigation, the indeterminate progress animation and the appearance picker.
 */
using System;
using System.Threading;
using AlleTo.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlleTo.UI
{
    // Keyboard-usable title screen. Builds its own Canvas so it can be shown before any world exists.
    public sealed class MainMenu
    {
        /// <summary>
        /// Account service address passed to every account call, to the session store and to the
        /// character-token lookup in SetMode, so all of them key on this one value.
        /// </summary>
        private const string AccountServer = "https://game.example";

        private readonly Canvas _canvas;
        private readonly InputField _name;
        private readonly InputField _email;
        private readonly InputField _password;
        private readonly InputField _confirm;
        private readonly Text _heading;
        private readonly Text _hint;
        private readonly Text _nameLabel, _emailLabel, _passwordLabel, _confirmLabel;
        private readonly Button _register, _forgot, _resend, _back, _signOut;
        /// <summary>
        /// Set from IsRequiredAsync. It stays false until that succeeds, so ResetAccountSignIn
        /// falls back to guest mode before then.
        /// </summary>
        private bool _accounts;
        /// <summary>
        /// One of loading, retry, guest, login, register, forgot, resend, username or ready. Only
        /// SetMode writes it, and OnPlay reads it to decide what the play button does.
        /// </summary>
        private string _mode = "loading";
        /// <summary>
        /// Token of the signed-in account, or null. After a login it is also saved in the session
        /// store.
        /// </summary>
        private string _accountSession;
        /// <summary>
        /// Cancelled only by Destroy. Each async path checks it after awaiting, so a late reply
        /// cannot update a destroyed UI.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// Hands the session to the caller once and forgets it, so a second call returns null and a
        /// later ResetAccountSignIn no longer logs that session out.
        /// </summary>
        public string TakeAccountSession()
        {
            string session = _accountSession;
            _accountSession = null;
            return session;
        }
        private readonly Button _claimCharacter;
        private readonly AppearancePicker _appearancePicker;
        /// <summary>
        /// Starts false and is flipped by the claim button, which is offered only in login mode.
        /// </summary>
        public bool ClaimSavedCharacter { get; private set; }
        /// <summary>
        /// Raised with the name and the account server address when play proceeds in ready or guest
        /// mode.
        /// </summary>
        public event Action<string, string> PlayClicked;
        public event Action QuitClicked;

        public void PreviewStore(string origin)
        {
            _appearancePicker.Preview(origin);
        }

        // A failed/revoked account login must not strand the launcher in “checking service…” forever.
        public void ResetAccountSignIn()
        {
            // The stored session is forgotten first, so the next CheckAccounts cannot restore it.
            Net.AccountSessionStore.Clear(AccountServer);
            if (_accountSession != null)
            {
                // The logout task is discarded, so returning to the form does not wait on the
                // network.
                _ = Net.AccountClient.LogoutAsync(AccountServer, _accountSession);
                _accountSession = null;
            }
            // Goes back to login when accounts are required and to guest entry otherwise. SetMode
            // accepts both while busy, so this switch also takes effect in the middle of a
            // request.
            SetMode(_accounts ? "login" : "guest");
        }
        private readonly Button _play, _quit;
        private readonly Text _status;
        private readonly RectTransform _barFill;
        private readonly GameObject _bar;
        private float _progress = -2f; // -2 hidden, -1 indeterminate, 0..1 determinate
        /// <summary>
        /// Set only through SetBusy. Besides locking input, it makes SetMode ignore switches into
        /// register, forgot and resend.
        /// </summary>
        private bool _busy;

        public MainMenu()
        {
            // Everything below hangs off this canvas, so Show, Hide and Destroy act on the whole
            // menu at once.
            _canvas = UiFactory.CreateCanvas("AlleToMainMenu", 100);
            var root = _canvas.transform;

            // Backdrop: a dark panel with a soft radial-ish glow so it isn't a flat void.
            var backdrop = UiFactory.Panel("Backdrop", root, UiTheme.Backdrop, false, 1.6f);
            backdrop.raycastTarget = true;
            UiFactory.Stretch(backdrop.rectTransform, 0);
            var glow = UiFactory.Panel("Glow", backdrop.transform, new Color(0.08f, 0.22f, 0.3f, 0.35f), raycast: true, radius: 0.08f);
            var glowRt = glow.rectTransform;
            // Anchors outside 0..1 push the glow past the left, right and bottom edges of the
            // backdrop, leaving visible only the part up to 55% of its height.
            glowRt.anchorMin = new Vector2(-0.2f, -0.6f);
            glowRt.anchorMax = new Vector2(1.2f, 0.55f);
            glowRt.offsetMin = glowRt.offsetMax = Vector2.zero;

            // Release card, anchored outside the main card rather than borrowing its space.
            var releasePanel = UiFactory.Panel("ReleaseCard", root, UiTheme.PanelStrong, true, 1.6f);
            var releaseRt = releasePanel.rectTransform;
            // With pivot and anchors at the bottom-left corner, the 18,18 position becomes an
            // inset from that corner. The card has a fixed size of 400 by 114.
            releaseRt.anchorMin = releaseRt.anchorMax = releaseRt.pivot = new Vector2(0f, 0f);
            releaseRt.anchoredPosition = new Vector2(18f, 18f);
            releaseRt.sizeDelta = new Vector2(400f, 114f);
            UiFactory.VStack(releasePanel.gameObject, 10, 10, 0f, TextAnchor.UpperLeft);
            ReleasePanel.Build(releasePanel.transform);

            // Card
            var panel = UiFactory.Panel("Card", root, UiTheme.PanelStrong, true, 1.2f);
            var card = panel.rectTransform;
            // Centred with a fixed width of 620. The zero height is left to FitContent, which
            // sizes the card vertically to its stacked children.
            card.anchorMin = card.anchorMax = card.pivot = new Vector2(0.5f, 0.5f);
            card.anchoredPosition = Vector2.zero;
            card.sizeDelta = new Vector2(620f, 0f);
            UiFactory.VStack(panel.gameObject, 30, 24, 8f, TextAnchor.UpperLeft);
            UiFactory.FitContent(panel.gameObject, false, true);

            var title = UiFactory.Label("Title", panel.transform, "AlleTo", 54, UiTheme.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
            title.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.45f);
            UiFactory.Label("Subtitle", panel.transform, "Cannitello · Strait of Messina — real terrain at 1:8 scale", 21, UiTheme.Muted, TextAnchor.MiddleLeft);
            Spacer(panel.transform, 10);

            _heading = UiFactory.Label("Heading", panel.transform, "Welcome", 26, UiTheme.Text, TextAnchor.MiddleLeft);
            _hint = UiFactory.Label("AccountHint", panel.transform, "Checking account service…", 17, UiTheme.Muted, TextAnchor.MiddleLeft);

            _nameLabel = UiFactory.Label("NameLabel", panel.transform, "Character name (optional)", 18, UiTheme.Muted, TextAnchor.LowerLeft, FontStyle.Bold);
            _name = UiFactory.InputField("Name", panel.transform, "Wanderer", GameConfig.NameMaxLength, 22);
            UiFactory.Size(_name, height: 50f);
            _emailLabel = UiFactory.Label("EmailLabel", panel.transform, "Email", 18, UiTheme.Muted, TextAnchor.MiddleLeft);
            _email = UiFactory.InputField("Email", panel.transform, "Email", 254, 22);
            UiFactory.Size(_email, height: 44f);
            _passwordLabel = UiFactory.Label("PasswordLabel", panel.transform, "Password", 18, UiTheme.Muted, TextAnchor.MiddleLeft);
            _password = UiFactory.InputField("Password", panel.transform, "Password", 128, 22);
            _password.contentType = InputField.ContentType.Password;
            UiFactory.Size(_password, height: 44f);
            _confirmLabel = UiFactory.Label("ConfirmLabel", panel.transform, "Confirm password", 18, UiTheme.Muted, TextAnchor.MiddleLeft);
            _confirm = UiFactory.InputField("ConfirmPassword", panel.transform, "Repeat password", 128, 22);
            _confirm.contentType = InputField.ContentType.Password;
            UiFactory.Size(_confirm, height: 44f);

            // These buttons only change the mode or reset sign-in; all network work starts when
            // Play is pressed.
            _register = UiFactory.Button("CreateAccount", panel.transform, "New to AlleTo? Create account", UiTheme.PanelStrong, UiTheme.Text, () => SetMode("register"), 18);
            _forgot = UiFactory.Button("ForgotPassword", panel.transform, "Forgot password?", UiTheme.PanelStrong, UiTheme.Text, () => SetMode("forgot"), 18);
            _resend = UiFactory.Button("ResendVerification", panel.transform, "Need another verification email?", UiTheme.PanelStrong, UiTheme.Text, () => SetMode("resend"), 18);
            _back = UiFactory.Button("BackToSignIn", panel.transform, "Back to sign in", UiTheme.PanelStrong, UiTheme.Text, () => ResetAccountSignIn(), 18);
            _signOut = UiFactory.Button("SignOut", panel.transform, "Sign out", UiTheme.PanelStrong, UiTheme.Text, () => ResetAccountSignIn(), 18);
            foreach (var button in new[] { _register, _forgot, _resend, _back, _signOut }) UiFactory.Size(button, height: 32f);

            // The label is rebuilt on each click, so it always matches ClaimSavedCharacter.
            _claimCharacter = UiFactory.Button("ClaimCharacter", panel.transform, "Use this PC's old character: No (click to change)",
                UiTheme.PanelStrong, UiTheme.Text, () =>
                {
                    ClaimSavedCharacter = !ClaimSavedCharacter;
                    _claimCharacter.GetComponentInChildren<Text>().text = "Use this PC's old character: " + (ClaimSavedCharacter ? "Yes" : "No") + " (click to change)";
                }, 16);
            UiFactory.Size(_claimCharacter, height: 32f);
            // The session is passed as a getter, so the picker reads the current token on each use
            // rather than the null held during construction.
            _appearancePicker = new AppearancePicker(panel.transform, root, () => _accountSession, _lifetime.Token);

            Spacer(panel.transform, 6);
            var buttons = UiFactory.Rect("Buttons", panel.transform);
            UiFactory.HStack(buttons.gameObject, 12f, TextAnchor.MiddleLeft);
            UiFactory.Size(buttons, height: 56f);
            // Play and Quit share the row with flexible weights of 2 and 1.
            _play = UiFactory.Button("Play", buttons, "Play", UiTheme.Accent,
                new Color(0.10f, 0.08f, 0.03f, 1f), OnPlay, 26);
            UiFactory.Size(_play, flexible: 2f);
            _quit = UiFactory.Button("Quit", buttons, "Quit", new Color(0.18f, 0.22f, 0.28f, 0.95f), UiTheme.Text, OnQuit, 24);
            UiFactory.Size(_quit, flexible: 1f);

            _status = UiFactory.Label("Status", panel.transform, "", 19, UiTheme.Text, TextAnchor.MiddleLeft);
            _status.gameObject.AddComponent<LayoutElement>().minHeight = 26f;

            // Determinate/indeterminate progress bar for long downloads and the server handshake.
            var barBg = UiFactory.Panel("Progress", panel.transform, new Color(1, 1, 1, 0.08f), raycast: true, radius: 6f);
            UiFactory.Size(barBg, height: 6f);
            _bar = barBg.gameObject;
            var fill = UiFactory.Panel("Fill", barBg.transform, UiTheme.Accent2, raycast: true, radius: 6f);
            _barFill = fill.rectTransform;
            _barFill.anchorMin = Vector2.zero;
            // An anchorMax x of 0 gives the fill zero width at first. SetProgress and Tick widen
            // it by moving its anchors.
            _barFill.anchorMax = new Vector2(0f, 1f);
            _barFill.offsetMin = _barFill.offsetMax = Vector2.zero;
            // Stays hidden until SetProgress gets a value above -2.
            _bar.SetActive(false);

            Spacer(panel.transform, 8);
            UiFactory.Label("Controls", panel.transform,
                "<b>W A S D</b>  Move   ·   <b>Shift</b>  Sprint   ·   <b>Space</b>  Jump   ·   <b>C</b>  Crouch   ·   <b>X</b>  Prone\n" +
                "<b>Left click</b>  Attack / place   ·   <b>I</b>  Inventory   ·   <b>M</b>  Map   ·   <b>Enter</b>  Chat\n" +
                "<b>E</b>  Use: doors, bushes, pebbles, drink, light campfire / furnace, loot\n" +
                "<b>F</b>  Access: campfires, furnaces, storage boxes, bags\n" +
                "<b>1 – 0</b>  Hotbar (eats food)   ·   <b>O</b>  Drop   ·   <b>K</b>  Camera   ·   <b>Esc</b>  Menu",
                17, UiTheme.Muted, TextAnchor.MiddleLeft);

            // Footer: version, tiny, unobtrusive.
            var footer = UiFactory.Label("Footer", root, "Protocol v12 · " + UnityEngine.Application.version, 15, UiTheme.WithAlpha(UiTheme.Muted, 0.6f), TextAnchor.LowerRight);
            UiFactory.Place(footer.rectTransform, new Vector2(1f, 0f), new Vector2(-18f, 14f), new Vector2(600f, 24f));

            // All four fields share one end-edit handler, so submitting in any visible field acts
            // like clicking Play.
            _name.onEndEdit.AddListener(_ => OnFieldEndEdit());
            _email.onEndEdit.AddListener(_ => OnFieldEndEdit());
            _password.onEndEdit.AddListener(_ => OnFieldEndEdit());
            _confirm.onEndEdit.AddListener(_ => OnFieldEndEdit());
            // The menu starts in loading mode, and nothing contacts the server until CheckAccounts
            // is called.
            SetMode("loading");
        }

        // Ask the account service whether accounts are required and restore a saved session if there is one.
        public async void CheckAccounts(string returnMessage = null, bool returnError = false)
        {
            // This method is async void, so failures never reach the caller. Every outcome ends
            // here in a mode and a status.
            SetMode("loading");
            SetBusy(true);
            try
            {
                // Any failure here, network errors included, lands in the general catch and
                // switches to retry mode, whose Play button calls this method again.
                _accounts = await Net.AccountClient.IsRequiredAsync(AccountServer, _lifetime.Token);
                if (_lifetime.IsCancellationRequested) return;
                SetMode(_accounts ? "login" : "guest");
                // A saved session is reused until explicit sign-out.
                if (_accounts)
                {
                    // A stored session is tested by fetching its username. An empty result means
                    // the account has no username yet, so the form asks for one; otherwise it goes
                    // straight to ready.
                    _accountSession = Net.AccountSessionStore.Load(AccountServer);
                    if (_accountSession != null)
                    {
                        try
                        {
                            string username = await Net.AccountClient.UsernameAsync(AccountServer, _accountSession, null, _lifetime.Token);
                            if (_lifetime.IsCancellationRequested) return;
                            _name.text = username ?? "";
                            SetMode(string.IsNullOrEmpty(username) ? "username" : "ready");
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // A rejected token is removed from storage and logged out, and the
                            // form drops back to login.
                            ResetAccountSignIn();
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception)
            {
                if (_lifetime.IsCancellationRequested) return;
                SetMode("retry");
                SetStatus("Could not reach AlleTo. Check your connection and try again.", true);
            }
            finally
            {
                // After Destroy nothing is touched. Otherwise busy ends, which also hides the bar.
                // The return message is written last because every SetMode call above clears the
                // status line.
                if (!_lifetime.IsCancellationRequested)
                {
                    SetBusy(false);
                    if (!string.IsNullOrEmpty(returnMessage)) SetStatus(returnMessage, returnError);
                }
            }
        }

        /// <summary>
        /// Each mode change wipes both password fields and the status line, so a caller that wants
        /// to show a message must set it after calling this.
        /// </summary>
        private void SetMode(string mode)
        {
            // Session/account probes and early validation can return after the user clicked. Never let a
            // late mode flip replace an authentication request already sent to the server.
            if (_busy && mode != "loading" && mode != "retry" && mode != "guest" && mode != "login" && mode != "username" && mode != "ready") return;
            _mode = mode;
            // The appearance picker is usable only when a name can be played or chosen, that is in
            // ready, guest or username mode.
            _appearancePicker.SetAvailable(mode == "ready" || mode == "guest" || mode == "username");
            _signOut.gameObject.SetActive(mode == "ready" || mode == "username");
            ClearPassword();
            _confirm.text = "";
            bool showCredentials = mode == "login" || mode == "register" || mode == "resend";
            bool showEmail = showCredentials || mode == "forgot";
            bool showName = mode == "username" || mode == "guest";
            _nameLabel.text = mode == "username" ? "Permanent username (cannot be changed)" : "Character name";
            _name.gameObject.SetActive(showName); _nameLabel.gameObject.SetActive(showName);
            _email.gameObject.SetActive(showEmail); _emailLabel.gameObject.SetActive(showEmail);
            _password.gameObject.SetActive(showCredentials); _passwordLabel.gameObject.SetActive(showCredentials);
            _confirm.gameObject.SetActive(mode == "register"); _confirmLabel.gameObject.SetActive(mode == "register");
            _register.gameObject.SetActive(mode == "login");
            _forgot.gameObject.SetActive(mode == "login");
            _resend.gameObject.SetActive(mode == "login");
            _back.gameObject.SetActive(mode == "register" || mode == "forgot" || mode == "resend" || mode == "username");
            // The claim toggle appears only in login mode, and only when client prefs hold a token
            // under this server's key.
            bool hasOldHtmlCharacter = !string.IsNullOrEmpty(Game.ClientPrefs.GetToken(Net.WorldClient.ServerKey(AccountServer)));
            _claimCharacter.gameObject.SetActive(mode == "login" && hasOldHtmlCharacter);
            // In ready mode the heading reads the name already in the field, so callers fill _name
            // before switching to ready.
            _heading.text = mode == "ready" ? "Welcome back, " + _name.text :
                mode == "username" ? "Choose your permanent username" :
                mode == "register" ? "Create your AlleTo account" :
                mode == "forgot" ? "Reset your password" :
                mode == "resend" ? "Verify your email" :
                mode == "login" ? "Sign in to AlleTo" : "Welcome to AlleTo";
            _hint.text = mode == "ready" ? "Your sign-in is saved on this PC." :
                mode == "username" ? "Choose carefully. This name stays with your account forever." :
                mode == "register" ? "Use your email and a password of 12–128 characters.\nVerify your email before signing in." :
                mode == "forgot" ? "Enter your email. We'll send a password reset link." :
                mode == "resend" ? "Enter your email and the password you want to use.\nOpen the new verification link to confirm them." :
                mode == "login" ? "Sign in with your AlleTo account to play." :
                mode == "guest" ? "Accounts aren't available yet. You can play now;\nthis PC will remember your character." :
                "Connecting to AlleTo…";
            // One button serves every mode, and OnPlay decides what a click does from _mode.
            _play.GetComponentInChildren<Text>().text = mode == "username" ? "Save username" :
                mode == "register" ? "Create account" : mode == "forgot" ? "Send reset link" :
                mode == "resend" ? "Send verification" : mode == "login" ? "Sign in" : mode == "retry" ? "Retry" : "Play";
            SetStatus("", false);
        }

        /// <summary>
        /// Unity's overloaded null check makes this false once Destroy has removed the canvas.
        /// </summary>
        public bool Visible => _canvas != null && _canvas.gameObject.activeSelf;
        public string PlayerName { get => _name.text; set => _name.text = value ?? ""; }
        /// <summary>
        /// Trimmed so that surrounding spaces do not fail the email check in OnPlay.
        /// </summary>
        public string Email => _email.text.Trim();
        public string Password => _password.text;
        public void ClearPassword() => _password.text = "";

        /// <summary>
        /// Showing the menu also ends any busy state and hides the progress bar.
        /// </summary>
        public void Show() { _canvas.gameObject.SetActive(true); SetBusy(false); }
        public void Hide() { _canvas.gameObject.SetActive(false); }

        /// <summary>
        /// Locks every field and button, Play included, so no second request can start while one is
        /// pending.
        /// </summary>
        public void SetBusy(bool busy)
        {
            _busy = busy;
            _name.interactable = !busy;
            _email.interactable = !busy; _password.interactable = !busy; _confirm.interactable = !busy;
            foreach (var button in new[] { _register, _forgot, _resend, _back, _signOut }) button.interactable = !busy;
            _claimCharacter.interactable = !busy;
            _play.interactable = !busy;
            if (!busy) SetProgress(-2f);
        }

        public void SetStatus(string text, bool error = false)
        {
            // A null text becomes empty, and errors are shown in the danger colour.
            _status.text = text ?? "";
            _status.color = error ? UiTheme.Danger : UiTheme.Text;
        }

        // progress: -2 hide, -1 indeterminate (animated by Tick), 0..1 determinate.
        public void SetProgress(float fraction)
        {
            // The raw value is kept, because Tick animates only when it is exactly -1.
            _progress = fraction;
            _bar.SetActive(fraction > -2f);
            // Negative values leave the fill anchors as they were: for -1 the bar shows its old
            // fill until Tick moves it. Values are clamped, so 0.3 fills 30% and 1.4 fills the
            // whole bar.
            if (fraction >= 0f)
            {
                _barFill.anchorMin = Vector2.zero;
                _barFill.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1f);
            }
        }

        public void FocusName()
        {
            // When accounts are required the email field always gets focus. Otherwise the name
            // field gets it, but only if it is shown and empty.
            if (_accounts) { _email.ActivateInputField(); return; }
            if (_name.gameObject.activeSelf && string.IsNullOrEmpty(_name.text)) _name.ActivateInputField();
        }

        public void Tick(float time)
        {
            // The picker is updated first. While it is open, Tab handling and the bar animation
            // are skipped for that frame.
            _appearancePicker.Tick();
            if (_appearancePicker.Visible) return;
            if (!_busy && Input.GetKeyDown(KeyCode.Tab))
            {
                // Tab moves focus through these fields in this order, skipping hidden and locked
                // ones, and holding the sprint input reverses the direction.
                var fields = new[] { _name, _email, _password, _confirm };
                var selected = EventSystem.current?.currentSelectedGameObject;
                int current = Array.FindIndex(fields, field => field.gameObject == selected);
                int direction = Game.InputService.Sprint ? -1 : 1;
                // With nothing selected, forward starts at -1 so the first step lands on index 0,
                // and backward starts at 0 so it lands on 3. Adding twice the length keeps the
                // index positive: going back from 0 gives (0 - 1 + 8) % 4 = 3.
                if (current < 0) current = direction > 0 ? -1 : 0;
                // At most four steps, so the loop ends even when no field qualifies. If only one
                // field is visible, focus returns to it.
                for (int step = 1; step <= fields.Length; step++)
                {
                    var field = fields[(current + direction * step + fields.Length * 2) % fields.Length];
                    if (!field.gameObject.activeInHierarchy || !field.interactable) continue;
                    field.Select(); field.ActivateInputField(); break;
                }
            }
            // Only the indeterminate bar is animated: a quarter-width segment sweeps across and
            // back, one sweep every 1.25 seconds. At t = 0.5 the fill spans 0.375 to 0.625.
            if (_progress != -1f || !_bar.activeSelf) return;
            float t = Mathf.PingPong(time * 0.8f, 1f);
            _barFill.anchorMin = new Vector2(Mathf.Clamp01(t * 0.75f), 0f);
            _barFill.anchorMax = new Vector2(Mathf.Clamp01(t * 0.75f + 0.25f), 1f);
        }

        // Remove the UI and cancel callbacks belonging to this launcher.
        public void Destroy()
        {
            // The session is dropped without logging out. Cancelling the token makes pending
            // requests return early instead of updating destroyed controls.
            _accountSession = null;
            _lifetime.Cancel();
            if (_canvas != null) UnityEngine.Object.Destroy(_canvas.gameObject);
        }

        private void OnFieldEndEdit()
        {
            // Acts only when the edit ended through the submit input, not when focus simply left
            // the field, and never during a request.
            if (!_busy && Game.InputService.SubmitPressed) OnPlay();
        }

        private async void OnPlay()
        {
            // The checks run in this order: busy, retry, loading, ready, username, then account
            // email requests and sign-in, and finally guest play.
            if (_busy) return;
            if (_mode == "retry") { CheckAccounts(); return; }
            if (_mode == "loading") return;
            // Ready mode passes the name untrimmed, while guest play at the end trims it.
            if (_mode == "ready") { PlayClicked?.Invoke(_name.text, AccountServer); return; }
            if (_accounts && _mode == "username")
            {
                // An empty name is rejected locally. Otherwise the name returned by the server
                // replaces the typed one, and any failure message is shown as it came.
                string requested = _name.text.Trim();
                if (string.IsNullOrEmpty(requested)) { SetStatus("Choose a username. It cannot be changed later.", true); return; }
                SetBusy(true);
                try
                {
                    string username = await Net.AccountClient.UsernameAsync(AccountServer, _accountSession, requested, _lifetime.Token);
                    if (_lifetime.IsCancellationRequested) return;
                    _name.text = username;
                    SetBusy(false);
                    SetMode("ready");
                }
                catch (Exception ex) { if (!_lifetime.IsCancellationRequested) { SetBusy(false); SetStatus(ex.Message, true); } }
                return;
            }
            if (_accounts)
            {
                string email = Email;
                if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
                {
                    SetStatus("Enter a valid email address.", true); return;
                }
                // Only the lower bound is checked here. Forgot mode skips the check because its
                // form hides the password field.
                if (_mode != "forgot" && Password.Length < 12) { SetStatus("Enter a password of 12–128 characters.", true); return; }
                if (_mode == "register" && Password != _confirm.text) { SetStatus("Passwords don't match.", true); return; }
                if (_mode != "login")
                {
                    // Captured before awaiting, because SetMode("login") afterwards changes _mode
                    // and the message suffix still needs the request kind.
                    string requestAction = _mode; // "register", "forgot" or "resend"
                    SetBusy(true);
                    SetStatus("Sending…", false);
                    try
                    {
                        string message = await Net.AccountClient.RequestEmailAsync(AccountServer, requestAction, email, Password, _lifetime.Token);
                        if (_lifetime.IsCancellationRequested) return;
                        // Switching to login clears the password fields and the status, so the
                        // server's message is written after it.
                        SetMode("login");
                        SetStatus(message + (requestAction == "forgot" ? " Open the reset link, then return here to sign in."
                            : " Open the verification link, then return here to sign in."), error: false);
                    }
                    catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
                    catch (Exception ex)
                    {
                        // InvalidOperationException messages are shown as sent; any other failure
                        // gets a generic text.
                        if (!_lifetime.IsCancellationRequested) SetStatus(ex is InvalidOperationException ? ex.Message : "Could not contact account service. Please try again.", error: true);
                    }
                    finally { if (!_lifetime.IsCancellationRequested) SetBusy(false); }
                    return;
                }
            }
            if (_accounts)
            {
                SetBusy(true);
                SetStatus("Signing in…", false);
                try
                {
                    // The password is cleared and the session saved as soon as login returns,
                    // before the username lookup.
                    _accountSession = await Net.AccountClient.LoginAsync(AccountServer, Email, Password, _lifetime.Token);
                    ClearPassword();
                    Net.AccountSessionStore.Save(AccountServer, _accountSession);
                    if (_lifetime.IsCancellationRequested) return;
                    string username = await Net.AccountClient.UsernameAsync(AccountServer, _accountSession, null, _lifetime.Token);
                    if (_lifetime.IsCancellationRequested) return;
                    // An empty username sends the user to username mode. Busy is cleared before
                    // the name field is activated so the field can take focus.
                    if (!string.IsNullOrEmpty(username)) { _name.text = username; SetBusy(false); SetMode("ready"); }
                    else { _name.text = ""; SetMode("username"); SetBusy(false); _name.ActivateInputField(); }
                }
                catch (Exception ex)
                {
                    if (_lifetime.IsCancellationRequested) return;
                    // Any failure, including one in the username lookup after a successful login,
                    // removes the saved session and returns to the login form.
                    ResetAccountSignIn();
                    SetBusy(false);
                    SetStatus(ex is InvalidOperationException ? ex.Message : "Could not sign in. Try again.", error: true);
                }
                return;
            }
            // Reached only in guest mode, because every account mode returns earlier.
            PlayClicked?.Invoke(_name.text.Trim(), AccountServer);
        }
        private void OnQuit() => QuitClicked?.Invoke();

        /// <summary>
        /// Adds an empty rect of fixed height to make a vertical gap in the card's stack.
        /// </summary>
        private static void Spacer(Transform parent, float height)
        {
            UiFactory.Size(UiFactory.Rect("Spacer", parent), height: height);
        }
    }
}
