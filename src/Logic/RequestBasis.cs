namespace CraftFromDrawersAndChests.Logic;

/// <summary>What a pull request is measured against.</summary>
public enum RequestBasis
{
    /// <summary>The whole cost, whatever the inventory already holds.</summary>
    FullCost,

    /// <summary>Only what the inventory lacks of the cost.</summary>
    Shortfall
}
