/*
 * Keeps one process-wide quality tier, starting at High, raises Changed only when Set receives a
 * different tier, and lets callers choose per-tier values with Pick.
 */
using System;
using UnityEngine;

namespace AlleTo.World {
  /// <summary>The global visual-quality tier.</summary>
  public static class GraphicsQuality {
    static GraphicsTier _tier = GraphicsTier.High;
    public static GraphicsTier Tier { get { return _tier; } }
    public static event Action<GraphicsTier> Changed;

    public static void Set(GraphicsTier tier) {
      if (tier == _tier) return;
      _tier = tier;
      if (Changed != null) Changed(tier);
    }

    /// <summary>Pick a quality-dependent value (e.g. texture resolution).</summary>
    public static T Pick<T>(T low, T medium, T high, T ultra) {
      switch (_tier) {
        case GraphicsTier.Low: return low;
        case GraphicsTier.Medium: return medium;
        case GraphicsTier.Ultra: return ultra;
        // Any tier not matched above, High included, yields the high value.
        default: return high;
      }
    }
  }
}
