/*
 * Reads developer flags from the process command line once, in the static constructor, into
 * read-only fields for posing avatars and previewing the first-person weapon. Flag names are
 * matched case-insensitively. Value flags consume the following argument, and a repeated flag
 * overwrites the earlier one. Fields that are never set keep their initializers, so -1 marks an
 * unset 0-to-1 amount and null marks an unset string or yaw.
 */
using System;
using System.Globalization;

namespace AlleTo.World.Characters
{
    // Developer overrides are explicit process-argument verification controls.
    internal static class AvatarDevOverrides
    {
        public static readonly string Anim;
        public static readonly string Held;
        public static readonly string Stance;
        public static readonly float? Yaw;
        public static readonly float Phase = -1f;
        /// <summary>
        /// Split on commas with no trimming; if the flag is the last argument, this is a
        /// one-element array holding an empty string.
        /// </summary>
        public static readonly string[] Armor;
        /// <summary>
        /// Clamped to 0.1..10 when set: -avatarscale 25 gives 10, and -avatarscale 0 gives 0.1.
        /// </summary>
        public static readonly float Scale = 1f;
        // First-person weapon review (-vmshow, -vmaction, -vmcharge, -vmphase, -vmfirstperson, -vmpitch).
        public static readonly bool ViewmodelShow;
        // Crossbow reload amount from 0 to 1.
        public static readonly float CrossbowReload = -1f;
        public static readonly bool CrossbowLoaded;
        public static readonly float ViewmodelCharge = -1f;
        public static readonly string ViewmodelAction;
        public static readonly float ViewmodelPhase = -1f;
        public static readonly bool ViewmodelFirstPerson;
        public static readonly float ViewmodelPitch;

        static AvatarDevOverrides()
        {
            string[] raw;
            // If the arguments can't be read, every field keeps its initializer.
            try { raw = Environment.GetCommandLineArgs(); } catch { return; }
            for (var i = 0; i < raw.Length; i++)
            {
                var flag = raw[i].ToLowerInvariant();
                // Null when the flag is the last argument; the value is not lowercased, so its
                // case is kept.
                var value = i + 1 < raw.Length ? raw[i + 1] : null;
                switch (flag)
                {
                    // Value flags skip the next argument even if it is another flag or fails to
                    // parse, so "-avataranim -vmshow" stores "-vmshow" as Anim and never sets
                    // ViewmodelShow.
                    case "-avataranim": Anim = value; i++; break;
                    case "-avatarheld": Held = value ?? ""; i++; break;
                    case "-avatarstance": Stance = value; i++; break;
                    case "-avatarscale": float s; if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out s)) Scale = Math.Max(.1f, Math.Min(10f, s)); i++; break;
                    case "-avatararmor": Armor = (value ?? "").Split(','); i++; break;
                    case "-avataryaw": float y; if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) Yaw = y; i++; break;
                    case "-crossbowloaded": CrossbowLoaded = true; break;
                    case "-crossbowreload": float r; if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out r)) CrossbowReload = Math.Max(0f, Math.Min(1f, r)); i++; break;
                    case "-vmshow": ViewmodelShow = true; break;
                    // Also sets ViewmodelShow.
                    case "-vmfirstperson": ViewmodelFirstPerson = ViewmodelShow = true; break;
                    case "-vmpitch": float pitch; if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out pitch)) ViewmodelPitch = pitch; i++; break;
                    // Only the exact, case-sensitive text "throw" selects throw; anything else,
                    // including a missing value, gives "swing".
                    case "-vmaction": ViewmodelAction = value == "throw" ? "throw" : "swing"; i++; break;
                    case "-vmcharge": float c; if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out c)) ViewmodelCharge = Math.Max(0f, Math.Min(1f, c)); i++; break;
                    case "-vmphase": float vp; if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out vp)) ViewmodelPhase = Math.Max(0f, Math.Min(1f, vp)); i++; break;
                    case "-avatarphase": float p; if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out p)) Phase = Math.Max(0f, Math.Min(1f, p)); i++; break;
                }
            }
        }
    }
}
