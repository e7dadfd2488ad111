/*
 * Holds shared environment values (sun, wind, sea level, night and underwater blends) as static
 * fields that any code may write. PushGlobals packs them into four global shader vectors under
 * cached property IDs, so shaders see a change only after the next PushGlobals call.
 */
using UnityEngine;

namespace AlleTo.World {
  public static class EnvironmentState {
    public static float NightBlend;
    public static Vector3 SunDirection = new Vector3(-0.82f, 0.42f, -0.30f).normalized;
    public static Color SunColor = new Color(1f, 0.92f, 0.80f);
    public static Vector2 WindDirection = new Vector2(0.8f, -0.6f).normalized;
    public static float WindStrength = 0.3f;
    public static float WindGust;
    public static float SeaLevel;
    public static float UnderwaterBlend;
    public static double PhysicalWaterTimeSeconds = double.NaN;

    public static readonly int WindId = Shader.PropertyToID("_AlleToWind");
    public static readonly int SunId = Shader.PropertyToID("_AlleToSun");
    public static readonly int SunColorId = Shader.PropertyToID("_AlleToSunColor");
    public static readonly int EnvId = Shader.PropertyToID("_AlleToEnv");

    public static void PushGlobals() {
      // A near-zero wind vector cannot be normalized, so it falls back to +X; strength, gust and
      // both blends are clamped to 0..1 before upload.
      Vector2 wd = WindDirection.sqrMagnitude > 0.000001f ? WindDirection.normalized : new Vector2(1f, 0f);
      Shader.SetGlobalVector(WindId, new Vector4(wd.x, wd.y, Mathf.Clamp01(WindStrength), Mathf.Clamp01(WindGust)));
      Shader.SetGlobalVector(SunId, new Vector4(SunDirection.x, SunDirection.y, SunDirection.z, Mathf.Clamp01(NightBlend)));
      Shader.SetGlobalVector(SunColorId, new Vector4(SunColor.r, SunColor.g, SunColor.b, 1f));
      // z carries seconds since level load and w the quality tier as its enum number.
      Shader.SetGlobalVector(EnvId, new Vector4(SeaLevel, Mathf.Clamp01(UnderwaterBlend), Time.timeSinceLevelLoad, (float)GraphicsQuality.Tier));
    }
  }
}
