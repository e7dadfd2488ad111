using System;
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.Net;
using AlleTo.View;

namespace AlleTo.Game
{
    /// <summary>
    /// Other players and creatures are drawn by pure interpolation between server
    /// snapshots, with no prediction. Rendering runs behind the newest sample, so the
    /// render time falls between two samples that have already arrived.
    /// </summary>
    public sealed class RemoteEntities
    {
        private readonly IWorldView _view;
        private readonly Dictionary<string, Remote> _players = new Dictionary<string, Remote>();
        private readonly Dictionary<string, Remote> _creatures = new Dictionary<string, Remote>();
        /// <summary>
        /// Shared across both passes. It is cleared before each one, so the players pass and the
        /// creatures pass each see only their own ids.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();
        private readonly List<string> _remove = new List<string>();
        // Enough history to span a stalled frame.
        private const int MaxSamples = 32;

        public RemoteEntities(IWorldView view)
        {
            _view = view;
        }

        public int PlayerCount => _players.Count;
        public int CreatureCount => _creatures.Count;

        public void ApplySnapshot(SnapshotMsg msg)
        {
            double t = msg.serverTime;
            _seen.Clear();
            if (msg.players != null)
            {
                foreach (PlayerState p in msg.players)
                {
                    // Entries without an id are skipped. They are also not marked seen, so an
                    // existing remote that only appears with a null id is removed.
                    if (p == null || p.id == null) continue;
                    _seen.Add(p.id);
                    var sample = new Sample { T = t, X = p.x, Y = p.y, Z = p.z, Yaw = p.yaw, Anim = p.anim };
                    Remote r;
                    // A changed name or colour needs a new avatar.
                    if (_players.TryGetValue(p.id, out r) && (r.Name != p.name || r.Color != p.color))
                    {
                        // Recreated remotes restart their history from this sample, so the avatar
                        // snaps to it.
                        r.Dispose(); _players.Remove(p.id); r = null;
                    }
                    if (r == null)
                    {
                        IAvatar av = _view.CreatePlayerAvatar(p.name ?? "?",
                            GameSpace.ColorFromRgb(p.color), false);
                        r = new Remote(p.id, av, sample);
                        r.Name = p.name; r.Color = p.color;
                        _players[p.id] = r;
                    }
                    else r.Push(sample);
                    // Health is applied on every snapshot, including the one that creates the
                    // remote, so the first bar replaces the -1 placeholder.
                    SetPlayerHp(r, p.hp); // snapshots carry the health other players are drawn with
                    if (r.Held != p.held)
                    {
                        r.Held = p.held;
                        if (r.Avatar != null) r.Avatar.SetHeld(p.held);
                    }
                    if (r.Avatar != null)
                    {
                        r.Avatar.SetHeldLit(p.heldLit == true);
                        // Reload progress 0..1 over 1.5 s while reloading, -1 otherwise.
                        string phase = p.crossbow != null ? p.crossbow.phase : null;
                        float reload = phase == "reloading"
                            ? Math.Max(0f, Math.Min(1f, 1f - (float)((p.crossbow.readyAt - t) / 1500d)))
                            : -1f;
                        r.Avatar.SetCrossbow(phase == "loaded", reload);
                    }
                    if (r.Armor != p.armor)
                    {
                        r.Armor = p.armor;
                        if (r.Avatar != null) r.Avatar.SetArmor(p.armor);
                        // An armor change clears the cached items, so the item list is always
                        // re-sent after SetArmor.
                        r.ArmorItems = null;
                    }
                    // A null item list leaves the current items unchanged rather than clearing
                    // them.
                    if (p.armorItems != null && !SameItems(r.ArmorItems, p.armorItems))
                    {
                        r.ArmorItems = p.armorItems.ToArray();
                        if (r.Avatar != null) r.Avatar.SetArmorItems(r.ArmorItems);
                    }
                    string stance = GameConfig.IsStance(p.stance) ? p.stance : "stand";
                    if (r.Stance != stance)
                    {
                        r.Stance = stance;
                        if (r.Avatar != null) r.Avatar.SetStance(stance);
                    }
                }
            }
            // Must run before _seen is reused for creatures.
            RemoveUnseen(_players);

            _seen.Clear();
            if (msg.creatures != null)
            {
                foreach (CreatureState c in msg.creatures)
                {
                    if (c == null || c.id == null) continue;
                    _seen.Add(c.id);
                    var sample = new Sample { T = t, X = c.x, Y = c.y, Z = c.z, Yaw = c.yaw, Anim = c.anim };
                    Remote r;
                    if (_creatures.TryGetValue(c.id, out r) && r.Species != c.species)
                    {
                        r.Dispose(); _creatures.Remove(c.id); r = null;
                    }
                    if (r == null)
                    {
                        IAvatar av = _view.CreateCreatureAvatar(c.species);
                        _creatures[c.id] = new Remote(c.id, av, sample) { Species = c.species,
                            Skinned = c.skinned == true };
                    }
                    else
                    {
                        r.Skinned = c.skinned == true; r.Push(sample);
                    }
                }
            }
            RemoveUnseen(_creatures);
        }

