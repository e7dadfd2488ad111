using UnityEngine;

namespace AlleTo.World {
  /// <summary>Identity stamped on a player's placed world object.</summary>
  [DisallowMultipleComponent]
  public sealed class DeployableTag : MonoBehaviour {
    /// <summary>
    /// Both fields are plain public values with no validation here, so either may be null until
    /// set.
    /// </summary>
    public string Id;
    public string Type;
  }
}
