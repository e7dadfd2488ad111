namespace AlleTo.Game
{
    /// <summary>Movement input bundle. A struct, not a growing parameter list — swapping two
    /// booleans in a long list goes unnoticed.</summary>
    public struct MoveInput
    {
        /// <summary>
        /// Forward and Right are each treated as -1 to 1; on deck they are combined and clamped in
        /// length.
        /// </summary>
        public float Forward, Right;
        public bool Sprint, Jump, Crouch, Prone, Down;
    }
}
