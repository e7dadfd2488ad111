/*
 * Starts the client and owns the main menu and at most one game session at a time. Awake imports
 * legacy settings, sets frame pacing, makes sure an event system and a camera exist, and shows the
 * menu wired to the play and quit handlers; if a wildlife preview species is requested, the menu
 * is hidden and the preview runs on the menu camera instead. Update advances the session with a
 * clamped step, ticks the visible menu, and drives a development screenshot that batch mode
 * renders offscreen and can follow with a GPU benchmark. OnPlay's event handlers and its
 * post-await code compare against _session, so a session already torn down cannot touch the menu.
 * BushIndex files bush definitions into an 8-metre grid, tracks harvested ids from server state,
 * and picks the nearest unharvested bush in reach and in front of the player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using AlleTo.Core;
using AlleTo.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using AlleTo.World;
using RenderPipeline = UnityEngine.Rendering.RenderPipeline;

namespace AlleTo.Game
{
    /// <summary>
    /// Startup orchestrator. A plain MonoBehaviour that owns the main menu and the game session.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// Created in Awake and set to null only in OnDestroy, which is why the session handlers
        /// and ReturnToMenu still check it for null.
        /// </summary>
        private MainMenu _menu;
        /// <summary>
        /// The one live session, or null while on the menu; callbacks compare their own session
        /// against it to tell whether they are stale.
        /// </summary>
        private GameSession _session;
        /// <summary>
        /// Found or created by EnsureMenuCamera; CaptureOffscreen falls back to it when Camera.main
        /// is null.
        /// </summary>
        private Camera _menuCamera;
        /// <summary>
        /// Unscaled time when the screenshot countdown began; -1 means not started, and under
        /// auto-play it returns to -1 whenever the session is not playing.
        /// </summary>
        private float _inGameSince = -1f;
        /// <summary>
        /// Set once capture is triggered, so UpdateDevScreenshot fires at most once per run.
        /// </summary>
        private bool _screenshotTaken;

        private void Awake()
        {
            // Runs before ClientPrefs.Name is read below, so an imported legacy name seeds the
            // menu.
            ClientPrefs.ImportLegacySettings();
            if (AlleTo.World.WildlifePreview.RequestedSpecies() == null)
            {
                gameObject.AddComponent<GameSound>();
                gameObject.AddComponent<AlleTo.UI.ReleaseStatus>();
            }
            // With no frame cap and one vsync interval, the display refresh paces frames; batch
            // mode has no display, so it gets a fixed 30 fps cap instead.
            Application.targetFrameRate = -1;
            QualitySettings.vSyncCount = 1;
            Application.runInBackground = true;
            if (Application.isBatchMode)
            {
                Application.targetFrameRate = 30;
            }

            // Both must exist before the menu is shown and before the wildlife preview receives
            // _menuCamera.
            EnsureEventSystem();
            EnsureMenuCamera();

            _menu = new MainMenu();
            _menu.PlayerName = ClientPrefs.Name;
            _menu.PlayClicked += OnPlay;
            _menu.QuitClicked += Quit;
            _menu.Show();
            _menu.SetStatus("", false);

            // The menu is still built and then hidden in preview mode, so _menu is never null for
            // Update or OnDestroy.
            var species = WildlifePreview.RequestedSpecies();
            if (species != null)
            {
                _menu.Hide();
                gameObject.AddComponent<WildlifePreview>().Setup(_menuCamera, species);
            }
        }

        private void Start()
        {
            // Preview mode skips the account check, store preview and auto-play entirely.
            if (WildlifePreview.RequestedSpecies() != null)
            {
                return;
            }
            // The store preview needs batch mode, a screenshot path and the -storePreview
            // argument; it returns before the name focus and auto-play.
            if (Application.isBatchMode && DevOptions.Screenshot != null
                && Array.IndexOf(Environment.GetCommandLineArgs(), "-storePreview") >= 0)
            {
                _menu.PreviewStore(DevOptions.Server ?? ClientPrefs.DefaultServer);
                return;
            }
            // Auto-play skips the account check and joins at once, with each dev override falling
            // back to the saved preference.
            if (!DevOptions.AutoPlay)
            {
                _menu.CheckAccounts(null, false);
            }
            _menu.FocusName();
            if (DevOptions.AutoPlay)
            {
                OnPlay(DevOptions.Name ?? ClientPrefs.Name, DevOptions.Server ?? ClientPrefs.DefaultServer);
            }
        }

        private void Update()
        {
            // Clamped so a hitch cannot jump the simulation: a 0.5 s frame advances the session by
            // only 0.1 s.
            var step = Mathf.Min(Time.deltaTime, 0.1f);
            _session?.Tick(step);

            if (_menu != null && _menu.Visible)
            {
                // Unscaled time keeps menu animation independent of Time.timeScale.
                _menu.Tick(Time.unscaledTime);
            }

            UpdateDevScreenshot();
        }

        private void UpdateDevScreenshot()
        {
            // No screenshot requested, or it already fired.
            if (DevOptions.Screenshot == null || _screenshotTaken)
            {
                return;
            }
            // Auto-play waits to sit in the world; the menu preview shots start from the menu.
            if (_session == null || !_session.IsPlaying)
            {
                // Under auto-play the countdown restarts if the session stops playing before the
                // shot; without auto-play the countdown starts on the first frame, from the menu.
                if (DevOptions.AutoPlay)
                {
                    _inGameSince = -1f;
                    return;
                }
            }
            // On the first eligible frame the countdown starts and the auto-walk and auto-dive
            // deadlines are armed in realtimeSinceStartup terms; auto-dive is armed only under
            // auto-play.
            if (_inGameSince < 0f)
            {
                _inGameSince = Time.unscaledTime;
                if (DevOptions.AutoWalkSeconds > 0f)
                {
                    DevOptions.AutoWalkUntil = Time.realtimeSinceStartup + DevOptions.AutoWalkSeconds;
                }
                if (DevOptions.AutoPlay && DevOptions.AutoDiveSeconds > 0f)
                {
                    DevOptions.AutoDiveUntil = Time.realtimeSinceStartup + DevOptions.AutoDiveSeconds;
                }
            }
            // Example: with ScreenshotDelay 3 and the countdown started at unscaled time 10,
            // capture happens on the first frame at or after 13.
            if (Time.unscaledTime - _inGameSince < DevOptions.ScreenshotDelay)
            {
                return;
            }
            // Set before either branch so the next frame cannot start a second capture while the
            // coroutine is still running.
            _screenshotTaken = true;
            // Batch mode has no presented backbuffer for ScreenCapture, so composite offscreen.
            if (Application.isBatchMode)
            {
                StartCoroutine(CaptureOffscreen(DevOptions.Screenshot, DevOptions.ShotWidth, DevOptions.ShotHeight));
                return;
            }
            // Outside batch mode the engine captures the presented frame; QuitSoon then waits 1.5
            // s of real time before quitting.
            ScreenCapture.CaptureScreenshot(DevOptions.Screenshot);
            UnityEngine.Debug.Log("[AlleTo] DevOptions: screenshot -> " + DevOptions.Screenshot);
            if (DevOptions.QuitAfterScreenshot)
            {
                StartCoroutine(QuitSoon());
            }
        }

        // GPU frame cost on whatever GPU this process sees. The swapchain present is deliberately
        // excluded — it is vsync-paced, so rendering over it would only measure the monitor's refresh rate.
        private static void Benchmark(Camera cam, RenderTexture rt, RenderPipeline.StandardRequest request, string outFile, int frames)
        {
            // Uses the render-pipeline request when supported, else Camera.Render; the caller
            // passes only frames above zero, so the average and the p95 index are defined.
            bool srp = RenderPipeline.SupportsRenderRequest(cam, request);
            void One()
            {
                if (srp)
                {
                    RenderPipeline.SubmitRenderRequest(cam, request);
                }
                else
                {
                    cam.Render();
                }
                // A 1x1 readback fences the GPU the way present does, while moving
                // a negligible amount of data: the cost is the fence, not the transfer.
                UnityEngine.Rendering.AsyncGPUReadback.Request(rt, 0, 0, 1, 0, 1, 0, 1, null).WaitForCompletion();
            }
            // Five warm-up frames are rendered but not timed.
            for (var i = 0; i < 5; i++)
            {
                One();
            }
            var times = new double[frames];
            var clock = new Stopwatch();
            for (var i = 0; i < frames; i++)
            {
                clock.Restart();
                One();
                times[i] = clock.Elapsed.TotalMilliseconds;
            }
            // Sorting lets the percentile be read by index.
            Array.Sort(times);
            var avg = 0.0;
            foreach (var t in times)
            {
                avg += t;
            }
            avg /= frames;
            // Example: 100 frames gives index min(99, 95) = 95; 10 frames gives min(9, 9) = 9, the
            // slowest frame.
            var p95 = times[Math.Min(frames - 1, (int)(frames * 0.95))];
            var text = string.Format(CultureInfo.InvariantCulture,
                "avg {0:0.00} ms ({1:0} fps), p95 {2:0.00} ms, {3} frames at {4}x{5}, tier {6}",
                avg, 1000.0 / avg, p95, frames, rt.width, rt.height, GraphicsQuality.Tier);
            File.WriteAllText(outFile, text);
            UnityEngine.Debug.Log("[AlleTo] BENCH " + text);
        }

        /// <summary>
        /// Waits for end of frame, picks Camera.main or the menu camera, adds the HUD unless
        /// hidden, renders into a temporary texture over 16 warm-up frames, renders once more,
        /// writes the PNG and an optional benchmark, then restores the camera, canvases and active
        /// target before an optional quit.
        /// </summary>
        private IEnumerator CaptureOffscreen(string path, int width, int height)
        {
            yield return new WaitForEndOfFrame();
            var cam = Camera.main != null ? Camera.main : _menuCamera;
            if (cam == null)
            {
                UnityEngine.Debug.LogError("[AlleTo] DevOptions: no MainCamera to capture");
                // The run still quits after a capture failure when asked, so a batch job does not
                // hang.
                if (DevOptions.QuitAfterScreenshot)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    Quit();
                }
                yield break;
            }
            // 24-bit depth, sRGB, no MSAA; the readback below uses RGB24, so alpha is dropped from
            // the PNG.
            var rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            rt.antiAliasing = 1;
            rt.Create();
            // The previous target, active texture and culling mask are restored in the finally
            // block.
            var prevTarget = cam.targetTexture;
            var prevActive = RenderTexture.active;
            var prevMask = cam.cullingMask;
            if (!DevOptions.HideHud)
            {
                // Layer 5 is the UI layer; OR'ing it in adds the HUD to this one capture.
                cam.cullingMask |= 1 << 5;
            }
            // Records exactly which canvases were switched, so only those are put back afterwards.
            var overlayCanvases = new System.Collections.Generic.List<Canvas>();
            if (!DevOptions.HideHud)
            {
                // Screen Space - Overlay UI lives outside the world and never reaches an offscreen
                // target; switch root canvases to screen-space camera draws for the capture.
                foreach (var uiCanvas in UnityEngine.Object.FindObjectsByType<Canvas>())
                {
                    if (uiCanvas.isRootCanvas && uiCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    {
                        overlayCanvases.Add(uiCanvas);
                        uiCanvas.renderMode = RenderMode.ScreenSpaceCamera;
                        uiCanvas.worldCamera = cam;
                        // Placed just beyond the near clip plane so the UI stays inside the
                        // frustum and in front of the world.
                        uiCanvas.planeDistance = cam.nearClipPlane + 0.1f;
                    }
                }
                // Rebuilds canvases after the mode change so the first render already includes the
                // HUD.
                Canvas.ForceUpdateCanvases();
            }
            cam.targetTexture = rt;
            var warm = new RenderPipeline.StandardRequest { destination = rt };
            // Each pass yields one frame; the loop stops early if the camera is destroyed, which
            // Unity's null comparison reports.
            for (var i = 0; i < 16 && cam != null; i++)
            {
                if (RenderPipeline.SupportsRenderRequest(cam, warm))
                {
                    RenderPipeline.SubmitRenderRequest(cam, warm);
                }
                yield return null;
            }
            // A camera destroyed during warm-up ends the coroutine here, before the try block.
            if (cam == null)
            {
                yield break;
            }
            try
            {
                // Reassigned after the yields, since other code may have changed the target
                // meanwhile.
                cam.targetTexture = rt;
                var request = new RenderPipeline.StandardRequest { destination = rt };
                if (RenderPipeline.SupportsRenderRequest(cam, request))
                {
                    RenderPipeline.SubmitRenderRequest(cam, request);
                }
                else
                {
                    cam.Render();
                }
                // ReadPixels reads from RenderTexture.active, so the texture must be active before
                // the read.
                RenderTexture.active = rt;
                var image = new Texture2D(width, height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                image.Apply();
                File.WriteAllBytes(path, image.EncodeToPNG());
                // The temporary Texture2D is destroyed once its PNG bytes are written.
                UnityEngine.Object.Destroy(image);
                UnityEngine.Debug.Log("[AlleTo] DevOptions: offscreen screenshot -> " + path);
                // Runs before the finally block restores the camera, so the benchmark renders into
                // the same texture at the same size.
                if (DevOptions.BenchmarkFrames > 0)
                {
                    Benchmark(cam, rt, request, path + ".bench.txt", DevOptions.BenchmarkFrames);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[AlleTo] DevOptions: offscreen screenshot failed: " + e);
            }
            finally
            {
                // Null-checked because a canvas can be destroyed during the yields.
                foreach (var uiCanvas in overlayCanvases)
                {
                    if (uiCanvas != null)
                    {
                        uiCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                        uiCanvas.worldCamera = null;
                    }
                }
                cam.targetTexture = prevTarget;
                cam.cullingMask = prevMask;
                RenderTexture.active = prevActive;
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
            // Half a second of real time passes before quitting.
            if (DevOptions.QuitAfterScreenshot)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                Quit();
            }
        }

        private IEnumerator QuitSoon()
        {
            yield return new WaitForSecondsRealtime(1.5f);
            Quit();
        }

        private void OnDestroy()
        {
            // TearDownSession clears _session first, so running after OnApplicationQuit's teardown
            // is a no-op.
            TearDownSession();
            _menu?.Destroy();
            _menu = null;
        }

        // ---- lifecycle -------------------------------------------------------

        private void OnApplicationQuit()
        {
            TearDownSession();
        }

        /// <summary>
        /// Ignored while a session exists; otherwise it sanitizes the name, defaults an empty
        /// server, builds a session from the menu's credentials, subscribes to its events and
        /// awaits its start, returning to the menu on failure.
        /// </summary>
        private async void OnPlay(string name, string server)
        {
            if (_session != null)
            {
                return;
            }
            name = GameSession.SanitizeName(name);
            if (string.IsNullOrEmpty(server))
            {
                server = ClientPrefs.DefaultServer;
            }
            _menu.PlayerName = name;
            if (!DevOptions.AutoPlay)
            {
                // Auto-play names are not saved, so a dev run leaves the stored name unchanged.
                ClientPrefs.Name = name;
            }
            _menu.SetBusy(true);
            _menu.SetStatus("Connecting to AlleTo…", false);
            // -1 is the indeterminate value; the Progress handler maps any negative fraction to
            // -1, e.g. -0.5 becomes -1.
            _menu.SetProgress(-1f);

            // Credentials are read before ClearPassword wipes the password; TakeAccountSession is
            // called once here.
            var session = new GameSession(name, server, _menu.Email, _menu.Password, _menu.ClaimSavedCharacter, _menu.TakeAccountSession());
            _menu.ClearPassword();
            // Assigned before the await, so a second Play click returns early and the handlers can
            // compare identity.
            _session = session;
            session.Progress += (text, fraction) =>
            {
                // Progress from a session that has since been torn down or replaced is dropped.
                if (ReferenceEquals(_session, session) && _menu != null)
                {
                    _menu.SetStatus(text, false);
                    _menu.SetProgress(fraction < 0f ? -1f : fraction);
                }
            };
            session.Ended += (message, isError) =>
            {
                if (ReferenceEquals(_session, session))
                {
                    ReturnToMenu(message, isError);
                }
            };
            // The session reports a quit request through its own event.
            session.QuitRequested += Quit;

            try
            {
                await session.StartAsync();
                // The player may have pressed CANCEL while the join was still in flight; if the
                // session was already torn down, the cancellation is the one being reported.
                if (!ReferenceEquals(_session, session))
                {
                    return;
                }
                _menu.Hide();
                // The world camera is passed so the menu camera is left alone if it is the same
                // object, and so the world camera's listener is enabled.
                SetMenuCameraActive(false, session.WorldCamera);
            }
            catch (Exception exception)
            {
                if (!ReferenceEquals(_session, session))
                {
                    return;
                }
                // Cancellation is not logged; it shows "Cancelled." instead of the exception
                // message.
                if (!(exception is OperationCanceledException))
                {
                    UnityEngine.Debug.LogException(exception);
                }
                ReturnToMenu(exception is OperationCanceledException ? "Cancelled." : exception.Message, true);
            }
        }

        private void ReturnToMenu(string message, bool isError)
        {
            // Order matters: the session is disposed before the menu camera returns and the
            // account check shows the message.
            TearDownSession();
            SetMenuCameraActive(true, null);
            if (_menu != null)
            {
                _menu.Show();
                _menu.CheckAccounts(message, isError);
            }
        }

        private void TearDownSession()
        {
            // The field is cleared before Dispose, so handlers fired during disposal fail their
            // identity checks and a repeat call returns early.
            var session = _session;
            _session = null;
            if (session == null)
            {
                return;
            }
            try
            {
                session.Dispose();
            }
            catch (Exception exception)
            {
                // A throwing Dispose is logged rather than propagated, so OnDestroy still goes on
                // to destroy the menu.
                UnityEngine.Debug.LogException(exception);
            }
        }

        private static void Quit()
        {
            Application.Quit();
        }

        // ---- engine glue -----------------------------------------------------

        private static void EnsureEventSystem()
        {
            // Only creates one when none exists; DontDestroyOnLoad keeps it across scene loads.
            if (EventSystem.current != null || UnityEngine.Object.FindAnyObjectByType<EventSystem>() != null)
            {
                return;
            }
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)));
        }

        private void EnsureMenuCamera()
        {
            // Prefers Camera.main, then any camera, and creates one only when the scene has none.
            _menuCamera = Camera.main;
            if (_menuCamera == null)
            {
                _menuCamera = UnityEngine.Object.FindAnyObjectByType<Camera>();
            }
            if (_menuCamera != null)
            {
                return;
            }
            var cameraObject = new GameObject("MenuCamera");
            _menuCamera = cameraObject.AddComponent<Camera>();
            _menuCamera.clearFlags = CameraClearFlags.SolidColor;
            _menuCamera.backgroundColor = UiTheme.Backdrop;
            // A culling mask of 0 draws nothing but the backdrop clear, and depth -100 puts it
            // beneath other cameras; the added AudioListener gives the menu a listener.
            _menuCamera.cullingMask = 0;
            _menuCamera.depth = -100f;
            cameraObject.AddComponent<AudioListener>();
        }

        private void SetMenuCameraActive(bool active, Camera worldCamera)
        {
            // A missing menu camera is recreated only when reactivating; deactivating a missing
            // camera does nothing.
            if (_menuCamera == null)
            {
                if (!active)
                {
                    return;
                }
                EnsureMenuCamera();
            }
            if (_menuCamera == null || _menuCamera == worldCamera)
            {
                return;
            }
            _menuCamera.gameObject.SetActive(active);
            // With the menu camera (and its listener) hidden, make sure the world camera's
            // listener is enabled so the world is not silent.
            if (!active && worldCamera != null)
            {
                var listener = worldCamera.GetComponent<AudioListener>();
                if (listener != null)
                {
                    listener.enabled = true;
                }
            }
        }
    }
    /// <summary>
    /// Answers "which bush is the player aimed at" by scanning only the eight-metre buckets
    /// within reach.
    /// </summary>
    public sealed class BushIndex
    {
        /// <summary>
        /// Cells are 8 m wide; Math.Floor sends negatives down, so Bucket(12.5) = 1 and
        /// Bucket(-0.1) = -1.
        /// </summary>
        private const float BucketSize = 8f;

        /// <summary>
        /// May be null; harvested state is still tracked without it.
        /// </summary>
        private readonly AlleTo.View.IBushView _view;
        private readonly Dictionary<long, List<BushDef>> _buckets = new Dictionary<long, List<BushDef>>();
        /// <summary>
        /// The first definition for an id wins; null, empty-id and duplicate entries are skipped.
        /// </summary>
        private readonly Dictionary<string, BushDef> _byId = new Dictionary<string, BushDef>();
        /// <summary>
        /// Holds only ids present in _byId, since Apply ignores unknown ids.
        /// </summary>
        private readonly HashSet<string> _harvested = new HashSet<string>();
        /// <summary>
        /// Reused by ResetStates so the set can be cleared before the view is notified, without a
        /// new allocation each time.
        /// </summary>
        private readonly List<string> _tmp = new List<string>();

        public BushIndex(IReadOnlyList<BushDef> bushes, AlleTo.View.IBushView view)
        {
            _view = view;
            if (bushes == null)
            {
                return;
            }
            for (var i = 0; i < bushes.Count; i++)
            {
                var def = bushes[i];
                if (def == null || string.IsNullOrEmpty(def.id) || _byId.ContainsKey(def.id))
                {
                    continue;
                }
                _byId.Add(def.id, def);
                var key = Key(Bucket(def.x), Bucket(def.z));
                List<BushDef> list;
                if (!_buckets.TryGetValue(key, out list))
                {
                    _buckets.Add(key, list = new List<BushDef>());
                }
                list.Add(def);
            }
        }

        public int Count => _byId.Count;

        public BushDef Get(string id)
        {
            return id != null && _byId.TryGetValue(id, out var def) ? def : null;
        }

        public bool IsHarvested(string id)
        {
            return id != null && _harvested.Contains(id);
        }

        public void Apply(AlleTo.Net.BushState s)
        {
            if (s == null || s.id == null || !_byId.ContainsKey(s.id))
            {
                return;
            }
            // HashSet Add and Remove return true only when membership changes, so the view is
            // notified only on a real transition and a repeated state does nothing.
            if ((s.harvested ? _harvested.Add(s.id) : _harvested.Remove(s.id)) && _view != null)
            {
                _view.SetHarvested(s.id, s.harvested);
            }
        }

        public void ResetStates()
        {
            if (_harvested.Count == 0)
            {
                return;
            }
            // The ids are copied out and the set cleared before notifying, so the view sees every
            // bush as unharvested.
            _tmp.Clear();
            _tmp.AddRange(_harvested);
            _harvested.Clear();
            if (_view == null)
            {
                return;
            }
            for (var i = 0; i < _tmp.Count; i++)
            {
                _view.SetHarvested(_tmp[i], false);
            }
        }

        /// <summary>
        /// Scans the square of buckets covering px±range and pz±range; example px = 10, range = 3
        /// gives x0 = Bucket(7) = 0 and x1 = Bucket(13) = 1. Returns the nearest unharvested bush
        /// within range that passes the facing test, or null; among equal distances the first one
        /// scanned is kept.
        /// </summary>
        public BushDef FindHarvestable(float px, float py, float pz, float fx, float fz,
            float range, float frontDot)
        {
            BushDef best = null;
            var bestD = float.PositiveInfinity;
            var x0 = Bucket(px - range);
            var x1 = Bucket(px + range);
            var z0 = Bucket(pz - range);
            var z1 = Bucket(pz + range);
            for (var iz = z0; iz <= z1; iz++)
            {
                for (var ix = x0; ix <= x1; ix++)
                {
                    if (!_buckets.TryGetValue(Key(ix, iz), out var list))
                    {
                        continue;
                    }
                    for (var i = 0; i < list.Count; i++)
                    {
                        var b = list[i];
                        if (_harvested.Contains(b.id))
                        {
                            continue;
                        }
                        // This distance decides range and nearest; the horizontal length below
                        // serves only the facing test.
                        var d = UseTargeting.BodyDistance(px, py, pz, b.x, b.y, b.z);
                        if (d > range || d >= bestD)
                        {
                            continue;
                        }
                        var dx = b.x - px;
                        var dz = b.z - pz;
                        // With (fx, fz) of unit length, the dot over h is the cosine of the
                        // bearing: a bush at 90 degrees gives 0 and fails a frontDot of 0.5;
                        // bushes within 0.6 m horizontally skip the test.
                        var h = GameMath.Hypot(dx, dz);
                        // Standing on a bush's own centre (d~0) must not read "directly behind".
                        if (h > 0.6f && (dx * fx + dz * fz) / h < frontDot)
                        {
                            continue;
                        }
                        bestD = d;
                        best = b;
                    }
                }
            }
            return best;
        }

        private static int Bucket(float v)
        {
            return (int)Math.Floor(v / BucketSize);
        }

        private static long Key(int ix, int iz)
        {
            // ix fills the high 32 bits and iz, cast to uint, the low 32; the cast stops a
            // negative iz from sign-extending over ix, e.g. ix 1, iz -1 gives 0x00000001FFFFFFFF.
            return ((long)ix << 32) ^ (uint)iz;
        }
    }
}
