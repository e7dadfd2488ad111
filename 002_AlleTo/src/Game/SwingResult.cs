/*
 * Lists the outcomes of a swing attempt, from success to each refusal.
 */
namespace AlleTo.Game
{
    public enum SwingResult
    {
        Cooldown, Swung, NeedHatchet, Tired, CantDamageStructure, Prone, NeedPickaxe
    }
}
