/*
 * Turns game events into sounds on a pool of sixteen one-shot voices and four looping sources:
 * wind, foliage, surf and piano. Events arrive three ways. Intent queues action names for Update
 * to drain, Receive reacts to server messages by comparing them with remembered creature, player,
 * vessel, structure and health state, and Tick follows the local player's movement and schedules
 * bird and animal calls. Every one-shot sound goes through Play, which throttles repeats, picks a
 * clip variant and takes the first idle voice. Update reapplies bus volumes each frame and fades
 * the loops, and the listener position stored by Tick scales most world sounds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.Net;
using UnityEngine;

namespace AlleTo.Game
{
    /// The game soundscape. Pure rules decide what is heard (Core.AudioRules); this
    /// class only plays clips with small natural variation and level-aware ambience.
    public sealed class GameSound : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the newest instance and cleared in OnDestroy only while it still points
        /// to that instance.
        /// </summary>
        public static GameSound Instance { get; private set; }
        /// <summary>
        /// Caches each load result per resource name, null included, so a missing clip is looked up
        /// in Resources only once.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Holds the last variant number played per cue and passes it back to AudioRules.Variant; a
        /// cue that has never played passes -1.
        /// </summary>
        private readonly Dictionary<string, int> _variants = new Dictionary<string, int>();
        /// <summary>
        /// Holds the unscaled time each cue last started on a voice, which drives the 0.1 s repeat
        /// throttle in Play.
        /// </summary>
        private readonly Dictionary<string, float> _last = new Dictionary<string, float>();
        /// <summary>
        /// The queue is concurrent so Intent may be called from any thread; only Update drains it,
        /// on the main thread.
        /// </summary>
        private readonly ConcurrentQueue<string> _intents = new ConcurrentQueue<string>();
        private readonly Dictionary<string, StructureState> _structures = new Dictionary<string, StructureState>();
        private readonly AudioSource[] _voices = new AudioSource[16];
        /// <summary>
        /// Gain and bus choice are stored per voice index when the voice starts, so Update can
        /// rescale a playing sound when bus levels change.
        /// </summary>
        private readonly float[] _voiceGains = new float[16];
        private readonly bool[] _voiceAmbient = new bool[16];
        private AudioSource _wind, _foliage, _surf, _piano;
        private List<CreatureState> _creatures = new List<CreatureState>();
        private List<PlayerState> _players = new List<PlayerState>();
        private Dictionary<string, float> _vesselHp = new Dictionary<string, float>();
        /// <summary>
        /// Holds the listener position from the last Tick and the unscaled times when the next
        /// animal call, bird call and footstep are allowed.
        /// </summary>
        private float _x, _y, _z, _animalAt, _birdAt, _stepAt;
        private bool _grounded = true;
        private string _anim = "idle";
        /// <summary>
        /// Stays null until a StatsMsg arrives, and again after a respawn or reset, so the first
        /// reading is never treated as damage.
        /// </summary>
        private int? _hp;
        private bool _active, _swimming;

        /// <summary>
        /// Missing settings default to 0 for music, 0.45 for ambience and 0.7 for any other bus, so
        /// the piano loop stays silent until music is raised.
        /// </summary>
        public static float Volume(string bus) =>
            Mathf.Clamp01(PlayerPrefs.GetFloat("colonize.audio." + bus, bus == "music" ? 0f : bus == "ambience" ? 0.45f : 0.7f));

        public static void SetVolume(string bus, float value)
        {
            // The change is saved at once, and playing voices and loops pick it up on the next
            // Update.
            PlayerPrefs.SetFloat("colonize.audio." + bus, Mathf.Clamp01(value));
            PlayerPrefs.Save();
        }

        private void Awake()
        {
            Instance = this;
            // All sixteen voices and the four loops are created once on this game object. The
            // loops start at volume zero and Update fades them toward their targets.
            for (var i = 0; i < _voices.Length; i++) _voices[i] = Source();
            _wind = Loop("wind");
            _foliage = Loop("foliage");
            _surf = Loop("surf");
            _piano = Loop("piano");
        }
        private AudioSource Source()
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // A spatial blend of 0 makes every source 2D, so distance is applied only through the
            // gains that At computes.
            source.spatialBlend = 0;
            return source;
        }
        private AudioClip Clip(string cue)
        {
            if (!_clips.TryGetValue(cue, out var clip))
            {
                clip = Resources.Load<AudioClip>("Audio/" + cue);
                _clips[cue] = clip;
            }
            return clip;
        }
        private AudioSource Loop(string cue)
        {
            var source = Source();
            source.clip = Clip(cue);
            source.loop = true;
            source.volume = 0;
            // When the clip is missing, the source stays stopped; Update still adjusts its volume
            // without effect.
            if (source.clip != null) source.Play();
            return source;
        }
        public void Intent(string action) => _intents.Enqueue(action);

        private void Update()
        {
            // Drains every action queued since the last frame through AudioRules.ActionCue; Play
            // ignores a null cue.
            while (_intents.TryDequeue(out var action))
                Play(AudioRules.ActionCue(action));
            var effects = Volume("effects");
            // While inactive the ambience level is 0, so ambient voices and the wind, foliage and
            // surf loops fade out, while effects and music keep their levels.
            var ambience = _active ? Volume("ambience") : 0f;
            for (var i = 0; i < _voices.Length; i++)
                _voices[i].volume = _voiceGains[i] * (_voiceAmbient[i] ? ambience : effects);
            // Smoothing is frame-rate independent. At 60 fps, dt ≈ 0.0167 gives blend ≈ 0.049, and
            // each loop closes about 63% of the gap to its target every third of a second.
            var blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 3f);
            _wind.volume = Mathf.Lerp(_wind.volume, ambience * 0.65f, blend);
            _foliage.volume = Mathf.Lerp(_foliage.volume, ambience * 0.35f, blend);
            // Surf fades with height: y = 0 gives the full 0.55 × ambience, |y| = 6 gives half of
            // that, and |y| of 12 or more gives silence.
            _surf.volume = Mathf.Lerp(_surf.volume, ambience * Mathf.Clamp01(1 - Mathf.Abs(_y) / 12f) * 0.55f, blend);
            _piano.volume = Mathf.Lerp(_piano.volume, Volume("music") * 0.65f, blend);
        }

        public void Play(string cue, float gain = 1, bool ambient = false)
        {
            // Requests quieter than 0.02 are dropped before taking a voice. At returns 0 beyond 40
            // units, so distant events make no sound.
            if (cue == null || gain < 0.02f) return;
            var now = Time.unscaledTime;
            // The same cue is not restarted within 0.1 s of its last start, so a burst of
            // identical messages does not stack.
            if (_last.TryGetValue(cue, out var last) && now - last < 0.1f) return;
            var count = AudioRules.VariantCount(cue);
            var variant = _variants.TryGetValue(cue, out var used) ? used : -1;
            var resource = AudioRules.Variant(cue, count, variant, UnityEngine.Random.value);
            // Falls back to the bare cue resource when the chosen variant has no clip.
            var clip = Clip(resource) ?? Clip(cue);
            if (clip == null) return;
            // The bare cue counts as variant 0; otherwise the text after the cue name and one more
            // character is parsed. For example, resource "wood_3" for cue "wood" stores 3.
            _variants[cue] = resource == cue ? 0 : int.Parse(resource.Substring(cue.Length + 1));
            // Takes the first idle voice. When all sixteen are busy the sound is dropped and _last
            // is left unchanged, so an immediate retry is not throttled.
            for (var i = 0; i < _voices.Length; i++) if (!_voices[i].isPlaying)
            {
                _last[cue] = now;
                _voiceGains[i] = gain;
                _voiceAmbient[i] = ambient;
                _voices[i].clip = clip;
                // A random pitch within ±4% keeps repeated clips from sounding identical.
                _voices[i].pitch = UnityEngine.Random.Range(0.96f, 1.04f);
                _voices[i].volume = gain * Volume(ambient ? "ambience" : "effects");
                _voices[i].Play();
                return;
            }
        }
        /// <summary>
        /// Gain is the square of a linear falloff over horizontal distance. For example, d = 20
        /// gives (1 − 0.5)² = 0.25, and d = 40 or more gives 0.
        /// </summary>
        private float At(float x, float z)
        {
            var d = Mathf.Sqrt((x - _x) * (x - _x) + (z - _z) * (z - _z));
            var g = Mathf.Clamp01(1f - d / 40f);
            return g * g;
        }
        /// <summary>
        /// An event with no cause gives 0 and is silent. The local player gives 1, another player
        /// gives the gain at that player's position, and an unknown id gives 0.
        /// </summary>
        private float By(string id, string self) =>
            string.IsNullOrEmpty(id) ? 0 : id == self ? 1 : _players.Find(v => v.id == id) is PlayerState p ? At(p.x, p.z) : 0;

        public void Receive(ServerMessage message, string self)
        {
            switch (message)
            {
                case SnapshotMsg s:
                    // Snapshots replace the creature and player lists wholesale. Vessel health is
                    // rebuilt on each snapshot, so vessels missing from it are forgotten, and
                    // "wood" plays only when a known vessel's hp drops.
                    _creatures = s.creatures ?? new List<CreatureState>();
                    _players = s.players ?? new List<PlayerState>();
                    var hp = new Dictionary<string, float>();
                    if (s.vessels != null) foreach (var v in s.vessels)
                    {
                        if (_vesselHp.TryGetValue(v.id, out var prev) && v.hp < prev) Play("wood", At(v.x, v.z));
                        hp[v.id] = v.hp;
                    }
                    _vesselHp = hp;
                    break;
                case TreeUpdateMsg m: Play(AudioRules.ImpactCue(m.t, m.by != null), By(m.by, self)); break;
                case NodeUpdateMsg m: Play(AudioRules.ImpactCue(m.t, m.by != null), By(m.by, self)); break;
                // Plays "flesh" at the attacker's gain and, when the creature is known from the
                // last snapshot, also plays its species call at the creature's position.
                case CreatureHitMsg m: Play("flesh", By(m.by, self));
                    { if (_creatures.Find(v => v.id == m.id) is CreatureState c) Play(AudioRules.AnimalCue(c.species), At(c.x, c.z)); }
                    break;
                case PlayerHitMsg m: Play("flesh", By(m.by, self)); break;
                case BushUpdateMsg m: Play("gather", By(m.by, self)); break;
                case StructurePlacedMsg m: _structures[m.s.id] = m.s; Play("build", At(m.s.gx * GameConfig.BuildCell, m.s.gz * GameConfig.BuildCell)); break;
                case DeployablePlacedMsg m: Play("build", At(m.d.x, m.d.z)); break;
                case StructuresMsg m: if (m.list != null) foreach (var s in m.list) _structures[s.id] = s; break;
                case StructureUpdatedMsg m:
                    // A damage sound plays only when hp falls below the remembered value; an
                    // unknown structure is just stored. A null or "wood" material sounds as wood,
                    // and any other material sounds as stone.
                    if (_structures.TryGetValue(m.s.id, out var old) && m.s.hp < old.hp)
                        Play(m.s.material == null || m.s.material == "wood" ? "wood" : "stone", At(m.s.gx * GameConfig.BuildCell, m.s.gz * GameConfig.BuildCell));
                    _structures[m.s.id] = m.s;
                    break;
                case StructureRemovedMsg m:
                    // Only removals with reason "destroyed" of a known structure make a sound. The
                    // entry is removed for any reason.
                    if (m.reason == "destroyed" && _structures.TryGetValue(m.id, out var broken))
                        Play(broken.material == null || broken.material == "wood" ? "wood" : "stone", At(broken.gx * GameConfig.BuildCell, broken.gz * GameConfig.BuildCell));
                    _structures.Remove(m.id);
                    break;
                case ProjectileMsg m: Play(m.item == "arrow" ? "bow" : "swing", At(m.x, m.z)); break;
                // Only projectiles that end without a hit sound, at 40% of the distance gain.
                case ProjectileEndMsg m: if (m.hit == null) Play("stone", At(m.x, m.z) * 0.4f); break;
                case DiedMsg _: Play("death", 1); break;
                case RespawnMsg _: _hp = null; Play("respawn", 1); break;
                // "hurt" plays only when hp is lower than the previous reading.
                case StatsMsg m: if (_hp is int was && m.hp < was) Play("hurt", 1); _hp = m.hp; break;
            }
        }
        /// <summary>
        /// Returns to a silent, inactive state for a new world. The loops keep running but ambience
        /// fades because _active is false, music is untouched, and the bird, animal and step timers
        /// keep their values.
        /// </summary>
        public void ResetWorld()
        {
            _active = false;
            _grounded = true;
            _hp = null;
            _anim = "idle";
            _swimming = false;
            _creatures = new List<CreatureState>();
            _players = new List<PlayerState>();
            _structures.Clear();
            _vesselHp.Clear();
            while (_intents.TryDequeue(out _)) { }
            foreach (var voice in _voices) voice.Stop();
        }

        public void Tick(PlayerController p, bool active)
        {
            // Meant to run once per frame. Each check compares the player with the state stored at
            // the end of the last tick, so transitions are detected only by that order.
            _active = active;
            _x = p.X;
            _y = p.Y;
            _z = p.Z;
            if (!active)
            {
                _anim = "idle";
                // While inactive only position and ground state are tracked, so activation while
                // airborne can still trigger a landing sound.
                _grounded = p.OnGround;
                return;
            }
            var now = Time.unscaledTime;
            // Both entering and leaving water play "splash".
            if (p.Swimming != _swimming) Play("splash");
            if (p.Anim == "jump" && _anim != "jump") Play("jump");
            // A landing is airborne last tick, grounded now and not swimming.
            if (!_grounded && p.OnGround && !p.Swimming) Play(p.FootstepCue, 0.65f);
            if (p.OnGround || p.Swimming)
            {
                if ((p.Anim == "walk" || p.Anim == "run" || p.Anim == "swim") && now > _stepAt)
                {
                    Play(p.Swimming ? "splash" : p.FootstepCue, 0.35f);
                    // The next step is allowed 0.32 s later when running, and 0.53 s later for
                    // walking or swimming.
                    _stepAt = now + (p.Anim == "run" ? 0.32f : 0.53f);
                }
            }
            // _birdAt starts at 0, so the first bird call plays on the first active tick, then
            // again every 18–36 s on the ambience bus.
            if (now > _birdAt)
            {
                Play("birds", 0.45f, true);
                _birdAt = now + UnityEngine.Random.Range(18f, 36f);
            }
            if (now > _animalAt)
            {
                // Candidates are living creatures with gain above 0.02, which needs (1 − d/40)² >
                // 0.02, so d < about 34.3 units. The timer is rearmed even when no creature is
                // heard.
                var heard = _creatures.FindAll(c => c.hp > 0 && At(c.x, c.z) > 0.02f);
                if (heard.Count > 0)
                {
                    var c = heard[UnityEngine.Random.Range(0, heard.Count)];
                    Play(AudioRules.AnimalCue(c.species), At(c.x, c.z) * 0.7f);
                }
                _animalAt = now + UnityEngine.Random.Range(14f, 28f);
            }
            _anim = p.Anim;
            _swimming = p.Swimming;
            _grounded = p.OnGround;
        }
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
