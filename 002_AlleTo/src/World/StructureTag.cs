using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// The id of a placed building piece, on the same object as the piece's colliders, so an
    /// aim ray's collider leads back to the structure.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StructureTag : MonoBehaviour
    {
        public string Id;
    }
}
