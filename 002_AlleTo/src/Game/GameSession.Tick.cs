using System;
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.UI;
using AlleTo.View;
using UnityEngine;

namespace AlleTo.Game
{
    // The frame loop and the server's messages: input, the local player and camera, targeting, the HUD and the
    // position stream, then every decoded server message routed to what consumes it.
    public sealed partial class GameSession
    {
        const float SendInterval = 1f / GameConfig.ClientSendRate; // seconds between position updates
        const float RosterInterval = 3f;      // seconds between roster requests while the pause menu is open

        bool UiCaptures { get { return _pause.IsOpen || _hud.IsChatOpen || (_ui != null && _ui.CapturesInput); } }

        // --- per frame (Bootstrap.Update), also while StartAsync is still loading ---
        public void Tick(float dt)
        {
            CompleteFrameWaiters();
            // Nothing else runs until StartAsync has built the world and the connection.
            if (!IsPlaying) return;
            _net.Poll(_onMessage);
            // A close handled inside Poll can end (and dispose) the session.
            if (!IsPlaying) return;

            double nowMs = Time.realtimeSinceStartupAsDouble * 1000.0;
            double serverNow = _net.EstimatedServerTimeMs;
            bool online = _net.Welcomed;

            UpdateCursor(UiCaptures);
            HandleKeys();
            bool control = online && !UiCaptures && !InputService.IsTypingInUi();
            // Mouse look and the mouse buttons need the locked cursor; a click on the world takes it back.
            bool mouse = control && InputService.CursorLocked;
            if (control && !mouse && InputService.PrimaryDown && !InputService.PointerOverUi()) InputService.LockCursor();
            _hud.SetLockHint(control && !InputService.CursorLocked);

            // --- local player and camera ---
            if (mouse) { _rig.Look(InputService.LookDelta); _rig.Zoom(InputService.Scroll); }
            var input = new MoveInput();
            if (control)
            {
                input.Forward = InputService.Forward; input.Right = InputService.Right;
                input.Sprint = InputService.Sprint; input.Jump = InputService.Jump;
                input.Crouch = InputService.CrouchPressed; input.Prone = InputService.PronePressed;
                input.Down = InputService.DownHeld || Time.realtimeSinceStartup < DevOptions.AutoDiveUntil;
            }
            _player.CameraPitch = _rig.Pitch;
            _player.Aiming = _aimingThrow;
            if (online) { _player.WaterTimeMs = serverNow; _view.SetWaterTime(serverNow); }
            // On a deck the vessel carries the body; otherwise the controller walks it.
            if (!_vessels.Tick(dt, _player, _rig.Yaw, input, control && !_dead)) _player.Update(dt, input, _rig.Yaw, nowMs);
            _deployables.MoveAttached(_view.Vessels, _view.Deployables);
            _rig.Stance = _player.Stance;
            _rig.Update(dt, _player.X, _player.Y, _player.Z);
            KeepCameraOutOfStructures(_player);
            _rig.Apply(_view.Camera);
            _view.SetFocus(GameSpace.ToUnity(_player.X, _player.Y, _player.Z));

            ItemDef held = Items.Held(_slots, _selected);
            if (_localAvatar != null)
            {
                // Third person shows the body; first person shows the hand model instead.
                _localAvatar.SetPose(_player.X, _player.Y, _player.Z, _player.Yaw);
                _localAvatar.SetHeld(held?.Id);
                _localAvatar.SetStance(_player.Stance);
                _localAvatar.SetVisible(!_rig.FirstPerson);
                _localAvatar.Animate(_player.Anim, dt);
            }

            // --- what's under the crosshair ---
            bool active = control && !_dead;
            UpdateLootTarget(active);
            UpdateUseTargets(active);
            _aimedVessel = null;
            if (active)
            {
                _interaction.Update(_player.X, _player.Y, _player.Z, _rig.Yaw, held, AimStructure(_player), _player.IsProne);
                Camera camera = _view.Camera;
                if (camera != null)
                {
                    Transform cam = camera.transform;
                    // Reach counts from the camera, so the camera-to-eye distance is added to the body's reach.
                    float reach = Vector3.Distance(cam.position, GameSpace.ToUnity(_player.X, _player.Y + GameConfig.StandEyeHeight, _player.Z)) + 3f;
                    GameSpace.FromUnity(cam.position, out float ox, out float oy, out float oz);
                    GameSpace.FromUnity(cam.forward, out float dx, out float dy, out float dz);
                    _aimedVessel = _vessels.Pick(new Vec3f(ox, oy, oz), new Vec3f(dx, dy, dz), reach, _player);
                }
            }
            else _interaction.Reset();
            SetNodeHighlight(_interaction.HighlightNodeId);

            // --- mouse buttons: the held item decides ---
            bool click = mouse && !_dead && InputService.PrimaryDown;
            bool placing = held != null && (held.Vessel != null || held.Structure != null || held.Deployable != null);
            if (active && held?.Vessel != null) { _vessels.ShowGhost(_player, _rig.Yaw, serverNow); if (click) _vessels.Launch(_selected); }
            else _vessels.HideGhost();
            if (active && held?.Structure != null) { UpdateBuildGhost(held); if (click) TryPlace(held); }
            else HideBuildGhost();
            if (active && held?.Deployable != null) { UpdateDeployGhost(held); if (click) TryDeploy(held); }
            else HideDeployGhost();
            UpdateThrow(held, mouse && !_dead, nowMs);
            if (click && !placing && held?.Ranged == null)
            {
                if (held?.Id == "fishing_rod") UseFishingRod();
                else if (held?.Id == "waterskin") _net.Send(new DrinkWaterskinMsg()); // LMB drinks one charge
                else Swing();
            }

            string hint = null;
            if (active)
            {
                // A vessel takes the use key unless a door or fire is targeted (see Use).
                string vesselHint = _use.Use == UseKind.Door || _use.Use == UseKind.Fire ? null : _vessels.Hint(_player);
                hint = JoinHints(placing ? _buildHint : _interaction.HintText, vesselHint ?? _use.Hint(_lootBagLabel, _lootBagItemName));
            }
            _hud.SetHint(hint);

            // --- survival, panels and the world around ---
            _stamina.Tick(dt, nowMs);
            PushStamina(false);
            UpdateCraftingStation(online && !_dead);
            KeepContainerInRange();
            UpdateViewmodel(held, online);
            SyncFishingVisuals(online);
            UpdateDayNight();
            FeedMap(_player);
            _entities.Update(dt, serverNow - GameConfig.InterpolationDelayMs);

            // --- HUD ---
            _hud.Tick(Time.unscaledTime);
            _hud.SetPosition(_player.X, _player.Y, _player.Z, _terrain.HeightAt(_player.X, _player.Z), _terrain.SeaLevel, _player.Swimming);
            _hud.SetThrowCharge(_aimingThrow ? _throwCharge : -1f);
            _fpsFrames++;
            _statsTimer += Time.unscaledDeltaTime;
            if (_statsTimer >= StatsInterval)
            {
                _fps = _fpsFrames / _statsTimer;
                _fpsFrames = 0; _statsTimer = 0f;
                _hud.SetStats(_entities.PlayerCount, _net.RttMs, _fps);
            }
            _voice.Tick(online && !_hud.IsChatOpen && !InputService.IsTypingInUi());
            GameSound.Instance?.Tick(_player, online);
            // The pause menu's roster is asked for while the menu is open; the answer comes back as a roster message.
            if (online && _pause.IsOpen && Time.unscaledTime >= _rosterAt)
            {
                _rosterAt = Time.unscaledTime + RosterInterval;
                _net.Send(new RosterRequestMsg());
            }
            UpdateBanner();

            // --- position stream ---
            if (online) _sendAccumulator += dt;
            if (_sendAccumulator >= SendInterval)
            {
                // The remainder is kept so the rate holds, but never more than one send is banked.
                _sendAccumulator = Math.Min(_sendAccumulator - SendInterval, SendInterval);
                // On a vessel the vessel's control message replaces the position.
                if (!_vessels.SendControl())
                {
                    // The stance rides along only when it changed since the last send.
                    string stance = _player.Stance == _localStance ? null : _player.Stance;
                    _localStance = _player.Stance;
                    _net.Send(new StateMsg { seq = ++_seq, x = _player.X, y = _player.Y, z = _player.Z, yaw = _player.Yaw, anim = _player.Anim, stance = stance });
                }
            }
        }

