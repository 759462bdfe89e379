namespace CraftFromDrawersAndChests.Logic;

/// <summary>
/// Pure, Unity-free wording for the per-source material pull on/off switch: the coloured hover
/// suffix and the toggle hint of the blocked-craft message.
/// </summary>
public static class ToggleRules
{
    public const string OffColor = "#FF5555";
    public const string OnColor = "#55FF55";

    public const string OffLabel = " (pull: off)";
    public const string OnLabel = " (pull: on)";

    /// <summary>
    /// The colour tags are rich-text markup inside the hover text.
    /// </summary>
    public static string HoverSuffix(bool off) => off
        ? "<color=" + OffColor + ">" + OffLabel + "</color>"
        : "<color=" + OnColor + ">" + OnLabel + "</color>";

    public static bool IsKeyConfigured(string? key)
    {
        // A whitespace-only key counts as unset.
        return !string.IsNullOrWhiteSpace(key);
    }

    /// <summary>
    /// The runtime name of one configured key: trimmed, lower-cased and mapped through the
    /// aliases, so special keys get their worded form ("leftshift" → "left shift").
    /// Returns null for an unset key so callers wire nothing.
    /// </summary>
    public static string? InputKeyName(string? configuredKey)
    {
        if (!IsKeyConfigured(configuredKey))
        {
            return null;
        }

        // Lower-casing first lets "LeftShift" hit the "leftshift" alias.
        var normalized = configuredKey!.Trim().ToLowerInvariant();
        // Names without an alias pass through lower-cased, so "F" becomes "f".
        return KeyNameAliases.TryGetValue(normalized, out var alias) ? alias : normalized;
    }

    /// <summary>
    /// The key names of a plus-joined key configuration ("left alt+left ctrl" →
    /// ["left alt", "left ctrl"]). Every part is normalised the same way
    /// <see cref="InputKeyName"/> does. Unset or blank parts contribute nothing, so the
    /// result can be empty.
    /// </summary>
    public static string[] SplitKeys(string? configuredKey)
    {
        if (!IsKeyConfigured(configuredKey))
        {
            return System.Array.Empty<string>();
        }

        // Each part is trimmed by InputKeyName, so "LeftAlt + F" gives ["left alt", "f"]. A bare
        // "+" gives an empty array.
        var parts = configuredKey!.Split('+');
        var names = new System.Collections.Generic.List<string>(parts.Length);
        for (var i = 0; i < parts.Length; i++)
        {
            var name = InputKeyName(parts[i]);
            if (name != null)
            {
                names.Add(name);
            }
        }

        return names.ToArray();
    }

    /// <summary>
    /// A configuration string formatted for the hover prompts: each part through
    /// <see cref="DisplayKeyName"/>, chords joined with " + ".
    /// </summary>
    private static string DisplayKeyCombo(string configuredKey)
    {
        // When every part is blank the result is an empty string.
        string[] names = SplitKeys(configuredKey);
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < names.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(" + ");
            }

            sb.Append(DisplayKeyName(names[i]));
        }

        return sb.ToString();
    }

    /// <summary>
    /// The " (press X to toggle)" hint for the craft-blocked message, or a note that no
    /// toggle key is set.
    /// </summary>
    public static string? ToggleHint(string? configuredKey)
    {
        // Never returns null despite the nullable return type.
        if (!IsKeyConfigured(configuredKey))
        {
            return " (no toggle key is set)";
        }

        // For example, "leftctrl+t" gives " (press Left Ctrl + T to toggle)".
        return " (press " + DisplayKeyCombo(configuredKey!) + " to toggle)";
    }

    /// <summary>
    /// A key name title-cased for display ("left alt" → "Left Alt").
    /// </summary>
    private static string DisplayKeyName(string key)
    {
        var trimmed = key.Trim();
        if (trimmed.Length == 0)
        {
            return trimmed;
        }

        var sb = new System.Text.StringBuilder(trimmed.Length);
        var capitalize = true;
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // Only a space starts a new word; any other character follows the lower-casing rule.
            if (c == ' ')
            {
                capitalize = true;
                sb.Append(c);
                continue;
            }

            sb.Append(capitalize ? System.Char.ToUpperInvariant(c) : System.Char.ToLowerInvariant(c));
            capitalize = false;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Keys are trimmed lower-case inputs. The ctrl and control spellings map to the same name.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> KeyNameAliases = new(System.StringComparer.Ordinal)
    {
        { "leftshift", "left shift" },
        { "rightshift", "right shift" },
        { "leftctrl", "left ctrl" },
        { "leftcontrol", "left ctrl" },
        { "rightctrl", "right ctrl" },
        { "rightcontrol", "right ctrl" },
        { "leftalt", "left alt" },
        { "rightalt", "right alt" },
    };
}
