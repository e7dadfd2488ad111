/*
 * Runs one connected play session from startup to teardown. StartAsync resolves the server address
 * and signs in. It then downloads the terrain plus the optional trees, bushes, rocks and map
 * layers, builds the scene and the shared indexes used for collision, targeting and placement,
 * wires the HUD, inventory UI and pause menu, and opens the socket. Network state changes and the
 * welcome message clear or reseed the local state. The update helpers then aim tools, build
 * ghosts, throws, containers and loot targets against that state and send intents to the server.
 * Dispose cancels pending waits and tears the pieces down one guarded call at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.UI;
using AlleTo.View;
using AlleTo.World;
using UnityEngine;

namespace AlleTo.Game
{
    // A playing session: downloads the generated world, builds the 3D scene, connects, runs networking + interpolation, the
    // first-person/isometric controller, trees/rocks, building + use + the inventory/crafting UI, and the HUD.
    public sealed partial class GameSession : IDisposable
    {
        /// <summary>
        /// Raised only through Report, so it falls silent once the session is disposed. StartAsync
        /// passes -1 for steps whose size is unknown, and the terrain download's own fraction
        /// otherwise.
        /// </summary>
        public event Action<string, float> Progress; // (text, fraction 0..1 or <0)
        /// <summary>
        /// Raised only through End, and ignored after Dispose. Connection losses raise it with
        /// isError true; the pause menu's disconnect raises it with false.
        /// </summary>
        public event Action<string, bool> Ended;     // (message, isError) — back to the menu
        public event Action QuitRequested;           // "Quit to Windows" from the pause menu

        /// <summary>
        /// Set right after the socket connect is started, before the server's welcome arrives, so a
        /// true value does not mean the player has been placed yet.
        /// </summary>
        public bool IsPlaying { get; private set; }  // true once the world is usable; false again after Dispose
        public Camera WorldCamera { get { return _view == null ? null : _view.Camera; } }

        const float StatsInterval = 0.25f;     // FPS counter smoothing window (seconds)
        const float ErrorBannerSeconds = 6f;   // how long a notice banner lingers, in seconds
        const double PlaceCooldownMs = 250;    // minimum real-time gap between build sends
        const float BuildAimSlack = 4f;
        const float ContainerCloseMargin = 2f; // forgiving distance margin before an open container card closes
        /// <summary>
        /// Window after our own swing during which a server hp drop on the same structure is
        /// treated as the echo of that swing, so the hit effect is not played a second time.
        /// </summary>
        const double OwnStructureHitEchoMs = 1500; // intentional local-feedback grace window
        const double OwnNodeHitEchoMs = 1500;

        readonly string _requestedName;
        readonly string _serverInput;
        readonly Action<ServerMessage> _onMessage;
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Each entry pairs the frame count at request time with the task to complete. NextFrame
        /// adds entries, CompleteFrameWaiters resolves those whose frame has passed, and Dispose
        /// cancels whatever is left.
        /// </summary>
        readonly List<KeyValuePair<int, TaskCompletionSource<bool>>> _frameWaiters = new List<KeyValuePair<int, TaskCompletionSource<bool>>>();

        /// <summary>
        /// The HTTP base and socket URL are both derived from the server input in StartAsync. The
        /// server key selects which stored token belongs to this server.
        /// </summary>
        string _httpBase, _wsUrl, _serverKey, _token;
        /// <summary>
        /// The password is cleared after the login attempt and again in Dispose. The account
        /// session is cleared in Dispose so nothing can reconnect with it.
        /// </summary>
        string _accountEmail, _accountPassword, _accountSession;
        readonly bool _claimSavedCharacter;
        /// <summary>
        /// Static, so it outlives this instance: later sessions in the same process skip the dev
        /// chat lines.
        /// </summary>
        static bool _devChatSent;   // dev aid: the DevOptions chat lines go out once per process (first welcome)
        IWorldView _view;
        TerrainSampler _terrain;
        TreeIndex _trees;
        PlayerController _player;
        CameraRig _rig;
        Interaction _interaction;
        RemoteEntities _entities;
        NetClient _net;
        VesselClient _vessels;
        VesselState _aimedVessel;
        Hud _hud;
        PauseMenu _pause;
        ProximityVoice _voice;
        float _rosterAt;
        IGameUi _ui;
        GameObject _uiRoot;
        StructureIndex _structures;
        BuildContext _buildCtx;
        /// <summary>
        /// Shared scratch lists handed to the index queries by the BuildContext and
        /// vessel-collision callbacks, so each query reuses the same list object instead of
        /// allocating.
        /// </summary>
        readonly List<TreeDef> _buildTrees = new List<TreeDef>(32);
        readonly List<NodeDef> _buildNodes = new List<NodeDef>(16);
        BushIndex _bushes;
        NodeIndex _nodes;
        string _nodeHighlight;
        DeployableIndex _deployables;
        readonly List<DeployableState> _stationScan = new List<DeployableState>(8);
        /// <summary>
        /// Bitmask last sent to the crafting UI (1 = furnace, 2 = workbench). -1 matches no real
        /// mask, so the first update always sends.
        /// </summary>
        int _stationShown = -1;
        UseTargeting _use;
        readonly Stamina _stamina = new Stamina();
        readonly List<DeployableState> _nearDeployables = new List<DeployableState>(16);
        /// <summary>
        /// Fixed buffer for RaycastNonAlloc in AimStructure; hits beyond its 32 slots are not
        /// reported.
        /// </summary>
        readonly RaycastHit[] _aimHits = new RaycastHit[32];
        string _localStance;          // last locomotion stance sent, so the stance broadcast only fires on change
        double _lastProneToastMs = double.NegativeInfinity;
        CrossbowState _crossbow;
        /// <summary>
        /// Estimated server time of the last crossbow shot. While it is above zero CrossbowLoaded
        /// reads false; it is reset to 0 on slot selection, on welcome, and while dead or offline.
        /// </summary>
        double _crossbowShotAt;
        bool _aimingThrow;
        bool _aimingRanged;
        bool _aimingSling;
        float _aimStartTime;
        float _throwCharge;
        /// <summary>
        /// Remembered so UpdateThrow can cancel the aim when the selection moves to another slot
        /// mid-draw.
        /// </summary>
        int _aimSlot = -1;             // inventory index of the held item while aiming; <0 = not aiming
        double _lastThrowMs = double.NegativeInfinity;
        bool _vmVisible;
        string _vmItem;
        /// <summary>
        /// -1 is never a real charge, so the viewmodel receives the charge on the next visible
        /// frame.
        /// </summary>
        float _vmCharge = -1f;
        bool _flying;
        bool _heldLit;                 // a torch/lantern burning in the local hand (mirrors the server)
        Light _torchLight;             // warm light on the local first-person hand
        bool _dead;
        FishingCast _fishingCast;
        List<ItemStack> _slots = Items.EmptySlots();
        int _selected = -1;
        int _hp = GameConfig.PlayerMaxHp;
        int _maxHp = GameConfig.PlayerMaxHp;
        IReadOnlyList<PlayerState> _fishingPeers = Array.Empty<PlayerState>();
        readonly List<FishingLineInfo> _fishingLines = new List<FishingLineInfo>();
        PlacementResult _build;
        string _buildHint;
        /// <summary>
        /// Deploy ghost state, written by UpdateDeployGhost and read by TryDeploy. The spot and
        /// validity flags are cleared at the start of every ghost update.
        /// </summary>
        bool _deployValid;
        bool _deployHasSpot;
        bool _deployGhostShown;
        float _deployX, _deployY, _deployZ, _deployYaw;
        /// <summary>
        /// Set when the deploy spot is on a vessel deck; TryDeploy then sends the attachment's
        /// coordinates and vessel id instead of the world position.
        /// </summary>
        VesselAttachment _deployAttachment;
        /// <summary>
        /// Shared by structure placement and deploying, so the 250 ms gap applies across both.
        /// </summary>
        double _lastPlaceMs = double.NegativeInfinity;
        float _food = GameConfig.SurvivalMaxFood, _water = GameConfig.SurvivalMaxWater;
        double _lastDrinkMs = double.NegativeInfinity;
        double _lastTiredToastMs = double.NegativeInfinity;
        bool _timeKnown;
        string _clockText;
        float _shownStamina = -1f;            // last stamina value pushed to the UI, so the bar only resends on real change
        bool _shownExhausted;
        int _localArmor = -1;             // armour mask currently shown on the local avatar (-1 = never shown)
        string[] _localArmorItems;      // the visible pieces' item ids shown on the local avatar
        readonly List<AlleTo.View.BagInfo> _bags = new List<AlleTo.View.BagInfo>();
        string _lootBagId;                    // nearest lootable bag in reach (highlighted by the view), for the loot keypress
        string _lootBagLabel;                 // its victim's name, for the use prompt
        string _lootBagItemName;              // its drop's item name, when it carries one
        /// <summary>
        /// Bumped on every structure add, clear and welcome; FeedMap compares it against its own
        /// copy to decide when to rebuild the map's structure list.
        /// </summary>
        int _structVersion;
        readonly MapFrame _mapFrame = new MapFrame();
        readonly List<Core.TreeDef> _mapTrees = new List<Core.TreeDef>();
        int _mapTreesVersion = -1;
        /// <summary>
        /// Start at -1 so the first FeedMap rebuilds every map list.
        /// </summary>
        int _mapStructVersion = -1, _mapDeployVersion = -1;
        string _mapOwner;                     // local player's id, for telling structure owners apart (null until welcomed)
        IAvatar _localAvatar;
        string _localName;
        int _localColor = -1;
        int _seq;
        float _sendAccumulator, _statsTimer;
        int _fpsFrames;
        float _fps;
        float _bannerUntil;                   // unscaled-time deadline for the current notice banner
        string _bannerText;
        StatusLevel _bannerLevel;
        /// <summary>
        /// The user-disconnect flag is set by a user-initiated End or by Dispose. It stops
        /// OnNetState from turning the resulting Disconnected state into an error ending.
        /// </summary>
        bool _userDisconnect, _disposed;
        /// <summary>
        /// Real-time stamp of the last raft hit, used as a swing cooldown separate from the
        /// interaction's own cooldown.
        /// </summary>
        double _vesselSwingAt = double.NegativeInfinity;

        public GameSession(string name, string serverInput, string email = null, string password = null,
                           bool claimSavedCharacter = true, string accountSession = null)
        {
            // Only stores inputs; nothing touches the network until StartAsync.
            _claimSavedCharacter = claimSavedCharacter;
            _accountSession = accountSession;
            _accountEmail = email;
            _accountPassword = password;
            _requestedName = SanitizeName(name);
            // Whitespace around the address is trimmed, and a null or empty input falls back to
            // the built-in default server.
            _serverInput = string.IsNullOrEmpty(serverInput) ? "https://game-server.example" : serverInput.Trim();
            _onMessage = HandleMessage;
        }

        /// <summary>
        /// Example: "  Ann  " becomes "Ann", while null or all-whitespace input becomes "Wanderer".
        /// Anything longer than NameMaxLength is cut to that length.
        /// </summary>
        public static string SanitizeName(string raw)
        {
            string n = (raw == null ? "" : raw.Trim());
            if (n.Length == 0) n = "Wanderer";
            if (n.Length > GameConfig.NameMaxLength) n = n.Substring(0, GameConfig.NameMaxLength);
            return n;
        }

        // --- startup ---
        public async Task StartAsync()
        {
            // A malformed address fails immediately with FormatException, before any network call
            // is made.
            if (!WorldClient.TryNormalizeAddress(_serverInput, out _httpBase, out _wsUrl, out string addressError))
                throw new FormatException("Bad server address: " + addressError);
            _serverKey = WorldClient.ServerKey(_httpBase);
            // May be null when this server has never issued a token; OnNetState then sends the
            // hello without one.
            _token = ClientPrefs.GetToken(_serverKey);
            CancellationToken ct = _cts.Token;

            Report("Signing in…", -1f);
            // Only the direct-address path logs in here. A caller that already holds an account
            // session skips the email and password entirely.
            if (_accountSession == null)   // direct-address login: the email/password path
            {
                // A failed login propagates out of StartAsync. The finally block clears the
                // password whether the login succeeded or threw.
                try { _accountSession = await AccountClient.LoginAsync(_httpBase, _accountEmail, _accountPassword, ct).ConfigureAwait(true); }
                finally { _accountPassword = null; }  // wiped once the session is minted (or the attempt failed)
            }

            Report("Downloading terrain…", -1f);
            // Progress<T> captures the current synchronization context, so progress reports reach
            // Report on the thread that called StartAsync.
            var terrainProgress = new Progress<DownloadProgress>(p => Report("Downloading terrain…", p.Fraction));
            WorldData world;
            // ConfigureAwait(true) keeps each continuation on the captured context, which the
            // Unity scene-building calls below require.
            try { world = await WorldClient.DownloadWorldAsync(_httpBase, terrainProgress, ct).ConfigureAwait(true); }
            catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
            {
                // Keep the server's message in a wrapper: callers surface only the immediate message.
                throw new Exception(DescribeDownloadError(e, _httpBase), e);
            }
            // Repeated after each await: if Dispose ran while a download was pending, the session
            // stops here instead of building on torn-down state.
            ThrowIfDisposed();
            Report("Downloading trees…", -1f);
            List<TreeDef> trees;
            string treeWarning = null;
            // Trees are optional: a failure leaves an empty list, and the warning is later shown
            // in chat once the HUD exists.
            try { trees = await WorldClient.DownloadTreesAsync(_httpBase, null, ct).ConfigureAwait(true); }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                Debug.LogWarning("[AlleTo] Tree list unavailable: " + e.Message);
                trees = new List<TreeDef>();
                treeWarning = "This server doesn't publish its tree list (" + e.Message + "); trees are hidden.";
            }
            ThrowIfDisposed();
            Report("Downloading bushes…", -1f);
            List<BushDef> bushes;
            // Bushes and rocks fail the same way but only log; no chat warning is shown for them.
            try { bushes = await WorldClient.DownloadBushesAsync(_httpBase, null, ct).ConfigureAwait(true); }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                Debug.LogWarning("[AlleTo] Bush list unavailable: " + e.Message);
                bushes = new List<BushDef>();
            }
            // A null result from the download is treated the same as an empty list.
            if (bushes == null) bushes = new List<BushDef>();
            ThrowIfDisposed();
            Report("Downloading rocks…", -1f);
            List<NodeDef> nodes;
            try { nodes = await WorldClient.DownloadNodesAsync(_httpBase, null, ct).ConfigureAwait(true); }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                Debug.LogWarning("[AlleTo] Node list unavailable: " + e.Message);
                nodes = new List<NodeDef>();
            }
            if (nodes == null) nodes = new List<NodeDef>();
            ThrowIfDisposed();
            Report("Downloading map…", -1f);
            MapMeta mapMeta = null;
            // Keyed by image name, so a layer image shared by several layers is downloaded once,
            // and empty responses are not stored.
            var mapImages = new Dictionary<string, byte[]>();
            try
            {
                mapMeta = await WorldClient.DownloadMapMetaAsync(_httpBase, ct).ConfigureAwait(true);
                if (mapMeta != null && mapMeta.layers != null)
                    foreach (MapLayer layer in mapMeta.layers)
                    {
                        if (layer == null || string.IsNullOrEmpty(layer.image) || mapImages.ContainsKey(layer.image)) continue;
                        // Each layer image fails on its own: a missing image only logs, and the
                        // remaining layers still load.
                        try { byte[] bytes = await WorldClient.DownloadMapImageAsync(_httpBase, layer.image, ct).ConfigureAwait(true); if (bytes != null && bytes.Length > 0) mapImages[layer.image] = bytes; }
                        catch (Exception e) when (!ct.IsCancellationRequested) { Debug.LogWarning("[AlleTo] Map layer '" + layer.image + "' unavailable: " + e.Message); }
                        // ThrowIfDisposed throws OperationCanceledException after Dispose has
                        // cancelled the token, so the catch filter below lets it propagate rather
                        // than swallowing it.
                        ThrowIfDisposed();
                    }
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                // Without metadata the map is built with null meta; images already fetched stay in
                // the dictionary.
                Debug.LogWarning("[AlleTo] World map unavailable: " + e.Message);
                mapMeta = null;
            }
            ThrowIfDisposed();

            Report("Building the AlleTo…", -1f);
            // These awaits complete only when CompleteFrameWaiters runs on a later frame. Without
            // that per-frame call, StartAsync never gets past this point.
            await NextFrame(); // yield a frame so the loading screen paints before the heavy scene build starts
            await NextFrame(); // and a second one, so the painted frame is actually presented
            ThrowIfDisposed();

            // The view owns the scene objects. The indexes built next wrap its tree, bush and node
            // lists so gameplay queries and visuals refer to the same items.
            _view = WorldBuilder.Build(world, trees, bushes, nodes);
            if (_view == null) throw new InvalidOperationException("WorldBuilder.Build returned null");
            // Falls back to sampling the raw world data when the view does not expose its own
            // sampler.
            _terrain = _view.Terrain ?? new TerrainSampler(world);
            _trees = new TreeIndex(_view.TreeDefs ?? trees, _view.Trees);
            _entities = new RemoteEntities(_view);
            _structures = new StructureIndex();
            _bushes = new BushIndex(bushes, _view.Bushes);
            _nodes = new NodeIndex(nodes, _view.Nodes);
            _deployables = new DeployableIndex();
            // Use targeting shares the same structure, bush, deployable, node, tree and entity
            // indexes that collision and swinging read, so all of them agree on what exists.
            _use = new UseTargeting(_structures, _bushes, _deployables, _terrain, _view) { Nodes = _nodes, Trees = _trees, Entities = _entities };
            // Each callback fills one of the shared scratch lists and returns it, so placement
            // checks can see nearby trunks and solid rocks without allocating.
            _buildCtx = new BuildContext
            {
                Terrain = _terrain,
                Index = _structures,
                StandingTreesNear = (x, z, r) => { _trees.QueryStandingNear(x, z, r, _buildTrees); return _buildTrees; },
                SolidNodesNear = (x, z, r) => { _nodes.QuerySolidNear(x, z, r, _buildNodes); return _buildNodes; },
            };
            // The player collides against terrain, trees, structures, deployables and nodes, and
            // draws on the same stamina pool as swings and throws.
            _player = new PlayerController(_terrain, _trees, _structures) { Stamina = _stamina, Obstacles = _deployables, Nodes = _nodes };
            _rig = new CameraRig(_terrain);
            // The dev pitch is given in degrees and clamped in radians to -1.35..1.25 (about -77
            // to 72 degrees). For example, 90 degrees becomes 1.571 and is clamped to 1.25.
            if (DevOptions.CamPitchDeg.HasValue) _rig.Pitch = Mathf.Clamp(DevOptions.CamPitchDeg.Value * Mathf.Deg2Rad, -1.35f, 1.25f);
            // Dev camera distance is clamped to 2..9.
            if (DevOptions.CamDistance.HasValue) _rig.Distance = Mathf.Clamp(DevOptions.CamDistance.Value, 2f, 9f);
            if (DevOptions.FirstPerson) _rig.FirstPerson = true;

            _net = new NetClient { Log = msg => Debug.LogWarning(msg) };
            // Subscribing the sound system to Sending means no send site needs its own audio call.
            if (GameSound.Instance != null) _net.Sending += GameSound.Instance.Intent;  // every outgoing action fires its sound cue
            // The first callback tells vessels whether a circle of radius r at (x, z) is blocked:
            // by a solid node, by a standing tree trunk (searched at r + 1), or by a structure.
            // For structures, a copy of the point is pushed out by CollideCylinder just above sea
            // level; any push over 0.02 counts as blocked.
            _vessels = new VesselClient(_view.Vessels, _terrain, _net,
                (x, z, r) =>
                {
                    _nodes.QuerySolidNear(x, z, r, _buildNodes);
                    foreach (NodeDef node in _buildNodes) if (GameMath.Hypot(node.x - x, node.z - z) < r + node.radius) return true;
                    _trees.QueryStandingNear(x, z, r + 1f, _buildTrees);
                    foreach (TreeDef tree in _buildTrees) if (GameMath.Hypot(tree.x - x, tree.z - z) < r + TreeIndex.TrunkRadius(tree)) return true;
                    float cx = x, cz = z; Building.CollideCylinder(_structures, _terrain, ref cx, ref cz, _terrain.SeaLevel + 0.35f, r, 3f);
                    return GameMath.Hypot(cx - x, cz - z) > 0.02;
                },
                (id, x, z, r) =>
                {
                    // The second callback reports whether any deployable attached to the given
                    // vessel overlaps the circle, using each deployable type's radius.
                    foreach (DeployableState item in _deployables.All)
                    {
                        var attachment = item.attachment;
                        if (attachment != null && attachment.vesselId == id && GameMath.Hypot(attachment.x - x, attachment.z - z) < r + Deployables.Get(item.type).Radius) return true;
                    }
                    return false;
                });
            // Connect is only called at the end of StartAsync, so OnNetState never fires before
            // the interaction and other fields below are assigned.
            _net.StateChanged += OnNetState;
            _interaction = new Interaction(_trees, _view.Trees, _entities, _net, _structures) { Stamina = _stamina, Nodes = _nodes, NodeView = _view.Nodes };
            // Converts the interaction's game-space hit point to Unity space before asking the
            // structure layer to play the effect; nothing plays when the view has no
            // StructureLayer.
            _interaction.StructureHitEffect = (id, x, y, z) => { var v = StructureVisuals; if (v != null) v.HitEffect(id, GameSpace.ToUnity(x, y, z)); };
            var worldView = _view as WorldView;
            // Hands the view's chip effects to the structure layer once, only when it has none
            // yet.
            if (StructureVisuals != null && worldView != null && StructureVisuals.Chips == null) StructureVisuals.Chips = worldView.Chips;

            // --- place the local player and camera ---
            float spawnFy = Math.Max(_terrain.HeightAt(0f, 0f), _terrain.SeaLevel);
            // Provisional spawn at the origin, on the terrain or at sea level, whichever is
            // higher. The real position is applied in OnWelcome.
            _player.SnapTo(0f, spawnFy, 0f, null);
            // Positions the camera once so the first rendered frame already looks at the player.
            _rig.Update(0f, _player.X, _player.Y, _player.Z);
            _rig.Apply(_view.Camera);
            _view.SetFocus(GameSpace.ToUnity(_player.X, _player.Y, _player.Z));

            // Warm light anchored to the first-person camera while a torch is lit.
            var torchRoot = new GameObject("LocalTorchLight");
            // Parented to the camera without keeping world position, so the light moves with the
            // view. The offset puts it slightly right, down and forward of the lens.
            torchRoot.transform.SetParent(_view.Camera.transform, false);
            torchRoot.transform.localPosition = new Vector3(0.3f, -0.1f, 0.3f);
            _torchLight = torchRoot.AddComponent<Light>();
            _torchLight.type = LightType.Point;
            _torchLight.range = 10f;
            _torchLight.color = new Color(1f, 0.55f, 0.22f);
            _torchLight.intensity = 2.2f;
            _torchLight.cullingMask = ~(1 << 23);
            // Starts off; UpdateViewmodel enables it only while a lit torch is held in first
            // person.
            _torchLight.enabled = false;

            // --- UI ---
            _hud = new Hud();
            // Chat submit and close handlers decide whether the text is sent and whether the
            // cursor is relocked.
            _hud.ChatSubmitted += OnChatSubmitted;
            _hud.ChatClosed += OnChatClosed;
            _hud.Show();
            _hud.AddSystem("Connecting to AlleTo…", false);
            // The tree-list warning is posted only now, because the HUD did not exist during the
            // downloads.
            if (treeWarning != null) _hud.AddSystem(treeWarning, true);

            // A dedicated canvas at sort order 20 holds the inventory, crafting, map and related
            // windows.
            Canvas canvas = UiFactory.CreateCanvas("AlleToGameUi", 20);
            _uiRoot = canvas.gameObject;
            _ui = new GameUi(canvas.transform, UiFactory.Font, world, _terrain, mapMeta, mapImages);
            if (DevOptions.HideHud) { _hud.Hide(); _uiRoot.SetActive(false); } // dev screenshots only
            _ui.SelectSlotRequested += SelectHotbar;
            _ui.MoveItemRequested += OnMoveItemRequested;
            _ui.CraftRequested += OnCraftRequested;
            _ui.DropRequested += DropSlot;
            _ui.TransferRequested += OnTransferRequested;
            // Inventory gestures are forwarded as-is, but only once the server has welcomed us.
            _ui.InventoryGestureRequested += (message) => { if (_net != null && _net.Welcomed) _net.Send(message); };
            _ui.ToggleFireRequested += OnToggleFireRequested;
            _ui.StartTanningRequested += (id) => { if (_net.Welcomed && !_dead) _net.Send(new StartTanningMsg { id = id }); };
            _ui.ContainerClosedByUser += OnContainerClosedByUser;
            _ui.EatRequested += Eat;
            // The UI is seeded with the initial placeholder state; OnWelcome replaces it with the
            // server's values.
            _ui.SetSlots(_slots, _selected);
            _ui.SetHealth(_hp, _maxHp);
            _ui.SetVitals(_food, GameConfig.SurvivalMaxFood, _water, GameConfig.SurvivalMaxWater);
            PushStamina(true);

            _pause = new PauseMenu();
            _voice = new ProximityVoice(msg => _net.Send(msg));
            _pause.VoiceClicked += () => { _voice.Toggle(); _pause.SetVoice(_voice.Status); };
            // Each click steps volume down by 0.25 and wraps: 1 → 0.75 → 0.5 → 0.25 → 0 (muted,
            // listening off) → 1. The label shows the value as a percentage.
            _pause.VoiceVolumeClicked += () => { _voice.Volume = _voice.Volume <= 0f ? 1f : _voice.Volume - 0.25f; _voice.Listening = _voice.Volume > 0f; _pause.SetVoiceVolume("Voice volume: " + Mathf.RoundToInt(_voice.Volume * 100f) + "% (change / mute)"); };
            _pause.ResumeClicked += () => Resume();
            _pause.DisconnectClicked += () => End("Disconnected.", false, userInitiated: true);
            // The handler is copied to a local before invoking, so a concurrent unsubscribe cannot
            // null it between check and call.
            _pause.QuitClicked += () => { Action quit = QuitRequested; if (quit != null) quit(); };

            // --- connect ---
            _net.Connect(_wsUrl);
            // The socket connect has only started at this point; the banner shows "Connecting…"
            // until OnNetState and UpdateBanner replace it.
            IsPlaying = true;
            ShowBanner("Connecting…", StatusLevel.Info);
        }

        // Third-person camera: pull it in front of any solid surface between the shoulder and the camera.
        void KeepCameraOutOfStructures(PlayerController p)
        {
            // Only needed in third person, and only when there are structures to collide with.
            if (_rig.FirstPerson || _structures.Count == 0) return;
            float sin = (float)Math.Sin(_rig.Yaw);
            float cos = (float)Math.Cos(_rig.Yaw);
            // The ray starts at eye height, 0.45 to the side of the player, perpendicular to the
            // camera yaw.
            Vector3 shoulder = GameSpace.ToUnity(p.X + cos * 0.45f, p.Y + _rig.EyeHeightNow, p.Z - sin * 0.45f);
            Vector3 camPos = GameSpace.ToUnity(_rig.CamX, _rig.CamY, _rig.CamZ);
            Vector3 toCam = camPos - shoulder;
            float dist = toCam.magnitude;
            // Very short offsets, or no solid hit between shoulder and camera, leave the camera
            // where it is.
            if (dist < 0.05f || !_view.RaycastSolid(shoulder, toCam, dist, out Vector3 hit)) return;
            // Places the camera 0.2 short of the surface along the ray. Example: camera 4 away
            // with a wall at 2.5 ends up 2.3 from the shoulder.
            Vector3 pulled = hit - toCam / dist * 0.2f;
            // Never moves the camera farther away than the rig put it.
            if ((pulled - shoulder).sqrMagnitude > (camPos - shoulder).sqrMagnitude) return;
            GameSpace.FromUnity(pulled, out _rig.CamX, out _rig.CamY, out _rig.CamZ);
        }

        /// <summary>
        /// Chooses a message by exception type. OperationCanceledException reaching here means a
        /// timeout, since cancellation by our own token is filtered out before this is called.
        /// </summary>
        static string DescribeDownloadError(Exception e, string httpBase)
        {
            var http = e as ServerHttpException;
            if (http != null) return "The server at " + httpBase + " answered HTTP " + http.StatusCode + " for the world data.";
            if (e is OperationCanceledException) return "Timed out downloading the world from " + httpBase + ".";
            if (e is System.IO.InvalidDataException) return "The world data from " + httpBase + " is invalid: " + e.Message;
            return "Couldn't reach the game server at " + httpBase + ". Is it running? (" + Innermost(e).Message + ")";
        }

        /// <summary>
        /// Walks to the deepest inner exception, so the generic message shows the root cause
        /// instead of a wrapper.
        /// </summary>
        static Exception Innermost(Exception e) { while (e.InnerException != null) e = e.InnerException; return e; }

        // --- progress / waiting without Unity-object lifetime dependence ---
        void Report(string text, float fraction)
        {
            // Progress is silenced after Dispose, so the loading screen is not updated by a
            // session that has already ended.
            if (_disposed) return;
            Action<string, float> p = Progress;
            if (p != null) p(text, fraction);
        }

        void ThrowIfDisposed() { if (_disposed) throw new OperationCanceledException("Session closed"); }

        Task NextFrame()
        {
            // Completes once a later frame has started (see CompleteFrameWaiters).
            var tcs = new TaskCompletionSource<bool>();
            // Records the frame of the request; the task completes only on a strictly later frame.
            // Example: requested on frame 100, still pending on frame 100, completed on frame 101.
            _frameWaiters.Add(new KeyValuePair<int, TaskCompletionSource<bool>>(Time.frameCount, tcs));
            return tcs.Task;
        }

        void CompleteFrameWaiters()
        {
            if (_frameWaiters.Count == 0) return;
            int frame = Time.frameCount;
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = _frameWaiters.Count - 1; i >= 0; i--)
            {
                if (frame <= _frameWaiters[i].Key) continue;
                TaskCompletionSource<bool> tcs = _frameWaiters[i].Value;
                _frameWaiters.RemoveAt(i);
                tcs.TrySetResult(true);
            }
        }

        // --- mouse lock: free cursor while menus are up or typing ---
        void UpdateCursor(bool uiCaptures)
        {
            // While a UI captures input the cursor is freed. On the first frame after capture
            // ends, it is relocked only if no pause menu or chat is open and the server has
            // welcomed us.
            if (uiCaptures)
            {
                if (InputService.CursorLocked) InputService.UnlockCursor();
            }
            else if (_wasCaptured && !_pause.IsOpen && !_hud.IsChatOpen && _net.Welcomed)
            {
                // Game just regained control after a UI had it: lock the cursor again (one-shot via _wasCaptured).
                InputService.LockCursor();
            }
            // Tracks the previous frame's capture state so the relock happens once, on the
            // transition.
            _wasCaptured = uiCaptures;
        }

        bool _wasCaptured;

        // --- keys outside chat/pause ---
        void HandleKeys()
        {
            // Esc is handled in strict order: it closes chat; otherwise, unless chat was just
            // closed by this press, it closes open windows; otherwise it resumes from pause;
            // otherwise it opens the pause menu.
            if (InputService.CancelPressed)
            {
                if (_hud.IsChatOpen) _hud.CloseChat();
                else if (!_hud.ChatClosedRecently)      // the press that just closed chat must not also open the pause menu
                {
                    // Esc precedence: close inventory/map first, else toggle the pause menu.
                    if (_ui != null && (_ui.InventoryOpen || _ui.MapOpen || _ui.CapturesInput))
                        _ui.CloseAll();
                    else if (_pause.IsOpen) Resume();
                    else { OpenPause(); }
                }
                // An Esc press never also triggers any other key on the same frame.
                return;
            }
            if (_pause.IsOpen || _hud.IsChatOpen || InputService.IsTypingInUi()) return; // a menu field owns the keyboard
            // Enter opens chat, but not on the frame right after chat closed, so the same press
            // does not reopen it.
            if (InputService.SubmitPressed && !_hud.ChatClosedRecently)
            {
                InputService.UnlockCursor();
                _hud.OpenChat();
                return;
            }

            // Inventory and map keys only work while no menu/chat owns input
            if (_ui != null)
            {
                if (InputService.InventoryPressed) _ui.ToggleInventory();
                if (InputService.MapPressed) _ui.ToggleMap();
            }

            // Hotbar keys, the view toggle and help still work while the inventory is open; only
            // the actions below are blocked.
            int hotbar = InputService.HotbarPressed;
            if (hotbar >= 0) OnHotbarKey(hotbar);
            if (InputService.ToggleViewPressed) _rig.ToggleView();
            if (InputService.HelpPressed) _hud.ToggleHelp();
            if (_ui != null && _ui.CapturesInput) return; // don't drop/use/access stuff while the inventory window is open

            // Dropping needs a selected hotbar slot; DropSlot does the remaining checks.
            if (InputService.DropPressed && _selected >= 0) DropSlot(_selected);
            // Use and access need a living, welcomed player. Use wins when both keys are pressed
            // on the same frame.
            if (!_dead && _net.Welcomed)
            {
                if (InputService.UsePressed) Use();
                else if (InputService.AccessPressed) Access();
            }
        }

        /// <summary>
        /// The crosshair and lock hint are hidden because the cursor is free while paused.
        /// </summary>
        void OpenPause() { _pause.Show(); InputService.UnlockCursor(); _hud.SetLockHint(false); _hud.SetCrosshairVisible(false); }
        /// <summary>
        /// Relocks only if no inventory or other capturing window is still open underneath.
        /// </summary>
        void Resume() { _pause.Hide(); _hud.SetCrosshairVisible(true); if (_ui == null || !_ui.CapturesInput) InputService.LockCursor(); }

        void OnChatSubmitted(string text)
        {
            if (_net != null && _net.Welcomed) _net.Send(new ChatSendMsg { text = text });
        }

        void OnChatClosed()
        {
            // Relocks only if closing chat returns control to the game rather than to the pause
            // menu or a window.
            if (!_pause.IsOpen && (_ui == null || !_ui.CapturesInput)) InputService.LockCursor();
        }

        // --- combat and use ---
        void Swing()
        {
            // All swing timing uses real time in milliseconds, unaffected by time scale.
            double nowMs = Time.realtimeSinceStartupAsDouble * 1000.0;
            if (_player.IsProne)
            {
                // No attacks from the ground; the toast is throttled.
                if (nowMs - _lastProneToastMs > 1200) { _lastProneToastMs = nowMs; Toast("Can't attack while prone (X to stand up)"); }
                return;
            }
            // Aiming at a raft bypasses the normal interaction: a tool with structure damage is
            // required, and the swing cooldown and stamina are checked and spent here before the
            // hit is sent.
            if (_aimedVessel != null)
            {
                ItemDef vesselHeld = Items.Held(_slots, _selected);
                if (vesselHeld == null || vesselHeld.StructureDamage <= 0) { Toast("Equip a tool to damage the raft"); return; }
                if (nowMs - _vesselSwingAt < GameConfig.SwingCooldownMs || !_stamina.CanSwing) return;
                _vesselSwingAt = nowMs;
                _stamina.SpendSwing(nowMs);
                _net.Send(new HitVesselMsg { id = _aimedVessel.id });
                LocalSwing();
                return;
            }
            // For everything else the interaction decides whether a swing happens, and each
            // refusal is turned into its own toast.
            switch (_interaction.TrySwing(nowMs))
            {
                case SwingResult.Swung: LocalSwing(); break;
                case SwingResult.CantDamageStructure:
                {
                    ItemDef held = Items.Held(_slots, _selected);
                    Toast(held != null ? held.Name + " can't damage that" : "Your fists can't damage that");
                    break;
                }
                case SwingResult.NeedPickaxe: Toast("You need a pickaxe"); break;
                case SwingResult.NeedHatchet:
                {
                    ItemDef held = Items.Held(_slots, _selected);
                    Toast(held != null ? held.Name + " can't chop trees. Equip your hatchet" : "Equip your hatchet to chop");
                    break;
                }
                case SwingResult.Tired:
                {
                    // Throttled: a rapid chain of swings would otherwise stack a toast per swing.
                    double now = Time.realtimeSinceStartupAsDouble * 1000.0;
                    if (now - _lastTiredToastMs > 1200) { _lastTiredToastMs = now; Toast("Too tired"); }
                    break;
                }
            }
        }

        // Play the swing animation and sound locally the instant a swing is sent, so using a tool shows immediate
        // feedback instead of waiting for the server's broadcast.
        void LocalSwing()
        {
            // Plays sound, the third-person chop animation and, when visible, the first-person
            // swing, all before any server reply.
            GameSound.Instance?.Play("swing");
            _player.TriggerChop(_rig.Yaw);
            if (_vmVisible && _view != null && _view.Viewmodel != null) _view.Viewmodel.Play("swing");
        }

        void UseFishingRod()
        {
            // A second use while a line is out reels it in instead of casting again.
            if (_fishingCast != null) { _net.Send(new ReelFishingMsg()); return; }
            var cameraTransform = _view.Camera.transform;
            GameSpace.FromUnity(cameraTransform.position, out float cameraX, out float cameraY, out float cameraZ);
            GameSpace.FromUnity(cameraTransform.forward, out float directionX, out float directionY, out float directionZ);
            // Camera position and forward are converted to game space; Aim yields no target when
            // that ray does not meet the sea-level plane ahead.
            var target = FishingRules.Aim(new FishingPoint(cameraX, cameraY, cameraZ), new FishingPoint(directionX, directionY, directionZ),
                _terrain.SeaLevel);
            if (!target.HasValue) { Toast("Aim down at the water"); return; }
            // Only the target's x and z are sent; the server decides the outcome of the cast.
            _net.Send(new CastFishingMsg { slot = _selected, x = target.Value.X, z = target.Value.Z });
        }

        void SyncFishingVisuals(bool online)
        {
            // The line list is rebuilt from scratch on every call, so going offline syncs an empty
            // list and removes every line.
            _fishingLines.Clear();
            if (online)
            {
                foreach (var peer in _fishingPeers)
                {
                    if (peer.fishing == null) continue;
                    // A peer's rod tip is approximated 1.3 ahead along the player's facing
                    // (forward is -sin, -cos of yaw) and 2.05 above the feet.
                    _fishingLines.Add(new FishingLineInfo
                    {
                        Id = peer.id, X = peer.x - (float)Math.Sin(peer.yaw) * 1.3f, Y = peer.y + 2.05f,
                        Z = peer.z - (float)Math.Cos(peer.yaw) * 1.3f, Cast = peer.fishing,
                    });
                }
                if (_fishingCast != null && !_dead)
                {
                    // The local line starts at the first-person rod tip when the viewmodel is
                    // showing, and otherwise uses the same approximation as peers.
                    var visualTip = _vmVisible ? _view.Viewmodel?.FishingTip : null;
                    _fishingLines.Add(new FishingLineInfo
                    {
                        Id = "local",
                        X = visualTip.HasValue ? visualTip.Value.X : _player.X - (float)Math.Sin(_rig.Yaw) * 1.3f,
                        Y = visualTip.HasValue ? visualTip.Value.Y : _player.Y + 2.05f,
                        Z = visualTip.HasValue ? visualTip.Value.Z : _player.Z - (float)Math.Cos(_rig.Yaw) * 1.3f,
                        Cast = _fishingCast,
                    });
                }
            }
            _view.Fishing.Sync(_fishingLines);
        }

        // Bows and slings draw on the attack button, throwables on the secondary button: the charge builds while the button
        // is held and letting go throws/shoots at that charge, with the server deciding what it hits. A loaded crossbow
        // fires on a press instead.
        void UpdateThrow(ItemDef held, bool allowed, double nowMs)
        {
            // Dead or offline, the crossbow state is forgotten so nothing stale can be fired after
            // a respawn or reconnect.
            if (_dead || _net == null || !_net.Welcomed) { _crossbow = null; _crossbowShotAt = 0; }
            // A crossbow never charges: any aim in progress is cancelled, and a press fires a
            // loaded bolt.
            if (held != null && held.Ranged == "crossbow")
            {
                if (_aimingThrow) CancelThrow();
                if (allowed && InputService.PrimaryDown) ShootCrossbow(nowMs);
                return;
            }
            // Any ranged value counts as ranged (bow or sling); a sling is singled out because it
            // uses different messages and charge rules.
            bool ranged = held != null && held.Ranged != null;
            bool sling = ranged && held.Ranged == "sling";

            var rangedDef = RangedRules.For(Items.Held(_slots, _selected)?.Ranged);
            // The && binds before ||, so this is true for a held throwable or for any ranged item.
            bool thrown = held != null && held.Throwable || ranged;
            // Bows draw on the attack button (left click), thrown weapons on the secondary button.
            bool holdInput = ranged ? InputService.PrimaryHeld : InputService.SecondaryHeld;

            if (_aimingThrow)
            {
                // Aiming: the charge builds while held, letting go releases; a selection change or going prone cancels.
                if (!allowed || !thrown || _aimingRanged != ranged || _aimingSling != sling || _selected != _aimSlot || _player.IsProne)
                {
                    CancelThrow();
                    return;
                }
                // Thrown items charge linearly: holding for half of ThrowChargeSeconds gives 0.5,
                // and the value is capped at 1. Ranged weapons take their curve from RangedRules.
                _throwCharge = ranged
                    ? RangedRules.Charge(Time.unscaledTime - _aimStartTime, sling)
                    : Mathf.Clamp01((Time.unscaledTime - _aimStartTime) / GameConfig.ThrowChargeSeconds);
                // Letting go of the button is what fires; charging has no other end condition.
                if (!holdInput) ReleaseThrow(nowMs);
                return;
            }

            // A draw starts only on a fresh press. For ranged weapons this also requires
            // PrimaryDown, so a button already held from an earlier action does not begin a draw.
            if (!allowed || !thrown || !holdInput || (ranged && !InputService.PrimaryDown)) return;
            bool attackPressed = ranged ? InputService.PrimaryDown : InputService.SecondaryDown;
            if (_player.IsProne)
            {
                // No drawing while prone; the toast only fires on the press, not every held frame.
                if (attackPressed) Toast("Can't throw while prone");
                return;
            }
            // The stamina and cooldown gates stop the draw from starting. Toasts appear only on
            // the press frame, not on every held frame.
            if (_stamina.Exhausted || _stamina.Value < (ranged ? rangedDef.StaminaCost : GameConfig.ThrowStaminaCost)) { if (attackPressed) Toast("Too tired"); return; }
            if (nowMs - _lastThrowMs < (ranged ? rangedDef.CooldownMs : GameConfig.ThrowCooldownMs)) return;
            // A bow/sling needs ammo the moment the draw starts
            if (ranged && Items.Count(_slots, rangedDef.Ammo) < 1) { Toast(sling ? "No stones" : "No arrows"); return; }

            // Stores the kind and slot of this aim so later frames can detect a change and cancel.
            _aimingThrow = true;
            _aimingRanged = ranged; _aimingSling = sling; _aimSlot = _selected;
            _aimStartTime = Time.unscaledTime;
            _throwCharge = 0f;
            // Bows and slings tell the server at the start of the draw. Thrown items send nothing
            // until ReleaseThrow.
            if (ranged)
            {
                if (sling) _net.Send(new DrawSlingMsg { slot = _selected });
                else _net.Send(new DrawBowMsg { slot = _selected });
            }
        }

        /// <summary>
        /// True only for a loaded crossbow in the currently selected slot with no shot taken since
        /// the last reset.
        /// </summary>
        bool CrossbowLoaded => _crossbow?.slot == _selected && _crossbow.phase == "loaded" && _crossbowShotAt <= 0;
        float CrossbowReloadProgress
        {
            get
            {
                // Returns -1 unless the selected crossbow is reloading. Progress is 1 minus the
                // remaining server time over 1500 ms; for example, 750 ms left gives 0.5.
                if (_crossbow?.slot != _selected || _crossbow.phase != "reloading") return -1f;
                return Mathf.Clamp01(1f - (float)((_crossbow.readyAt - _net.EstimatedServerTimeMs) / 1500.0));
            }
        }

        void ShootCrossbow(double nowMs)
        {
            if (_player.IsProne) { Toast("Can't shoot while prone"); return; }
            if (!CrossbowLoaded) { Toast(CrossbowReloadProgress >= 0 ? "Reloading crossbow" : "No arrow loaded"); return; }
            // The crossbow costs a flat 10 stamina, checked here and spent locally once the shot
            // is sent.
            if (_stamina.Exhausted || _stamina.Value < 10f) { Toast("Too tired"); return; }
            var camera = _view?.Camera; if (camera == null) return;
            var f = camera.transform.forward;
            GameSpace.FromUnity(f, out float dx, out float dy, out float dz);
            _net.Send(new ShootCrossbowMsg { slot = _selected, dx = dx, dy = dy, dz = dz });
            // Stamping the shot time makes CrossbowLoaded false until new crossbow state clears
            // the stamp.
            _crossbowShotAt = _net.EstimatedServerTimeMs;
            _stamina.Spend(10f, nowMs);
            _view.Viewmodel?.Play("crossbowShot");
        }

        void ReleaseThrow(double nowMs)
        {
            // The aim state is copied first because CancelThrow wipes it on the next line.
            float charge = _throwCharge;
            int slot = _aimSlot;
            bool ranged = _aimingRanged;
            bool sling = _aimingSling;
            var rangedDef = RangedRules.For(Items.Held(_slots, _selected)?.Ranged);
            // The server is not notified here; each branch below sends either a shoot or an
            // explicit cancel for ranged weapons.
            CancelThrow(notifyServer: false);
            // A hold shorter than the minimum draw cancels the aim instead of firing a feeble shot.
            if (ranged && charge < rangedDef.MinCharge) { SendCancelRanged(sling); return; }
            // The stamina cost is paid on release, not while charging.
            if (_stamina.Exhausted || _stamina.Value < (ranged ? rangedDef.StaminaCost : GameConfig.ThrowStaminaCost)) { if (ranged) SendCancelRanged(sling); Toast("Too tired"); return; }

            // Aim = camera forward; in third person the camera exists, so this is what the player sees
            float aimX, aimY, aimZ;
            var cam = _view != null ? _view.Camera : null;
            // Without a camera the direction comes from yaw and pitch: x = -sin(yaw)·cos(pitch), y
            // = sin(pitch), z = -cos(yaw)·cos(pitch). Yaw 0 and pitch 0 gives (0, 0, -1).
            if (cam != null) GameSpace.FromUnity(cam.transform.forward, out aimX, out aimY, out aimZ);
            else { float cosPitch = (float)Math.Cos(_rig.Pitch); aimX = -(float)Math.Sin(_rig.Yaw) * cosPitch; aimY = (float)Math.Sin(_rig.Pitch); aimZ = -(float)Math.Cos(_rig.Yaw) * cosPitch; }
            float len = (float)Math.Sqrt(aimX * aimX + aimY * aimY + aimZ * aimZ);
            // The negated comparison also rejects a NaN length, so no invalid direction is ever
            // sent.
            if (!(len > 0.0001f)) return;

            // Cooldown and stamina are charged only for a release that is actually sent.
            _lastThrowMs = nowMs;
            _stamina.Spend(ranged ? rangedDef.StaminaCost : GameConfig.ThrowStaminaCost, nowMs);
            if (ranged)
            {
                // Directions are sent normalized. Only thrown items carry the client's charge; bow
                // and sling charge is tracked server-side from the draw message.
                if (sling) _net.Send(new ShootSlingMsg { slot = slot, dx = aimX / len, dy = aimY / len, dz = aimZ / len }); // charge stays server-side
                else _net.Send(new ShootBowMsg { slot = slot, dx = aimX / len, dy = aimY / len, dz = aimZ / len });
            }
            else _net.Send(new ThrowMsg { slot = slot, dx = aimX / len, dy = aimY / len, dz = aimZ / len, charge = charge });
            _player.TriggerThrow(_rig.Yaw); // the arm swings forward to release
            if (_vmVisible && _view != null && _view.Viewmodel != null) _view.Viewmodel.Play(ranged ? "swing" : "throw");
        }
        /// <summary>
        /// Picks the cancel message that matches the kind of draw the server was told about.
        /// </summary>
        void SendCancelRanged(bool sling) { if (sling) _net.Send(new CancelSlingMsg()); else _net.Send(new CancelBowMsg()); }
        // Abort an aim without committing the release (backed out, slot changed, prone, or the charge fell below its minimum).
        void CancelThrow(bool notifyServer = true)
        {
            // Only ranged aims have server-side state to cancel. Release passes notifyServer false
            // because it sends its own cancel or shot.
            if (_aimingRanged && notifyServer && _net != null) SendCancelRanged(_aimingSling);
            _aimingRanged = false; _aimingSling = false;
            _aimingThrow = false; _aimSlot = -1; _throwCharge = 0f;
            if (_player != null) _player.Aiming = false;
        }

        // Keep the first-person hand model in step with the held item: only while connected, alive, not paused, not in
        // the inventory window, and in first person (third person shows the body instead)
        void UpdateViewmodel(ItemDef held, bool online)
        {
            // Does nothing when the view has no first-person model.
            IViewmodel vm = _view != null ? _view.Viewmodel : null;
            if (vm == null) return;
            bool want = _rig.FirstPerson && online && !_dead && !_pause.IsOpen && (_ui == null || !_ui.CapturesInput);
            // On a visibility flip the cached item and charge are reset, so both are pushed again
            // the next time the model shows.
            if (want != _vmVisible)
            {
                _vmVisible = want;
                vm.SetVisible(want);
                _vmItem = null;
                _vmCharge = -1f;
            }
            // The hand light burns only for a lit torch held in first person while online and
            // alive.
            if (_torchLight != null) _torchLight.enabled = _heldLit && online && !_dead && _rig.FirstPerson && held?.Id == "torch";
            vm.SetLit(_heldLit && online && !_dead);
            if (!want) return;
            string id = held != null ? held.Id : "";
            // The item is re-sent only when its id changes; an empty id means bare hands.
            if (id != _vmItem) { _vmItem = id; vm.SetItem(id); }
            vm.SetCrossbow(held?.Ranged == "crossbow" && CrossbowLoaded, held?.Ranged == "crossbow" ? CrossbowReloadProgress : -1f);
            float charge = _aimingThrow ? _throwCharge : 0f;
            // Charge is re-sent only when it moves more than 0.002, to avoid a call every frame
            // for a steady value.
            if (Math.Abs(charge - _vmCharge) > 0.002f) { _vmCharge = charge; vm.SetCharge(charge); }
        }

        void OnProjectile(ProjectileMsg m)
        {
            IProjectileView pv = _view != null ? _view.Projectiles : null;
            if (pv == null || m == null || string.IsNullOrEmpty(m.id)) return;
            // Age is how long ago the server spawned the projectile, so it can be advanced to the
            // present. A server time of zero or less means spawn as-is.
            float age = m.serverTime > 0 ? (float)((_net.EstimatedServerTimeMs - m.serverTime) / 1000.0) : 0f;
            if (float.IsNaN(age)) age = 0f;
            // Catch-up is capped at 0.25 s. Example: age 0.1, vy 10, gravity 20 moves y up by 1 -
            // 0.1 = 0.9 and lowers vy to 8.
            age = Mathf.Clamp(age, 0f, 0.25f); // small constant-gravity arcs: closed-form catch-up to now
            // Missing gravity defaults to 20.
            float gravity = m.gravity.GetValueOrDefault(20f);
            float x = m.x + m.vx * age, y = m.y + m.vy * age - 0.5f * gravity * age * age, z = m.z + m.vz * age;
            pv.Spawn(m.id, m.item ?? "", x, y, z, m.vx, m.vy - gravity * age, m.vz, gravity);
        }

        void OnProjectileEnd(ProjectileEndMsg m)
        {
            IProjectileView pv = _view != null ? _view.Projectiles : null;
            if (pv == null || m == null || string.IsNullOrEmpty(m.id)) return;
            // Ending by id lets the view place the final impact and show a breaking projectile
            // differently.
            pv.End(m.id, m.x, m.y, m.z, m.broke);
        }

        void SetFlying(bool on)
        {
            // The controller always follows the requested mode; the HUD indicator only changes on a real change.
            if (_player != null) _player.SetFlying(on);
            // The HUD noclip indicator is touched only when the flag really changes.
            if (_flying == on) return;
            _flying = on;
            if (_hud != null) _hud.SetNoclip(on);
        }

        // --- building & structures ---
        // The longest hand reach across the hittable node kinds, so the aim raycast covers the biggest swing range.
        static float MaxHitNodeRange()
        {
            // Returns 0 when no node kind is hittable.
            float reach = 0f;
            foreach (NodeKindDef kind in Nodes.All)
                if (kind != null && kind.IsHit) reach = Math.Max(reach, kind.Range);
            return reach;
        }
        /// <summary>
        /// Computed once when the type is initialised; the extra 1.5 gives slack beyond the longest
        /// swing.
        /// </summary>
        static readonly float NodeAimReach = MaxHitNodeRange() + 1.5f;

        // The nearest structure or hittable node along the camera ray, on or in front of the player's upper body.
        StructureAim AimStructure(PlayerController p)
        {
            var cam = _view.Camera;
            bool nodesNear = _nodes != null && _nodes.Count > 0;
            // Nothing to aim at without a camera, or without both structures and nodes.
            if (cam == null || _structures.Count == 0 && !nodesNear) return default;
            var origin = cam.transform.position;
            // Distance of the player's upper body along the camera's forward axis: hits behind it don't count.
            float bodyDepth = Vector3.Dot(GameSpace.ToUnity(p.X, p.Y + _rig.EyeHeightNow, p.Z) - origin, cam.transform.forward);
            // Reach past the body: the structure reach, or the node reach when nodes exist.
            float far = 3.1999998f;
            if (nodesNear) far = Math.Max(far, NodeAimReach);
            // Ray length is the body's depth (never negative) plus reach plus 1. Example:
            // third-person depth 4 with reach 3.2 gives 8.2.
            float maxDistance = Math.Max(0f, bodyDepth) + far + 1f;
            // All layers are tested and trigger colliders are ignored, so only solid geometry can
            // block or be selected.
            int hitCount = Physics.RaycastNonAlloc(new Ray(origin, cam.transform.forward), _aimHits, maxDistance, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            StructureTag tag = null;
            NodeDef node = null;
            Vector3 nearestPoint = default;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _aimHits[i];
                Collider collider = hit.collider;
                // Hits more than 0.5 in front of the body (between camera and player) are skipped,
                // so third-person aiming cannot select something behind the player's back from the
                // camera's view.
                if (collider == null || hit.distance >= nearest || hit.distance < bodyDepth - 0.5f) continue;
                var nodeTag = collider.GetComponent<StructureTag>();
                NodeDef hitNode = null;
                // Only solid, non-depleted nodes are targetable; others are skipped so the ray can find what lies behind.
                if (nodeTag == null && nodesNear)
                {
                    var nodeTagHit = collider.GetComponentInParent<NodeTag>();
                    if (nodeTagHit != null) { hitNode = _nodes.Get(nodeTagHit.Id); if (hitNode == null || !Nodes.IsSolid(hitNode.kind) || _nodes.IsDepleted(hitNode.id)) continue; }
                }
                // Terrain, trees and deployables also become the nearest hit but leave tag and
                // node null, so they hide anything behind them and the method returns no target.
                if (nodeTag != null || hitNode != null || collider is TerrainCollider || collider.GetComponentInParent<TreeTag>() != null || collider.GetComponentInParent<DeployableTag>() != null)
                { nearest = hit.distance; tag = nodeTag; node = hitNode; nearestPoint = hit.point; }
            }
            // A node wins when it is nearest, but only hittable kinds produce a target.
            if (node != null) { var kind = Nodes.Kind(node); return kind != null && kind.IsHit ? new StructureAim { NodeId = node.id } : default; }
            if (tag == null || string.IsNullOrEmpty(tag.Id)) return default;
            var aim = new StructureAim { Id = tag.Id };
            // The structure's hit point is kept in game space for the hit effect.
            GameSpace.FromUnity(nearestPoint, out aim.X, out aim.Y, out aim.Z);
            return aim;
        }

        void SetNodeHighlight(string id)
        {
            // The view is told only when the highlighted id changes.
            if (id == _nodeHighlight) return;
            _nodeHighlight = id;
            if (_view != null && _view.Nodes != null) _view.Nodes.SetHighlighted(id);
        }

        // Tell the crafting UI which stations (furnace, workbench) are within reach
        void UpdateCraftingStation(bool active)
        {
            // With no active input or no deployables, both stations read as out of range.
            bool furnace = false, workbench = false;
            if (active && _deployables.Count > 0)
            {
                var pl = _player;
                // Candidates are gathered within 5 horizontally, then checked by body distance
                // against each station's own craft range.
                _deployables.NearInto(pl.X, pl.Z, Math.Max(4f, 4f) + 1f, _stationScan);
                foreach (DeployableState d in _stationScan)
                {
                    float dist = UseTargeting.BodyDistance(pl.X, pl.Y, pl.Z, d.x, d.y, d.z);
                    furnace |= d.type == "furnace" && dist <= GameConfig.FurnaceCraftRange;
                    workbench |= d.type == "workbench" && dist <= GameConfig.PrimitiveWorkbenchRange;
                }
            }
            // Packs both flags into the same bitmask stored in the shown-station field, so the UI
            // is only called on a change.
            int shown = (furnace ? 1 : 0) | (workbench ? 2 : 0);
            if (shown == _stationShown || _ui == null) return;
            _stationShown = shown;
            _ui.SetCraftingStation(furnace, workbench);
        }

        /// <summary>
        /// Null when there is no view or its structure layer is not a StructureLayer; callers check
        /// for null.
        /// </summary>
        StructureLayer StructureVisuals { get { return _view == null ? null : _view.Structures as StructureLayer; } }

        void UpdateBuildGhost(ItemDef held)
        {
            var cam = _view.Camera;
            // Cleared every update, so TryPlace only acts on this frame's suggestion.
            _build = null;
            if (cam == null) { HideBuildGhost(); return; }
            var pl = _player;
            Vector3 camPos = cam.transform.position;
            Vector3 eye = GameSpace.ToUnity(pl.X, pl.Y + GameConfig.StandEyeHeight, pl.Z);
            // Reach is 12 plus the camera-to-eye distance, giving third person the same reach from
            // the body. Example: a camera 3 behind the eye reaches 15.
            float reach = 12f + Vector3.Distance(camPos, eye);
            if (!_view.RaycastSolid(camPos, cam.transform.forward, reach, out Vector3 hit))
            {
                _view.Structures.HideGhost();
                _buildHint = "Aim at the ground to place " + held.Name;
                return;
            }
            GameSpace.FromUnity(hit, out float x, out float y, out float z);
            // Building.Suggest turns the aimed point and player position into a snapped structure
            // spec, or a reason it cannot fit.
            PlacementResult result = Building.Suggest(_buildCtx, held.Structure, new Vec3f(x, y, z), new Vec3f(pl.X, pl.Y, pl.Z));
            // The material comes from the held item, so one structure type can be built from
            // different materials.
            if (result != null && result.Spec != null) result.Spec.material = held.Material;
            _build = result;
            if (result == null || result.Spec == null)
            {
                _view.Structures.HideGhost();
                _buildHint = result != null && !string.IsNullOrEmpty(result.Reason) ? result.Reason : "Can't place " + held.Name + " here";
                return;
            }
            // The ghost stays visible while invalid, shown with its validity, and the hint then
            // carries the reason.
            _view.Structures.ShowGhost(result.Spec, result.Ok);
            _buildHint = result.Ok ? "Click: place " + held.Name : result.Reason;
        }

        void HideBuildGhost()
        {
            _build = null;
            _buildHint = null;
            if (_view != null && _view.Structures != null) _view.Structures.HideGhost();
        }

        void TryPlace(ItemDef held)
        {
            PlacementResult result = _build;
            // Acts on the ghost computed by UpdateBuildGhost; without a spec, the hint explains
            // why.
            if (result == null || result.Spec == null) { Toast(_buildHint ?? "Aim at the ground to place " + held.Name); return; }
            if (!result.Ok) { Toast(result.Reason); return; }
            double nowMs = Time.realtimeSinceStartupAsDouble * 1000.0;
            // Clicks within 250 ms of the last placement or deploy are dropped silently.
            if (nowMs - _lastPlaceMs < PlaceCooldownMs) return;
            _lastPlaceMs = nowMs;
            StructureSpec spec = result.Spec;
            // Only walls and doorframes need a side. The ghost's height is sent as a hint for the
            // server's own placement.
            _net.Send(new PlaceMsg
            {
                slot = _selected, type = spec.type, gx = spec.gx, gz = spec.gz,
                side = spec.type == "wall" || spec.type == "doorframe" ? spec.side : null, yHint = spec.y,
            });
            LocalSwing();
        }

        void UpdateDeployGhost(ItemDef held)
        {
            // Reset at the start of each update, so a failed aim never leaves a stale spot for
            // TryDeploy.
            _deployHasSpot = false;
            _deployValid = false;
            var cam = _view.Camera;
            IDeployableView ghostView = _view.Deployables;
            if (cam == null || ghostView == null) { _buildHint = null; return; }
            var pl = _player;
            Vector3 camPos = cam.transform.position;
            Vector3 eye = GameSpace.ToUnity(pl.X, pl.Y + GameConfig.StandEyeHeight, pl.Z);
            // Reach is 9 plus the camera-to-eye distance, the same compensation as the build
            // ghost.
            float reach = 9f + Vector3.Distance(camPos, eye);
            Vector3 hit;
            VesselRider rider = _vessels.Rider;
            VesselState vessel = rider != null ? _vessels.Pose(rider.vesselId) : null;
            if (vessel != null)
                hit = GameSpace.ToUnity(pl.X - Mathf.Sin(_rig.Yaw) * 1.5f, pl.Y, pl.Z - Mathf.Cos(_rig.Yaw) * 1.5f); // on a vessel: just ahead on deck
            else if (!_view.RaycastSolid(camPos, cam.transform.forward, reach, out hit))
            {
                HideDeployGhost();
                _buildHint = "Aim at the ground to place " + held.Name;
                return;
            }
            GameSpace.FromUnity(hit, out float x, out float y, out float z);
            float yaw = _rig.Yaw;
            _deployables.NearInto(x, z, 4f, _nearDeployables);
            // On a vessel the spot is converted to deck coordinates and resolved against the
            // vessel's attachments, with yaw relative to the hull. On land it is resolved against
            // deployables within 4.
            DeckPoint deck = vessel != null ? VesselRules.ToLocal(vessel, x, z) : default(DeckPoint);
            DeployResult result = vessel != null
                ? VesselAttachments.Resolve(vessel, _deployables.All, held.Deployable, deck.X, deck.Z, yaw - vessel.yaw, new Vec3f(pl.X, pl.Y, pl.Z), _vessels.Occupants)
                : Deployables.Resolve(_buildCtx, _nearDeployables, held.Deployable, x, z, yaw, new Vec3f(pl.X, pl.Y, pl.Z));
            if (result == null || !result.HasSpec)
            {
                HideDeployGhost();
                _buildHint = result != null && !string.IsNullOrEmpty(result.Reason) ? result.Reason : "Can't place " + held.Name + " here";
                return;
            }
            _deployHasSpot = true;
            _deployValid = result.Ok;
            // The resolved pose, not the raw aim point, is stored for TryDeploy.
            _deployX = result.X; _deployY = result.Y; _deployZ = result.Z; _deployYaw = result.Yaw;
            _deployAttachment = result.Attachment;
            ghostView.ShowGhost(held.Deployable, _deployX, _deployY, _deployZ, _deployYaw, _deployValid);
            _deployGhostShown = true;
            _buildHint = result.Ok ? "Click: place " + held.Name : result.Reason;
        }

        void HideDeployGhost()
        {
            _deployHasSpot = false;
            _deployValid = false;
            // The view is only told to hide when a ghost was actually shown.
            if (!_deployGhostShown) return;
            _deployGhostShown = false;
            if (_view != null && _view.Deployables != null) _view.Deployables.HideGhost();
        }

        void TryDeploy(ItemDef held)
        {
            // Without a spot the last hint explains why; with an invalid spot the hint holds the
            // resolver's reason.
            if (!_deployHasSpot) { Toast(_buildHint ?? "Aim at the ground to place " + held.Name); return; }
            if (!_deployValid) { Toast(_buildHint); return; }
            double nowMs = Time.realtimeSinceStartupAsDouble * 1000.0;
            if (nowMs - _lastPlaceMs < PlaceCooldownMs) return;
            _lastPlaceMs = nowMs;
            VesselAttachment attachment = _deployAttachment;
            // An attached deploy sends the attachment's deck pose and vessel id; otherwise it
            // sends the world pose.
            _net.Send(new DeployMsg
            {
                slot = _selected,
                x = attachment != null ? attachment.x : _deployX,
                z = attachment != null ? attachment.z : _deployZ,
                yaw = attachment != null ? attachment.yaw : _deployYaw,
                vesselId = attachment != null ? attachment.vesselId : null,
            });
            LocalSwing();
        }

        void OnNetState(NetState state)
        {
            // Ignored after Dispose, when the fields below may already be torn down.
            if (_disposed) return;
            // Every non-connected state clears fishing, held light, entities, targeting, bags,
            // ghosts, containers, structures, deployables, bush and node states, aim, flight and
            // projectiles. Everything is resent after the next welcome.
            if (state != NetState.Connected)
            {
                // Anything but an open connection drops the live world state; the next welcome sends it again.
                _fishingCast = null; _fishingPeers = Array.Empty<PlayerState>(); _view?.Fishing.Clear();
                _heldLit = false;
                if (_torchLight != null) _torchLight.enabled = false;
                _localAvatar?.SetHeldLit(false);
                _view?.Viewmodel?.SetLit(false);
                _entities.Clear();
                _interaction.Reset();
                _use.Reset();
                ApplyBags(null);
                HideBuildGhost();
                HideDeployGhost();
                CloseContainerUi(false);
                ClearStructures();
                ClearDeployables();
                _bushes.ResetStates();
                _nodes.ResetStates();
                SetNodeHighlight(null);
                CancelThrow();
                SetFlying(false);
                if (_view != null && _view.Projectiles != null) _view.Projectiles.Clear();
            }
            if (state == NetState.Connected)
            {
                // The token is left out when none is stored, or when an account session is used
                // without claiming the saved character.
                _net.Send(new HelloMsg
                {
                    protocol = GameConfig.ProtocolVersion,
                    name = _requestedName,
                    token = string.IsNullOrEmpty(_token) || (_accountSession != null && !_claimSavedCharacter) ? null : _token,
                    session = _accountSession,
                    appearance = PlayerPrefs.GetString("colonize.appearance", "african"),
                });
            }
            else if (state == NetState.Disconnected && !_userDisconnect)
            {
                int? status = _net.LastCloseStatus;
                // Close status 4003 also clears the stored account session for this server, so the
                // next sign-in cannot reuse it.
                if (status == 4003) AccountSessionStore.Clear(_httpBase);
                // Close statuses 4000, 4003 and 4001 get specific messages; any other close gets
                // the generic one.
                string message = status == 4000 ? "Logged in from another window or device."
                    : status == 4003 ? "Sign in again. Your account session expired or this character belongs to another account."
                    : status == 4001 ? "This game version doesn't match the server (protocol " + GameConfig.ProtocolVersion + "). Please update."
                    : "Disconnected from the server.";
                // Ends as an error, not user-initiated, and returns before the banner update.
                End(message, true, false);
                return;
            }
            // Runs for connecting and connected states, and for a disconnect the user started.
            UpdateBanner();
        }

        void AddStructure(StructureState s)
        {
            // Entries without an id are ignored. OnStructureUpdated also routes updates through
            // here.
            if (s == null || string.IsNullOrEmpty(s.id)) return;
            _structures.Add(s);
            _view.Structures.Add(s);
            // Bumping the version makes FeedMap rebuild the map's structures.
            _structVersion++;
        }

        // Hit feedback: a drop in hp plays the hit effect, except for the echo of our own recent hit, which already
        // played it locally
        void OnStructureUpdated(StructureState s)
        {
            if (s == null || string.IsNullOrEmpty(s.id)) return;
            StructureState prev = _structures.Get(s.id);
            // Hurt means the structure was already known with hp above 0 and its hp dropped.
            // Example: 40 → 35 counts; a first sighting never does.
            bool got_hurt = prev != null && prev.hp > 0 && s.hp < prev.hp;
            AddStructure(s);
            if (!got_hurt) return;
            double nowMs = Time.realtimeSinceStartupAsDouble * 1000.0;
            // Our own hit on this id within 1500 ms already played its effect locally.
            bool ownEcho = _interaction != null && _interaction.LastStructureHitId == s.id && nowMs - _interaction.LastStructureHitMs < OwnStructureHitEchoMs;
            var layer = StructureVisuals;
            // Remote hits carry no point, so the layer gets a default position.
            if (!ownEcho && layer != null) layer.HitEffect(s.id, default);
        }

        // A node update replays its effect, except for the echo of our own recent hit on it, which already played locally.
        void OnNodeUpdate(NodeUpdateMsg m)
        {
            NodeState n = m == null ? null : m.node;
            if (n == null || n.id == null) return;
            double nowMs = Time.realtimeSinceStartupAsDouble * 1000.0;
            // An echo needs the update to be attributed to our player id as well as to match our
            // last node hit within the window.
            bool ownEcho = m.by != null && m.by == _net.PlayerId && _interaction != null
                           && _interaction.LastNodeHitId == n.id && nowMs - _interaction.LastNodeHitMs < OwnNodeHitEchoMs;
            // The second argument replays the effect for every update that is not our own echo.
            _nodes.Apply(n, !ownEcho);
        }

        void ClearStructures()
        {
            if (_structures != null) _structures.Clear();
            if (_view != null && _view.Structures != null) _view.Structures.Clear();
            // The version bump makes the map drop its structures on the next FeedMap.
            _structVersion++;
        }

        void OnDied(DiedMsg m)
        {
            // Aiming and flight end with the death.
            CancelThrow(); SetFlying(false);
            _dead = true;
            _player.Dead = true;
            _hp = 0;
            _ui.SetHealth(0f, _maxHp);
            // The container card is closed and the server told, so loot cannot be moved while
            // dead.
            CloseContainerUi(true);
            _ui.CloseAll();
            _interaction.Reset();
            _use.Reset();
            HideBuildGhost();
            HideDeployGhost();
            // Wait is respawnAt minus the estimated server time, or 5000 ms without it. Example:
            // 3000 ahead gives a countdown 3 s from now; a past time is clamped to now.
            double waitMs = m.respawnAt > 0 ? m.respawnAt - _net.EstimatedServerTimeMs : 5000;
            float until = Time.realtimeSinceStartup + (float)Math.Max(0.0, waitMs / 1000.0);
            // An empty killer name is passed as null.
            _ui.ShowDeath(string.IsNullOrEmpty(m.killer) ? null : m.killer, until);
        }

        void OnWelcome(WelcomeMsg m)
        {
            // Clears all per-connection state first, because a welcome also follows every
            // reconnect.
            _crossbow = null; _crossbowShotAt = 0; _vessels.Clear(); _fishingCast = null; _fishingPeers = Array.Empty<PlayerState>(); _view?.Fishing.Clear(); SetFlying(false); CancelThrow();
            float yaw = DevOptions.CamYawDeg.HasValue ? DevOptions.CamYawDeg.Value * Mathf.Deg2Rad : m.yaw; // dev aid for screenshots
            // Snaps the player to the server's position and facing, replacing the provisional
            // origin spawn.
            _player.SnapTo(m.x, m.y, m.z, yaw);
            _rig.Yaw = yaw;
            // A new or changed token is kept in memory. It is stored to disk only without an
            // account session.
            if (!string.IsNullOrEmpty(m.token) && m.token != _token)
            {
                _token = m.token;
                if (_accountSession == null) ClientPrefs.SetToken(_serverKey, m.token); // account sessions don't store the welcome token
            }

            // (Re)create the local avatar if the look changed; the server echoes our look back
            if (_localAvatar == null || m.name != _localName || m.color != _localColor)
            {
                if (_localAvatar != null) _localAvatar.Dispose();
                _localAvatar = _view.CreatePlayerAvatar(m.name, GameSpace.ColorFromRgb(m.color), isLocal: true);
                _localArmor = -1; _localArmorItems = null; _localStance = null; // fresh avatar wears nothing and starts standing
            }
            _localName = m.name; _localColor = m.color;

            // Toasts are off so the initial inventory is not announced as gains.
            SetSlots(m.slots, m.selected, toasts: false);
            ApplyLocalArmor(); // re-apply now the armour is known, in case the avatar existed before the inventory arrived
            // A non-positive max hp from the server keeps the previous max.
            if (m.maxHp > 0) _maxHp = m.maxHp;
            _hp = m.hp;
            _ui.SetHealth(_hp, _maxHp);
            SetVitals(m.food, m.water);
            _ui.SetOxygen(m.oxygen ?? GameConfig.OxygenSeconds);
            // Exact mode adopts the server's stamina outright, and the forced push updates the bar
            // even if the value looks unchanged.
            _stamina.ApplyServer(m.stamina, exact: true);
            PushStamina(force: true);
            // Clearing the clock text makes UpdateDayNight push the clock to the UI on this call.
            _timeKnown = true; _clockText = null;
            UpdateDayNight();
            // A welcome with hp at or below zero puts the player straight into the death screen,
            // using the configured respawn time.
            _dead = m.hp <= 0;
            _player.Dead = _dead;
            if (_dead) _ui.ShowDeath(null, Time.realtimeSinceStartup + GameConfig.RespawnSeconds); else _ui.HideDeath();
            _structVersion++;
            _hud.AddSystem("Welcome, " + m.name + ". You are on the Calabrian shore, looking at Sicily.", false);
            _hud.AddSystem("I inventory · M map · 1-0 hotbar (food: eat) · E use · F open / loot · O drop · C crouch · X prone · K camera", false);
            // The cursor is locked only if nothing else currently needs it free.
            if (!_pause.IsOpen && !_hud.IsChatOpen && !_ui.CapturesInput) InputService.LockCursor();
            UpdateBanner();
            // Dev chat lines go out on the first welcome in the process; the static flag stops
            // repeats on reconnects and later sessions.
            if (!_devChatSent && DevOptions.Chat.Length > 0)
            {
                _devChatSent = true;
                foreach (string line in DevOptions.Chat) _net.Send(new ChatSendMsg { text = line });
            }
        }

        // --- notice banner (connection status + drop rejections) ---
        void UpdateBanner()
        {
            if (_hud == null || _net == null) return;
            // A transient notice holds the banner until its deadline; after that the connection
            // state takes over.
            if (_bannerUntil > 0 && Time.unscaledTime < _bannerUntil) return; // a transient notice is showing
            _bannerUntil = 0;
            switch (_net.State)
            {
                case NetState.Connecting:
                    // The reconnect countdown rounds up. Example: 1200 ms remaining shows "2s",
                    // and 0 shows no number.
                    if (_net.ReconnectAttempt == 0) ShowBanner("Connecting…", StatusLevel.Info);
                    else
                    {
                        int seconds = (int)Math.Ceiling(_net.ReconnectInMs / 1000.0);
                        ShowBanner(seconds > 0 ? "Connection lost. Reconnecting in " + seconds + "s…" : "Connection lost. Reconnecting…", StatusLevel.Warn);
                    }
                    break;
                case NetState.Connected:
                    // Once welcomed, passing null text hides the banner.
                    if (_net.Welcomed) ShowBanner(null, StatusLevel.Info); // hides the banner
                    else ShowBanner("Joining…", StatusLevel.Info);
                    break;
                default:
                    ShowBanner("Disconnected", StatusLevel.Error);
                    break;
            }
        }

        void ShowBanner(string text, StatusLevel level)
        {
            // The HUD is called only when the text or level changes.
            if (text == _bannerText && level == _bannerLevel) return;
            _bannerText = text; _bannerLevel = level;
            _hud.SetStatus(text, level);
        }

        void End(string message, bool isError, bool userInitiated)
        {
            // Ignored after Dispose. A user-initiated end stays flagged, so the disconnect that
            // follows is not reported as an error.
            if (_disposed) return;
            _userDisconnect |= userInitiated;
            Action<string, bool> ended = Ended;
            if (ended != null) ended(message, isError);
        }

        public void Dispose()
        {
            // Runs on every call, including repeats, before the disposed check.
            GameSound.Instance?.ResetWorld(); // session-lifetime audio state returns to defaults
            // Everything after this runs once.
            if (_disposed) return;
            _disposed = true;
            _accountSession = null;          // never reconnect with a disposed session
            _accountPassword = null;
            // Also marks the session as user-ended; OnNetState returns early anyway once the
            // disposed flag is set.
            _userDisconnect = true;
            IsPlaying = false;
            // Cancelling makes pending downloads in StartAsync stop.
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
            // Pending NextFrame tasks are cancelled, so an awaiting StartAsync ends with
            // cancellation instead of hanging.
            foreach (var pending in _frameWaiters) pending.Value.TrySetCanceled();
            _frameWaiters.Clear();
            // Each teardown step is wrapped so one throwing component does not stop the rest; the
            // network goes before the view it feeds.
            Safe(() => { if (_voice != null) _voice.Dispose(); });
            Safe(() => { if (_net != null) _net.Dispose(); });
            Safe(() => { if (_interaction != null) _interaction.Reset(); });
            Safe(() => { if (_entities != null) _entities.Clear(); });
            Safe(() => { if (_localAvatar != null) _localAvatar.Dispose(); });
            _localAvatar = null;
            Safe(() => { if (_view != null) _view.Dispose(); });
            _view = null;
            Safe(() => { if (_ui != null) _ui.Dispose(); });
            _ui = null;
            Safe(() => { if (_uiRoot != null) UnityEngine.Object.Destroy(_uiRoot); });
            _uiRoot = null;
            Safe(() => { if (_hud != null) _hud.Destroy(); });
            Safe(() => { if (_pause != null) _pause.Destroy(); });
            // The cursor is always released so the menu that follows is usable.
            InputService.UnlockCursor();
        }

        /// <summary>
        /// Logs the exception and continues, used so a failing component cannot abort the rest of
        /// Dispose.
        /// </summary>
        static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // --- remaining per-session callbacks ---
        void SelectHotbar(int slot)
        {
            // Pressing the selected slot again deselects it. Example: slot 2 selected, key 2 gives
            // -1. Out-of-range slots are ignored.
            if (slot < 0 || slot >= GameConfig.InventoryHotbarSlots) return;
            int selected = slot == _selected ? -1 : slot;
            // Crossbow state belongs to the previous selection, so it is dropped.
            _crossbow = null; _crossbowShotAt = 0;
            _selected = selected;
            if (_ui != null) _ui.SetSlots(_slots, _selected);
            if (_net != null && _net.Welcomed) _net.Send(new SelectSlotMsg { slot = selected });
        }

        // A number key on a food slot eats it instead of selecting it; the server decides what it restores.
        void OnHotbarKey(int slot)
        {
            // A food item on the key is eaten while alive; anything else, including an empty slot,
            // changes the selection.
            ItemStack stack = slot >= 0 && slot < _slots.Count ? _slots[slot] : null;
            ItemDef def = stack == null ? null : Items.Get(stack.id);
            if (def != null && def.FoodValue != null && !_dead) Eat(slot);
            else SelectHotbar(slot);
        }

        void Eat(int slot)
        {
            if (_net == null || !_net.Welcomed || _dead) return;
            // Invalid slot indexes, including -1, are rejected before any lookup.
            if (!Items.ValidSlotIndex(slot)) return; // never accept -1 as a valid inventory slot
            ItemStack stack = slot < _slots.Count ? _slots[slot] : null;
            ItemDef def = stack == null ? null : Items.Get(stack.id);
            // Only items with a food value can be eaten; the server still decides what eating
            // restores.
            if (def == null || def.FoodValue == null) { Toast("You can't eat that"); return; }
            _net.Send(new EatMsg { slot = slot });
        }

        void OnTransferRequested(string fromContainer, int fromSlot, string toContainer, int toSlot)
        {
            if (_net == null || !_net.Welcomed) return;
            // With no container on either side, the transfer is an inventory move and takes the
            // predicted path.
            if (fromContainer == null && toContainer == null) { OnMoveItemRequested(fromSlot, toSlot); return; }
            _net.Send(new TransferMsg { from = new SlotRef { container = fromContainer, slot = fromSlot }, to = new SlotRef { container = toContainer, slot = toSlot } });
        }

        void OnToggleFireRequested(string id)
        {
            if (_net == null || !_net.Welcomed || string.IsNullOrEmpty(id)) return;
            _net.Send(new ToggleFireMsg { id = id });
        }

        void OnContainerClosedByUser(string id)
        {
            // Clears the pending open even when offline, so a late reply cannot reopen the card.
            if (_pendingContainer == id) _pendingContainer = null; // a delayed open reply for the closed card must stay closed
            if (_net == null || !_net.Welcomed || string.IsNullOrEmpty(id)) return;
            _net.Send(new CloseContainerMsg { id = id });
        }

        void OnMoveItemRequested(int from, int to)
        {
            if (_net == null || !_net.Welcomed) return;
            // Predict the move so the window doesn't wait a round trip; the server re-does it authoritatively
            if (Items.MoveItem(_slots, from, to) && _ui != null) _ui.SetSlots(_slots, _selected);
            _net.Send(new MoveItemMsg { from = from, to = to });
        }

        void OnCraftRequested(string recipe)
        {
            if (_net == null || !_net.Welcomed || string.IsNullOrEmpty(recipe)) return;
            _net.Send(new CraftMsg { recipe = recipe });
        }

        void DropSlot(int slot)
        {
            if (_net == null || !_net.Welcomed) return;
            if (!Items.ValidSlotIndex(slot)) return; // never accept -1 as a valid inventory slot
            ItemStack stack = slot < _slots.Count ? _slots[slot] : null;
            if (stack == null) return;
            ItemDef def = Items.Get(stack.id);
            // Permanent items are refused locally with a toast and never sent.
            if (def != null && def.Permanent) { Toast(def.Name + " can't be dropped"); return; }
            _net.Send(new DropItemMsg { slot = slot });
        }

        void SetSlots(List<ItemStack> raw, int selected, bool toasts)
        {
            // The server's list is normalised to the full slot count before use.
            List<ItemStack> sanitized = Items.Sanitize(raw, GameConfig.InventoryTotalSlots, true);
            if (toasts)
            {
                // Compares per-item totals before and after. Example: wood 3 → 5 toasts "+2" with
                // the item name; losses are not announced.
                var before = Items.Totals(_slots);
                foreach (var after in Items.Totals(sanitized))
                {
                    before.TryGetValue(after.Key, out int had);
                    int gained = after.Value - had;
                    if (gained > 0) { ItemDef def = Items.Get(after.Key); Toast("+" + gained + " " + (def != null ? def.Name : after.Key)); }
                }
            }
            _slots = sanitized;
            // The selection is kept only if it is a hotbar index, otherwise cleared.
            _selected = Items.IsHotbar(selected) ? selected : -1;
            // Movement speed follows the inventory, for example worn or carried gear.
            if (_player != null) _player.SpeedMultiplier = Items.SpeedMultiplier(_slots);
            ApplyLocalArmor();
            if (_ui != null) _ui.SetSlots(_slots, _selected);
            if (_hud != null) _hud.SetInventory(Items.Totals(_slots), false);
        }

        void Toast(string text)
        {
            // Empty text is dropped. The UI's toast is preferred, and the HUD's is used only
            // without a UI.
            if (string.IsNullOrEmpty(text)) return;
            if (_ui != null) _ui.Toast(text);
            else if (_hud != null) _hud.ShowToast(text);
        }

        void UpdateUseTargets(bool active)
        {
            // Inactive input clears all use targets.
            if (!active) { _use.Reset(); return; }
            // Targeting follows the camera's position and forward vector; without a camera, the player's eye and yaw.
            var player = _player;
            var cam = _view.Camera;
            float ox, oy, oz, dirX, dirY, dirZ;
            if (cam != null)
            {
                GameSpace.FromUnity(cam.transform.position, out ox, out oy, out oz);
                GameSpace.FromUnity(cam.transform.forward, out dirX, out dirY, out dirZ);
            }
            else
            {
                // Without a camera the ray starts at standing eye height and points level along
                // the facing.
                ox = player.X; oy = player.Y + GameConfig.StandEyeHeight; oz = player.Z;
                dirX = -(float)Math.Sin(_rig.Yaw); dirY = 0f; dirZ = -(float)Math.Cos(_rig.Yaw);
            }

            // Holding a waterskin turns water targets into refills; holding the flint knife
            // enables resin and skinning targets.
            _use.FillSkin = Items.Held(_slots, _selected)?.Id == "waterskin";
            _use.Update(player.X, player.Y, player.Z, player.Swimming, _rig.Yaw, ox, oy, oz, dirX, dirY, dirZ, _net.PlayerId, hasBag: _lootBagId != null,
                knife: Items.Held(_slots, _selected)?.Id == "flint_knife");
        }

        void Use()
        {
            // Vessel interaction gets the press first unless a fire or door is targeted; when it
            // handles the press, nothing else runs.
            if (_use.Use != UseKind.Fire && _use.Use != UseKind.Door && _vessels.Interact(_player)) return;
            switch (_use.Use)
            {
                case UseKind.Door:
                    _net.Send(new UseDoorMsg { id = _use.DoorId });
                    break;
                case UseKind.Fire:
                    _net.Send(new ToggleFireMsg { id = _use.FireId });
                    break;
                case UseKind.Node:
                    _net.Send(new UseNodeMsg { id = _use.NodeId });
                    LocalSwing();
                    break;
                case UseKind.Resin:
                    _net.Send(new TapTreeMsg { id = _use.KnifeTargetId });
                    LocalSwing();
                    break;
                case UseKind.Skin:
                    _net.Send(new SkinCreatureMsg { id = _use.KnifeTargetId });
                    LocalSwing();
                    break;
                case UseKind.Bush:
                    _net.Send(new HarvestBushMsg { id = _use.BushId });
                    LocalSwing();
                    break;
                case UseKind.Drink:
                    // With a waterskin held, water fills it instead of drinking.
                    if (Items.Held(_slots, _selected)?.Id == "waterskin") { _net.Send(new FillWaterskinMsg()); break; }
                    double now = Time.realtimeSinceStartupAsDouble * 1000.0; // client-side spam throttle
                    // Drinking is throttled locally to one send per drink cooldown.
                    if (now - _lastDrinkMs < GameConfig.SurvivalDrinkCooldownMs) break;
                    _lastDrinkMs = now;
                    _net.Send(new DrinkMsg());
                    break;
                case UseKind.Bag:
                    // Bag use goes through the same nearest-bag path as the access key.
                    LootNearestBag();
                    break;
            }
        }

        // F: open whatever container you're aimed at; failing that, loot the closest bag (a death drop).
        // The pending id remembers an open that is still in flight, so its reply can be matched.
        string _pendingContainer;
        /// <summary>
        /// Set five seconds ahead on each open request.
        /// </summary>
        float _pendingContainerUntil;      // unscaled-time deadline — a dropped reply must not leave the request pending
        void Access()
        {
            // With no container aimed at, the key loots the nearest bag instead.
            string target = _use.ContainerId;
            if (target == null) { LootNearestBag(); return; }
            // Re-pressing on the container already shown sends nothing.
            if (_ui != null && _ui.OpenContainerId == target) return; // already showing this container
            _pendingContainer = target; _pendingContainerUntil = Time.unscaledTime + 5f;
            _net.Send(new OpenContainerMsg { id = target });
        }

        void OnContainer(ContainerView c)
        {
            if (c == null || string.IsNullOrEmpty(c.id) || _ui == null) return;
            // Replies for the open card refresh it. Only the pending id opens a new card, and only
            // while alive.
            if (_ui.OpenContainerId == c.id) _ui.UpdateContainer(c);
            else if (_pendingContainer == c.id && !_dead) { _pendingContainer = null; _ui.OpenContainer(c); }
            // else: a reply we no longer want (the card was closed meanwhile, or we're dead)
        }

        void CloseContainerUi(bool tellServer)
        {
            // Any pending open is dropped too, so a late reply cannot reopen the card.
            _pendingContainer = null;
            if (_ui == null) return;
            string id = _ui.OpenContainerId;
            if (id == null) return;
            _ui.CloseContainer();
            // The server is told only when asked and when welcomed.
            if (tellServer && _net != null && _net.Welcomed) _net.Send(new CloseContainerMsg { id = id });
        }

        // Per-frame guard: close the container card once its container is gone or out of reach
        void KeepContainerInRange()
        {
            // A reply that never came stops being pending after the five-second deadline.
            if (_pendingContainer != null && Time.unscaledTime > _pendingContainerUntil) _pendingContainer = null;
            if (_ui == null) return;
            string id = _ui.OpenContainerId;
            if (id == null) return;
            DeployableState d = _deployables.Get(id);
            var pl = _player;
            // Death or a vanished container closes the card and tells the server.
            if (_dead || d == null) { CloseContainerUi(true); return; }
            // Range comes from the deployable type, or the general deploy use range when unknown.
            float range = Deployables.Get(d.type)?.UseRange ?? GameConfig.DeployUseRange;
            // The card closes only beyond range plus 2. Example: a range of 3 closes past 5, so
            // small movements near the edge do not flicker it.
            if (UseTargeting.BodyDistance(pl.X, pl.Y, pl.Z, d.x, d.y, d.z) > range + ContainerCloseMargin) CloseContainerUi(true);
        }

        void AddDeployable(DeployableState d)
        {
            // Entries without an id are ignored.
            if (d == null || string.IsNullOrEmpty(d.id)) return;
            _deployables.Add(d);
            if (_view.Deployables != null) _view.Deployables.Add(d);
        }

        void RemoveDeployable(string id)
        {
            if (id == null) return;
            _deployables.Remove(id);
            if (_view.Deployables != null) _view.Deployables.Remove(id);
            // The card closes without telling the server, since the container itself is gone.
            if (_ui != null && _ui.OpenContainerId == id) CloseContainerUi(tellServer: false);
            if (_pendingContainer == id) _pendingContainer = null;
        }

        void ClearDeployables()
        {
            if (_deployables != null) _deployables.Clear();
            // The ghost is hidden too, and its shown flag cleared, because clearing the view
            // removes it.
            if (_view != null && _view.Deployables != null) { _view.Deployables.Clear(); _view.Deployables.HideGhost(); _deployGhostShown = false; }
        }

        void SetVitals(float food, float water)
        {
            // The UI receives the configured maxima alongside the current values.
            _food = food; _water = water;
            if (_ui != null) _ui.SetVitals(_food, GameConfig.SurvivalMaxFood, _water, GameConfig.SurvivalMaxWater);
        }

        void PushStamina(bool force)
        {
            if (_ui == null) return;
            float value = _stamina.Value;
            // Skips unless forced, or the value moved by at least 0.1, or the exhausted state
            // flipped.
            if (!force && Math.Abs(value - _shownStamina) < 0.1f && _stamina.Exhausted == _shownExhausted) return;
            _shownStamina = value; _shownExhausted = _stamina.Exhausted;
            _ui.SetStamina(value, _stamina.Max);
        }

        // Re-dress the local avatar whenever the armour mask or the visible gear set changes: the mask drives the fixed armour parts,
        // while the item ids drive the individual visible pieces.
        void ApplyLocalArmor()
        {
            if (_localAvatar == null) return;
            int mask = Items.ArmorMask(_slots);
            // A mask change re-dresses the fixed armour parts and clears the item cache, so the
            // visible pieces are applied again below.
            if (mask != _localArmor) { _localArmor = mask; _localAvatar.SetArmor(mask); _localArmorItems = null; } // a parts change re-dresses below
            string[] equipped = Items.ArmorItems(_slots);
            // A null item list leaves the avatar as it is; an unchanged list is not re-sent.
            if (equipped == null || SameItems(_localArmorItems, equipped)) return;
            _localArmorItems = equipped;
            _localAvatar.SetArmorItems(equipped);
        }

        static bool SameItems(string[] a, string[] b)
        {
            // Null arrays never match, so the first call after a reset always applies. Null
            // entries compare equal to empty strings.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!string.Equals(a[i] ?? "", b[i] ?? "")) return false;
            return true;
        }

        void UpdateDayNight()
        {
            if (_net == null || !_timeKnown) return;
            // A dev override pins the time of day; otherwise the fraction comes from the estimated
            // server time.
            float fraction = DevOptions.TimeOfDay.HasValue ? DevOptions.TimeOfDay.Value : DayNight.DayFraction(_net.EstimatedServerTimeMs);
            _view.SetTimeOfDay(fraction);
            string clock = DayNight.ClockString(fraction);
            // The clock is pushed only when its text changes.
            if (clock != _clockText) { _clockText = clock; if (_ui != null) _ui.SetClock(clock); }
        }

        static string JoinHints(string a, string b)
        {
            // Joins two hints with a separator, dropping empties. Example: "a" and "" gives "a";
            // two empties give null.
            if (string.IsNullOrEmpty(a)) return string.IsNullOrEmpty(b) ? null : b;
            return string.IsNullOrEmpty(b) ? a : a + "   ·   " + b;
        }

        // Bags (drops): track the nearest one in reach (for the loot keypress) and let the view highlight it
        void UpdateLootTarget(bool active)
        {
            string id = null, label = null, itemName = null;
            if (active)
            {
                var pl = _player;
                // Picks the nearest bag by horizontal distance within LootRange, ignoring bags
                // more than 2.5 above or below. At equal distance the later bag wins.
                float best = GameConfig.LootRange;
                for (int i = 0; i < _bags.Count; i++)
                {
                    AlleTo.View.BagInfo b = _bags[i];
                    float d = GameMath.Hypot(b.X - pl.X, b.Z - pl.Z);
                    if (d > best || Math.Abs(b.Y - pl.Y) > 2.5f) continue;
                    best = d; id = b.Id; label = string.IsNullOrEmpty(b.Label) ? "someone" : b.Label;
                    itemName = null;
                    if (!string.IsNullOrEmpty(b.Item)) { ItemDef def = Items.Get(b.Item); itemName = def != null ? def.Name : b.Item; }
                }
            }
            // Label and item name refresh every call; the highlight changes only when the chosen
            // bag does.
            _lootBagLabel = label; _lootBagItemName = itemName;
            if (id == _lootBagId) return;
            _lootBagId = id;
            if (_view.Bags != null) _view.Bags.SetHighlighted(id);
        }

        void LootNearestBag()
        {
            // Needs a bag in reach and a welcomed connection; the server decides what is looted.
            if (_lootBagId == null || _net == null || !_net.Welcomed) return;
            _net.Send(new LootBagMsg { id = _lootBagId });
        }

        void ApplyBags(List<BagState> bags)
        {
            // A null list clears all bags, which OnNetState relies on when the connection drops.
            _bags.Clear();
            if (bags != null)
                foreach (var b in bags)
                    if (b != null && b.id != null)
                        _bags.Add(new AlleTo.View.BagInfo { Id = b.id, Label = b.label, Item = string.IsNullOrEmpty(b.item) ? null : b.item, X = b.x, Y = b.y, Z = b.z });
            if (_view != null && _view.Bags != null) _view.Bags.Sync(_bags);
        }

        void FeedMap(PlayerController p)
        {
            var f = _mapFrame;
            f.PlayerX = p.X; f.PlayerZ = p.Z; f.PlayerYaw = _rig.Yaw;
            // Standing trees are recollected only when the tree index version moves.
            if (_trees.Version != _mapTreesVersion)
            {
                _mapTreesVersion = _trees.Version;
                _trees.CollectStanding(_mapTrees);
                f.Trees.Clear();
                for (int i = 0; i < _mapTrees.Count; i++) f.Trees.Add(new Vector2(_mapTrees[i].x, _mapTrees[i].z));
            }
            string me = _net.PlayerId;
            // An owner change matters because the "mine" flags on structures and deployables
            // depend on our player id.
            bool ownerChanged = me != _mapOwner;
            if (_structVersion != _mapStructVersion || ownerChanged)
            {
                _mapStructVersion = _structVersion;
                _mapOwner = me;
                f.Structures.Clear();
                foreach (StructureState s in _structures.All())
                    f.Structures.Add(new MapStructure { Type = s.type, Gx = s.gx, Gz = s.gz, Side = s.side, Mine = me != null && s.owner == me });
            }
            // Deployables: rebuilt on a content change (version or count), or when the local player changes (own tints)
            if (_deployables.Version != _mapDeployVersion || ownerChanged || f.Deployables.Count != _deployables.Count)
            {
                _mapDeployVersion = _deployables.Version;
                f.Deployables.Clear();
                foreach (DeployableState d in _deployables.All)
                    f.Deployables.Add(new MapDeployable { Type = d.type, X = d.x, Z = d.z, Mine = me != null && d.owner == me });
            }
            // Bags are few and may move, so they are copied on every call.
            f.Bags.Clear(); for (int i = 0; i < _bags.Count; i++) f.Bags.Add(new Vector2(_bags[i].X, _bags[i].Z));
            _ui.UpdateMap(f);
        }
    }
}
