namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// Names and shapes the reason storage that holds a requirement cannot be pulled from. Pure,
    /// so the wording and the conditions are tested without a game behind them.
    /// </summary>
    public static class AvailabilityHint
    {
        /// <summary>
        /// What follows a count whose shortfall is held in blocked storage.
        /// </summary>
        public const string DefaultSuffix = " *";

        /// <summary>
        /// Both wordings are fixed rather than filled in from the enum, so what the player reads
        /// cannot drift from what was tested.
        /// </summary>
        public const string SwitchedOffPhrase = "switched off";

        /// <summary>
        /// Matches the word used for StorageBlockReasons.NoAccess, which covers both missing access
        /// and failing the guard stone.
        /// </summary>
        public const string NoAccessPhrase = "locked";
        public const string BothPhrase = "switched off or locked";

        /// <summary>Whether to mark a shortfall whose named storage is within range.</summary>
        public static bool ShouldHint(int required, int available, int blockedStock)
        {
            // Marks only a real shortfall that blocked storage could cover. For example required
            // 5, available 3, blocked 2 gives a mark; required 0 never does.
            return required > 0
                && available < required
                && blockedStock > 0;
        }

        /// <summary>Absent setting ⇒ no suffix.</summary>
        public static string Suffix(string configuredSuffix)
        {
            // A null setting gives an empty suffix, while an empty configured string is passed
            // through as it is.
            return configuredSuffix ?? string.Empty;
        }

        /// <summary>
        /// The phrase appended to a reason for a shown message.
        /// </summary>
        public static string ReasonPhrase(StorageBlockReasons reasons)
        {
            bool switchedOff = (reasons & StorageBlockReasons.SwitchedOff) != 0;
            bool noAccess = (reasons & StorageBlockReasons.NoAccess) != 0;
            // Both flags can be set at once because the reasons are combined from several sources.
            if (switchedOff && noAccess)
            {
                return BothPhrase;
            }

            if (switchedOff)
            {
                return SwitchedOffPhrase;
            }

            if (noAccess)
            {
                return NoAccessPhrase;
            }

            return string.Empty;
        }

        /// <summary>
        /// The message naming an item the player lacks that blocked storage holds. Empty when no
        /// reason applies, so the caller can pass it straight through.
        /// </summary>
        public static string Message(string displayName, StorageBlockReasons reasons)
        {
            string reason = ReasonPhrase(reasons);
            if (reason.Length == 0)
            {
                return string.Empty;
            }

            // A whitespace-only name is treated the same as a missing one.
            string named = string.IsNullOrEmpty(displayName) || displayName.Trim().Length == 0
                ? "An ingredient"
                : displayName.Trim();

            return named + " is nearby but the storage holding it is " + reason + ".";
        }
    }
}
