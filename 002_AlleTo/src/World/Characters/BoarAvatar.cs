namespace AlleTo.World.Characters
{
    /// <summary>
    ///     A wild boar: the shared animal avatar built for the boar kind.
    /// </summary>
    internal sealed class BoarAvatar : AnimalAvatar
    {
        /// <summary>
        /// Everything comes from AnimalAvatar; this only selects the boar kind.
        /// </summary>
        public BoarAvatar(AvatarKit kit) : base(kit, "boar")
        {
        }
    }
}
