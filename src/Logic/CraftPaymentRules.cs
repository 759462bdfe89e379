namespace CraftFromDrawersAndChests.Logic;

/// <summary>
/// Pure decisions for paying a craft whose materials may still have to come from another
/// player's chest.
/// </summary>
public static class CraftPaymentRules
{
    /// <summary>How long a held craft waits for its fetched materials before it is dropped.</summary>
    public const float PendingTimeoutSeconds = 10f;

    /// <summary>
    /// How a craft is paid for, given the plan, the destination's room and how many of the plan's
    /// lines must be fetched from a chest that cannot hand over at once.
    /// </summary>
    public static CraftPaymentAction Decide(bool planFeasible, bool destinationAllows, int linesNeedingFetch)
    {
        // Nothing is pulled for a craft that could not be finished or would not fit.
        if (!planFeasible || !destinationAllows)
        {
            return CraftPaymentAction.Refuse;
        }

        // Lines that can be taken at once are taken when the game consumes the cost.
        if (linesNeedingFetch <= 0)
        {
            return CraftPaymentAction.WholeCostOnHand;
        }

        return CraftPaymentAction.PullAndHold;
    }

    /// <summary>
    /// What becomes of a held craft after <paramref name="secondsHeld"/> seconds of waiting.
    /// </summary>
    public static PendingCraftOutcome EvaluatePending(bool holdsWholeCost, float secondsHeld)
    {
        // A cost that has landed completes the craft even past the timeout.
        if (holdsWholeCost)
        {
            return PendingCraftOutcome.Complete;
        }

        return secondsHeld >= PendingTimeoutSeconds
            ? PendingCraftOutcome.Abandon
            : PendingCraftOutcome.Wait;
    }
}