        private void RemoveUnseen(Dictionary<string, Remote> map)
        {
            _remove.Clear();
            foreach (KeyValuePair<string, Remote> kv in map)
                if (!_seen.Contains(kv.Key)) _remove.Add(kv.Key);
            for (int i = 0; i < _remove.Count; i++)
            {
                // Keys are collected first because a dictionary cannot be modified while it is
                // being enumerated.
                map[_remove[i]].Dispose();
                map.Remove(_remove[i]);
            }
        }

        /// <summary>Runs every frame rather than on the fixed tick, so motion tracks
        /// the display.</summary>
        public void Update(float dt, double renderTimeMs)
        {
            foreach (Remote r in _players.Values) r.Update(renderTimeMs, dt);
            foreach (Remote r in _creatures.Values) r.Update(renderTimeMs, dt);
        }

        /// <summary>Stores the latest health and updates the avatar's bar when it
        /// changed.</summary>
        private static void SetPlayerHp(Remote e, int hp)
        {
            if (e.Hp == hp) return;
            e.Hp = hp;
            // Health is shown as a fraction of 100.
            if (e.Avatar != null) e.Avatar.SetHealth(hp / (float)GameConfig.PlayerMaxHp);
        }

        private static bool SameItems(string[] a, List<string> b)
        {
            // A null cached array never matches, so the first item list is always applied.
            if (a == null || b == null || a.Length != b.Count) return false;
            for (int i = 0; i < a.Length; i++)
                if (!string.Equals(a[i] ?? "", b[i] ?? "")) return false;
            return true;
        }

        /// <summary>Hit feedback for another player. It flashes the avatar and updates
        /// the health without waiting for a snapshot.</summary>
        public void OnPlayerHit(string id, int hp)
        {
            Remote e;
            if (id == null || !_players.TryGetValue(id, out e)) return;
            if (e.Avatar != null) e.Avatar.FlashHit();
            SetPlayerHp(e, hp);
        }

        /// <summary>Fills <paramref name="results"/> with one row per remote player.</summary>
        public void GetPlayers(List<PlayerInfo> results)
        {
            results.Clear();
            foreach (Remote r in _players.Values)
                results.Add(new PlayerInfo { Id = r.Id, Name = r.Name, Anim = r.Anim,
                    X = r.X, Y = r.Y, Z = r.Z, Hp = r.Hp });
        }

        public string PlayerName(string id)
        {
            Remote e;
            return id != null && _players.TryGetValue(id, out e) ? e.Name : null;
        }

        /// <summary>Flashes a creature's avatar when it is struck. This is presentation
        /// only.</summary>
        public void FlashCreature(string id)
        {
            Remote e;
            if (id != null && _creatures.TryGetValue(id, out e) && e.Avatar != null) e.Avatar.FlashHit();
        }

