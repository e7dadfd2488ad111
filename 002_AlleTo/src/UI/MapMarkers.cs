/*
 * Value structs for map markers: deployables are placed by float X and Z, structures by integer Gx
 * and Gz plus a Side string, and both carry a Mine flag.
 */
namespace AlleTo.UI
{
    public struct MapDeployable
    {
        public string Type;
        public float X;
        public float Z;
        public bool Mine;
    }

    public struct MapStructure
    {
        public string Type;
        public int Gx;
        public int Gz;
        public string Side;
        public bool Mine;
    }
}
