/*
 * Keeps the plugin's config section names, setting keys and default values as constants in one
 * place, and turns a comma-separated setting into a list of trimmed, non-empty names. The keys and
 * defaults are plain strings and literals, so they can be read without a config file loaded.
 */
namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// Config sections, keys and defaults.
    /// </summary>
    public static class ConfigModel
    {
        public const string SectionServer = "1 - Server";
        public const string SectionKeys = "2 - Keys";
        public const string SectionDebug = "9 - Debug";

        public const string MaxRange = "Maximum range";

        public const string PullItemsKey = "Pull items key";
        public const string ToggleStorageKey = "Toggle storage key";
        public const string PreventModKey = "Prevent mod key";
        public const string FillAllModKey = "Fill all mod key";
        public const string SwitchPrevent = "Switch prevent";

        public const string EnableChests = "Enable chests";
        public const string EnableDrawers = "Enable drawers";
        public const string LeaveOne = "Leave one";
        public const string PullByDistance = "Pull by distance";

        public const string PullFuel = "Pull fuel";
        public const string PullOre = "Pull ore";
        public const string PullCooking = "Pull cooking";
        public const string FuelDisallowTypes = "Fuel disallow types";
        public const string OreDisallowTypes = "Ore disallow types";

        public const string ResourceString = "Resource string";
        public const string PulledMessage = "Pulled message";
        public const string FlashColor = "Flash color";
        public const string UnFlashColor = "Unflash color";

        public const string IgnoreShipContainers = "Ignore ship containers";
        public const string IgnoreWagonContainers = "Ignore wagon containers";
        public const string IgnoreWoodChests = "Ignore wood chests";
        public const string IgnorePrivateChests = "Ignore private chests";
        public const string IgnoreBlackMetalChests = "Ignore black metal chests";
        public const string IgnoreReinforcedChests = "Ignore reinforced chests";

        public const string ModEnabled = "Enable mod";
        public const string IsDebug = "Debug";

        public const string BlockedHintSuffix = "Blocked hint suffix";

        public const string BlockedColor = "Blocked color";
        public const string BlockedMessage = "Blocked message";

        /// <summary>
        /// Read through Eligibility.IsWithinRange, a range of 10 admits a squared distance of up to
        /// 100, so a source exactly 10 away still counts; zero or a negative range turns the
        /// distance check off.
        /// </summary>
        public const float DefaultMaxRange = 10.0f;

        public const bool DefaultEnableChests = true;
        public const bool DefaultEnableDrawers = true;

        public const bool DefaultLeaveOne = false;
        public const bool DefaultPullByDistance = false;

        /// <summary>
        /// Holds the same text as AvailabilityHint.DefaultSuffix, but as a separate constant, so a
        /// change to one does not reach the other.
        /// </summary>
        public const string DefaultBlockedHintSuffix = " *";

        public const bool DefaultBlockedMessage = true;

        /// <summary>
        /// Splits a comma-separated list, trimming entries and dropping empty ones.
        /// </summary>
        public static string[] ParseList(string csv)
        {
            // Null or empty input gives a new empty array, never null, so callers can loop over
            // the result without a check.
            if (string.IsNullOrEmpty(csv))
            {
                return new string[0];
            }

            string[] pieces = csv.Split(',');
            // Sized to the piece count, the most entries the result can hold.
            var trimmed = new System.Collections.Generic.List<string>(pieces.Length);
            for (int i = 0; i < pieces.Length; i++)
            {
                string name = pieces[i].Trim();
                // Trimming comes before this test, so " Wood, ,Coal ," yields just "Wood" and
                // "Coal", and a string of only spaces yields an empty array.
                if (name.Length > 0)
                {
                    trimmed.Add(name);
                }
            }

            return trimmed.ToArray();
        }

        public const string ZdoKey = "CFDAC_NoPull";

        public const string DefaultPreventModKey = "left alt";

        public const string DefaultFillAllModKey = "left shift";

        public const bool DefaultSwitchPrevent = false;

        public const string DefaultToggleStorageKey = "x";
    }
}