        public void GetCreatures(List<CreatureInfo> results)
        {
            results.Clear();
            foreach (Remote r in _creatures.Values)
                results.Add(new CreatureInfo { Id = r.Id, Species = r.Species, Anim = r.Anim,
                    X = r.X, Y = r.Y, Z = r.Z, Skinned = r.Skinned });
        }

        public string CreatureSpecies(string id)
        {
            Remote e;
            return id != null && _creatures.TryGetValue(id, out e) ? e.Species : null;
        }

        public void Clear()
        {
            foreach (Remote r in _players.Values) r.Dispose();
            foreach (Remote r in _creatures.Values) r.Dispose();
            _players.Clear();
            _creatures.Clear();
        }

        private struct Sample
        {
            public double T;
            public float X, Y, Z, Yaw;
            public string Anim;
        }

        private sealed class Remote
        {
            public readonly string Id;
            public readonly IAvatar Avatar;
            public string Name;
            public int Color;
            public string Species;
            /// <summary>Latest health from the server, -1 until the first snapshot.</summary>
            public int Hp = -1;
            /// <summary>Skinned flag from the creature's snapshot.</summary>
            public bool Skinned;
            public string Held;
            public string[] ArmorItems;
            public int Armor = -1;
            public string Stance;
            public float X, Y, Z, Yaw;
            public string Anim;

            private readonly List<Sample> _samples = new List<Sample>(MaxSamples + 1);

            public Remote(string id, IAvatar avatar, Sample first)
            {
                Id = id;
                Avatar = avatar;
                _samples.Add(first);
                X = first.X; Y = first.Y; Z = first.Z; Yaw = first.Yaw; Anim = first.Anim;
                if (Avatar != null) Avatar.SetPose(X, Y, Z, Yaw);
            }

            public void Push(Sample s)
            {
                // Out-of-order samples are dropped, which keeps the order sane. A
                // sample with the same time replaces the last one.
                Sample last = _samples[_samples.Count - 1];
                if (s.T <= last.T)
                {
                    if (s.T == last.T) _samples[_samples.Count - 1] = s;
                    return;
                }
                _samples.Add(s);
                // The history is capped at MaxSamples by dropping the oldest sample.
                if (_samples.Count > MaxSamples) _samples.RemoveAt(0);
            }

            public void Update(double renderTime, float dt)
            {
                List<Sample> q = _samples;

                // Discard everything the render clock has already passed. Keep one
                // sample as the left end of the segment the clock is still in.
                while (q.Count > 2 && q[1].T <= renderTime)
                    q.RemoveAt(0);

                Sample a = q[0];
                if (q.Count < 2 || renderTime <= a.T)
                {
                    // There is not enough history yet, or the clock is before the
                    // oldest sample. Hold there rather than invent a position.
                    SetPose(a.X, a.Y, a.Z, a.Yaw, a.Anim);
                }
                else
                {
                    Sample b = q[1];
                    if (renderTime >= b.T)
                    {
                        // The render clock is ahead of the data, so sit at the newest
                        // known position. Never extrapolate.
                        SetPose(b.X, b.Y, b.Z, b.Yaw, b.Anim);
                    }
                    else
                    {
                        // Push keeps times strictly increasing, so b.T - a.T is positive and never
                        // divides by zero.
                        float u = (float)((renderTime - a.T) / (b.T - a.T));
                        SetPose(
                            a.X + (b.X - a.X) * u,
                            a.Y + (b.Y - a.Y) * u,
                            a.Z + (b.Z - a.Z) * u,
                            a.Yaw + GameMath.AngleDelta(a.Yaw, b.Yaw) * u,
                            u < 0.5f ? a.Anim : b.Anim);
                    }
                }

                if (Avatar == null) return;
                Avatar.SetPose(X, Y, Z, Yaw);
                // The avatar plays the interpolated animation.
                Avatar.Animate(Anim ?? "idle", dt);
            }

            private void SetPose(float x, float y, float z, float yaw, string anim)
            {
                X = x; Y = y; Z = z; Yaw = yaw; Anim = anim;
            }

            public void Dispose()
            {
                if (Avatar != null) Avatar.Dispose();
            }
        }
    }
}
