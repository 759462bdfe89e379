namespace CraftFromDrawersAndChests.Logic;

/// <summary>
/// Pure driver for executing a <see cref="PullPlanResult"/>'s lines through a caller-supplied
/// transfer. The transfer returns the units it moved, or -1 when the source is in another
/// player's use; such a line counts as satisfied and the run goes on with the next line.
/// A source that moves nothing ends the run as failed.
/// </summary>
public static class PullRunner
{
    /// <summary>
    /// A null list means nothing to do and counts as success. Transfers made by earlier lines are
    /// not undone when a later line fails.
    /// </summary>
    public static bool Run(
        System.Collections.Generic.IReadOnlyList<PullLine> lines,
        System.Func<PullLine, int, int> take,
        System.Action<string>? warn)
    {
        if (lines == null)
        {
            return true;
        }

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Lines with a zero or negative amount are skipped.
            if (line.Amount <= 0)
            {
                continue;
            }

            var remaining = line.Amount;
            while (remaining > 0)
            {
                // take receives only the amount still owed, so a partial transfer is retried for
                // the rest. For example, a line of 10 can be met by 6 and then 4.
                var result = take(line, remaining);
                if (result == ChestTake.Deferred)
                {
                    /* The source is in another player's use: the rest of the line counts as satisfied. */
                    if (warn != null)
                    {
                        warn("Pull: " + remaining + "x '" + line.ItemName + "' were routed to another player; treating the line as satisfied.");
                    }

                    break;
                }

                // Zero, and any negative result other than -1, abort the whole run.
                if (result <= 0)
                {
                    /* The source moved nothing: it is exhausted. */
                    if (warn != null)
                    {
                        warn("Pull aborted: the source supplied " + (line.Amount - remaining) + " of " + line.Amount + "x '" + line.ItemName + "' and is now exhausted.");
                    }

                    return false;
                }

                remaining -= result;
            }
        }

        return true;
    }
}
