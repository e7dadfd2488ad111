namespace AlleTo.Game
{
    /// <summary>
    /// What targeting asks RemoteEntities about a creature, without handing out a view type.
    /// PlayerInfo is the same kind of query struct for players.
    /// </summary>
    public struct CreatureInfo
    {
        /// <summary>
        /// Anim is compared to "dead" when picking a carcass to skin.
        /// </summary>
        public string Id, Species, Anim;
        public float X, Y, Z;
        public bool Skinned;
    }

    public struct PlayerInfo
    {
        public string Id, Name, Anim;
        public float X, Y, Z;
        public int Hp;
    }

    public enum AimKind
    {
        None, Tree, Creature, Player, Structure, Node
    }
}
