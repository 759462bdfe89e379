namespace CraftFromDrawersAndChests.Logic;

/// <summary>What an intercepted build click does; see <see cref="BuildPullRules.Decide"/>.</summary>
public enum BuildPullDecision
{
    /// <summary>The click is swallowed and nothing is pulled.</summary>
    RefuseWithoutPull,

    /// <summary>Nothing is pulled and the game handles the click.</summary>
    LetVanillaHandle,

    /// <summary>The piece's cost is pulled from storage before placing.</summary>
    Pull
}
