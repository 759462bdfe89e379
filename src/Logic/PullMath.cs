namespace CraftFromDrawersAndChests.Logic;

/// <summary>
/// Pure sizing helpers for pulling a recipe's materials into the player's inventory, kept
/// unit-testable without a live game.
/// </summary>
public static class PullMath
{
    /// <summary>How many units are missing when <paramref name="held"/> of <paramref name="required"/> are already at hand.</summary>
    public static int Shortfall(int required, int held)
    {
        // Never negative. With required 5, held 7 gives 0 and held 2 gives 3.
        return required <= held ? 0 : required - held;
    }

    /// <summary>
    /// The amount a pull request asks for: the full cost, or only the shortfall, depending on
    /// <paramref name="basis"/>.
    /// </summary>
    public static int RequestAmount(int required, int held, RequestBasis basis)
    {
        // A zero or negative cost asks for nothing, whatever the basis or the held amount.
        if (required <= 0)
        {
            return 0;
        }

        return basis == RequestBasis.FullCost ? required : Shortfall(required, held);
    }
}
