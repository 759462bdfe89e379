namespace CraftFromDrawersAndChests.Logic;

/// <summary>
/// Pure predicates for the container refresh cache. A container with an inventory and a ZDO is
/// tracked once something claims it: a built or mod name, a creator, or a place inside a piece.
/// </summary>
public static class StorageTrackingRules
{
    private const string BuiltPiecePrefix = "piece_";
    private const string ContainerNamePrefix = "Container";

    public static bool ShouldTrack(
        bool hasInventory,
        bool hasZdo,
        string? objectName,
        bool hasCreator,
        bool insidePiece)
    {
        // Without an inventory or a ZDO a container is never tracked, whatever its name.
        if (!hasInventory || !hasZdo)
        {
            return false;
        }

        return HasBuiltOrModName(objectName) || hasCreator || insidePiece;
    }

    /// <summary>
    /// Whether the name carries the `piece_` prefix of built pieces or the `Container` prefix.
    /// </summary>
    public static bool HasBuiltOrModName(string? objectName)
    {
        if (string.IsNullOrEmpty(objectName))
        {
            return false;
        }

        // The prefixes match case-sensitively, so "Piece_x" and "container" do not count.
        return objectName!.StartsWith(BuiltPiecePrefix, System.StringComparison.Ordinal)
            || objectName.StartsWith(ContainerNamePrefix, System.StringComparison.Ordinal);
    }
}
