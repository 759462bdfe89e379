namespace CraftFromDrawersAndChests.Logic;

/// <summary>How a craft or placement is paid for; see <see cref="CraftPaymentRules.Decide"/>.</summary>
public enum CraftPaymentAction
{
    /// <summary>The materials cannot be secured: nothing is pulled or consumed.</summary>
    Refuse,

    /// <summary>Nothing must be fetched, so the game's own path pays as usual.</summary>
    WholeCostOnHand,

    /// <summary>
    /// The plan is pulled and the craft held until the lines fetched from another player's chest
    /// land.
    /// </summary>
    PullAndHold
}
