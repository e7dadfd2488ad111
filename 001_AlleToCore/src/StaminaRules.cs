namespace AlleTo.Core
{
    // Stamina tuning, shared by the server (the one true debit - client stamina
    // is a prediction that gets reconciled against it) and the local-play host.
    public static class StaminaRules
    {
        // Horizontal metres -> stamina.
        const double SprintCostPerM = GameConfig.StaminaSprintCostPerMeter;
        const double StepUpCostPerM = GameConfig.StaminaClimbCostPerMeter;
        const double StepDownFactor = GameConfig.StaminaDownhillMultiplier;      // factor on the horizontal cost when descending past a 3% grade
        const double StepDownMinGrade = GameConfig.StaminaDownhillMinGrade;

        // Every move debits horizontal distance * SprintCostPerM, plus climbed
        // ground * StepUpCostPerM; descending steeper than a 3% grade scales the
        // horizontal cost by StepDownFactor. groundRise is the elevation gain
        // over horizontalDist horizontal metres; 0 or negative means level or
        // downhill.
        public static float SprintCost(float horizontalDist, float groundRise)
        {
            // A non-positive or NaN distance costs nothing; the negated test also catches NaN.
            if (!(horizontalDist > 0)) return 0;
            float cost = horizontalDist * (float)SprintCostPerM;
            // A corrupt rise is ignored rather than poisoning the cost.
            if (float.IsNaN(groundRise) || float.IsInfinity(groundRise)) return cost;
            // Climbing adds the rise itself: 10 m with a 2 m rise costs 5 + 2 = 7.
            if (groundRise > 0) return cost + groundRise * (float)StepUpCostPerM;
            // Descending only halves the cost past a 3% grade: 10 m with a 0.5 m drop costs 2.5; a
            // 0.2 m drop still costs 5.
            return -groundRise > horizontalDist * (float)StepDownMinGrade
                ? cost * (float)StepDownFactor
                : cost;
        }
    }
}
