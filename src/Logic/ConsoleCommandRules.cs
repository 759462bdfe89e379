using System;
using System.Globalization;
using System.Text;

namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// Verbs of the diagnostics console command.
    /// </summary>
    public enum ConsoleSubcommand
    {
        None,
        Status,
        Reset,
        Unknown,
    }

    /// <summary>
    /// Parses and formats the diagnostics console command, kept free of game types so it can
    /// be tested on its own.
    /// </summary>
    public static class ConsoleCommandRules
    {
        public const string StatusVerb = "status";
        public const string ResetVerb = "reset";

        public const string ResetMessage =
            "Config reloaded; storage tracking cleared. Containers re-join the tracked set as "
            + "they re-awake, so it stays incomplete until they do.";

        /// <summary>
        /// Decides whether the text is ours and which verb it names. Returns false when the line
        /// is not one of our commands at all, so the caller leaves unrelated chat untouched;
        /// otherwise <paramref name="subcommand"/> is <see cref="ConsoleSubcommand.None"/> for a
        /// bare command and <see cref="ConsoleSubcommand.Unknown"/> for an unrecognised verb.
        /// Matching is exact and case-insensitive over the command name and its alias.
        /// </summary>
        public static bool TryParse(string input, string commandName, string alias, out ConsoleSubcommand subcommand)
        {
            subcommand = ConsoleSubcommand.None;

            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // An empty separator array splits on any whitespace, so runs of spaces or tabs count
            // as one gap.
            string[] tokens = input.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return false;
            }

            if (!IsCommand(tokens[0], commandName, alias))
            {
                return false;
            }

            // Only the second token is read, so any extra words after the verb are ignored.
            subcommand = tokens.Length > 1 ? ParseVerb(tokens[1]) : ConsoleSubcommand.None;
            return true;
        }

        /// <summary>
        /// Whether a word names the command. A null or empty configured name never matches, so an
        /// empty alias cannot collapse into the command itself.
        /// </summary>
        public static bool IsCommand(string token, string commandName, string alias)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            return MatchesWord(token, commandName) || MatchesWord(token, alias);
        }

        /// <summary>
        /// Maps the word after the command name.
        /// </summary>
        public static ConsoleSubcommand ParseVerb(string verb)
        {
            if (string.IsNullOrEmpty(verb))
            {
                return ConsoleSubcommand.None;
            }

            if (string.Equals(verb, StatusVerb, StringComparison.OrdinalIgnoreCase))
            {
                return ConsoleSubcommand.Status;
            }

            if (string.Equals(verb, ResetVerb, StringComparison.OrdinalIgnoreCase))
            {
                return ConsoleSubcommand.Reset;
            }

            return ConsoleSubcommand.Unknown;
        }

        /// <summary>
        /// Two lines: how many sources are in range, split into chests and drawers, and whether
        /// the Item Drawers API resolved.
        /// </summary>
        public static string StatusReport(
            bool measurable,
            int chestCount,
            int drawerCount,
            bool drawerApiResolved,
            string unknownReason = "no player is loaded")
        {
            var builder = new StringBuilder();

            if (measurable)
            {
                // Negative counts are clamped to 0 before summing, so the total always equals the
                // two numbers shown beside it.
                int sources = Clamp(chestCount) + Clamp(drawerCount);
                // For example 1 chest and 2 drawers gives "Sources in range of the player: 3 (1
                // chest, 2 drawers)".
                builder.Append("Sources in range of the player: ").Append(sources)
                    .Append(" (").Append(Count(Clamp(chestCount), "chest", "chests"))
                    .Append(", ").Append(Count(Clamp(drawerCount), "drawer", "drawers"))
                    .Append(')');
            }
            else
            {
                // A null or empty reason falls back to the default wording.
                builder.Append("Sources in range: unknown (")
                    .Append(string.IsNullOrEmpty(unknownReason) ? "no player is loaded" : unknownReason)
                    .Append(')');
            }

            // The '\n' is what TerminalPatch.Print splits on to print two separate console lines.
            builder.Append('\n')
                .Append("Item Drawers API: ")
                .Append(drawerApiResolved ? "resolved" : "not resolved (chest-only)");

            return builder.ToString();
        }

        /// <summary>
        /// The help text for the command.
        /// </summary>
        public static string Help(string commandName, string alias)
        {
            var builder = new StringBuilder();
            builder.Append("Usage: ").Append(commandName);
            if (!string.IsNullOrEmpty(alias))
            {
                builder.Append(" (alias: ").Append(alias).Append(')');
            }

            builder.Append(" <").Append(StatusVerb).Append('|').Append(ResetVerb).Append('>')
                .Append('\n')
                .Append("  ").Append(StatusVerb)
                .Append("  how many storage sources are in range, and whether the Item Drawers API resolved")
                .Append('\n')
                .Append("  ").Append(ResetVerb)
                .Append("   reload the config and forget the tracked containers; they re-join it as they re-awake, so it stays incomplete until they do");

            return builder.ToString();
        }

        private static string Count(int count, string singular, string plural)
        {
            // The invariant culture keeps the digits the same whatever the player's locale.
            return count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? singular : plural);
        }

        private static int Clamp(int count)
        {
            return count < 0 ? 0 : count;
        }

        private static bool MatchesWord(string token, string configured)
        {
            // Requiring a non-empty configured value keeps an empty name or alias from matching
            // anything.
            return !string.IsNullOrEmpty(configured)
                && string.Equals(token, configured, StringComparison.OrdinalIgnoreCase);
        }
    }
}
