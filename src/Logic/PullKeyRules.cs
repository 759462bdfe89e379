namespace CraftFromDrawersAndChests.Logic;

/// <summary>Pure, unit-testable decisions for the pull-from-storage hotkeys and the final pull message.</summary>
public static class PullKeyRules
{
    public const string NoRoomMessage = "Not enough room in your inventory to pull these materials.";

    /// <summary>
    /// With switchPrevent false, holding the prevent key blocks a pull. With it true, the key must
    /// be held for a pull to happen.
    /// </summary>
    public static bool AllowByKey(bool switchPrevent, bool preventKeyHeld)
    {
        return preventKeyHeld ? switchPrevent : !switchPrevent;
    }

    public static bool ShouldPull(bool pullKeyHeld, bool preventKeyHeld, bool switchPrevent)
    {
        return pullKeyHeld && AllowByKey(switchPrevent, preventKeyHeld);
    }

    /// <summary>
    /// Stable, de-duplicated item names. Distinct matches the pull plan's matching rule, which is
    /// exact and ordinal, so "iron scraps" and "Iron scraps" remain two entries as they are two
    /// different items.
    /// </summary>
    public static string[] DistinctNames(System.Collections.Generic.IReadOnlyList<string> names)
    {
        // Null or empty input yields an empty array, never null.
        if (names == null || names.Count == 0)
        {
            return System.Array.Empty<string>();
        }

        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var distinct = new System.Collections.Generic.List<string>(names.Count);
        for (var i = 0; i < names.Count; i++)
        {
            var name = names[i];
            // Null and empty names are dropped, and each name keeps the position of its first
            // occurrence.
            if (!string.IsNullOrEmpty(name) && seen.Add(name))
            {
                distinct.Add(name);
            }
        }

        return distinct.ToArray();
    }

    /// <summary>
    /// The red message for a recipe that cannot be pulled in full. A blocked craft lists every item
    /// it cannot cover rather than only the first wall it hit.
    /// </summary>
    public static string MissingMessage(System.Collections.Generic.IReadOnlyList<string> missingItemNames)
    {
        var names = DistinctNames(missingItemNames);
        // When no usable names remain, a generic message without a list is returned.
        if (names.Length == 0)
        {
            return "Not enough materials within range.";
        }

        // For example, ["Wood", "Resin", "Wood"] gives "Not enough materials within range: Wood,
        // Resin."
        var sb = new System.Text.StringBuilder("Not enough materials within range: ");
        for (var i = 0; i < names.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }

            sb.Append(names[i]);
        }

        sb.Append('.');
        return sb.ToString();
    }

    public static string ResourceAmountText(string resourceString, int available, int required)
    {
        // Invariant culture keeps the number free of locale-specific formatting.
        var fallback = required.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A blank or whitespace-only template yields only the required amount.
        if (string.IsNullOrEmpty(resourceString) || resourceString.Trim().Length == 0)
        {
            return fallback;
        }

        /* The option is a format string with two slots: {0} is the available and {1} the
           required amount. A template with a stray brace degrades to the plain number instead
           of throwing. */
        try
        {
            // For example, "{0}/{1}" with 3 available and 5 required gives "3/5".
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                resourceString,
                available,
                required);
        }
        catch (System.FormatException)
        {
            return fallback;
        }
    }
}
