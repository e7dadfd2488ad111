namespace AlleTo.Core
{
    /// <summary>
    /// A build request, independent of who placed it.
    /// </summary>
    [System.Serializable]
    public class StructureSpec
    {
        public string type;      // foundation | ceiling | edge types ...
        public string material;
        public int gx;
        public int gz;
        public float y;          // floor height for foundations and ceilings
        public string side;      // edge types only

        public StructureSpec() { }

        /// <summary>
        /// material is left null here, and side defaults to null for non-edge types.
        /// </summary>
        public StructureSpec(string type, int gx, int gz, float y, string side = null)
        {
            this.type = type;
            this.gx = gx;
            this.gz = gz;
            this.y = y;
            this.side = side;
        }

        /// <summary>
        /// A null side is omitted, so edge and non-edge types print differently.
        /// </summary>
        public override string ToString() =>
            $"{type}({gx},{gz}{(side != null ? "," + side : "")}) y={y}";
    }
}
