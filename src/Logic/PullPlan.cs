namespace CraftFromDrawersAndChests.Logic;

/// <summary>
/// One normalized pull requirement: a single line of a recipe's materials.
/// </summary>
public readonly struct PullRequest
{
    public readonly string Prefab;
    public readonly string ItemName;

    /// <summary>Units to withdraw.</summary>
    public readonly int Amount;

    /// <summary>
    /// Plan skips a request with this flag entirely unless allowUpgraderResources is set, and never
    /// reports it as missing.
    /// </summary>
    public readonly bool IsUpgraderResource;

    public PullRequest(string prefab, string itemName, int amount, bool isUpgraderResource)
    {
        Prefab = prefab;
        ItemName = itemName;
        Amount = amount;
        IsUpgraderResource = isUpgraderResource;
    }
}

/// <summary>
/// One nearby storage source, the single kind of item it holds, its amount and its distance.
/// </summary>
public readonly struct StorageStock
{
    /// <summary>Identity of a concrete source.</summary>
    public readonly string SourceId;

    /// <summary>Single item type this source holds.</summary>
    public readonly string ItemName;

    /// <summary>
    /// This is the raw count. With leaveOne, Plan offers one unit less.
    /// </summary>
    public readonly int Amount;
    /// <summary>
    /// Used only for nearest-first ordering; equal distances keep their input order.
    /// </summary>
    public readonly float Distance;

    public StorageStock(string sourceId, string itemName, int amount, float distance)
    {
        SourceId = sourceId;
        ItemName = itemName;
        Amount = amount;
        Distance = distance;
    }
}

/// <summary>One planned transfer: take exactly <see cref="Amount"/> of <see cref="ItemName"/> from <see cref="SourceId"/>.</summary>
public readonly struct PullLine
{
    public readonly string SourceId;
    public readonly string ItemName;
    public readonly int Amount;

    public PullLine(string sourceId, string itemName, int amount)
    {
        SourceId = sourceId;
        ItemName = itemName;
        Amount = amount;
    }
}

/// <summary>Result of <see cref="PullPlan.Plan"/>: a feasible set of transfers, or the missing item names.</summary>
public sealed class PullPlanResult
{
    /// <summary>
    /// When Feasible is false, Lines is empty and MissingItemNames names the short items.
    /// </summary>
    public bool Feasible { get; }
    public System.Collections.Generic.IReadOnlyList<PullLine> Lines { get; }
    public System.Collections.Generic.IReadOnlyList<string> MissingItemNames { get; }

    public PullPlanResult(
        bool feasible,
        System.Collections.Generic.IReadOnlyList<PullLine> lines,
        System.Collections.Generic.IReadOnlyList<string> missingItemNames)
    {
        Feasible = feasible;
        // Null lists become empty arrays, so consumers need no null checks.
        Lines = lines ?? System.Array.Empty<PullLine>();
        MissingItemNames = missingItemNames ?? System.Array.Empty<string>();
    }
}

