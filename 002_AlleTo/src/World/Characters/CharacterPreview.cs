/*
 * Reads preview flags from the process command line once, in the static constructor. Attach adds
 * this component to the local player's root only when at least one flag was set, and creates the
 * requested creature avatars and armored player avatars. Each LateUpdate stands those avatars in
 * rows relative to the player's flattened facing, drops them onto the ground by raycast and plays
 * the chosen animation. When -charcam parsed, it also places the main camera around the chosen
 * anchor. OnDestroy disposes every avatar this component created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AlleTo.Net;
using AlleTo.View;
using UnityEngine;

namespace AlleTo.World.Characters
{
    /// <summary>Dev-only stage for the creature rigs: roster creatures spawned beside the player so you can
    /// evaluate the model and test its animations; `-charcam dist,height,yaw,lookHeight[,fov]` + `-chartarget`
    /// to frame a shot. Armor avatars stand on site too (-charlineup): the shared IAvatar seam means a player
    /// avatar and a creature mount exactly the same way. Absent the flags it attaches nothing and the game
    /// plays as normal.</summary>
    internal sealed class CharacterPreview : MonoBehaviour
    {
        private readonly List<IAvatar> _creatures = new List<IAvatar>();
        private readonly List<IAvatar> _lineup = new List<IAvatar>();
        private AvatarKit _kit;
        private Transform _player;

        /// <summary>
        /// Stays null unless -charcam yields at least four parseable numbers, so camera control is
        /// all or nothing; a fifth number sets the field of view.
        /// </summary>
        private static readonly float[] Cam = null;     // dist,height,yawDeg,lookHeight[,fov]
        private static readonly string Target = "player";
        private static readonly string[] Creatures = null; // -charpreview boar,fish,wolf,...
        private static readonly string CreatureAnim = "idle";
        private static readonly float CreatureYaw = 90f;
        private static readonly string[][] Lineup = null;  // -charlineup item,csv|item,csv...
        private static readonly string LineupAnim = "idle";
        private static readonly string LineupHeld = "";
        private static readonly bool HidePlayer = false;
        private static readonly Color[] LineupColors = {
            new Color(0.16f,0.62f,0.56f), new Color(0.91f,0.44f,0.32f), new Color(0.27f,0.48f,0.62f),
            new Color(0.96f,0.64f,0.38f), new Color(0.55f,0.36f,0.6f), new Color(0.9f,0.8f,0.4f) };

        static CharacterPreview()
        {
            string[] a;
            // If the command line can't be read, every setting keeps its default and Any stays
            // false, so Attach adds nothing.
            try { a = Environment.GetCommandLineArgs(); } catch { return; }
            for (int i = 0; i < a.Length; i++)
            {
                var flag = a[i].ToLowerInvariant();
                // Each value flag advances i past the following argument even when that argument
                // is missing; a missing value falls back to the default shown in its case.
                var next = i + 1 < a.Length ? a[i + 1] : null;
                switch (flag)
                {
                    case "-charcam":
                    {
                        var nums = new List<float>();
                        var parts = (next ?? "").Split(',');
                        for (int k = 0; k < parts.Length; k++)
                        {
                            float v;
                            // Invariant culture makes "2.5" parse the same on every locale;
                            // unparseable pieces are skipped, so "3,x,1.6,0,1.2" still yields four
                            // numbers.
                            if (float.TryParse(parts[k], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                                nums.Add(v);
                        }
                        if (nums.Count >= 4) Cam = nums.ToArray();
                        i++; break;
                    }
                    case "-chartarget": Target = (next ?? "player").ToLowerInvariant(); i++; break;
                    case "-charpreview": Creatures = (next ?? "").Split(','); i++; break;
                    case "-charpreviewanim": CreatureAnim = next ?? "idle"; i++; break;
                    case "-charpreviewyaw": { float yaw; if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out yaw)) CreatureYaw = yaw; i++; break; }
                    case "-charlineup":
                    {
                        var sets = (next ?? "").Split('|');
                        Lineup = new string[sets.Length][];
                        // Each "|" group is one avatar's armor item list, e.g. "a,b|c" gives two
                        // lineup avatars wearing {a,b} and {c}.
                        for (int s = 0; s < sets.Length; s++) Lineup[s] = sets[s].Split(',');
                        i++; break;
                    }
                    case "-charlineupanim": LineupAnim = next ?? "idle"; i++; break;
                    case "-charlineupheld": LineupHeld = next ?? ""; i++; break;
                    // The only flag that takes no value, so i is not advanced.
                    case "-charhideplayer": HidePlayer = true; break;
                }
            }
        }

        /// <summary>
        /// -chartarget and the animation, yaw and held flags alone don't count, since they only
        /// adjust what these flags enable.
        /// </summary>
        private static bool Any { get { return Cam != null || Creatures != null || Lineup != null || HidePlayer; } }

        public static void Attach(AvatarKit kit, PlayerAvatar local)
        {
            if (!Any || kit == null || local == null) return;
            // Living on the player's root, the component is destroyed with the player, which runs
            // OnDestroy.
            var p = local.Root.AddComponent<CharacterPreview>();
            p._kit = kit;
            p._player = local.Root.transform;
            if (HidePlayer) local.DevForceHide();
            if (Creatures != null)
                for (int i = 0; i < Creatures.Length; i++)
                {
                    // Names are trimmed and lower-cased; unknown names are ignored, and a repeated
                    // name adds another avatar.
                    var c = Creatures[i].Trim().ToLowerInvariant();
                    if (c == "boar") p._creatures.Add(new BoarAvatar(kit));
                    else if (c == "fish") p._creatures.Add(new FishAvatar(kit));
                    else if (c == "wolf" || c == "bear" || c == "deer" || c == "hare" || c == "goat") p._creatures.Add(new WildlifeAvatar(kit, c));
                }
            if (Lineup != null)
                for (int i = 0; i < Lineup.Length; i++)
                {
                    // Colors cycle, so a seventh lineup avatar reuses the first color.
                    var av = new PlayerAvatar(kit, "", LineupColors[i % LineupColors.Length], false, true);
                    av.SetArmorItems(Lineup[i]);
                    av.SetHeld(LineupHeld);
                    p._lineup.Add(av);
                }
        }

        private static float GroundY(Vector3 p, float fallback)
        {
            RaycastHit h;
            // Casts from 30 units above the point straight down for 80 units against every layer,
            // ignoring triggers, so ground from 30 above to 50 below is found; with no hit the
            // caller's fallback is used.
            if (Physics.Raycast(new Vector3(p.x, p.y + 30f, p.z), Vector3.down, out h, 80f, ~0, QueryTriggerInteraction.Ignore))
                return h.point.y;
            return fallback;
        }

        private void LateUpdate()
        {
            if (_player == null) return;
            // Delta time is capped at 0.1 s so a frame hitch doesn't jump animations far ahead.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            // Facing is flattened to the horizontal plane; if it is near vertical, world forward
            // is used instead of normalizing a near-zero vector.
            var f = _player.forward; f.y = 0f; f = f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, f);
            var yaw = Quaternion.LookRotation(f);

            for (int i = 0; i < _creatures.Count; i++)
            {
                // Creatures stand 2.5 units ahead of the player, spaced 1.6 units to the right:
                // the third sits at forward 2.5, right 3.2.
                var p = _player.position + f * 2.5f + right * (i * 1.6f);
                p.y = GroundY(p, _player.position.y);
                if (_creatures[i] is FishAvatar) p.y += 0.9f; // swims above the ground
                // Each creature takes the player's facing turned by CreatureYaw, 90 degrees unless
                // -charpreviewyaw sets it.
                _creatures[i].Root.transform.SetPositionAndRotation(p, yaw * Quaternion.Euler(0f, CreatureYaw, 0f));
                _creatures[i].Animate(CreatureAnim, dt);
            }
            for (int i = 0; i < _lineup.Count; i++)
            {
                // Lineup avatars stand in a line to the player's right at 0.9-unit steps, the
                // first at 0.9, facing the player's way.
                var p = _player.position + right * (0.9f * (i + 1));
                p.y = GroundY(p, _player.position.y);
                _lineup[i].Root.transform.SetPositionAndRotation(p, yaw);
                _lineup[i].Animate(LineupAnim, dt);
            }

            if (Cam == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            var anchor = _player;
            var anchorPos = _player.position;
            // Any other target is matched case-insensitively against each creature root's
            // GameObject name; with no match the camera stays on the player. For "lineup" it
            // centers on the midpoint between the player and the last lineup avatar but keeps the
            // player's facing.
            if (Target != "player" && Target != "lineup")
            {
                foreach (var c in _creatures)
                    if (string.Equals(c.Root.name, Target, StringComparison.OrdinalIgnoreCase))
                    {
                        anchor = c.Root.transform;
                        anchorPos = anchor.position;
                        break;
                    }
            }
            else if (Target == "lineup" && _lineup.Count > 0)
                anchorPos = (_player.position + _lineup[_lineup.Count - 1].Root.transform.position) * 0.5f;

            // The camera orbits relative to the anchor's flattened facing: yaw 0 puts it along af,
            // 90 to its right. E.g. Cam = 3,1.6,0,1.2 places it 3 units ahead and 1.6 up, looking
            // at a point 1.2 above the anchor.
            var af = anchor.forward; af.y = 0f; af = af.sqrMagnitude > 1e-6f ? af.normalized : Vector3.forward;
            var aright = Vector3.Cross(Vector3.up, af);
            float yr = Cam[2] * Mathf.Deg2Rad;
            var dir = af * Mathf.Cos(yr) + aright * Mathf.Sin(yr);
            var look = anchorPos + Vector3.up * Cam[3];
            var camPos = anchorPos + dir * Cam[0] + Vector3.up * Cam[1];
            cam.transform.SetPositionAndRotation(camPos, Quaternion.LookRotation(look - camPos));
            if (Cam.Length > 4) cam.fieldOfView = Cam[4];
            cam.nearClipPlane = 0.03f; // close-up framing with the avatar fully in shot
        }

        private void OnDestroy()
        {
            // Each avatar created in Attach is disposed when this component goes away.
            foreach (var c in _creatures) c.Dispose();
            foreach (var c in _lineup) c.Dispose();
            _creatures.Clear();
            _lineup.Clear();
        }
    }
}
