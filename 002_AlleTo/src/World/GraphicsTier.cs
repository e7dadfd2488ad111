/*
 * Quality tiers ordered from Low to Ultra, so numeric comparisons follow that order.
 */
namespace AlleTo.World
{
    public enum GraphicsTier
    {
        Low, Medium, High, Ultra
    }
}
