/*
 * String keys for vegetation materials. Each constant's value equals its own name.
 */
namespace AlleTo.World
{
    public static class VegetationMaterials
    {
        public const string PineTrunk = "PineTrunk";
        public const string PineNeedles = "PineNeedles";
        public const string MeadowGrass = "MeadowGrass";
    }
}
