namespace AlleTo.Core
{
    /// <summary>
    /// A structure as the world knows it once placed: the spec plus identity,
    /// owner, and durability.
    /// </summary>
    [System.Serializable]
    public sealed class StructureState : StructureSpec
    {
        /// <summary>
        /// StructureIndex keys on id, so adding another state with the same id replaces the earlier
        /// one.
        /// </summary>
        public string id;        // unique
        public string owner;     // player handle
        public float hp;
        public bool open;        // doorways only

        public StructureState() { }
    }
}
