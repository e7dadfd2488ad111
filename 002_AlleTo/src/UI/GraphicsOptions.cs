using AlleTo.Game;
using UnityEngine;

namespace AlleTo.UI
{
    /// <summary>
    /// The player's graphics choice: Low / Medium / High / Ultra. Picking a tier switches the
    /// matching Unity quality level, passes the tier on to <see cref="World.GraphicsQuality"/>,
    /// and is remembered between runs. vSync stays as-is so the frame rate limit keeps working.
    /// </summary>
    public static class GraphicsOptions
    {
        /// <summary>
        /// The array index is the tier's integer value, and each name must match a Unity quality
        /// level name, ignoring case, for Apply to switch levels.
        /// </summary>
        public static readonly string[] Names = { "Low", "Medium", "High", "Ultra" };

        private const string PrefKey = "strait.graphics";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Init()
        {
            Apply(Initial());
        }

        private static World.GraphicsTier Initial()
        {
            // A launch option overrides the player's menu pick (dev option).
            if (TryParse(DevOptions.Graphics, out var fromCli)) return fromCli;
            // The stored value is clamped to 0..3, so a corrupt or out-of-range pref still maps to
            // a valid tier; with no stored value it falls back to High.
            return (World.GraphicsTier)Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, (int)World.GraphicsTier.High), 0, 3);
        }

        public static bool TryParse(string s, out World.GraphicsTier tier)
        {
            // On failure the out value is still High, matching the default used elsewhere.
            tier = World.GraphicsTier.High;
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < Names.Length; i++)
            {
                // Input is trimmed, so " ultra " matches Ultra.
                if (string.Equals(Names[i], s.Trim(), System.StringComparison.OrdinalIgnoreCase))
                { tier = (World.GraphicsTier)i; return true; }
            }
            return false;
        }

        public static void Choose(World.GraphicsTier tier)
        {
            // In AutoPlay (test runs) switching still takes effect, but the player's remembered
            // choice is left alone so the agent never clobbers the normal game settings.
            if (!DevOptions.AutoPlay) { PlayerPrefs.SetInt(PrefKey, (int)tier); PlayerPrefs.Save(); }
            Apply(tier);
        }

        public static void Apply(World.GraphicsTier tier)
        {
            // Switching quality levels can reset vSyncCount, so it is captured first and restored
            // afterwards.
            int vsync = QualitySettings.vSyncCount;
            string want = Names[(int)tier];
            string[] levels = QualitySettings.names;
            for (int i = 0; i < levels.Length; i++)
            {
                if (string.Equals(levels[i], want, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Only switch when the level differs, avoiding an expensive reapply of the
                    // same level.
                    if (QualitySettings.GetQualityLevel() != i)
                        QualitySettings.SetQualityLevel(i, applyExpensiveChanges: true);
                    // If no Unity level matches, the current level stays but the tier is still
                    // passed on below.
                    break;
                }
            }
            QualitySettings.vSyncCount = vsync;     // keep the frame-rate cap
            World.GraphicsQuality.Set(tier);
            Debug.Log($"[AlleTo] Graphics: {want} (quality level {QualitySettings.names[QualitySettings.GetQualityLevel()]})");
        }
    }
}