/// <summary>
/// Pure source-to-inventory allocation: route a recipe's materials to nearby storage lines,
/// capping each source at the amount recorded for it.
/// </summary>
public static class PullPlan
{
    /// <summary>
    /// Allocate <paramref name="requests"/> across <paramref name="stocks"/>. Sources are
    /// visited once each (optionally nearest-first); each contributes at most its
    /// single-item-type balance. If any request falls short, the plan is infeasible and the
    /// caller blocks the whole craft (no partial pull).
    /// </summary>
    /// <param name="stocks">One entry per nearby source.</param>
    /// <param name="fillUpTo">When true, a shortfall is not a failure: allocation stops at what exists and the
    /// returned plan is always feasible, for topping a stack up rather than covering a recipe in full.</param>
    public static PullPlanResult Plan(
        System.Collections.Generic.IReadOnlyList<PullRequest> requests,
        System.Collections.Generic.IReadOnlyList<StorageStock> stocks,
        bool leaveOne,
        bool byDistance,
        bool allowUpgraderResources,
        bool fillUpTo = false)
    {
        // Null inputs count as empty. No requests yields a feasible empty plan; no stocks makes
        // every positive request missing.
        if (requests == null)
        {
            requests = System.Array.Empty<PullRequest>();
        }

        if (stocks == null)
        {
            stocks = System.Array.Empty<StorageStock>();
        }

        var n = stocks.Count;
        // Only this index permutation is sorted. The stocks list stays untouched, and balance
        // stays indexed by original position.
        var order = new int[n];
        for (var i = 0; i < n; i++)
        {
            order[i] = i;
        }

        if (byDistance)
        {
            SortByDistance(order, stocks);
        }

        /* Per-source balance, indexed by source position in `stocks`; with leaveOne each
           source keeps one unit back. */
        var balance = new int[n];
        for (var i = 0; i < n; i++)
        {
            // With leaveOne, an amount of 5 offers 4, while 1 or 0 offers 0. A negative amount is
            // clamped to 0.
            balance[i] = leaveOne ? System.Math.Max(0, stocks[i].Amount - 1) : stocks[i].Amount;
        }

        var lines = new System.Collections.Generic.List<PullLine>();
        var missing = new System.Collections.Generic.List<string>();

        for (var ri = 0; ri < requests.Count; ri++)
        {
            var request = requests[ri];
            if (request.IsUpgraderResource && !allowUpgraderResources)
            {
                continue;
            }

            // A request of zero or less takes nothing and is not counted as missing.
            var remaining = request.Amount;
            for (var oi = 0; oi < order.Length && remaining > 0; oi++)
            {
                var sourceIndex = order[oi];
                // Items match on ItemName by exact ordinal comparison; Prefab plays no part.
                if (!string.Equals(stocks[sourceIndex].ItemName, request.ItemName, System.StringComparison.Ordinal))
                {
                    continue;
                }

                // Balances are shared across requests, so two requests for the same item draw down
                // the same sources and the second sees only what is left.
                var available = balance[sourceIndex];
                if (available <= 0)
                {
                    continue;
                }

                // For example, remaining 7 against available 4 takes 4 here and leaves 3 for the
                // next source.
                var take = remaining < available ? remaining : available;
                if (take <= 0)
                {
                    continue;
                }

                balance[sourceIndex] -= take;
                remaining -= take;
                // The same source can appear in several lines when requests repeat an item.
                lines.Add(new PullLine(stocks[sourceIndex].SourceId, request.ItemName, take));
            }

            /* A shortfall is recorded once per request, never once per contributing source. */
            if (remaining > 0 && !fillUpTo)
            {
                // Two short requests for the same item add it twice; MissingMessage de-duplicates
                // it. With fillUpTo, a shortfall records nothing.
                missing.Add(request.ItemName);
            }
        }

        // Lines already planned for the other requests are discarded here.
        if (missing.Count > 0)
        {
            /* All-or-nothing: a shortfall on any required item blocks the whole craft. */
            return new PullPlanResult(false, System.Array.Empty<PullLine>(), missing);
        }

        return new PullPlanResult(true, lines, System.Array.Empty<string>());
    }

    /// <summary>
    /// Insertion sort over a tiny index array (a craft reaches few sources, so the quadratic
    /// worst case is immaterial). It is STABLE: ties keep catalogue order, so two equally
    /// distant sources holding the same item are always pulled in the same order.
    /// </summary>
    private static void SortByDistance(int[] order, System.Collections.Generic.IReadOnlyList<StorageStock> stocks)
    {
        for (var i = 1; i < order.Length; i++)
        {
            var current = order[i];
            var currentDistance = stocks[current].Distance;
            var j = i - 1;
            // The strict greater-than is what makes the sort stable: equal distances never move
            // past each other.
            while (j >= 0 && stocks[order[j]].Distance > currentDistance)
            {
                order[j + 1] = order[j];
                j--;
            }

            order[j + 1] = current;
        }
    }
}
