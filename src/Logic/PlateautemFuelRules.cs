namespace CraftFromDrawersAndChests.Logic;

/// <summary>
/// Pure rules for supplying fuel to a station with a selectable fuel type.
/// </summary>
public static class PlateautemFuelRules
{
    public const string StonePrefabName = "Stone";

    /// <summary>
    /// Which prefab a fuel press supplies: Stone for a negative index, otherwise the registered
    /// name at that index. Returns null for an unregistered or empty type, which the caller
    /// must answer with a message rather than a feed the game will ignore.
    /// </summary>
    public static string PrefabToSupply(int selectedFuelIndex, System.Collections.Generic.IReadOnlyList<string> fuelPrefabNames)
    {
        // Any negative index supplies Stone, whatever the list holds.
        if (selectedFuelIndex < 0)
        {
            return StonePrefabName;
        }

        if (fuelPrefabNames == null || selectedFuelIndex >= fuelPrefabNames.Count)
        {
            // Callers get null here despite the non-nullable return type.
            return null!;
        }

        var name = fuelPrefabNames[selectedFuelIndex];
        return string.IsNullOrEmpty(name) ? null! : name;
    }

    /// <summary>
    /// Pure capacity math: how many whole fuel items fit in the free room, given how many units
    /// one item holds. Floor, so a sliver never counts as a whole item and overfills.
    /// </summary>
    public static int UnitsInRoom(float capacity, float stored, float unitsPerItem)
    {
        if (unitsPerItem <= 0f)
        {
            return 0;
        }

        // For example, capacity 10, stored 3.5 and 2 units per item give 3.25, floored to 3.
        var free = (capacity - stored) / unitsPerItem;
        // A full or overfilled station gives 0.
        return free > 0f ? (int)System.Math.Floor(free) : 0;
    }

    /// <summary>
    /// How many units one refuel event should request: none when nothing fits, every unit that
    /// fits while held, otherwise one.
    /// </summary>
    public static int UnitsToRequest(bool hold, int unitsThatFit)
    {
        if (unitsThatFit <= 0)
        {
            return 0;
        }

        return hold ? unitsThatFit : 1;
    }
}
