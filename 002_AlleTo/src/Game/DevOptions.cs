using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlleTo.Game {
    /// <summary>
    /// Command-line switches used only to look at the game, launching straight
    /// into a session and taking a picture of the screen. They change nothing
    /// about how the game is played. `-chat Hello there` sends a chat line
    /// after joining.
    /// </summary>
    public static class DevOptions {
        public static readonly bool AutoPlay;
        public static readonly string Name;
        public static readonly string Server;

        /// <summary>Set the time of day to this fraction of a day instead of following the real clock, for looking at the sky.</summary>
        public static readonly float? TimeOfDay;
        /// <summary>Save a picture of the screen to this path.</summary>
        public static readonly string Screenshot;
        /// <summary>
        /// Open the craft screen already showing this category instead of the first one.
        /// </summary>
        public static readonly string CraftCategory;
        /// <summary>
        /// Turns on a check of the interface sounds.
        /// </summary>
        public static readonly bool AudioUiProbe;
        /// <summary>How many seconds to wait after startup before taking the picture, for the sky or a fire to catch up.</summary>
        public static readonly float ScreenshotDelay = 8f;
        /// <summary>Close the game after the picture is taken, for the jobs that only need to look at it.</summary>
        public static readonly bool QuitAfterScreenshot;
        /// <summary>Chat lines to send once the session is up.</summary>
        public static readonly string[] Chat = new string[0];
        /// <summary>After the session is up, walk for this many seconds.</summary>
        public static readonly float AutoWalkSeconds;
        /// <summary>After the session is up, dive for this many seconds.</summary>
        public static readonly float AutoDiveSeconds;
        /// <summary>Carry a raft after joining, for a pass that looks at the water.</summary>
        public static readonly bool AutoRaft;
        /// <summary>
        /// These two are writable and start at -1; nothing shown here sets them.
        /// </summary>
        public static float AutoDiveUntil = -1f;
        public static float AutoWalkUntil = -1f;

        /// <summary>Aim the camera only, left where the run already is when left out.</summary>
        public static readonly float? CamYawDeg;
        public static readonly float? CamPitchDeg;
        public static readonly float? CamDistance;
        /// <summary>Put the eye where the body's is instead of sitting back behind it.</summary>
        public static readonly bool FirstPerson;
        /// <summary>Draw no HUD, for a frame of the world alone.</summary>
        public static readonly bool HideHud;
        /// <summary>Size the picture is taken at, rather than whatever the screen's own buffer happens to make.</summary>
        public static readonly int ShotWidth = 1600;
        public static readonly int ShotHeight = 900;
        /// <summary>How many frames to draw and time, at most 2000.</summary>
        public static readonly int BenchmarkFrames;
        /// <summary>One rendering-quality setting by its component ordinals, &quot;2,0,0,1,1,1,1&quot;, for measuring what each setting costs.</summary>
        public static readonly string Graphics;

        static DevOptions() {
            string[] args;
            // If the arguments cannot be read, every option keeps its default.
            try { args = Environment.GetCommandLineArgs(); } catch { return; }
            var chat = new List<string>();
            for (int i = 0; i < args.Length; i++) {
                // Switches match regardless of case; their values keep their case.
                string a = args[i].ToLowerInvariant();
                // Null at the end of the list, so a switch given last with no value reads null.
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (a) {
                    case "-autoplay": AutoPlay = true; break;
                    case "-autoraft": AutoRaft = true; break;
                    // Each switch that takes a value skips that value, even when it did not parse,
                    // so it is not read as a switch.
                    case "-name": Name = next; i++; break;
                    case "-server": Server = next; i++; break;
                    case "-timeofday": {
                        float d;
                        if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                            TimeOfDay = d - (float)Math.Floor(d);
                        i++;
                        break;
                    }
                    case "-screenshot": Screenshot = next; i++; break;
                    case "-audiouiprobe": AudioUiProbe = true; break;
                    case "-craftcategory": CraftCategory = next; i++; break;
                    case "-screenshotdelay": {
                        float d;
                        // Negative delays are raised to zero.
                        if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) ScreenshotDelay = Math.Max(0f, d);
                        i++;
                        break;
                    }
                    case "-quitafterscreenshot": QuitAfterScreenshot = true; break;
                    case "-autowalk": {
                        float d;
                        if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) AutoWalkSeconds = Math.Max(0f, d);
                        i++;
                        break;
                    }
                    case "-autodive": {
                        float d;
                        if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) AutoDiveSeconds = Math.Max(0f, d);
                        i++;
                        break;
                    }
                    // Camera values are taken as given with no range check.
                    case "-camyaw": { float d; if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) CamYawDeg = d; i++; break; }
                    case "-campitch": { float d; if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) CamPitchDeg = d; i++; break; }
                    case "-camdist": { float d; if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) CamDistance = d; i++; break; }
                    case "-firstperson": FirstPerson = true; break;
                    case "-hidehud": HideHud = true; break;
                    // Frames are held to 0..2000; 5000 becomes 2000 and -1 becomes 0.
                    case "-benchmark": { int n; if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) BenchmarkFrames = Math.Max(0, Math.Min(2000, n)); i++; break; }
                    // Width is held to 64..7680, so 10000 becomes 7680.
                    case "-shotwidth": { int n; if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) ShotWidth = Math.Max(64, Math.Min(7680, n)); i++; break; }
                    // Height is held to 64..4320.
                    case "-shotheight": { int n; if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) ShotHeight = Math.Max(64, Math.Min(4320, n)); i++; break; }
                    case "-graphics": Graphics = next; i++; break;
                    case "-chat":
                        // Each -chat adds one line in order; an empty or missing value is skipped
                        // but its slot is still stepped past.
                        if (!string.IsNullOrEmpty(next)) chat.Add(next);
                        i++;
                        break;
                }
            }
            // Chat becomes an array only after the whole line is read, so it is never seen half
            // built.
            Chat = chat.ToArray();
        }
    }
}