        // --- server messages (NetClient.Poll, main thread) ---
        void HandleMessage(ServerMessage m)
        {
            if (_disposed) return;
            GameSound.Instance?.Receive(m, _net.PlayerId);
            switch (m)
            {
                case WelcomeMsg w: OnWelcome(w); break;
                case SnapshotMsg s:
                    _entities.ApplySnapshot(s);
                    ApplyBags(s.bags);
                    _vessels.Occupants = (IReadOnlyList<VesselRider>)s.vesselRiders ?? Array.Empty<VesselRider>();
                    _vessels.Sync(s.vessels, s.rider);
                    _deployables.SyncAttached(s.vesselObjects, _view.Deployables);
                    _crossbow = s.crossbow;
                    // A shot is answered once the server no longer reports the crossbow loaded.
                    if (_crossbow == null || _crossbow.phase != "loaded") _crossbowShotAt = 0;
                    _localAvatar?.SetCrossbow(CrossbowLoaded, CrossbowReloadProgress);
                    _fishingPeers = (IReadOnlyList<PlayerState>)s.players ?? Array.Empty<PlayerState>();
                    break;
                case StructuresMsg s:
                    ClearStructures();
                    if (s.list != null) foreach (StructureState st in s.list) AddStructure(st);
                    break;
                case StructurePlacedMsg s: AddStructure(s.s); break;
                case StructureUpdatedMsg s: OnStructureUpdated(s.s); break;
                case StructureRemovedMsg s:
                    if (s.id == null) break;
                    _structures.Remove(s.id);
                    _view.Structures.Remove(s.id);
                    _structVersion++;
                    break;
                case DeployablesMsg d:
                    ClearDeployables();
                    if (d.list != null) foreach (DeployableState st in d.list) AddDeployable(st);
                    break;
                case DeployablePlacedMsg d: AddDeployable(d.d); break;
                case DeployableUpdatedMsg d: AddDeployable(d.d); break;
                case DeployableRemovedMsg d: RemoveDeployable(d.id); break;
                case TreeStatesMsg t: if (t.trees != null) foreach (TreeState st in t.trees) _trees.Apply(st, false); break;
                // Our own hit already played its effect locally.
                case TreeUpdateMsg t: _trees.Apply(t.tree, t.by != _net.PlayerId); break;
                case BushStatesMsg b: if (b.bushes != null) foreach (BushState st in b.bushes) _bushes.Apply(st); break;
                case BushUpdateMsg b: _bushes.Apply(b.bush); break;
                case NodeStatesMsg n: if (n.nodes != null) foreach (NodeState st in n.nodes) _nodes.Apply(st, false); break;
                case NodeUpdateMsg n: OnNodeUpdate(n); break;
                case InventoryMsg i:
                    SetSlots(i.slots, i.selected, toasts: true);
                    _heldLit = i.heldLit == true;
                    _localAvatar?.SetHeldLit(_heldLit);
                    break;
                case StatsMsg st:
                    if (st.maxHp > 0) _maxHp = st.maxHp;
                    _hp = st.hp;
                    _ui.SetHealth(_hp, _maxHp);
                    SetVitals(st.food, st.water);
                    if (st.oxygen.HasValue) _ui.SetOxygen(st.oxygen.Value);
                    _stamina.ApplyServer(st.stamina, false);
                    PushStamina(false);
                    break;
                case DiedMsg d: OnDied(d); break;
                case RespawnMsg r:
                    _dead = false;
                    _player.Dead = false;
                    _player.SnapTo(r.x, r.y, r.z);
                    _hp = r.hp;
                    _ui.SetHealth(_hp, _maxHp);
                    _ui.HideDeath();
                    break;
                case CorrectMsg c: _player.SnapTo(c.x, c.y, c.z); break;
                case NoclipMsg n: SetFlying(n.On); break;
                case RidingMsg r: _vessels.Correct(r.rider); break;
                case FishingMsg f: _fishingCast = f.cast; break;
                case ProjectileMsg p: OnProjectile(p); break;
                case ProjectileEndMsg p: OnProjectileEnd(p); break;
                case ContainerMsg c: OnContainer(c.c); break;
                case ContainerClosedMsg c: if (_ui != null && _ui.OpenContainerId == c.id) CloseContainerUi(false); break;
                case CreatureHitMsg c: _entities.FlashCreature(c.id); break;
                case PlayerHitMsg p: _entities.OnPlayerHit(p.id, p.hp); break;
                case ActionFailedMsg f:
                    // A refused drop lingers as a notice banner; any other refusal is a toast.
                    if (f.action == "dropItem" && !string.IsNullOrEmpty(f.reason))
                    {
                        ShowBanner(f.reason, StatusLevel.Error);
                        _bannerUntil = Time.unscaledTime + ErrorBannerSeconds;
                    }
                    else Toast(f.reason);
                    break;
                case ErrorMsg e: if (!string.IsNullOrEmpty(e.message)) _hud.AddSystem(e.message, true); break;
                case ChatMsg c: _hud.AddChat(c.name ?? c.from, c.text, c.from != null && c.from == _net.PlayerId); break;
                case SystemMsg s: if (!string.IsNullOrEmpty(s.text)) _hud.AddSystem(s.text); break;
                case RosterMsg r:
                    OnlinePlayer[] players = r.players ?? Array.Empty<OnlinePlayer>();
                    _pause.SetPlayers("Players online: " + players.Length + "\n" + string.Join("\n", Array.ConvertAll(players, p => p.name)));
                    break;
                case VoiceMsg v: _voice.Receive(v); break;
            }
        }
    }
}
