/*
 * Holds an axis-aligned box as minimum and maximum bounds on X, Y and Z.
 */
namespace AlleTo.Core;

public struct Box
{
    public float MinX;
    public float MaxX;
    public float MinY;
    public float MaxY;
    public float MinZ;
    public float MaxZ;
}
