/*
 * Builds the in-game pause menu as a hidden overlay canvas and turns its buttons into events,
 * while two MonoBehaviours run the update row and the volume sliders. PauseMenu creates its whole
 * UI once in the constructor; owners toggle it with Show and Hide and push text in through the Set
 * methods. ReleasePanel polls the ReleaseStatus singleton every frame and mirrors its state on its
 * buttons, so a ReleaseStatus must exist for that row to do anything. ReleaseStatus fetches a
 * release manifest over HTTP and compares its version with the installed one. On Windows it then
 * downloads and launches the installer before quitting; on Mac it opens a download page.
 */
using System;
using AlleTo.Game;
using AlleTo.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AlleTo.UI
{
    /// <summary>Pause menu: resume, graphics tier, players online, voice, audio volumes,
    /// updates, disconnect and quit.</summary>
    public sealed class PauseMenu
    {
        /// <summary>
        /// Root of everything the menu builds; Destroy removes the whole tree through it.
        /// </summary>
        private readonly Canvas _canvas;
        private Text _online;
        private Button _voice, _voiceVolume;
        public event Action VoiceClicked;
        public event Action VoiceVolumeClicked;

        /// <summary>
        /// The caption is found among the button's children on each call, not cached.
        /// </summary>
        public void SetVoiceVolume(string text)
        {
            _voiceVolume.GetComponentInChildren<Text>().text = text;
        }

        public void SetVoice(string text)
        {
            _voice.GetComponentInChildren<Text>().text = text;
        }
        public void SetPlayers(string text)
        {
            _online.text = text;
        }
        public event Action ResumeClicked, DisconnectClicked, QuitClicked;

        /// <summary>
        /// Builds the menu once and leaves it hidden; the order children are created in is their
        /// top-to-bottom order in the card's vertical stack.
        /// </summary>
        public PauseMenu()
        {
            _canvas = UiFactory.CreateCanvas("AlleToPauseMenu", 50);
            var root = _canvas.transform;
            // Full-screen dim layer; as a raycast target it catches clicks so they do not reach UI
            // beneath the menu.
            var dim = UiFactory.Panel("Dim", root, new Color(0.01f, 0.02f, 0.04f, 0.55f), false, 1.6f);
            dim.raycastTarget = true;
            UiFactory.Stretch(dim.rectTransform);
            var card = UiFactory.Panel("Card", root, UiTheme.PanelStrong, radius: 1.2f);
            var cardRect = card.rectTransform;
            cardRect.anchorMin = cardRect.anchorMax = new Vector2(0.5f, 0.5f);
            cardRect.pivot = new Vector2(0.5f, 0.5f);
            cardRect.anchoredPosition = Vector2.zero;
            // Width is fixed at 460, while the height of 0 is left for FitContent to grow to the
            // stacked children.
            cardRect.sizeDelta = new Vector2(460, 0);
            UiFactory.VStack(card.gameObject, 28, 20, 8);
            UiFactory.FitContent(card.gameObject, fitHeight: true);
            UiFactory.Label("Title", card.transform, "Settings", 32, UiTheme.Accent, TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UiFactory.Label("Sub", card.transform, "The world keeps going while you're here.", 17, UiTheme.Muted,
                TextAnchor.MiddleCenter);

            // Biggest, obvious way back into the game.
            UiFactory.Size(UiFactory.Button("Resume", card.transform, "Resume", UiTheme.Accent,
                new Color(0.10f, 0.08f, 0.03f, 1f), () => Raise(ResumeClicked), 24), -1, 54, -1);
            UiFactory.Label("GraphicsTitle", card.transform, "Graphics", 18, UiTheme.Muted, TextAnchor.MiddleLeft,
                FontStyle.Bold);
            var graphics = UiFactory.Rect("GraphicsRow", card.transform);
            UiFactory.HStack(graphics.gameObject, 6f, TextAnchor.MiddleCenter);
            UiFactory.Size(graphics, -1, 42);
            // One button per graphics tier; the bound of 4 must match the two tier arrays and
            // GraphicsOptions.Names.
            for (var index = 0; index < 4; index++)
            {
                // Copied per iteration because a for-loop variable is shared by all its closures;
                // capturing index directly would make every button see 4 after the loop ends.
                var chosenTier = (GraphicsTier)index;
                var tierButton = UiFactory.Button("Tier" + GraphicsOptions.Names[index], graphics,
                    GraphicsOptions.Names[index], TierOff, UiTheme.Text, () =>
                    {
                        GraphicsOptions.Choose(chosenTier);
                        RefreshTiers();
                    }, 18);
                // The two arrays are field initializers declared further down, but those run
                // before the constructor body, so they already exist here.
                _tierButtons[index] = tierButton.targetGraphic as Image;
                _tierLabels[index] = tierButton.GetComponentInChildren<Text>();
            }
            // Who's around: a list clipped by a RectMask2D that scrolls vertically.
            var roster = UiFactory.Panel("Roster", card.transform, UiTheme.PanelStrong, false, 1.6f);
            UiFactory.Size(roster, -1, 100f);
            // Clips the player list to the 100-pixel roster box.
            roster.gameObject.AddComponent<RectMask2D>();
            var players = UiFactory.Rect("Players", roster.transform);
            players.anchorMin = new Vector2(0, 1);
            players.anchorMax = new Vector2(1, 1);
            // Anchored to the top with a top pivot, so as FitContent grows the list it extends
            // downward, and the ScrollRect scrolls that overflow.
            players.pivot = new Vector2(0.5f, 1f);
            players.sizeDelta = Vector2.zero;
            UiFactory.VStack(players.gameObject, 4, 4);
            UiFactory.FitContent(players.gameObject, fitHeight: true);
            _online = UiFactory.Label("Online", players, "Players online: loading…", 15, UiTheme.Text,
                TextAnchor.MiddleLeft);
            // Lets a long list spill past the label's height instead of being cut off.
            _online.verticalOverflow = VerticalWrapMode.Overflow;
            var scroll = roster.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = roster.rectTransform;
            scroll.content = players;
            scroll.horizontal = false;
            _voice = UiFactory.Button("Voice", card.transform, "Enable microphone · hold B to talk",
                UiTheme.PanelStrong, UiTheme.Text, () => Raise(VoiceClicked), 17);
            UiFactory.Size(_voice, -1, 36);
            _voiceVolume = UiFactory.Button("VoiceVolume", card.transform, "Voice volume: 100% (change / mute)",
                UiTheme.PanelStrong, UiTheme.Text, () => Raise(VoiceVolumeClicked), 17);
            UiFactory.Size(_voiceVolume, -1, 32);
            // Adds the three volume rows and then the version/update row, between the voice
            // buttons and Disconnect.
            ReleasePanel.AudioControls(card.transform);
            ReleasePanel.Build(card.transform);
            UiFactory.Size(UiFactory.Button("Disconnect", card.transform, "Disconnect to menu",
                new Color(0.18f, 0.22f, 0.28f, 0.95f), UiTheme.Text, () => Raise(DisconnectClicked), 24), -1, 50);
            UiFactory.Size(UiFactory.Button("Quit", card.transform, "Quit game",
                new Color(0.30f, 0.12f, 0.11f, 0.95f), UiTheme.Text, () => Raise(QuitClicked), 24), -1, 50);
            // Paints the current tier before first use; Show repeats this because the tier can
            // change while the menu is hidden.
            RefreshTiers();
            _canvas.gameObject.SetActive(false);
            // Development capture mode: only with all three dev options set does the menu open
            // itself and attach the audio UI probe.
            if (DevOptions.AudioUiProbe && DevOptions.AutoPlay && !string.IsNullOrEmpty(DevOptions.Screenshot)) {
                Show();
                _canvas.gameObject.AddComponent<AudioUiProbe>();
            }
        }
        private static readonly Color TierOff = new Color(0.14f, 0.18f, 0.24f, 0.95f);
        private static readonly Color TierOnText = new Color(0.10f, 0.08f, 0.03f, 1f);
        private readonly Image[] _tierButtons = new Image[4];
        private readonly Text[] _tierLabels = new Text[4];
        private void RefreshTiers()
        {
            var current = (int)GraphicsQuality.Tier;
            for (var i = 0; i < 4; i++) {
                // Highlights the button whose index equals the cast tier: with tier 2, button 2
                // gets Accent2 and dark text, the others TierOff and light text; null slots are
                // skipped.
                if (_tierButtons[i] != null) _tierButtons[i].color = i == current ? UiTheme.Accent2 : TierOff;
                if (_tierLabels[i] != null) _tierLabels[i].color = i == current ? TierOnText : UiTheme.Text;
            }
        }

        /// <summary>
        /// Also false after Destroy, since Unity's overloaded null check treats a destroyed canvas
        /// as null.
        /// </summary>
        public bool IsOpen => _canvas != null && _canvas.gameObject.activeSelf;
        public void Show() { RefreshTiers(); _canvas.gameObject.SetActive(true); }
        public void Hide() => _canvas.gameObject.SetActive(false);
        public void Destroy() { if (_canvas != null) UnityEngine.Object.Destroy(_canvas.gameObject); }

        /// <summary>
        /// Single null check so a click with no subscribers does nothing.
        /// </summary>
        private static void Raise(Action a)
        {
            if (a != null) a.Invoke();
        }
    }

    /// <summary>What this copy is, and how to get the next one — tucked into the pause menu
    /// as a settings row ("Version / Update"), together with the audio volume sliders.</summary>
    public sealed class ReleasePanel : MonoBehaviour
    {
        private Text _status;
        private Button _check, _install;
        private Text _installLabel;
        /// <summary>
        /// Creates the row, attaches a ReleasePanel and fills its private fields directly; Update
        /// relies on all of them being set here.
        /// </summary>
        public static void Build(Transform parent)
        {
            var row = UiFactory.Rect("Release", parent);
            UiFactory.VStack(row.gameObject, 0, 0, 6);
            UiFactory.Size(row, -1, 94);
            var panel = row.gameObject.AddComponent<ReleasePanel>();
            panel._status = UiFactory.Label("Version", row, "Installed 0.10.1",
                14, UiTheme.Muted, TextAnchor.MiddleCenter);
            UiFactory.Size(panel._status, -1, 38);
            var actions = UiFactory.Rect("Actions", row);
            UiFactory.HStack(actions.gameObject, 8f, TextAnchor.MiddleCenter);
            UiFactory.Size(actions, -1, 36);
            // Both click handlers look up ReleaseStatus.Instance at click time, so they do nothing
            // when no ReleaseStatus exists.
            panel._check = UiFactory.Button("CheckUpdates", actions, "Check updates",
                UiTheme.PanelStrong, UiTheme.Text, () => ReleaseStatus.Instance?.Check(), 14);
            // One button both starts an install and, while a download runs, cancels it.
            panel._install = UiFactory.Button("UpdateNow", actions, "Update now",
                UiTheme.PanelStrong, UiTheme.Accent,
                () => { var status = ReleaseStatus.Instance; if (status == null) return; if (status.Downloading) status.Cancel(); else status.InstallUpdate(); }, 14);
            panel._installLabel = panel._install.GetComponentInChildren<Text>();
        }
        /// <summary>
        /// Polls each frame instead of subscribing, so the row catches up whenever it becomes
        /// active; with no instance the row keeps its initial text.
        /// </summary>
        private void Update()
        {
            var release = ReleaseStatus.Instance;
            if (release == null) return;
            _status.text = release.Text;
            _check.interactable = !release.Checking && !release.Downloading;
            // Enabled while downloading so it can cancel; otherwise only once a check has finished
            // and found a newer version.
            _install.interactable = release.Downloading || (!release.Checking && release.UpdateAvailable);
            // The caption follows what a click will do: cancel during a download, otherwise open a
            // download page on Mac or update in place.
            _installLabel.text = release.Downloading ? "Cancel download" : release.ManualUpdate ? "Download update" : "Update now";
        }

        public static void AudioControls(Transform parent)
        {
            AddVolume(parent, "effects", "Sound effects");
            AddVolume(parent, "ambience", "Wind, birds & environment");
            AddVolume(parent, "music", "Piano music (0 = off)");
        }
        /// <summary>
        /// One labelled slider per audio bus, reading and writing GameSound by the bus name.
        /// </summary>
        private static void AddVolume(Transform parent, string bus, string title)
        {
            var row = UiFactory.Rect("Audio_" + bus, parent);
            UiFactory.Size(row, -1, 45);
            var label = UiFactory.Label("Label", row, "", 15, UiTheme.Text, TextAnchor.UpperLeft);
            UiFactory.Stretch(label.rectTransform);
            var track = UiFactory.Panel("Slider", row, new Color(.08f, .11f, .15f), radius: 1.6f);
            track.raycastTarget = true;
            var rect = track.rectTransform;
            rect.anchorMin = new Vector2(0, 0); rect.anchorMax = new Vector2(1, 0); rect.pivot = new Vector2(.5f, 0);
            // Pins the track to the row's bottom edge, inset 8 pixels on each side and spanning 2
            // to 16 pixels up, which leaves the upper part for the label.
            rect.offsetMin = new Vector2(8, 2); rect.offsetMax = new Vector2(-8, 16);
            var handle = UiFactory.Panel("Handle", rect, UiTheme.Accent, radius: 1.6f); handle.raycastTarget = true;
            handle.rectTransform.sizeDelta = new Vector2(18, 20);
            // The slider works in whole percent while GameSound takes a 0..1 value.
            var slider = track.gameObject.AddComponent<Slider>(); slider.minValue = 0; slider.maxValue = 100;
            slider.wholeNumbers = true; slider.handleRect = handle.rectTransform; slider.targetGraphic = handle;
            // Example: a stored volume of 0.756 gives 75.6, rounded to 76 and shown as 76%; moving
            // the slider to 40 stores 0.4 and relabels it 40%.
            slider.value = Mathf.Round(GameSound.Volume(bus) * 100); label.text = title + ": " + slider.value + "%";
            slider.onValueChanged.AddListener((float value) => { GameSound.SetVolume(bus, value / 100f); label.text = title + ": " + value + "%"; });
        }
    }
    /// <summary>Update state. The installed version comes from the build itself; the release
    /// manifest supplies the newest version. On Windows the installer is downloaded and run,
    /// on Mac the download page is opened.</summary>
    public sealed class ReleaseStatus : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only by the same instance; ReleasePanel reaches
        /// the update logic through it.
        /// </summary>
        public static ReleaseStatus Instance { get; private set; }
        /// <summary>
        /// Manifest from the last check that passed validation; null while a check runs, after a
        /// failed one, or before any check.
        /// </summary>
        private Net.UpdateManifest _latest;
        private System.Threading.CancellationTokenSource _cancel;
        /// <summary>
        /// _cancelled tells a user cancel apart from the 15-minute timeout, which raises the same
        /// exception; _destroyed stops status writes after the component is gone.
        /// </summary>
        private bool _cancelled, _destroyed;
        public bool Checking { get; private set; }
        public bool Downloading { get; private set; }
        public bool UpdateAvailable { get; private set; }
        public string Text { get; private set; } = "Installed 0.10.1";
        /// <summary>
        /// Mac builds update by opening a download page instead of running an installer; this also
        /// chooses which manifest is fetched.
        /// </summary>
        public bool ManualUpdate => Application.platform == RuntimePlatform.OSXPlayer;

        private void Awake() { Instance = this; }
        private void Start() { Check(); }
        /// <summary>
        /// Ignored while a check or download is running; Fetch sets Checking before its first
        /// yield, so a second call right after is refused.
        /// </summary>
        public void Check() { if (!Checking && !Downloading) StartCoroutine(Fetch()); }
        private System.Collections.IEnumerator Fetch()
        {
            Checking = true;
            // Clears the previous result first, so a failed check offers no update and keeps
            // Update now disabled.
            UpdateAvailable = false;
            _latest = null;
            Text = "Installed 0.10.1 · Checking…";
            var url = ManualUpdate ? "https://game-updates.example/downloads/latest-mac.json" : "https://game-updates.example/downloads/latest.json";
            // The timestamp query makes every request URL different, so a cached copy of the
            // manifest is not returned.
            using (var request = UnityEngine.Networking.UnityWebRequest.Get(
                url + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            {
                request.timeout = 8;
                // No redirects are followed; a redirecting response ends as an unsuccessful
                // request and counts as no manifest.
                request.redirectLimit = 0;
                yield return request.SendWebRequest();
                Net.UpdateManifest latest = null;
                // Failed requests and bodies of 16384 bytes or more are ignored.
                if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success &&
                    request.downloadHandler.data.Length < 16384)
                {
                    // A leading byte-order mark is stripped before parsing; malformed JSON throws
                    // ArgumentException, which leaves latest null.
                    try { latest = JsonUtility.FromJson<Net.UpdateManifest>(request.downloadHandler.text.TrimStart('\uFEFF')); }
                    catch (ArgumentException) { }
                }
                if (latest != null && latest.IsValid(ManualUpdate)) _latest = latest;
                // Null means no valid manifest; otherwise the sign of the comparison, and only a
                // positive result, meaning a newer published version, marks an update as
                // available.
                var comparison = _latest == null ? (int?)null : Core.ReleaseVersion.Compare(_latest.version, "0.10.1");
                UpdateAvailable = comparison is > 0;
                // A latest version equal to the installed one gives the up-to-date line, a newer
                // one gives a platform-specific hint, and no manifest gives the retry line.
                Text = "Installed 0.10.1" + (comparison.HasValue
                    ? " · Latest " + _latest.version + (UpdateAvailable
                        ? (ManualUpdate ? "\nDownload the new Mac version from the website" : "\nUpdate now downloads, installs and restarts the game") : " · Up to date")
                    : "\nUpdate check unavailable — try again later");
            }
            Checking = false;
        }
        /// <summary>
        /// Sets the flag before cancelling so the catch block reports a user cancel rather than a
        /// timeout.
        /// </summary>
        public void Cancel() { if (Downloading) { _cancelled = true; _cancel?.Cancel(); } }
        /// <summary>
        /// async void because it runs from a click; every failure is caught inside and turned into
        /// status text, since nothing awaits it.
        /// </summary>
        public async void InstallUpdate()
        {
            if (ManualUpdate) { if (!Checking && UpdateAvailable) Application.OpenURL("https://game-updates.example/downloads/index.html"); return; }
            // Only a Windows player with a validated newer manifest and nothing else running goes
            // on; other platforms, including the editor, return silently.
            if (Downloading || Checking || !UpdateAvailable || _latest == null ||
                Application.platform != RuntimePlatform.WindowsPlayer)
                return;
            Downloading = true; _cancelled = false;
            // The token fires on Cancel, on OnDestroy, or after 15 minutes.
            var cancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(15));
            _cancel = cancellation;
            string installer = null;
            // Captured locally so progress and status text keep naming the version being
            // downloaded.
            var manifest = _latest;
            Text = "Downloading " + manifest.version + " · 0%\nGame will restart after installation";
            try
            {
                IProgress<float> progress;
                using (var client = Net.UpdateDownload.CreateClient())
                {
                    // Progress<T> posts reports to the synchronization context current when it is
                    // created; a report of 0.437 shows as 44%. The guard drops late reports so
                    // they cannot overwrite the final message.
                    progress = new Progress<float>(value =>
                    {
                        if (!_destroyed && Downloading && !cancellation.IsCancellationRequested)
                            Text = "Downloading " + manifest.version + " · " +
                                Mathf.RoundToInt(value * 100) + "%\nGame will restart after installation";
                    });
                    installer = await Net.UpdateDownload.Fetch(
                        client, manifest, System.IO.Path.Combine(Application.temporaryCachePath, "Updates"), progress, cancellation.Token);
                }
                // Catches a cancel that landed just as the download finished, so the installer is
                // not started then.
                cancellation.Token.ThrowIfCancellationRequested();
                // Returns if the component was destroyed meanwhile; finally still deletes the
                // downloaded file.
                if (_destroyed) return;
                var gameDirectory = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(Application.dataPath, ".."));
                // The installer gets flags plus this process's id and the game folder, one level
                // above the data folder.
                var start = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = installer,
                    Arguments = "/SP- /SILENT /NORESTART /NOCLOSEAPPLICATIONS /NORESTARTAPPLICATIONS /UPDATEGAME=1 /GAMEPID=" +
                        System.Diagnostics.Process.GetCurrentProcess().Id + " /DIR=\"" + gameDirectory + "\"",
                    UseShellExecute = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(installer)
                };
                var process = System.Diagnostics.Process.Start(start);
                // A null result becomes an exception so the generic handler reports a failed
                // update.
                if (process == null) throw new System.IO.IOException("Installer could not start.");
                process.Dispose();
                installer = null; // The running installer still needs its file.
                Text = "Installing update — restarting game…";
                // Writes pending preferences to disk before the game quits.
                PlayerPrefs.Save();
                Application.Quit();
            }
            catch (OperationCanceledException)
            {
                // Both a user cancel and the timeout arrive here; _cancelled picks the message.
                if (!_destroyed)
                    Text = _cancelled ? "Update cancelled. You can retry anytime." : "Download timed out. Please retry.";
            }
            catch (Exception exception)
            {
                if (!_destroyed)
                {
                    Text = "Update failed — please retry. Your game is unchanged.";
                    // Logs only the exception's type name.
                    Debug.LogWarning("Update failed: " + exception.GetType().Name);
                }
            }
            finally
            {
                // Deletes the download on every failed or abandoned path; cleanup errors are
                // swallowed so they do not replace the outcome already reported.
                if (installer != null) { try { System.IO.File.Delete(installer); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { } }
                // Reset on every path so another check or install can start.
                Downloading = false;
                _cancel = null;
                cancellation.Dispose();
            }
        }
        /// <summary>
        /// Cancels any running download; the singleton is cleared only if it still points here, so
        /// a newer instance set in its own Awake is kept.
        /// </summary>
        private void OnDestroy()
        {
            _destroyed = true;
            _cancel?.Cancel();
            if (Instance == this) Instance = null;
        }
    }
}
