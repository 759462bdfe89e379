namespace CraftFromDrawersAndChests.Logic;

public static class StationFeedRules
{
    /// <summary>
    /// One row of a feed summary: an item name and the count fed.
    /// </summary>
    public readonly struct FedAmount
    {
        public readonly string Name;
        public readonly int Amount;

        public FedAmount(string name, int amount)
        {
            Name = name;
            Amount = amount;
        }
    }

    /// <summary>
    /// An entry must match the prefab name exactly, including case. An empty prefab name is never
    /// disallowed.
    /// </summary>
    public static bool IsDisallowedType(string configuredTypes, string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return false;
        }

        /* Delegates to the shared list parser so every pull path reads the option the same way. */
        foreach (var entry in ConfigModel.ParseList(configuredTypes))
        {
            if (string.Equals(entry, prefabName, System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clamped at zero: capacity 10 with 12 used gives 0.
    /// </summary>
    public static int RemainingCapacity(int capacity, int used)
    {
        var remaining = capacity - used;
        return remaining <= 0 ? 0 : remaining;
    }

    /// <summary>
    /// The recorded type always comes first. Allowed types follow only when the turret holds no
    /// ammo, skipping blanks and duplicates.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> TurretAmmoOrder(
        string recordedType,
        System.Collections.Generic.IReadOnlyList<string> allowedTypes,
        bool holdsAmmo)
    {
        var order = new System.Collections.Generic.List<string>();

        if (!string.IsNullOrEmpty(recordedType))
        {
            order.Add(recordedType);
        }

        // A turret that holds ammo but has no recorded type yields an empty list.
        if (holdsAmmo)
        {
            return order;
        }

        if (allowedTypes != null)
        {
            for (var i = 0; i < allowedTypes.Count; i++)
            {
                var allowed = allowedTypes[i];
                if (!string.IsNullOrEmpty(allowed) && !order.Contains(allowed))
                {
                    order.Add(allowed);
                }
            }
        }

        return order;
    }

    /// <summary>
    /// For example, maxFuel 10 and fuel 3.2 give 10 - 4 = 6 units of room.
    /// </summary>
    public static int RemainingFuelCapacity(float maxFuel, float fuel)
    {
        /* Whole units of room, with both the capacity and the current fuel rounded up. */
        var remaining = (int)System.Math.Ceiling(maxFuel) - (int)System.Math.Ceiling(fuel);
        return remaining <= 0 ? 0 : remaining;
    }

    /// <summary>
    /// How many charges one inventory item contributes to a feed. Shared by every destination
    /// so the per-press cap is set in one place and cannot drift between them.
    /// </summary>
    public static int FillAmount(bool fillAll, int remaining)
    {
        if (remaining <= 0)
        {
            return 0;
        }

        /* One at a time unless the player asks to fill the destination up. */
        return fillAll ? remaining : 1;
    }

    /// <summary>
    /// Whether one hotkey press should feed a destination at all: always when filling all,
    /// otherwise only when the player holds no input.
    /// </summary>
    public static bool ShouldAttemptFeed(bool fillAll, bool playerHoldsInput)
    {
        // With fillAll, even a destination that already holds input is fed.
        return fillAll || !playerHoldsInput;
    }

    /// <summary>
    /// Whether walking the destinations should stop: it stops at a destination that already
    /// holds input.
    /// </summary>
    public static bool ShouldStopInputWalk(bool destinationHoldsInput)
    {
        return destinationHoldsInput;
    }

    /// <summary>
    /// The hover line advertising the fill-all key together with the use key and the action.
    /// Null when no fill key is configured, so no key that does nothing is advertised.
    /// </summary>
    public static string? FillAllHint(string fillAllKey, string action)
    {
        if (string.IsNullOrEmpty(fillAllKey))
        {
            return null;
        }

        // The leading newline makes the hint its own hover line.
        return "\n[<color=yellow><b>" + fillAllKey + "+$KEY_Use</b></color>] " + action + " max";
    }

    /* A comma-joined summary such as "Added 3 Wood, 2 Resin"; null when nothing was fed. */
    public static string? FeedSummary(System.Collections.Generic.IReadOnlyList<FedAmount> fed)
    {
        if (fed == null || fed.Count == 0)
        {
            return null;
        }

        var parts = new System.Collections.Generic.List<string>(fed.Count);
        for (var i = 0; i < fed.Count; i++)
        {
            var entry = fed[i];
            // Entries without a name or with a non-positive amount are dropped; if none remain,
            // the result is null.
            if (!string.IsNullOrEmpty(entry.Name) && entry.Amount > 0)
            {
                parts.Add(entry.Amount + " " + entry.Name);
            }
        }

        // For example, 3 Wood, 0 Resin and 2 Coal give "Added 3 Wood, 2 Coal".
        return parts.Count == 0 ? null : "Added " + string.Join(", ", parts.ToArray());
    }

    /// <summary>
    /// Order a feed's per-prefab credits for display. The preferred prefabs are listed first, in
    /// their given order; everything else follows in ordinal order, because the dictionary's
    /// iteration order is not reproducible between runs.
    /// </summary>
    public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> OrderFed(
        System.Collections.Generic.IReadOnlyDictionary<string, int> fedByPrefab,
        System.Collections.Generic.IReadOnlyList<string> preferredPrefabs)
    {
        var ordered = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
        if (fedByPrefab == null || fedByPrefab.Count == 0)
        {
            return ordered;
        }

        // A preferred prefab is marked as placed even when it has no credit, and a duplicate
        // preferred name is listed only once.
        var placed = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        if (preferredPrefabs != null)
        {
            for (var i = 0; i < preferredPrefabs.Count; i++)
            {
                var prefab = preferredPrefabs[i];
                if (string.IsNullOrEmpty(prefab) || !placed.Add(prefab))
                {
                    continue;
                }

                if (fedByPrefab.TryGetValue(prefab, out var amount) && amount > 0)
                {
                    ordered.Add(new System.Collections.Generic.KeyValuePair<string, int>(prefab, amount));
                }
            }
        }

        var rest = new System.Collections.Generic.List<string>();
        foreach (var credit in fedByPrefab)
        {
            if (!string.IsNullOrEmpty(credit.Key) && credit.Value > 0 && !placed.Contains(credit.Key))
            {
                rest.Add(credit.Key);
            }
        }

        // The ordinal sort is culture-independent and puts upper-case before lower-case.
        rest.Sort(System.StringComparer.Ordinal);

        for (var i = 0; i < rest.Count; i++)
        {
            // For example, credits Wood 3, Coal 2 and Amber 1 with Coal preferred give Coal 2,
            // Amber 1, Wood 3.
            ordered.Add(new System.Collections.Generic.KeyValuePair<string, int>(rest[i], fedByPrefab[rest[i]]));
        }

        return ordered;
    }
}
