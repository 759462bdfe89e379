namespace CraftFromDrawersAndChests.Logic;

/// <summary>What becomes of a held craft; see <see cref="CraftPaymentRules.EvaluatePending"/>.</summary>
public enum PendingCraftOutcome
{
    /// <summary>The materials have not all landed yet; the hold stays.</summary>
    Wait,

    /// <summary>The whole cost is held, so the craft goes ahead.</summary>
    Complete,

    /// <summary>The materials did not land in time; the hold is dropped and nothing is crafted.</summary>
    Abandon
}
